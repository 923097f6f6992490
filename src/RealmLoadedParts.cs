/*
 * Keeps a per-realm registry of loaded network views whose ZDOs carry arena realm and part tags.
 * It confirms that every expected part of a bound arena is loaded exactly once with matching tags,
 * ZDO and transform. Harmony patches on ZNetScene and ZNetView lifecycle feed Observe and Forget,
 * and Bind records the anchor and bounds that the validation queries compare against. Every public
 * entry first runs Context, which enforces the thread recorded at scene Awake and wipes the
 * registry when the scene, ZDO manager or world UID changes. The rest of the file moves a
 * dedicated server's focus toward an arena near a ready peer for two-second spans, caps damage per
 * 1.5-second window, and picks guard prefabs and names by region.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using UnityEngine;
namespace ValhallaRealms{
public static class RealmHelLoadedParts{
 /// <summary>
 /// The first three constants are ZDO int keys read from each view; Source must equal
 /// RealmContent.HelSourceHash, ignoring case, or Context fails.
 /// </summary>
 const string Region="vr_worldboss_arena_region",Version="vr_worldboss_arena_version",Part="vr_worldboss_arena_part",Source="83254c951cf6609e92d08fd1a3fc07241c893d0f4fb8cb5aa1076bd8887e0906";
 /// <summary>
 /// Must be assigned and return true for full validation to pass; while null, every arena check
 /// returns false.
 /// </summary>
 public static Func<bool> ValidationAuthorized;
 /// <summary>
 /// Keyed by the ZNetView's Unity instance ID, which is also what Slots stores.
 /// </summary>
 static readonly Dictionary<int,Item> instances=new Dictionary<int,Item>();
 /// <summary>
 /// Slot i holds realm i+1, so only realms 1 to 8 are tracked.
 /// </summary>
 static readonly Arena[] arenas=new Arena[8];
 static HashSet<int> expected;
 static ZNetScene scene;static ZDOMan manager;static long world;static int thread;
 sealed class Item{public ZNetView View;public int Instance,Realm,Part,Version;public ZDOID ID;}
 sealed class Arena{
  public Vector3 Anchor;public Bounds Bounds;public long Epoch,Generation;public bool Bound;
  /// <summary>
  /// Generation increases on every change; Checked is reused only while both CheckedFrame and
  /// CheckedGeneration still match.
  /// </summary>
  public long CheckedGeneration;public int CheckedFrame=-1;public bool Checked;
  /// <summary>
  /// Maps a part index to the instance keys claiming it; a set with more than one key counts as a
  /// duplicate part.
  /// </summary>
  public readonly Dictionary<int,HashSet<int>> Slots=new Dictionary<int,HashSet<int>>();
 }
 public static string LastFailure{get;private set;}
 static bool Finite(float n){return !float.IsNaN(n)&&!float.IsInfinity(n);}
 static bool Finite(Vector3 p){return Finite(p.x)&&Finite(p.y)&&Finite(p.z);}
 static bool Finite(Bounds b){return Finite(b.center)&&Finite(b.size)&&b.size.x>0&&b.size.y>0&&b.size.z>0;}
 /// <summary>
 /// A squared distance of 0.000001 means the points may differ by at most 0.001 units.
 /// </summary>
 static bool Same(Vector3 a,Vector3 b){return Finite(a)&&Finite(b)&&((a-b).sqrMagnitude<=0.000001f);}
 static bool Same(Bounds a,Bounds b){return Same(a.center,b.center)&&Same(a.size,b.size);}
 static bool Realm(int r){return r>=1&&r<=8;}
 /// <summary>
 /// Returns false so failures can be written as return No(...) while still recording the reason.
 /// </summary>
 static bool No(string reason){LastFailure=reason;return false;}
 static void Clear(){
  instances.Clear();
  // Fresh Arena objects drop Bound state, slots and the validation cache together.
  for(int i=0;i<8;i++)arenas[i]=new Arena();
  expected=null;world=0;manager=null;scene=null;
 }
 static bool Context(){
  // thread stays 0 until a ZNetScene Awake has run, so nothing registers before that.
  if(thread==0||Thread.CurrentThread.ManagedThreadId!=thread)return No("Loaded registry requires the Unity thread");
  if(!ZNet.instance||!ZNetScene.instance||ZDOMan.instance==null)return No("Native world unavailable");
  var uid=ZNet.instance.GetWorldUID();
  // Clear nulls scene and manager, so the current instances are stored only after it runs.
  if(!ReferenceEquals(scene,ZNetScene.instance)||!ReferenceEquals(manager,ZDOMan.instance)||world!=uid){
   Clear();scene=ZNetScene.instance;manager=ZDOMan.instance;world=uid;
  }
  if(!string.Equals(Source,RealmContent.HelSourceHash,StringComparison.OrdinalIgnoreCase))return No("Unsupported Hel source hash");
  if(expected==null){
   expected=new HashSet<int>(RealmHelArenaGeometry.PartIndices);
   // Comparing the count catches repeated indices in PartIndices; expected stays null, so the next
   // call rebuilds and rechecks it.
   if(expected.Count!=RealmHelArenaGeometry.ExpectedPartCount){expected=null;return No("Hel original-part set mismatch");}
  }
  return true;
 }
 /// <summary>
 /// CheckedFrame -1 forces the next validation to run in full, even within the same frame.
 /// </summary>
 static void Changed(Arena a){a.Generation++;a.Checked=false;a.CheckedFrame=-1;}
 static void Forget(int key){
  Item item;
  if(!instances.TryGetValue(key,out item))return;
  instances.Remove(key);
  if(!Realm(item.Realm))return;
  var a=arenas[item.Realm-1];
  HashSet<int> set;
  if(a.Slots.TryGetValue(item.Part,out set)){
   set.Remove(key);
   // Empty sets are removed so Slots.Count equals the number of distinct occupied part indices.
   if(set.Count==0)a.Slots.Remove(item.Part);
  }
  Changed(a);
 }
 public static void NotePart(ZDO data){
  if(!Context()||data==null)return;
  GameObject instance=scene.FindInstance(data.m_uid);
  if(instance){
   var view=instance.GetComponent<ZNetView>();
   // Observes only when the found object's view holds this exact ZDO instance.
   if(view&&view.IsValid()&&ReferenceEquals(view.GetZDO(),data))Observe(view);
  }
 }
 public static void Observe(ZNetView view){
  if(!Context()||!view)return;
  int key=view.GetInstanceID();
  // A view that is no longer valid loses its record instead of being re-read.
  if(!view.IsValid()){Forget(key);return;}
  ZDO data=view.GetZDO();
  int realm=data.GetInt(Region),part=data.GetInt(Part),version=data.GetInt(Version);
  Item existing;
  // Unchanged tags and identity still bump the arena generation, so a rescale or a repeated Awake
  // forces revalidation.
  if(instances.TryGetValue(key,out existing)&&existing.ID==data.m_uid&&existing.Realm==realm&&existing.Part==part&&existing.Version==version&&ReferenceEquals(existing.View,view)){
   Changed(arenas[realm-1]);return;
  }
  // Changed tags move the view: the old slot is released first, and a realm outside 1 to 8 leaves
  // it untracked.
  Forget(key);
  if(!Realm(realm)){return;}
  var item=new Item{View=view,Instance=key,ID=data.m_uid,Realm=realm,Part=part,Version=version};
  instances.Add(key,item);
  var a=arenas[realm-1];
  HashSet<int> set;
  if(!a.Slots.TryGetValue(part,out set)){set=new HashSet<int>();a.Slots.Add(part,set);}
  set.Add(key);
  Changed(a);
 }
 public static bool Bind(long uid,int realm,Vector3 anchor,Bounds measuredBounds,long realmEpoch){
  if(!Context()||uid!=world||!Realm(realm)||!Finite(anchor)||!Finite(measuredBounds)||realmEpoch<0)return No("Invalid loaded-arena binding");
  var a=arenas[realm-1];
  if(a.Bound){
   if(realmEpoch<a.Epoch)return No("Stale loaded-arena epoch");
   // At the same epoch, identical geometry returns true without bumping the generation; different
   // geometry fails. A newer epoch falls through and replaces it.
   if(realmEpoch==a.Epoch)return Same(anchor,a.Anchor)&&Same(measuredBounds,a.Bounds)||No("Conflicting geometry for same realm epoch");
  }
  a.Anchor=anchor;a.Bounds=measuredBounds;a.Epoch=realmEpoch;a.Bound=true;Changed(a);
  return true;
 }
 public static void Unbind(long uid,int realm){
  if(!Context()||uid!=world||!Realm(realm))return;
  // Slots remain registered; only Bound is cleared, which makes validation fail until the next
  // Bind.
  var a=arenas[realm-1];a.Bound=false;Changed(a);
 }
 static bool ItemMatches(Item item,int realm,int part,Vector3 anchor){
  var view=item.View;
  if(view==null||!view.gameObject.activeInHierarchy||!view.IsValid()||item.Realm!=realm||item.Part!=part||item.Version!=RealmContent.HelArenaVersion)return false;
  var data=view.GetZDO();
  // The ZDO must still be the one ZDOMan holds under the recorded ID, carry the same realm tag,
  // and have creator 0.
  if(data==null||data.m_uid==ZDOID.None||data.m_uid!=item.ID||!ReferenceEquals(manager.GetZDO(item.ID),data)||data.GetInt(Region)!=realm||data.GetLong("creator")!=0)return false;
  if(!RealmHelArenaGeometry.MatchesPart(data,part,anchor))return false;
  var t=view.transform;
  var scale=data.GetVec3(ZDOVars.s_scaleHash,Vector3.one);
  // Local scale is compared to the ZDO scale, so a parent whose scale differs from one would
  // distort the world size.
  if(t.parent&&(!Finite(t.parent.lossyScale)||(t.parent.lossyScale-Vector3.one).sqrMagnitude>0.000001f))return false;
  // Tolerances are 0.1 units of position (squared 0.01), 0.1 degrees of rotation and 0.01 of scale
  // per axis (squared 0.0001).
  return Finite(t.position)&&Finite(t.localScale)&&(t.position-data.GetPosition()).sqrMagnitude<=0.01f&&Quaternion.Angle(t.rotation,data.GetRotation())<=0.1f&&(t.localScale-scale).sqrMagnitude<=0.0001f;
 }
 public static bool AllPartsLoadedAndValidated(long uid,int realm,Vector3 anchor,Bounds bounds){
  try{
   if(!Context()||ValidationAuthorized==null||!ValidationAuthorized()||uid!=world||!Realm(realm)||!Finite(anchor)||!Finite(bounds))return false;
   var a=arenas[realm-1];if(!a.Bound||!Same(anchor,a.Anchor)||!Same(bounds,a.Bounds))return No("Loaded arena not bound to authenticated geometry");
   // Catalog local bounds are shifted by the anchor, e.g. local center (0,5,0) with anchor
   // (100,0,200) gives (100,5,200), and must equal the supplied bounds.
   var measured=RealmHelArenaGeometry.LocalBounds;measured.center+=anchor;if(!Same(measured,bounds))return No("Catalog bounds do not match current native measured footprint");
   if(a.CheckedFrame==Time.frameCount&&a.CheckedGeneration==a.Generation)return a.Checked;
   // The stamp is set before checking, so a failure stays cached as false until the generation
   // changes or a new frame starts.
   a.CheckedFrame=Time.frameCount;a.CheckedGeneration=a.Generation;a.Checked=false;
   if(a.Slots.Count!=RealmHelArenaGeometry.ExpectedPartCount)return No("Missing or extra loaded Hel slots");
   foreach(var slot in expected){
    HashSet<int> set;if(!a.Slots.TryGetValue(slot,out set)||set.Count!=1)return No("Missing or duplicate loaded Hel part");
    // The set holds exactly one key here, so the loop just extracts it.
    int instance=0;foreach(int key in set)instance=key;Item item;
    if(!instances.TryGetValue(instance,out item)||!ItemMatches(item,realm,slot,anchor))return No("Loaded part prefab/tags/transform/native instance mismatch");
   }
   a.Checked=true;LastFailure=null;return true;
  }catch(Exception e){return No(e.Message);}
 }
 public static bool IsValidatedArenaPart(long uid,int realm,ZDO data){
  try{
   if(!Context()||uid!=world||!Realm(realm)||data==null)return false;
   // A single part counts as validated only after the whole arena passes with its bound geometry.
   var a=arenas[realm-1];if(!a.Bound||!AllPartsLoadedAndValidated(uid,realm,a.Anchor,a.Bounds))return false;
   int slot=data.GetInt(Part);HashSet<int> set;
   if(!expected.Contains(slot)||!a.Slots.TryGetValue(slot,out set)||set.Count!=1)return false;
   // The ZDO passed in must be the same object the registered view holds.
   foreach(int key in set){Item item;if(!instances.TryGetValue(key,out item)||item.ID!=data.m_uid||!ItemMatches(item,realm,slot,a.Anchor)||!ReferenceEquals(item.View.GetZDO(),data))return false;}
   return true;
  }catch(Exception e){return No(e.Message);}
 }
 /// <summary>
 /// Records the Unity thread that every later registry call must run on, and starts from empty
 /// state.
 /// </summary>
 [HarmonyPatch(typeof(ZNetScene),"Awake")]static class BeginScene{static void Prefix(){thread=Thread.CurrentThread.ManagedThreadId;Clear();}}
 [HarmonyPatch(typeof(ZNetScene),"OnDestroy")]static class EndScene{static void Prefix(){if(thread!=0&&Thread.CurrentThread.ManagedThreadId==thread)Clear();}}
 /// <summary>
 /// Any exception while observing a newly awakened view wipes the registry and keeps the message.
 /// </summary>
 [HarmonyPatch(typeof(ZNetView),"Awake")]
 static class Loaded{static void Postfix(ZNetView __instance){try{Observe(__instance);}catch(Exception e){LastFailure=e.Message;Clear();}}}
 /// <summary>
 /// Destroyed views are dropped only on the recorded thread.
 /// </summary>
 [HarmonyPatch(typeof(ZNetView),"OnDestroy")]
 static class Unloaded{static void Prefix(ZNetView __instance){if(thread==0||Thread.CurrentThread.ManagedThreadId!=thread||!__instance)return;Forget(__instance.GetInstanceID());}}
 [HarmonyPatch(typeof(ZNetView),"SetLocalScale")]
 static class Rescaled{static void Postfix(ZNetView __instance){try{Observe(__instance);}catch(Exception e){LastFailure=e.Message;Clear();}}}
}
internal static class RealmHelServerFocus{
 /// <summary>
 /// bound, world and until together decide whether the stored focus point and footprint still
 /// apply.
 /// </summary>
 static ZNet bound;static long world;static Vector3 point;static float until;static Bounds footprint;
 /// <summary>
 /// Focus expires two seconds after the last successful refresh, or when the ZNet instance or world
 /// changes.
 /// </summary>
 static bool Active=>bound&&bound==ZNet.instance&&bound.IsServer()&&bound.IsDedicated()&&Time.unscaledTime<until&&bound.GetWorldUID()==world;
 internal static void Refresh(bool authorized){
  var net=ZNet.instance;
  if(!authorized||!net||!net.IsServer()||!net.IsDedicated()){bound=null;return;}
  foreach(var peer in net.GetPeers()){
   if(!RealmContent.PeerReady(peer.m_uid))continue;
   // The first proposal within 180 units horizontally of a ready peer wins. Expand adds to the
   // total size, so each side grows by one ProtectionMargin. The point keeps the peer's height.
   for(int i=0;i<RealmHelArenaProposals.Count;i++){var p=RealmHelArenaProposals.Get(i);if(new Vector2(peer.m_refPos.x-p.X,peer.m_refPos.z-p.Z).sqrMagnitude<180f*180f){
    bound=net;world=net.GetWorldUID();footprint=RealmHelArenaGeometry.LocalBounds;footprint.center+=new Vector3(p.X,0,p.Z);footprint.Expand(RealmHelArenaGeometry.ProtectionMargin*2f);var c=footprint.center;point=new Vector3(c.x,peer.m_refPos.y,c.z);until=Time.unscaledTime+2f;return;
   }}
  }
  bound=null;
 }
 internal static void RefreshGround(bool authorized,Vector3 center,Bounds nativeFootprint){
  var net=ZNet.instance;if(!authorized||!net||!net.IsServer()||!net.IsDedicated())return;
  // Sizes must be finite and in (0, 512] on x and z; otherwise the current focus is left
  // untouched.
  if(float.IsNaN(nativeFootprint.size.x)||float.IsNaN(nativeFootprint.size.z)||float.IsInfinity(nativeFootprint.size.x)||float.IsInfinity(nativeFootprint.size.z)||nativeFootprint.size.x<=0||nativeFootprint.size.z<=0||nativeFootprint.size.x>512f||nativeFootprint.size.z>512f)return;
  foreach(var peer in net.GetPeers()){
   if(!RealmContent.PeerReady(peer.m_uid))continue;
   // Unlike Refresh, finding no peer within 200 units leaves any existing focus in place until it
   // expires.
   if(new Vector2(peer.m_refPos.x-center.x,peer.m_refPos.z-center.z).sqrMagnitude<200f*200f){
    bound=net;world=net.GetWorldUID();point=center;footprint=nativeFootprint;footprint.Expand(4f);until=Time.unscaledTime+2f;return;
   }
  }
 }
 static bool InFocusZone(Vector2s zone){
  if(!Active||!ZoneSystem.instance)return false;
  // A zone qualifies when its center lies within the footprint grown by half a zone on each side.
  var c=ZoneSystem.GetZonePos(zone);var z=ZoneSystem.instance.m_zoneSize*0.5f;
  return c.x>=footprint.min.x-z&&c.x<=footprint.max.x+z&&c.z>=footprint.min.z-z&&c.z<=footprint.max.z+z;
 }
 static int FocusDistance(){
  if(!Active||!ZoneSystem.instance)return 0;
  var f=ZoneSystem.GetZone(point);var min=ZoneSystem.GetZone(footprint.min);var max=ZoneSystem.GetZone(footprint.max);
  // Chebyshev zone distance from the focus zone to the footprint corners, at least 2; e.g. focus
  // (10,10), min (8,9), max (12,11) gives 2.
  return Mathf.Max(2,Mathf.Max(Mathf.Max(Mathf.Abs(min.x-f.x),Mathf.Abs(max.x-f.x)),Mathf.Max(Mathf.Abs(min.y-f.y),Mathf.Abs(max.y-f.y))));
 }
 [HarmonyPatch(typeof(ZNet),"GetReferencePosition")]
 static class NativeLocalFocus{
  /// <summary>
  /// Replaces the server's reference position with the focus point while it is bound and unexpired.
  /// </summary>
  static void Postfix(ZNet __instance,ref Vector3 __result){if(bound!=__instance||!__instance.IsServer()||!__instance.IsDedicated()||Time.unscaledTime>=until||__instance.GetWorldUID()!=world)return;__result=point;}
 }
 [HarmonyPatch(typeof(SimulationDistance),"get_NearSimulationDistance")]
 static class NativeArenaDistance{
  static void Postfix(ref int __result){if(Active)__result=Mathf.Max(__result,FocusDistance());}
 }
 [HarmonyPatch(typeof(ZNetScene),"PointInsideActiveArea",typeof(Vector2s),typeof(Vector3))]
 static class NativeMeasuredSceneArea{
  /// <summary>
  /// Widens the active area only for queries made at the focus point itself, and only for zones
  /// inside the footprint.
  /// </summary>
  static void Postfix(Vector2s __0,Vector3 __1,ref bool __result){if(!__result&&Active&&new Vector2(__1.x-point.x,__1.z-point.z).sqrMagnitude<0.01f&&InFocusZone(__0))__result=true;}
 }
 [HarmonyPatch(typeof(ZoneSystem),"ZonesWithinRadius")]
 static class NativeMeasuredTerrainArea{
  /// <summary>
  /// Applies only when the center zone is the focus zone and the fourth argument is false.
  /// </summary>
  static void Postfix(Vector2s __0,Vector2s __1,bool __3,ref bool __result){if(!__result&&!__3&&Active&&ZoneSystem.instance&&__0==ZoneSystem.GetZone(point)&&InFocusZone(__1))__result=true;}
 }
}
public sealed class RealmHitBudget{
 double end;float spent;
 /// <summary>
 /// Each hit is capped at 45% (boss) or 30% of max health, and each 1.5-second window at 60% in
 /// total. With 1000 health and no boss, hits of 400, 400 and 400 admit 300, 300 and 0.
 /// </summary>
 public float Admit(float damage,float maxHealth,bool boss,double now){
  if(damage<=0||maxHealth<=0)return 0;if(now>=end){end=now+1.5;spent=0;}
  float cap=Math.Min(maxHealth*(boss?0.45f:0.3f),maxHealth*0.6f-spent),hit=Math.Max(0,Math.Min(damage,cap));spent+=hit;return hit;
 }
}
internal static class RealmIdentities{
 static readonly string[] clans={"della Legione del Vuoto","delle Brine","delle Fosse","delle Braci","della Corteccia Runica","delle Schegge","delle Lanterne Spente","dell'Ossidiana","dei Menhir Infranti","della Radice Vorace","dei Fuochi Fatui","della Vetta Spezzata","del Tuono Errante","delle Maree Nere","degli Astri Caduti","della Forgia Sepolta","della Notte Bianca","del Sole Sepolto","del Giudizio"};
 static readonly string[] roles={"Predone","Sentinella","Cacciatore","Custode"};
 static readonly string[] champions={"Araldo della Forgia delle Anime","Zanna della Bufera","Araldo delle Fosse","Guardiano della Forgia","Cuore di Corteccia","Frantumatore di Cristallo","Traghettatore degli Echi","Martello Nero","Spezzagiuramenti","Mangiagermogli","Portatore di Lanterne","Custode del Crepaccio","Araldo della Tempesta","Capitano delle Maree","Sentinella Astrale","Braccio del Titano","Cacciatore della Notte","Guardiano delle Oasi","Einherjar del Giudizio"};
 internal static string Guard(int region,int slot)
 {
  // Slot 0 gets the region's leader prefab, slots 1, 4, 7 and so on get a ranged prefab, and the
  // rest get melee ones.
  if(slot==0)return region==8?"GoblinShaman":region==7?"Wraith":region==6?"DvergerMageIce":region==5?"Greydwarf_Elite":region==4?"Surtling":"Draugr_Elite";
  if((slot%3)==1)return region==4?"Charred_Archer":"Draugr_Ranged";
  return region==8?"Goblin":region==7?"Draugr":region==6?"DvergerMageIce":region==5?"Greydwarf":region==4?"Charred_Melee":"Draugr";
 }
 internal static string Name(int region,bool champion)
 {
  if(champion)return champions[region-1];
  // Arrays are indexed by region-1, so region must be 1 to 19; the role is drawn with seed
  // 900+region.
  return roles[RealmVariety.Draw(900+region,roles.Length)]+" "+clans[region-1];
 }
}}
