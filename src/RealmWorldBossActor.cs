/*
 * Spawns region-tagged world bosses on the server, keeps them inside their arena, and holds their
 * death until the server acknowledges a death proof. Bosses are recognised by four ZDO fields:
 * role, world, region and token. The actor component runs only on the owning peer. While the boss
 * is alive it pulls it back into the arena; once health reaches zero it sends the proof through
 * RootProofReceiver and blocks Character.OnDeath until Acknowledge sets the ack. A server-side
 * index maps region and token to live ZDO ids, kept current by ZDO.Set postfixes and destroy
 * events, and gates new spawns. Clients with a local player tint each boss by region.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using BepInEx; using BepInEx.Configuration; using HarmonyLib; using UnityEngine; using UnityEngine.UI; using TMPro;
using GUIFramework;
using Debug = UnityEngine.Debug;
namespace ValhallaRealms {
/// <summary>
/// Per-boss component added through Ensure, either at spawn or from the Character.Awake postfix.
/// Its timers use unscaled time, so pausing or time scaling does not stall the retries.
/// </summary>
public sealed class RealmWorldBossActor:MonoBehaviour {
 /// <summary>
 /// Host-supplied callbacks. Spawn refuses to run unless all four are set, and the arena tether in
 /// Update needs Contains and SpawnPoint.
 /// </summary>
 public static Func<long,int,Vector3,bool> Contains;
 public static Func<long,int,Vector3> SpawnPoint;
 public static Action<long,int,string,ZDOID,long> RootProofReceiver;
 public static Func<long> ServerPeerID;
 /// <summary>
 /// next, nextProof and nextWarning are throttle deadlines. waitingSince uses 0 to mean the dead
 /// hold has not started. deathAck is set by Acknowledge, nativeDeathRequested by the OnDeath
 /// prefix, and nativeDeathReleased once OnDeath has been let through a single time.
 /// </summary>
 Character actor;ZNetView view;float next,nextProof,nextWarning,waitingSince;bool deathAck,nativeDeathRequested,nativeDeathReleased;
 static bool Finite(Vector3 p){return !float.IsNaN(p.x)&&!float.IsNaN(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.x)&&!float.IsInfinity(p.y)&&!float.IsInfinity(p.z);}
 /// <summary>
 /// A ZDO counts as a boss only with role 1, a nonzero world, a region from 1 to 8 and a non-empty
 /// token.
 /// </summary>
 static bool Marked(ZDO z){return z!=null&&z.GetInt("vr_worldboss_role",0)==1&&z.GetLong("vr_worldboss_world",0L)!=0L&&z.GetInt("vr_worldboss_region",0)>=1&&z.GetInt("vr_worldboss_region",0)<=8&&!string.IsNullOrEmpty(z.GetString("vr_worldboss_token",""));}
 /// <summary>
 /// On the server, every character's ZDO goes into the camp index. Only marked ones get the actor
 /// and appearance components, and an existing actor is never added twice.
 /// </summary>
 public static void Ensure(Character character,ZDO data){ if(character&&data!=null&&ZNet.instance&&ZNet.instance.IsServer())RealmCampObjectIndex.Add(data); if(!character||!Marked(data))return;if(!character.GetComponent<RealmWorldBossActor>())character.gameObject.AddComponent<RealmWorldBossActor>();RealmWorldBossAppearance.Ensure(character,data);}
 void Awake(){actor=GetComponent<Character>();view=GetComponent<ZNetView>();}
 public static ZDOID Spawn(long uid,int r,string token,Vector3 at,string prefab,string name,int party){
  // Any failed precondition returns ZDOID.None. This includes a different world UID, a token
  // longer than 64 characters, a non-finite position, or a point outside the region's arena.
  if(!ZNet.instance||!ZNet.instance.IsServer()||uid!=ZNet.instance.GetWorldUID()||!ZNetScene.instance||r<1||r>8||string.IsNullOrEmpty(token)||token.Length>64||string.IsNullOrEmpty(prefab)||!Finite(at)||Contains==null||SpawnPoint==null||RootProofReceiver==null||ServerPeerID==null||!Contains(uid,r,at))return ZDOID.None;
  // Spawning is idempotent among loaded characters. If a boss with the same world, region and
  // token already exists, its id is returned and nothing is created.
  foreach(var existing in Character.GetAllCharacters()){var existingView=existing?existing.GetComponent<ZNetView>():null;if(existingView&&existingView.IsValid()){var z=existingView.GetZDO();if(Marked(z)&&z.GetLong("vr_worldboss_world",0L)==uid&&z.GetInt("vr_worldboss_region",0)==r&&z.GetString("vr_worldboss_token","")==token)return z.m_uid;}}
  var prefabObject=ZNetScene.instance.GetPrefab(prefab);
  if(!prefabObject||!prefabObject.GetComponent<Character>()||!prefabObject.GetComponent<ZNetView>())return ZDOID.None;
  // The instance is created under an inactive parent so its components do not wake before its
  // renderers are hidden. Enabling it then runs Awake, which lets ZNetView create and own the ZDO.
  // After that it is detached while keeping its world position.
  var stage=new GameObject("World boss inactive staging");stage.SetActive(false);GameObject g=null;
  try{
  g=UnityEngine.Object.Instantiate(prefabObject,at,Quaternion.identity,stage.transform);
  var renderers=g.GetComponentsInChildren<Renderer>(true);var enabled=new bool[renderers.Length];
  for(var i=0;i<renderers.Length;i++){enabled[i]=renderers[i].enabled;renderers[i].enabled=false;}
  g.SetActive(true);g.transform.SetParent(null,true);
  var ch=g.GetComponent<Character>();var view=g.GetComponent<ZNetView>();
  // Throwing here routes to the catch block, which removes the half-built object. It uses the
  // networked destroy only when this peer owns a valid ZDO.
  if(!ch||!view||!view.IsValid()||!view.IsOwner())throw new InvalidOperationException("World boss native owner/ZDO initialization failed");
  // The party size is clamped to 1..10 before difficulty scaling; for example, 14 becomes 10.
  var data=view.GetZDO();data.Set("vr_worldboss_world",uid);data.Set("vr_worldboss_region",r);data.Set("vr_worldboss_token",token);data.Set("vr_worldboss_role",1);data.Set("vr_region",r);data.Set("vr_kind",2);data.Set("vr_name",string.IsNullOrEmpty(name)?ch.m_name:name);data.Set("vr_scale",1.35f);RealmDifficulty.Apply(data,2,Mathf.Clamp(party,1,10));RealmDifficulty.Initialize(ch,data);
  ch.m_name=data.GetString("vr_name",ch.m_name);ch.m_boss=true;ch.m_faction=Character.Faction.Boss;
  var ai=ch.GetComponent<BaseAI>();if(ai)ai.SetHuntPlayer(true);
  if(!ch.GetComponent<RealmCreature>())ch.gameObject.AddComponent<RealmCreature>();
  // Scale comes from vr_stature if difficulty set it, and otherwise from the 1.35 vr_scale written
  // above. Ensure now sees a marked ZDO and attaches the actor.
  g.transform.localScale*=data.GetFloat("vr_stature",data.GetFloat("vr_scale",1));Ensure(ch,data);
  RealmPoisonAura.Ensure(ch,data);
  // Persistent keeps the boss in the saved world.
  data.Persistent=true;RealmCampObjectIndex.Add(data);
  for(var i=0;i<renderers.Length;i++)if(renderers[i])renderers[i].enabled=enabled[i];
  // g is cleared so the object survives. The finally block destroys only the now-empty staging
  // parent.
  var id=data.m_uid;g=null;return id;
  }catch(Exception e){Debug.LogError("World boss spawn failed closed: "+e);if(g){var gv=g.GetComponent<ZNetView>();if(gv&&gv.IsValid()&&gv.IsOwner())ZNetScene.instance.Destroy(g);else UnityEngine.Object.Destroy(g);}return ZDOID.None;}
  finally{UnityEngine.Object.Destroy(stage);}
 }
 /// <summary>
 /// Reattaches boss components whenever a marked character is loaded or streamed in on any peer.
 /// </summary>
 [HarmonyPatch(typeof(Character),"Awake")]private static class RestorePatch{static void Postfix(Character __instance){var v=__instance.GetComponent<ZNetView>();if(v&&v.IsValid())Ensure(__instance,v.GetZDO());}}
 [HarmonyPatch(typeof(Character),"OnDeath")]private static class NativeDeathPatch{
  /// <summary>
  /// Runs before other OnDeath prefixes. Returning false skips the native death entirely.
  /// </summary>
  [HarmonyPriority(Priority.First)]static bool Prefix(Character __instance){return BeforeNativeDeath(__instance);}
 }
 void Update(){
  // Only the owner acts, at most once per second.
  if(!actor||!view||!view.IsValid()||!view.IsOwner()||Time.unscaledTime<next)return;next=Time.unscaledTime+1f;
  var z=view.GetZDO();if(!Marked(z)||!ZNet.instance||z.GetLong("vr_worldboss_world",0L)!=ZNet.instance.GetWorldUID())return;
  if(actor.GetHealth()<=0f){
   HoldDeadActor();
   // After the ack, a death that was blocked earlier is replayed by reflection. The prefix then
   // sees deathAck and lets it through exactly once.
   if(deathAck&&nativeDeathRequested&&!nativeDeathReleased){AccessTools.Method(typeof(Character),"OnDeath").Invoke(actor,null);return;}
   QueueProof();return;
  }
  if(Contains==null||SpawnPoint==null){Warn("arena callbacks missing: tether unavailable; backend must restore wiring");return;}
  var world=z.GetLong("vr_worldboss_world",0L);var region=z.GetInt("vr_worldboss_region",0);
  // If the boss is outside the arena, it is teleported only when the spawn point is finite and
  // itself inside the arena. Velocities are zeroed so physics does not carry it back out.
  try{if(Contains(world,region,transform.position))return;var at=SpawnPoint(world,region);if(!Finite(at)||!Contains(world,region,at))return;transform.position=at;z.SetPosition(at);var rb=GetComponent<Rigidbody>();if(rb){rb.linearVelocity=Vector3.zero;rb.angularVelocity=Vector3.zero;}}
  catch(Exception e){Warn("arena tether unavailable: "+e.Message);}
 }
 /// <summary>
 /// Warnings are limited to one per actor every 30 seconds.
 /// </summary>
 void Warn(string reason){if(Time.unscaledTime<nextWarning)return;nextWarning=Time.unscaledTime+30f;Debug.LogWarning("World boss "+(view&&view.IsValid()?view.GetZDO().m_uid.ToString():"unavailable")+": "+reason);}
 void HoldDeadActor(){
  var ai=GetComponent<BaseAI>();if(ai)ai.enabled=false;
  if(waitingSince==0f)waitingSince=Time.unscaledTime;
 }
 void QueueProof(){
  // The proof is resent every 2 seconds until native death is released, so a lost send or a failed
  // outbox write is retried.
  if(nativeDeathReleased||Time.unscaledTime<nextProof)return;nextProof=Time.unscaledTime+2f;
  if(!view||!view.IsValid()||!view.IsOwner()||!actor||actor.GetHealth()>0f)return;
  var z=view.GetZDO();if(!Marked(z)||ZNet.instance==null||z.GetLong("vr_worldboss_world",0L)!=ZNet.instance.GetWorldUID())return;
  if(RootProofReceiver==null){Warn("native death suspended: durable outbox callback missing");return;}
  // The proof carries the ZDO owner so that Acknowledge can match the same owner when the reply
  // arrives.
  try{RootProofReceiver(z.GetLong("vr_worldboss_world",0L),z.GetInt("vr_worldboss_region",0),z.GetString("vr_worldboss_token",""),z.m_uid,z.GetOwner());}
  catch(Exception e){Warn("native death suspended: outbox persistence failed: "+e.Message);}
  // No kill is forced by timeout. After 15 seconds without an ack, the code only warns.
  if(!deathAck&&Time.unscaledTime-waitingSince>=15f)Warn("dead, AI disabled, awaiting durable server ACK; no timeout-generated kill; retrying");
 }
 public static bool Acknowledge(long sender,long uid,int r,string token,ZDOID id,long owner){
  // Only the server peer's ack for the current world is accepted.
  if(ServerPeerID==null||sender!=ServerPeerID()||!ZNet.instance||uid!=ZNet.instance.GetWorldUID()||!ZNetScene.instance)return false;
  // Only a locally owned, already dead boss matching the id, owner, world, region and token is
  // acknowledged. The first match sets deathAck and returns true.
  foreach(var existing in Character.GetAllCharacters()){var view=existing?existing.GetComponent<ZNetView>():null;if(!view||!view.IsValid()||!view.IsOwner())continue;var z=view.GetZDO();if(z.m_uid!=id||z.GetOwner()!=owner||!Marked(z)||z.GetLong("vr_worldboss_world",0L)!=uid||z.GetInt("vr_worldboss_region",0)!=r||z.GetString("vr_worldboss_token","")!=token)continue;if(existing.GetHealth()>0f)continue;Ensure(existing,z);existing.GetComponent<RealmWorldBossActor>().deathAck=true;return true;}
  return false;
 }
 public static bool AwaitingDeathAck(Character c){var a=c?c.GetComponent<RealmWorldBossActor>():null;return a&&a.view&&a.view.IsValid()&&a.view.IsOwner()&&Marked(a.view.GetZDO())&&c.GetHealth()<=0f&&!a.deathAck;}
 /// <summary>
 /// Returning true lets OnDeath run. Unmarked characters always pass. A living boss is blocked.
 /// After the first release, later calls are blocked. Before an ack, the boss is held and a proof
 /// is queued.
 /// </summary>
 static bool BeforeNativeDeath(Character c){
  var view=c?c.GetComponent<ZNetView>():null;if(!view||!view.IsValid()||!view.IsOwner()||!Marked(view.GetZDO()))return true;
  if(c.GetHealth()>0f)return false;
  Ensure(c,view.GetZDO());var actor=c.GetComponent<RealmWorldBossActor>();actor.nativeDeathRequested=true;
  if(actor.nativeDeathReleased)return false;
  if(actor.deathAck){actor.nativeDeathReleased=true;return true;}
  actor.HoldDeadActor();actor.QueueProof();return false;
 }
}
/// <summary>
/// Server-only map from "region:token" to live boss ZDO ids. It decides whether a spawn may start
/// and whether a boss is proven absent.
/// </summary>
internal static class RealmWorldBossActorIndex {
 static readonly Dictionary<string,HashSet<ZDOID>> actors=new Dictionary<string,HashSet<ZDOID>>();
 static readonly Dictionary<ZDOID,string> reverse=new Dictionary<ZDOID,string>();
 /// <summary>
 /// These keys have a spawn in flight or lost a tagged ZDO to retagging. While a key is listed, new
 /// spawns and proofs of absence are refused.
 /// </summary>
 static readonly HashSet<string> uncertainEffects=new HashSet<string>();
 static ZDOMan manager,subscribed;static long world;static bool complete;
 /// <summary>
 /// For example, region 3 with token t gives "3:t".
 /// </summary>
 static string Key(int region,string token){return region+":"+token;}
 static bool Bound{get{return ZNet.instance&&ZNet.instance.IsServer()&&manager!=null&&manager==ZDOMan.instance&&world==ZNet.instance.GetWorldUID();}}
 internal static bool Ready{get{return complete&&Bound&&RealmCampObjectIndex.Ready;}}
 /// <summary>
 /// The destroy handler is re-subscribed only when the ZDOMan changes. Uncertainty survives a reset
 /// within the same world. The maps are cleared and the index stays not ready until Completed is
 /// called.
 /// </summary>
 internal static void Reset(long uid,ZDOMan current){if(subscribed!=current){if(subscribed!=null)subscribed.m_onZDODestroyed-=Destroyed;subscribed=current;if(subscribed!=null)subscribed.m_onZDODestroyed+=Destroyed;}if(world!=uid)uncertainEffects.Clear();world=uid;manager=current;complete=false;actors.Clear();reverse.Clear();}
 internal static void Completed(long uid,ZDOMan current){complete=uid==world&&current==manager&&Bound;}
 static void Forget(ZDOID id){string key;if(!reverse.TryGetValue(id,out key))return;reverse.Remove(id);HashSet<ZDOID> ids;if(actors.TryGetValue(key,out ids)){ids.Remove(id);if(ids.Count==0)actors.Remove(key);}}
 static void ForgetRetagged(ZDOID id){string key;if(reverse.TryGetValue(id,out key))uncertainEffects.Add(key);Forget(id);}
 /// <summary>
 /// Destruction forgets the id without marking the key uncertain. An exception drops complete, so
 /// Ready turns false.
 /// </summary>
 static void Destroyed(ZDO data){try{if(Bound&&data!=null)Forget(data.m_uid);}catch(Exception e){complete=false;Debug.LogError("World boss actor index invalidated: "+e.Message);}}
 internal static void Observed(ZDO data){
  if(!Bound||data==null)return;
  var region=data.GetInt("vr_worldboss_region",0);var token=data.GetString("vr_worldboss_token","");Guid guid;
  // The index requires the token to be a 32-digit GUID in "N" format. A ZDO that fails any check
  // is treated as retagged.
  if(data.GetInt("vr_worldboss_role",0)!=1||data.GetLong("vr_worldboss_world",0L)!=world||region<1||region>8||!Guid.TryParseExact(token,"N",out guid)){ForgetRetagged(data.m_uid);return;}
  var key=Key(region,token);string oldKey;if(reverse.TryGetValue(data.m_uid,out oldKey)&&oldKey!=key)ForgetRetagged(data.m_uid);
  HashSet<ZDOID> ids;if(!actors.TryGetValue(key,out ids)){ids=new HashSet<ZDOID>();actors[key]=ids;}
  // A valid observation confirms the key, which clears any spawn reservation on it.
  ids.Add(data.m_uid);reverse[data.m_uid]=key;uncertainEffects.Remove(key);
 }
 static bool MetadataKey(int hash){
  return hash=="vr_worldboss_role".GetStableHashCode()
   ||hash=="vr_worldboss_world".GetStableHashCode()
   ||hash=="vr_worldboss_region".GetStableHashCode()
   ||hash=="vr_worldboss_token".GetStableHashCode();
 }
 /// <summary>
 /// These postfixes feed Observed whenever one of the four marker fields is written through the
 /// int, long or string overloads of Set.
 /// </summary>
 [HarmonyPatch(typeof(ZDO),"Set",new Type[]{typeof(int),typeof(int),typeof(bool)})]private static class IntMetadataPatch{static void Postfix(ZDO __instance,int __0){if(MetadataKey(__0))Observed(__instance);}}
 [HarmonyPatch(typeof(ZDO),"Set",new Type[]{typeof(int),typeof(long)})]private static class LongMetadataPatch{static void Postfix(ZDO __instance,int __0){if(MetadataKey(__0))Observed(__instance);}}
 [HarmonyPatch(typeof(ZDO),"Set",new Type[]{typeof(int),typeof(string)})]private static class StringMetadataPatch{static void Postfix(ZDO __instance,int __0){if(MetadataKey(__0))Observed(__instance);}}
 internal static bool BeginSpawn(long uid,int region,string token){
  Guid guid;if(!Ready||uid!=world||region<1||region>8||!Guid.TryParseExact(token,"N",out guid))return false;
  // Returns false if the key is reserved or already has ids. Success reserves the key until
  // Observed sees the new ZDO.
  var key=Key(region,token);if(uncertainEffects.Contains(key))return false;HashSet<ZDOID> ids;if(actors.TryGetValue(key,out ids)&&ids.Count!=0)return false;
  uncertainEffects.Add(key);
  return true;
 }
 internal static WorldBossResolution Resolve(long uid,int region,string token){
  var r=new WorldBossResolution();Guid guid;if(!Ready||uid!=world||region<1||region>8||!Guid.TryParseExact(token,"N",out guid))return r;
  var key=Key(region,token);HashSet<ZDOID> ids;int live=0;ZDOID found=ZDOID.None;
  // An id whose ZDO is gone or no longer matches makes the result empty, as does a second live id.
  // Neither Actor nor ProvenAbsent is set in those cases.
  if(actors.TryGetValue(key,out ids))foreach(var id in ids){var z=manager.GetZDO(id);if(z==null||z.GetInt("vr_worldboss_role",0)!=1||z.GetLong("vr_worldboss_world",0L)!=uid||z.GetInt("vr_worldboss_region",0)!=region||z.GetString("vr_worldboss_token","")!=token)return r;found=id;if(++live>1)return r;}
  // Absence is proven only with no ids and no pending uncertainty on the key.
  if(live==1){r.Actor=found;return r;}if(!uncertainEffects.Contains(key))r.ProvenAbsent=true;
  return r;
 }
}

public sealed class RealmWorldBossAppearance:MonoBehaviour{
 internal static void Ensure(Character actor,ZDO data){
  // This runs only where a local player exists, skips camp bosses, and applies at most once per
  // actor.
  if(!Player.m_localPlayer||!actor||data==null||data.GetInt("vr_worldboss_role",0)!=1||data.GetInt("vr_camp_boss",0)!=0||actor.GetComponent<RealmWorldBossAppearance>())return;
  var region=data.GetInt("vr_worldboss_region",0);if(region<1||region>8)return;
  actor.gameObject.AddComponent<RealmWorldBossAppearance>().Apply(region);
 }
 void Apply(int region){
  var palette=new[]{new Color(.22f,1,.12f),new Color(.55f,.85f,1),new Color(.12f,.40f,.90f),new Color(1,.35f,.12f),new Color(.35f,.70f,.22f),new Color(.65f,.45f,1),new Color(.15f,.80f,.65f),new Color(.65f,.15f,.28f)};
  // The palette is indexed by region minus one, so region 1 takes the first color.
  var c=palette[region-1];var count=0;
  foreach(var renderer in GetComponentsInChildren<Renderer>(true)){
   if(renderer is ParticleSystemRenderer)continue;var materials=renderer.sharedMaterials;
   // Per-slot property blocks tint only this instance and leave the shared materials untouched.
   for(var i=0;i<materials.Length;i++){var m=materials[i];if(!m)continue;var pb=new MaterialPropertyBlock();renderer.GetPropertyBlock(pb,i);var changed=false;
    // Each color moves 45% toward the region color and keeps its alpha. For example, white (1,1,1)
    // with region 1 gives about (0.649, 1, 0.604).
    foreach(var colorProperty in new[]{"_Color","_TintColor"}){if(!m.HasProperty(colorProperty))continue;var current=m.GetColor(colorProperty);var blended=Color.Lerp(current,new Color(c.r,c.g,c.b,current.a),.45f);pb.SetColor(colorProperty,blended);changed=true;}
    // Emission becomes the region color scaled by the old emission's brightest channel. Zero
    // emission is left alone.
    if(m.HasProperty("_EmissionColor")){var e=m.GetColor("_EmissionColor");if(e.maxColorComponent>0){pb.SetColor("_EmissionColor",c*e.maxColorComponent);changed=true;}}
    if(changed){renderer.SetPropertyBlock(pb,i);count++;}
   }
  }
  Debug.Log("Realm finale appearance: region="+region+" materials="+count+"; instance-only tint, no size/collider or camp Custode changes");
 }
}
public sealed class RealmWorldBossDeathProof{
 public readonly long World,Owner;public readonly int Region;public readonly string Token;public readonly ZDOID Actor;
 public RealmWorldBossDeathProof(long world,int region,string token,ZDOID actor,long owner){World=world;Region=region;Token=token;Actor=actor;Owner=owner;}
 /// <summary>
 /// The same ranges as the boss markers apply, plus a real actor id and a nonzero owner.
 /// </summary>
 internal bool Valid{get{return World!=0&&Region>=1&&Region<=8&&!string.IsNullOrEmpty(Token)&&Token.Length<=64&&Actor!=ZDOID.None&&Owner!=0;}}
 internal string Key{get{return Region+":"+Token+":"+Actor;}}
 /// <summary>
 /// Layout is version 1, then world, region, token, actor and owner. Read must consume the fields
 /// in this order.
 /// </summary>
 public void Write(ZPackage p){p.Write(1);p.Write(World);p.Write(Region);p.Write(Token);p.Write(Actor);p.Write(Owner);}
 /// <summary>
 /// An unknown version or a proof that fails Valid throws rather than returning a partial object.
 /// </summary>
 public static RealmWorldBossDeathProof Read(ZPackage p){if(p.ReadInt()!=1)throw new InvalidDataException("Unknown death proof protocol");var x=new RealmWorldBossDeathProof(p.ReadLong(),p.ReadInt(),p.ReadString(),p.ReadZDOID(),p.ReadLong());if(!x.Valid)throw new InvalidDataException("Invalid death proof");return x;}
}
}
