/*
 * Coordinates spawning six allied guards per friendly settlement or outpost between a client near
 * the site and the server. A client's Note sends a throttled request, and the server answers with
 * ready or with a grant carrying a random token and a six-bit mask of missing slots. The client's
 * Build coroutine spawns those guards on ground-floor and perimeter spots from GroundPlan and acks
 * their ZDO ids. The server's Update checks the ids every two seconds and commits the key to a
 * per-world config file, and all state resets when the world UID changes.
 */
using System.Collections; using System.Collections.Generic; using BepInEx; using BepInEx.Configuration; using HarmonyLib; using UnityEngine;
namespace ValhallaRealms {
public sealed class RealmGarrison:MonoBehaviour{
 private const string Rpc="Valhalla_Garrison_v1";
 static RealmGarrison instance;
 sealed class Plan{public float Until;public List<Vector3> Inside=new();public List<Vector3> Outside=new();}
 static readonly Dictionary<int,Plan> plans=new();
 /// <summary>
 /// A cached plan is reused for 10 s even when it failed, so repeated calls rescan at most that
 /// often. Otherwise this site's floor pieces are gathered, and the outside radius grows to the
 /// farthest floor's larger axis offset from center plus 8 m, never below 24 m.
 /// </summary>
 internal static bool GroundPlan(int key,int kind,Vector3 center,out List<Vector3> inside,out List<Vector3> outside)
 {if(plans.TryGetValue(key,out var p)&&Time.unscaledTime<p.Until){inside=p.Inside;outside=p.Outside;return inside.Count>=3&&outside.Count>=3;}inside=new();outside=new();
  ZNetView[] views=Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);var list=new List<ZNetView>();float roof=float.MaxValue,rOut=24f;int mask=LayerMask.GetMask("terrain","piece","static_solid","Default");foreach(var v in views){if(!FloorOf(v,key,kind))continue;list.Add(v);Vector3 g=v.transform.position;rOut=Mathf.Max(rOut,Mathf.Max(Mathf.Abs(g.x-center.x),Mathf.Abs(g.z-center.z))+8f);}
  // Floors are visited lowest first, with nearer ones breaking ties; after the first accepted
  // spot, floors more than 1.2 m above that floor are skipped, keeping inside spots on one level.
  list.Sort((a,b)=>{int h=a.transform.position.y.CompareTo(b.transform.position.y);return h!=0?h:(a.transform.position-center).sqrMagnitude.CompareTo((b.transform.position-center).sqrMagnitude);});
  foreach(var seed in list){if(inside.Count>=3)break;if(roof<float.MaxValue&&seed.transform.position.y>roof+1.2f)continue;Vector3[] probes={Vector3.zero,Vector3.right*.6f,Vector3.left*.6f,Vector3.forward*.6f,Vector3.back*.6f};foreach(var offset in probes)
   {Vector3 probe=seed.transform.position+offset;
    // A probe counts only if a downward ray hits a fairly level surface of this site's floor, the
    // point is not below terrain, a standing-size capsule there is clear, and it lies at least 2.5
    // m from earlier spots.
    if(!Physics.Raycast(probe+Vector3.up*1.2f,Vector3.down,out var hit,3f,LayerMask.GetMask("piece"),QueryTriggerInteraction.Ignore))continue;
    if(hit.normal.y<.7f)continue;
    if(!FloorOf(hit.collider.GetComponentInParent<ZNetView>(),key,kind))continue;
    Vector3 at=hit.point+Vector3.up*.12f;float ground;if(!ZoneSystem.instance.GetGroundHeight(at,out ground)||at.y<ground-.1f)continue;
    if(Physics.CheckCapsule(at+Vector3.up*.50f,at+Vector3.up*1.25f,.28f,mask,QueryTriggerInteraction.Ignore))continue;
    bool far=true;foreach(var old in inside)if(Vector3.Distance(old,at)<2.5f)far=false;if(!far)continue;
    if(roof==float.MaxValue)roof=seed.transform.position.y;inside.Add(at);if(inside.Count==3)break;}}
  if(RealmTerrain.Region(center.x,center.z)==0&&WorldGenerator.instance.GetBiome(center)==Heightmap.Biome.Ocean)outside.AddRange(inside);
  // The angle order visits the four cardinal directions first, then those shifted by pi/8, pi/4
  // and 3pi/8, on a radius capped at 90 m; up to four clear spots at least 8 m apart are kept.
  for(int i=0;i<16&&outside.Count<4;i++){float a=((i%4)*4+i/4)*Mathf.PI/8f;Vector3 at=center+new Vector3(Mathf.Sin(a)*Mathf.Min(90f,rOut),0,Mathf.Cos(a)*Mathf.Min(90f,rOut));
   if(!ZoneSystem.instance.IsZoneLoaded(at)||!ZoneSystem.instance.GetGroundHeight(at,out float ground)||ground<32f)continue;at.y=ground+.30f;if(Physics.CheckCapsule(at+Vector3.up*.5f,at+Vector3.up*1.4f,.3f,mask,QueryTriggerInteraction.Ignore))continue;
   bool far=true;foreach(var old in outside)if(Vector3.Distance(old,at)<8f)far=false;if(far)outside.Add(at);}
  plans[key]=new Plan{Until=Time.unscaledTime+10f,Inside=inside,Outside=outside};return inside.Count>=3&&outside.Count>=3;}
 /// <summary>
 /// Server-side record of an issued grant; Objects stays null until the client's ack, and Mask
 /// holds the bits of slots 0 to 5 to spawn.
 /// </summary>
 sealed class Grant{public long Peer;public int Token,Kind,X,Z,Key,Region,Mask;public Vector3 Point;public string Name;public float Until;public List<ZDOID> Objects;}
 ZRoutedRpc rpc;long world;ConfigFile file;
 /// <summary>
 /// queried is the client's per-key request cooldown, retry the server's back-off and complete the
 /// keys whose guards are committed; existing holds per-key bitmasks of guard slots found in ZDOs,
 /// and used the tokens a client has already built for.
 /// </summary>
 readonly Dictionary<int,float> queried=new(),retry=new();readonly HashSet<int> complete=new();
 readonly Dictionary<int,Grant> grants=new();readonly Dictionary<int,int> existing=new();readonly HashSet<int> used=new();
 float next;
 static long Server(){if(ZNet.instance.IsServer())return ZNet.GetUID();ZNetPeer p=ZNet.instance.GetServerPeer();return p!=null?p.m_uid:0;}
 void Awake(){instance=this;}
 /// <summary>
 /// Kind 0 is a settlement numbered 1 to 8 whose key is 100000 plus its number; any other kind is
 /// looked up as an outpost.
 /// </summary>
 static bool Resolve(int kind,int x,int z,out int key,out int region,out Vector3 point,out string name)
 {if(kind==0){key=100000+x;region=x;point=x>=1&&x<=8?RealmSettlements.Center(x):Vector3.zero;name=x>=1&&x<=8?RealmSettlements.Names[x-1]:"";return x>=1&&x<=8&&RealmSettlements.Ready(x);}
  return RealmOutposts.FriendlySite(x,z,out key,out region,out point,out name);}
 /// <summary>
 /// Always forwards to RealmAlliedMounts, then requests at most once per 10 s per key unless the
 /// key is already complete.
 /// </summary>
 internal static void Note(int kind,int x,int z)
 {RealmAlliedMounts.Note(kind,x,z);if(!instance||instance.rpc==null||!Player.m_localPlayer||!Resolve(kind,x,z,out int key,out _,out _,out _)||instance.complete.Contains(key))return;
  if(instance.queried.TryGetValue(key,out float wait)&&Time.unscaledTime<wait)return;instance.queried[key]=Time.unscaledTime+10f;
  ZPackage p=new();p.Write("request");p.Write(kind);p.Write(x);p.Write(z);instance.rpc.InvokeRoutedRPC(Server(),Rpc,p);}
 void Update()
 {if(!RealmContent.InWorld()){world=0;return;}if(rpc!=ZRoutedRpc.instance){rpc=ZRoutedRpc.instance;rpc.Register<ZPackage>(Rpc,Packet);}
  // On a new world the server reloads completed keys from the Ready section and rebuilds slot
  // masks from every loaded ZDO with a garrison key and slot 0 to 5.
  if(world!=ZNet.instance.GetWorldUID()){world=ZNet.instance.GetWorldUID();plans.Clear();queried.Clear();grants.Clear();retry.Clear();complete.Clear();existing.Clear();used.Clear();
   if(ZNet.instance.IsServer()){file=new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath,"ValhallaGarrisons-"+world+".cfg"),true);foreach(var d in new List<ConfigDefinition>(RealmPersistedConfig.Definitions(file))){if(d.Section=="Ready"&&file.Bind<bool>("Ready",d.Key,false).Value&&int.TryParse(d.Key,out int k))complete.Add(k);}
    var field=AccessTools.Field(typeof(ZDOMan),"m_objectsByID");var objs=(Dictionary<ZDOID,ZDO>)field.GetValue(ZDOMan.instance);foreach(var z in objs.Values){int key=z.GetInt("vr_garrison"),slot=z.GetInt("vr_guard_slot",-1);if(key!=0&&slot>=0&&slot<6){existing.TryGetValue(key,out int had);existing[key]=had|(1<<slot);}}}}
  if(!ZNet.instance.IsServer()||Time.unscaledTime<next)return;next=Time.unscaledTime+2f;
  List<int> finished=new();
  // A grant commits only when every acked id resolves to a ZDO with this key and token, a slot
  // inside the mask, no slot twice, and all slots together equal the mask; otherwise it waits for
  // its deadline, then backs off 60 s.
  foreach(var g in grants.Values)
  {if(g.Objects!=null){bool ok=true;int seen=0;foreach(ZDOID id in g.Objects){ZDO z=ZDOMan.instance.GetZDO(id);int slot=z==null?-1:z.GetInt("vr_guard_slot",-1);if(z==null||z.GetInt("vr_garrison")!=g.Key||z.GetInt("vr_guard_token")!=g.Token||slot<0||slot>5||(seen&(1<<slot))!=0||(g.Mask&(1<<slot))==0){ok=false;break;}seen|=1<<slot;}
    if(ok&&seen==g.Mask){existing.TryGetValue(g.Key,out int had);existing[g.Key]=had|seen;complete.Add(g.Key);file.Bind<bool>("Ready",g.Key.ToString(),false).Value=true;file.Save();
     ZPackage ready=new();ready.Write("ready");ready.Write(g.Key);rpc.InvokeRoutedRPC(g.Peer,Rpc,ready);finished.Add(g.Key);Debug.Log("Valhalla allied garrison committed: "+g.Name+"; 3 inside + 3 outside slots, no login duplication");continue;}}
   if(Time.unscaledTime>g.Until){finished.Add(g.Key);retry[g.Key]=Time.unscaledTime+60f;Debug.LogWarning("Allied guard grant postponed, key="+g.Key);}}
  foreach(int k in finished)grants.Remove(k);}
 internal static void RotationReset(int key)
 {plans.Remove(key);if(!instance)return;instance.complete.Remove(key);instance.existing.Remove(key);instance.queried.Remove(key);instance.retry.Remove(key);instance.grants.Remove(key);if(instance.file!=null&&ZNet.instance.IsServer()){instance.file.Bind<bool>("Ready",key.ToString(),false).Value=false;instance.file.Save();}}
 /// <summary>
 /// Rebuilds the key's mask from ZDOs regardless of token, so a retry after back-off counts guards
 /// left by an earlier uncommitted grant.
 /// </summary>
 void RecoverSlots(int key)
 {var field=AccessTools.Field(typeof(ZDOMan),"m_objectsByID");var objs=(Dictionary<ZDOID,ZDO>)field.GetValue(ZDOMan.instance);int mask=0;foreach(var z in objs.Values)if(z.GetInt("vr_garrison")==key){int slot=z.GetInt("vr_guard_slot",-1);if(slot>=0&&slot<6)mask|=1<<slot;}existing[key]=mask;}
 void Packet(long sender,ZPackage p)
 {try{if(!RealmContent.InWorld())return;string kind=p.ReadString();
  if(kind=="ready"){if(sender==Server())complete.Add(p.ReadInt());return;}
  int siteKind=p.ReadInt(),x=p.ReadInt(),z=p.ReadInt();if(!Resolve(siteKind,x,z,out int key,out int region,out Vector3 point,out string name))return;
  // The client builds only for the server's grant, within 220 m of the site, with a mask of at
  // most six bits and a token it has not seen before.
  if(kind=="grant"){if(sender!=Server()||!Player.m_localPlayer||Vector3.Distance(Player.m_localPlayer.transform.position,point)>220f)return;int token=p.ReadInt(),mask=p.ReadInt();if(mask<0||mask>63||!used.Add(token))return;StartCoroutine(Build(new Grant{Kind=siteKind,X=x,Z=z,Key=key,Region=region,Point=point,Name=name,Token=token,Mask=mask}));return;}
  if(!ZNet.instance.IsServer()||!RealmContent.PeerReady(sender))return;
  // The requester's character, or its reference position when no character ZDO exists, must be
  // within 220 m of the site. The host has no peer entry and uses its local player.
  ZNetPeer peer=ZNet.instance.GetPeer(sender);if(peer==null&&(sender!=ZNet.GetUID()||!Player.m_localPlayer))return;ZDO pz=peer==null?null:ZDOMan.instance.GetZDO(peer.m_characterID);if(Vector3.Distance(pz!=null?pz.GetPosition():peer!=null?peer.m_refPos:Player.m_localPlayer.transform.position,point)>220f)return;
  if(kind=="request")
  {if(complete.Contains(key)){ZPackage ready=new();ready.Write("ready");ready.Write(key);rpc.InvokeRoutedRPC(sender,Rpc,ready);return;}
   if(grants.ContainsKey(key)||retry.TryGetValue(key,out float wait)&&Time.unscaledTime<wait)return;
   // Example: slots 0 and 2 exist, so mask is 5 and the grant asks for 63&~5 = 58, slots 1, 3, 4
   // and 5; a full mask of 63 marks the key complete without a grant.
   if(retry.ContainsKey(key))RecoverSlots(key);existing.TryGetValue(key,out int mask);
   if(mask==63){complete.Add(key);file.Bind<bool>("Ready",key.ToString(),false).Value=true;file.Save();return;}
   var grant=new Grant{Peer=sender,Kind=siteKind,X=x,Z=z,Key=key,Region=region,Point=point,Name=name,Token=Random.Range(1,int.MaxValue),Mask=63&~mask,Until=Time.unscaledTime+100f};
   grants[key]=grant;
   ZPackage g=new();g.Write("grant");g.Write(siteKind);g.Write(x);g.Write(z);g.Write(grant.Token);g.Write(grant.Mask);
   rpc.InvokeRoutedRPC(sender,Rpc,g);return;}
  if(kind=="ack")
  {int token=p.ReadInt(),count=p.ReadInt();if(!grants.TryGetValue(key,out var g)||g.Peer!=sender||g.Token!=token||g.Objects!=null||count<0||count>6)return;
   if(count==0){grants.Remove(key);retry[key]=Time.unscaledTime+60f;return;}
   g.Objects=new List<ZDOID>();for(int i=0;i<count;i++)g.Objects.Add(p.ReadZDOID());g.Until=Time.unscaledTime+30f;}
 }catch(System.Exception e){Debug.LogWarning("Allied garrison packet: "+e.Message);}
 }
 static bool FloorOf(ZNetView view,int key,int kind)
 {if(!view||!view.IsValid()||!view.GetComponent<Piece>()||view.name.IndexOf("floor",System.StringComparison.OrdinalIgnoreCase)<0)return false;
  var z=view.GetZDO();return (kind==0?z.GetInt("vr_village")+100000:z.GetInt("vr_outpost"))==key;}
 /// <summary>
 /// Guards spawn only if GroundPlan found three inside and three outside spots; slots 0 to 2 use
 /// inside spots and 3 to 5 outside ones, at index slot mod 3.
 /// </summary>
 IEnumerator Build(Grant grant)
 {var mine=new List<ZDOID>();bool ready=GroundPlan(grant.Key,grant.Kind,grant.Point,out var inside,out var outside);var prefab=ZNetScene.instance.GetPrefab("Dverger");if(!ready)Debug.LogWarning("Allied ground-floor plan postponed: key="+grant.Key+" inside="+inside.Count+" outside="+outside.Count);
 if(ready&&prefab)for(int i=0;i<6;i++)
  {if((grant.Mask&1<<i)==0)continue;var spots=i<3?inside:outside;Vector3 at=spots[i%3];var obj=Object.Instantiate(prefab,at,Quaternion.identity);var view=obj.GetComponent<ZNetView>();var character=obj.GetComponent<Character>();if(!view||!view.IsValid()||!character){if(obj)ZNetScene.instance.Destroy(obj);continue;}
   // Key, slot and token are what the server checks; the three-stop route starts at the guard's
   // own spot and wraps around its spot list.
   ZDO z=view.GetZDO();z.Set("vr_garrison",grant.Key);z.Set("vr_guard_slot",i);z.Set("vr_guard_token",grant.Token);z.Set("vr_guard_kind",grant.Kind);z.Set("vr_guard_center",grant.Point);z.Set("vr_region",grant.Region);z.Set("vr_kind",(int)RealmKind.Guard);z.Set("vr_name",(i<3?"Guardia interna di ":"Sentinella di ronda di ")+grant.Name);for(int stop=0;stop<3;stop++)z.Set("vr_guard_route"+stop,spots[(i+stop)%spots.Count]);RealmDifficulty.Apply(z,(int)RealmKind.Guard,1);RealmDifficulty.Initialize(character,z);
   obj.AddComponent<RealmCreature>();obj.AddComponent<RealmGuardPatrol>();
   mine.Add(z.m_uid);yield return null;}
 int expected=0;for(int i=0;i<6;i++)if((grant.Mask&1<<i)!=0)expected++;
 // A partial spawn is destroyed and the ack still goes out with zero ids, so the server backs off
 // instead of waiting out the grant.
 if(mine.Count!=expected){foreach(ZDOID id in mine){var obj=ZNetScene.instance.FindInstance(id);if(obj)ZNetScene.instance.Destroy(obj);}mine.Clear();}
 var p=new ZPackage();p.Write("ack");p.Write(grant.Kind);p.Write(grant.X);p.Write(grant.Z);p.Write(grant.Token);p.Write(mine.Count);foreach(ZDOID id in mine)p.Write(id);rpc.InvokeRoutedRPC(Server(),Rpc,p);
}
}}
