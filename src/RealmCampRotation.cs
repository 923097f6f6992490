/*
 * Moves hostile camps and villages to new ground, with the server deciding and keeping one journal
 * entry per site address in a per-world config file, and clients mirroring that journal over a
 * single routed RPC. Update drives everything. Clients only poll for state. The server runs a
 * timed fury pause (the Odin journal), and during that pause Rotate moves queued sites through
 * numbered phases and rebuilds them with fresh generation keys. Separate coroutines relocate
 * incomplete empty sites and renew captured outposts, sharing the `working` flag with Rotate so
 * only one of them runs at a time. A fourth coroutine retires the legacy island quest sites and
 * uses `retiring` instead. State changes are written through RealmAtomicConfig before they are
 * broadcast, and memory is rolled back when a save throws.
 */
using BepInEx;using BepInEx.Configuration;using System;using System.Collections;using System.Collections.Generic;using System.Diagnostics;using System.IO;using HarmonyLib;using System.Reflection;using UnityEngine;using Object=UnityEngine.Object;using Debug=UnityEngine.Debug;
namespace ValhallaRealms{public sealed class RealmCampRotation:MonoBehaviour{private const string Rpc="Valhalla_CampRotation_v2";private static RealmCampRotation instance;private ZRoutedRpc rpc;private long world;private ConfigFile file;private bool synced;private bool working;private bool wasActive;private float next;private float nextSync;private float nextRetry;private int revision;private int plannerSeed;public static Func<long,int,Bounds,bool,bool,bool> PlacementClear;private long odinCycle;private long odinBoot;private long odinSequence;private long odinReceivedBoot;private long odinReceived;private float odinUntil;private float odinPhaseSend;private bool odinLoaded;private bool odinHealthy;private bool odinNeedsQueue;private bool odinOneShot;private float nextQuestSeed;private long retiredWorld;private bool retiring;private int renewalRegion=1;private readonly Dictionary<int,float> capturedRetryAt=new Dictionary<int,float>();private readonly Dictionary<int,int> capturedSearchRound=new Dictionary<int,int>();private float nextCapturedRenewal;private double previousOrigin=-1d;private void QueueCapturedRenewal(){if(working||Resting()||!odinHealthy||!RealmCampObjectIndex.Ready||Time.unscaledTime<nextCapturedRenewal||!RealmOutposts.Instance)return;nextCapturedRenewal=Time.unscaledTime+15f;float retry;foreach(RealmOutposts.RotationSite site in RealmOutposts.RotationSites()){if(!site.Village&&RenewalScope(site.Region)&&RealmOutposts.Instance.Captured(site.Key)&&(!capturedRetryAt.TryGetValue(site.Key,out retry)||Time.unscaledTime>=retry)){working=true;StartCoroutine(RenewCaptured(new Entry(){Village=false,Large=site.Large,X=site.X,Z=site.Z,Key=site.Key,Region=site.Region,Point=site.Point,Revision=revision+1},world));break;}}}private static string Key(bool village,int x,int z){return (village?"v":"o")+"_"+x+"_"+z;}
/// <summary>
/// Picks the target for server-bound messages: this process's own UID when it hosts, otherwise the
/// server peer's UID, or 0 when no server peer is known.
/// </summary>
private static long Server(){if(ZNet.instance.IsServer())return ZNet.GetUID();ZNetPeer peer=ZNet.instance.GetServerPeer();return peer!=null?peer.m_uid:0L;}
/// <summary>
/// entries is keyed by the text address from Key, e.g. village 3 at 3,0 gives "v_3_0", while
/// emptyRepairs and emptyRepairRounds are keyed by camp generation key. The static accessors read
/// the singleton and return the fallback when there is no instance or the address is unknown.
/// Variety scans every entry for one whose current key matches and returns its revision, or 0.
/// </summary>
private readonly Dictionary<string,Entry> entries=new Dictionary<string,Entry>();private readonly Dictionary<int,Entry> emptyRepairs=new Dictionary<int,Entry>();private readonly Dictionary<int,int> emptyRepairRounds=new Dictionary<int,int>();private void Awake(){instance=this;}private void OnDestroy(){if(instance==this)instance=null;}internal static int PlannerSeed{get{return instance?instance.plannerSeed:0;}}internal static int SiteKey(bool village,int x,int z,int fallback){Entry e;return instance&&instance.entries.TryGetValue(Key(village,x,z),out e)?e.Key:fallback;}internal static int Variety(int site){if(instance)foreach(Entry e in instance.entries.Values)if(e.Key==site)return e.Revision;return 0;}internal static bool Synced{get{return instance&&instance.synced;}}internal static Vector3 Position(bool village,int x,int z,Vector3 fallback){Entry e;return instance&&instance.entries.TryGetValue(Key(village,x,z),out e)?e.Point:fallback;}
/// <summary>
/// Suspended is true while an entry is mid-move (phases 1 to 3). Leaving a world stops the
/// coroutines and clears all cached state. On a new world UID, only the server opens the per-world
/// config, reads or creates the planner seed (1 to int.MaxValue-1) and loads each non-empty Base64
/// site record. It skips island slots with X from -90001 to -90008 that still carry their legacy
/// quest key. It raises revision to the highest stored revision so later increments stay unique.
/// </summary>
internal static bool Suspended(bool village,int x,int z){Entry e;return instance&&instance.entries.TryGetValue(Key(village,x,z),out e)&&e.Phase>0;}private bool Resting(){return FuryActive;}private void Update(){if(!RealmContent.InWorld()){if(world!=0){StopAllCoroutines();entries.Clear();ResetEmptyRepairs();ResetOdin();world=0;synced=working=wasActive=retiring=false;}return;}if(rpc!=ZRoutedRpc.instance&&ZRoutedRpc.instance!=null){rpc=ZRoutedRpc.instance;rpc.Register<ZPackage>(Rpc,Packet);}if(rpc==null)return;if(world!=ZNet.instance.GetWorldUID()){ResetEmptyRepairs();ResetOdin();world=ZNet.instance.GetWorldUID();entries.Clear();working=wasActive=false;previousOrigin=-1d;revision=0;plannerSeed=0;synced=ZNet.instance.IsServer();if(synced){file=new ConfigFile(Path.Combine(Paths.ConfigPath,"ValhallaCampRotation-"+world+".cfg"),true);plannerSeed=file.Bind("Planner","RandomSeed",UnityEngine.Random.Range(1,int.MaxValue),
"Persistent randomized five-camp planner shared by all players.").Value;foreach(ConfigDefinition definition in new List<ConfigDefinition>(RealmPersistedConfig.Definitions(file,null))) if(definition.Section=="Sites"){try{string b64=file.Bind("Sites",definition.Key,"","").Value;if(b64.Length==0)continue;Entry e=Read(new ZPackage(Convert.FromBase64String(b64)));if(!e.Village&&e.X<=-90001&&e.X>=-90008&&e.Key==RealmOutposts.LegacyQuestKey(-90000-e.X,e.Z))continue;entries[Key(e.Village,e.X,e.Z)]=e;revision=Math.Max(revision,e.Revision);}catch(Exception ex){Debug.LogError("Camp rotation entry rejected: "+definition.Key+" "+ex.Message);}}}}
// Clients only poll. Every 5 seconds of unscaled time they ask the server for a full state packet
// tagged with the current world UID, and nothing below this point runs on a client.
if(!ZNet.instance.IsServer()){if(Time.unscaledTime>=nextSync){nextSync=Time.unscaledTime+5f;ZPackage query=new ZPackage();query.Write("sync");query.Write(world);rpc.InvokeRoutedRPC(Server(),Rpc,new object[]{query});}return;}
// Server work waits for the content singleton, because the rotation origin and the rest calls go
// through it.
if(!RealmContent.Instance)return;
// All further server work is held back until the legacy island quest sites are retired, which can
// take many frames and starts only when no peers are connected.
if(!RetireDedicatedIslandSites())return;
// A changed rotation origin re-baselines wasActive, so a new schedule cannot look like a falling
// edge. queueReset is true only on the one frame where the schedule goes from active to inactive
// after the origin time. For example, with origin 100 s, active on frame N and inactive on frame
// N+1, exactly one fury starts.
TickOdin();SeedAuthoritativeQuestPlan();double origin=RealmContent.Instance.RotationOrigin;bool active=origin>=0&&RealmSchedule.IsActive(Time.unscaledTime,origin);if(origin!=previousOrigin){previousOrigin=origin;wasActive=active;}bool queueReset=wasActive&&!active&&origin>=0&&Time.unscaledTime>=origin;wasActive=active;
// The Odin journal and the quest seeding above run every frame; everything after this gate runs at
// most once per second.
if(queueReset)BeginOdin(false);if(Time.unscaledTime<next)return;next=Time.unscaledTime+1f;
TickEmptyRepairs();
QueueCapturedRenewal();
// Rotation needs an active fury pause and no running coroutine. A journaled queue request forces a
// fresh pass. Otherwise a pass starts only when an in-scope entry has a non-zero phase and the
// delay set by the last pass has run out.
if(working||!Resting())return;if(!odinNeedsQueue&&(Time.unscaledTime<nextRetry||!Pending()))return;working=true;StartCoroutine(Rotate(world,odinNeedsQueue));}
/// <summary>
/// Wrath packets carry the phase header, so clients update the storm from it before showing the
/// banner. The host is not among its own peers, so it applies the same banner and visuals locally.
/// </summary>
private void AnnounceWrath(){ZPackage wrath=new ZPackage();PhaseHeader(wrath,"wrath");foreach(ZNetPeer peer in ZNet.instance.GetPeers())if(RealmContent.PeerReady(peer.m_uid))rpc.InvokeRoutedRPC(peer.m_uid,Rpc,new object[]{wrath});if(Player.m_localPlayer){RealmContent.ShowBanner("LA FURIA DI ODINO");ApplyOdinVisuals(true,FuryRemaining,odinCycle);}Debug.Log("Valhalla Odin wrath: immediate900s pause, sky storm and durable camp renewal queued; cycle="+odinCycle);}
/// <summary>
/// Write's field order is the wire and disk format and has to stay in step with Read. Pending
/// ignores entries outside the current renewal region.
/// </summary>
private bool Pending(){foreach(Entry e in entries.Values)if(e.Phase!=0&&RenewalScope(e.Region))return true;return false;}private static void Write(ZPackage p,Entry e){p.Write(e.Village);p.Write(e.Large);p.Write(e.X);p.Write(e.Z);p.Write(e.Key);p.Write(e.Region);p.Write(e.Revision);p.Write(e.Phase);p.Write(e.Point);p.Write(e.Target);p.Write(e.PreviousKey);}
/// <summary>
/// PreviousKey is read only when bytes remain, so records that end after Target load with
/// PreviousKey 0.
/// </summary>
private static Entry Read(ZPackage p){Entry e=new Entry{Village=p.ReadBool(),Large=p.ReadBool(),X=p.ReadInt(),Z=p.ReadInt(),Key=p.ReadInt(),Region=p.ReadInt(),Revision=p.ReadInt(),Phase=p.ReadInt(),Point=p.ReadVector3(),Target=p.ReadVector3()};if(p.GetPos()<p.Size())e.PreviousKey=p.ReadInt();return e;}
/// <summary>
/// Save stores one Base64 record per address under the Sites section and writes the file
/// atomically. Send does nothing while the Odin journal is unhealthy. A state packet holds the
/// phase header, the planner seed, the entry count and then each entry.
/// </summary>
private void Save(Entry e){ZPackage p=new ZPackage();Write(p,e);file.Bind("Sites",Key(e.Village,e.X,e.Z),"","").Value=Convert.ToBase64String(p.GetArray());RealmAtomicConfig.Save(file);}private void Send(long peer){if(!odinHealthy)return;ZPackage p=new ZPackage();PhaseHeader(p,"state");p.Write(plannerSeed);p.Write(entries.Count);foreach(Entry e in entries.Values)Write(p,e);rpc.InvokeRoutedRPC(peer,Rpc,new object[]{p});}
/// <summary>
/// Only peers that RealmContent reports as ready receive state.
/// </summary>
private void Broadcast(){foreach(ZNetPeer peer in ZNet.instance.GetPeers())if(RealmContent.PeerReady(peer.m_uid))Send(peer.m_uid);}
/// <summary>
/// Packet serves both directions. A sync request is answered only by the server, and only for the
/// same world and a ready peer. Every other action is accepted only on a client and only from the
/// current server. Judgment strikes need just a matching world. For state, phase and wrath, the
/// Odin header is validated and applied first, so a stale or out-of-order header drops the whole
/// packet. Phase packets carry nothing more.
/// </summary>
private void Packet(long sender,ZPackage p){try{if(!RealmContent.InWorld())return;string action=p.ReadString();if(action=="sync"){if(p.ReadLong()==world&&ZNet.instance.IsServer()&&RealmContent.PeerReady(sender))Send(sender);return;}if(sender!=Server()||ZNet.instance.IsServer())return;if(action=="judgment"){if(p.ReadLong()!=world)return;Vector3 strike=p.ReadVector3();RealmOdinWrathVisuals.Strike(strike);return;}if(action!="state"&&action!="phase"&&action!="wrath")return;bool furyActive;float furyRemain;long furyToken;if(!ReceiveOdinHeader(p,out furyActive,out furyRemain,out furyToken))return;ApplyOdinVisuals(furyActive,furyRemain,furyToken);if(action=="wrath"){if(Player.m_localPlayer)RealmContent.ShowBanner("LA FURIA DI ODINO");return;}if(action=="phase")return;int seed=p.ReadInt(),count=p.ReadInt();
// The body is checked in full before anything changes. A non-positive seed, a count outside 0 to
// 4096, a region outside 0 to RealmTerrain.Count, a phase outside -1 to 3, a non-finite point or a
// duplicate address aborts and keeps the previous entries. Valid data replaces the whole map, so
// sites the server no longer lists disappear.
if(seed<=0||count<0||count>4096)return;Dictionary<string,Entry> received=new Dictionary<string,Entry>();for(int i=0;i<count;i++){Entry e=Read(p);if(e.Region<0||e.Region>RealmTerrain.Count||e.Phase<-1||e.Phase>3||!FinitePoint(e.Point)||!FinitePoint(e.Target))return;received.Add(Key(e.Village,e.X,e.Z),e);}plannerSeed=seed;var before=new Dictionary<string,Entry>(entries);entries.Clear();foreach(var kv in received)entries.Add(kv.Key,kv.Value);
// A settled entry (phase 0) is rebuilt locally when it is new or when its revision, phase or key
// changed or its point moved by more than 0.1 m (sqrMagnitude 0.01). The old key comes from the
// previous local copy when there is one, otherwise from the record's PreviousKey.
foreach(var incoming in received){Entry existing;bool reset=!before.TryGetValue(incoming.Key,out existing)||existing.Revision!=incoming.Value.Revision||existing.Phase!=incoming.Value.Phase||existing.Key!=incoming.Value.Key||(existing.Point-incoming.Value.Point).sqrMagnitude>.01f;if(reset&&incoming.Value.Phase==0)Reset(incoming.Value,existing==null?incoming.Value.PreviousKey:existing.Key);}synced=true;
}catch(Exception e){Debug.LogWarning("Camp rotation packet: "+e.Message);}}
/// <summary>
/// Used to vet points from the network and from camp cores; it rejects NaN or infinity on any axis.
/// </summary>
private static bool FinitePoint(Vector3 p){return !float.IsNaN(p.x)&&!float.IsNaN(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.x)&&!float.IsInfinity(p.y)&&!float.IsInfinity(p.z);}
/// <summary>
/// Belongs matches a village by its X number or a village guard (kind 0) by garrison key, and an
/// outpost by its key or an outpost guard (kind 1). Personal marks allied mounts and anything with
/// a creator, player ID or ally owner, tamed, planted or holding items; the removal loops here skip
/// such objects. Occupied counts a point as busy when a peer's character is within 200 m, using the
/// peer's reference position when the character ZDO is unknown, or when the local player is.
/// </summary>
private static bool Belongs(ZDO z,Entry e){return e.Village?z.GetInt("vr_village",0)==e.X||(z.GetInt("vr_garrison",0)==e.Key&&z.GetInt("vr_guard_kind",-1)==0):z.GetInt("vr_outpost",0)==e.Key||(z.GetInt("vr_garrison",0)==e.Key&&z.GetInt("vr_guard_kind",-1)==1);}private static bool Personal(ZDO z){return RealmAlliedMountPreparation.IsAlliedMount(z)||z.GetLong("creator",0)!=0||z.GetLong("playerID",0)!=0||z.GetLong("vr_ally_owner",0)!=0||z.GetBool("tamed",false)||z.GetBool("planted",false)||!string.IsNullOrEmpty(z.GetString("items",""));}private static bool Occupied(Vector3 point){foreach(ZNetPeer peer in ZNet.instance.GetPeers()){ZDO player=ZDOMan.instance.GetZDO(peer.m_characterID);if(Vector3.Distance(player==null?peer.m_refPos:player.GetPosition(),point)<200f)return true;}Player local=Player.m_localPlayer;return local && Vector3.Distance(local.transform.position,point)<200f;}
/// <summary>
/// Hands the rebuild to the settlement or outpost system; only outposts receive the previous key.
/// </summary>
private static void Reset(Entry e,int previousKey=0){if(e.Village)RealmSettlements.RotationReset(e.X);else RealmOutposts.RotationReset(e.X,e.Z,previousKey);}
/// <summary>
/// Candidates come from RealmSiteKeys.Generation(current key, revision + salt) for salt 0 to 4095.
/// A candidate is skipped if it equals the current key, belongs to a captured camp or is held by
/// another entry. Throws when all 4096 candidates are rejected.
/// </summary>
private int NewCampKey(Entry entry){for(int salt=0;salt<4096;salt++){int candidate=RealmSiteKeys.Generation(entry.Key,entry.Revision+salt);if(candidate==entry.Key)continue;if(RealmOutposts.Instance&&RealmOutposts.Instance.Captured(candidate))continue;bool used=false;foreach(Entry other in entries.Values)if(other!=entry&&other.Key==candidate)used=true;if(!used)return candidate;}throw new InvalidOperationException("Unable to allocate a unique camp generation key");}
private void ResetEmptyRepairs(){emptyRepairs.Clear();emptyRepairRounds.Clear();}
/// <summary>
/// A site may move only while the object index is ready, the outpost system exists and the camp is
/// not captured. Any indexed object that is a camp core, altar boss, kind 6, camp boss, event boss
/// or world-boss role blocks the move. hasObjects reports whether the index still lists anything,
/// which later decides whether the moved site needs a fresh key.
/// </summary>
private bool FailedSiteMovable(int key,out bool hasObjects){hasObjects=false;if(!RealmCampObjectIndex.Ready||!RealmOutposts.Instance||RealmOutposts.Instance.Captured(key))return false;foreach(ZDO item in RealmCampObjectIndex.ForCamp(key)){hasObjects=true;if(item.GetInt("vr_campcore",0)==1||RealmForgeObjectives.IsAltarBoss(item)||item.GetInt("vr_kind",0)==6||item.GetInt("vr_camp_boss",0)==1||item.GetInt("vr_event_boss",0)==1||item.GetInt("vr_worldboss_role",0)==1)return false;}return true;}
/// <summary>
/// Server-side entry point for an incomplete site; a key that is already queued is ignored. Each
/// call bumps a per-key round counter, and the queued revision is offset by round × 104729, so
/// Choose's seeded sampler draws a different sequence on each retry. For example, revision 10 at
/// round 2 gives 11 + 209458 = 209469.
/// </summary>
internal static void RelocateEmptySite(int x,int z,int key,int region,Vector3 point,bool large=false){if(!instance||!ZNet.instance||!ZNet.instance.IsServer()||!RealmCampObjectIndex.Ready||instance.emptyRepairs.ContainsKey(key))return;bool hasObjects;if(!instance.FailedSiteMovable(key,out hasObjects))return;int round;instance.emptyRepairRounds.TryGetValue(key,out round);instance.emptyRepairRounds[key]=round+1;instance.emptyRepairs[key]=new Entry{Village=false,Large=large,X=x,Z=z,Key=key,Region=region,Point=point,Revision=instance.revision+1+round*104729};Debug.Log("Incomplete hostile relocation queued: key="+key+" searchRound="+round+"; waits for current maintenance instead of dropping the request");}
/// <summary>
/// Takes one queued repair per tick, the first in dictionary enumeration order, and drops it from
/// the queue. It re-checks that the site is still movable before starting the coroutine, which then
/// owns the working flag.
/// </summary>
private void TickEmptyRepairs(){if(working||!RealmCampObjectIndex.Ready||emptyRepairs.Count==0)return;Entry repair=null;foreach(KeyValuePair<int,Entry>kv in emptyRepairs){repair=kv.Value;break;}if(repair==null)return;emptyRepairs.Remove(repair.Key);bool hasObjects;if(!FailedSiteMovable(repair.Key,out hasObjects))return;working=true;StartCoroutine(MoveEmptySite(repair,world));}
/// <summary>
/// Rebuilds the site at its stored point using PreviousKey, then settles it at phase 0. If saving
/// fails the entry goes back to phase 3 so a later pass retries the recovery, and false tells
/// Rotate nothing was committed.
/// </summary>
private bool RecoverCamp(Entry e){try{Reset(e,e.PreviousKey);e.Phase=0;try{Save(e);}catch{e.Phase=3;throw;}Broadcast();return true;}catch(Exception ex){Debug.LogError("Odin camp recovery pending (not completed): "+Key(e.Village,e.X,e.Z)+" "+ex.Message);return false;}}
/// <summary>
/// The claim under OdinJudgments holds "cycle:revision:dueTicks". The first call for a cycle and
/// revision stores a due time 3 seconds ahead, sends a lightning strike at the camp to ready peers,
/// shows it on the host and returns false. Later calls return true once UTC reaches the due time.
/// Because the claim is on disk, a restart within the same cycle and revision does not strike
/// again. For example, cycle 4 and revision 17 write "4:17:" followed by the ticks.
/// </summary>
private bool JudgmentReady(Entry e){string key=Key(e.Village,e.X,e.Z);ConfigEntry<string> claim=file.Bind("OdinJudgments",key,"","");string prefix=odinCycle+":"+e.Revision+":";long due;if(!claim.Value.StartsWith(prefix,StringComparison.Ordinal)||!long.TryParse(claim.Value.Substring(prefix.Length),out due)){claim.Value=prefix+DateTime.UtcNow.AddSeconds(3).Ticks;RealmAtomicConfig.Save(file);ZPackage strike=new ZPackage();strike.Write("judgment");strike.Write(world);strike.Write(e.Point);foreach(ZNetPeer peer in ZNet.instance.GetPeers())if(RealmContent.PeerReady(peer.m_uid))rpc.InvokeRoutedRPC(peer.m_uid,Rpc,new object[]{strike});if(Player.m_localPlayer)RealmOdinWrathVisuals.Strike(e.Point);return false;}return DateTime.UtcNow.Ticks>=due;}
/// <summary>
/// ProtectsLocation: characters never protect; owned, tamed or planted objects do; item-holding
/// objects do unless they are plain containers belonging to a target site. The Odin section stores
/// Cycle, Boot, PauseUntilUtcTicks, QueueNeeded and RenewalRegion. LoadOdin bumps Boot on each load
/// and rejects a negative cycle, a region outside 0 to 8, a pause over 1200.5 s, or a pause with no
/// cycle, closing the journal through OdinFail. BeginOdin saves the next cycle, a 1200 s deadline
/// and QueueNeeded before changing memory, so a failed save leaves the running state untouched.
/// PhaseHeader increments the sequence for every packet.
/// </summary>
private static bool ProtectsLocation(ZDO data,Dictionary<int,Entry> outposts,Dictionary<int,Entry> villages){GameObject prefab=ZNetScene.instance.GetPrefab(data.GetPrefab());if(prefab&&prefab.GetComponent<Character>())return false;if(data.GetLong("creator",0)!=0||data.GetLong("playerID",0)!=0||data.GetLong("vr_ally_owner",0)!=0||data.GetBool("tamed",false)||data.GetBool("planted",false))return true;if(string.IsNullOrEmpty(data.GetString("items","")))return false;Entry site;bool belongs=outposts.TryGetValue(data.GetInt("vr_outpost",0),out site)&&Belongs(data,site);if(!belongs)belongs=villages.TryGetValue(data.GetInt("vr_village",0),out site)&&Belongs(data,site);return !belongs||!prefab||!prefab.GetComponent<Container>()||prefab.GetComponent<Ship>()||prefab.GetComponent<ItemDrop>()||prefab.GetComponent<Player>();}private bool RenewalScope(int region){return renewalRegion==0||region==renewalRegion;}internal static bool FuryActive{get{return instance&&instance.odinHealthy&&Time.unscaledTime<instance.odinUntil;}}internal static float FuryRemaining{get{return FuryActive?Mathf.Max(0,instance.odinUntil-Time.unscaledTime):0;}}internal static string FinaleLabel{get{return "La furia di Odino";}}private long StoredLong(string key,long value){return file.Bind("Odin",key,value,"").Value;}private void PutLong(string key,long value){file.Bind("Odin",key,value,"").Value=value;}private void ResetOdin(){odinLoaded=odinHealthy=odinNeedsQueue=false;odinCycle=odinBoot=odinSequence=0;odinReceivedBoot=odinReceived=0;odinUntil=odinPhaseSend=0;RealmOdinWrathVisuals.StopPauseStorm();}private void LoadOdin(){if(odinLoaded||file==null||!ZNet.instance.IsServer())return;odinLoaded=true;file.SaveOnConfigSet=false;try{odinCycle=StoredLong("Cycle",0);odinBoot=checked(StoredLong("Boot",0)+1);if(odinCycle<0||odinBoot<=0)throw new InvalidOperationException("Invalid Odin journal epoch");odinOneShot=file.Bind("Odin","NextLogin_20261107_Consumed",false,"User requested one immediate Fury at next Velvilio login. Never rearm automatically.").Value;odinNeedsQueue=file.Bind("Odin","QueueNeeded",false,"").Value;renewalRegion=file.Bind("Odin","RenewalRegion",1,"Renewal rollout: 1=Isola dei Rinnegati; 0=all realms; 2..8=one other realm. Existing out-of-scope journals are retained.").Value;if(renewalRegion<0||renewalRegion>8)throw new InvalidOperationException("Invalid Odin renewal region");long untilTicks=StoredLong("PauseUntilUtcTicks",0);double remain=untilTicks<=DateTime.UtcNow.Ticks?0:TimeSpan.FromTicks(untilTicks-DateTime.UtcNow.Ticks).TotalSeconds;if(remain>1200.5||(remain>0&&odinCycle<=0))throw new InvalidOperationException("Invalid Odin pause deadline/cycle; journal needs review");PutLong("Boot",odinBoot);RealmAtomicConfig.Save(file);odinUntil=Time.unscaledTime+(float)remain;odinHealthy=true;}catch(Exception e){OdinFail(e);}}private void OdinFail(Exception e){odinHealthy=false;odinUntil=0;RealmOdinWrathVisuals.StopPauseStorm();Debug.LogError("Odin cycle closed; no reset side effects: "+e);}private bool RequestedPlayerReady(){string requested=file.Bind("Odin","RequestedPlayerName","Velvilio","One-shot owner; server checks native character name and protocol readiness.").Value;foreach(ZNetPeer peer in ZNet.instance.GetPeers())if(RealmContent.PeerReady(peer.m_uid)){ZDO c=ZDOMan.instance.GetZDO(peer.m_characterID);if(c!=null&&string.Equals(c.GetString(ZDOVars.s_playerName,""),requested,StringComparison.OrdinalIgnoreCase))return true;}Player local=Player.m_localPlayer;return local&&RealmContent.PeerReady(ZNet.GetUID())&&string.Equals(local.GetPlayerName(),requested,StringComparison.OrdinalIgnoreCase);}private bool BeginOdin(bool nextLogin){if(!odinHealthy||FuryActive)return false;try{long next=checked(odinCycle+1),until=DateTime.UtcNow.AddSeconds(1200).Ticks;PutLong("Cycle",next);PutLong("PauseUntilUtcTicks",until);file.Bind("Odin","QueueNeeded",false,"").Value=true;if(nextLogin)file.Bind("Odin","NextLogin_20261107_Consumed",false,"").Value=true;RealmAtomicConfig.Save(file);odinCycle=next;odinOneShot|=nextLogin;odinNeedsQueue=true;odinUntil=Time.unscaledTime+1200;RealmContent.Instance.BeginOdinRest(odinCycle,FuryRemaining);SendOdinPhase();AnnounceWrath();return true;}catch(Exception e){OdinFail(e);return false;}}private void TickOdin(){if(!odinLoaded)LoadOdin();if(!odinHealthy)return;if(FuryActive)RealmContent.Instance.BeginOdinRest(odinCycle,FuryRemaining);else if(!odinOneShot&&RequestedPlayerReady())BeginOdin(true);if(Time.unscaledTime>=odinPhaseSend){odinPhaseSend=Time.unscaledTime+1f;SendOdinPhase();}}private void QueueMarked(){file.Bind("Odin","QueueNeeded",false,"").Value=false;RealmAtomicConfig.Save(file);odinNeedsQueue=false;}private void PhaseHeader(ZPackage p,string action){p.Write(action);p.Write(world);p.Write(odinBoot);p.Write(++odinSequence);p.Write(odinCycle);p.Write(FuryActive);p.Write(FuryRemaining);}private void SendOdinPhase(){if(!odinHealthy||rpc==null)return;ZPackage p=new ZPackage();PhaseHeader(p,"phase");foreach(ZNetPeer peer in ZNet.instance.GetPeers())if(RealmContent.PeerReady(peer.m_uid))rpc.InvokeRoutedRPC(peer.m_uid,Rpc,new object[]{p});if(Player.m_localPlayer)ApplyOdinVisuals(FuryActive,FuryRemaining,odinCycle);}
/// <summary>
/// Runs on the host and on clients. An active fury stops the synchronized raid event before
/// starting the storm, which is keyed by the cycle token.
/// </summary>
private void ApplyOdinVisuals(bool active,float remain,long token){
if(active){
RealmRaids.StopSynchronized(RealmRaids.EventId);RealmOdinWrathVisuals.StartPauseStorm(token,remain);
}else RealmOdinWrathVisuals.StopPauseStorm();
}
/// <summary>
/// Reads the header written by PhaseHeader. It is rejected for another world, a non-positive boot
/// or sequence, a negative token, a remaining time that is non-finite or outside 0 to 1200.5 s, or
/// an older (boot, sequence) pair. A higher boot restarts the ordering, so after (3, 50) the client
/// accepts (4, 1) but not (3, 50). On acceptance the client adopts the cycle, treats Odin as
/// healthy and sets its local deadline from the remaining seconds.
/// </summary>
private bool ReceiveOdinHeader(ZPackage p,out bool active,out float remain,out long token){active=false;remain=0;token=0;if(p.ReadLong()!=world)return false;long boot=p.ReadLong(),seq=p.ReadLong();token=p.ReadLong();bool a=p.ReadBool();float r=p.ReadSingle();if(boot<=0||seq<=0||token<0||float.IsNaN(r)||float.IsInfinity(r)||r<0||r>1200.5||boot<odinReceivedBoot||(boot==odinReceivedBoot&&seq<=odinReceived))return false;odinReceivedBoot=boot;odinReceived=seq;odinCycle=token;odinHealthy=true;active=a&&r>0;remain=r;odinUntil=active?Time.unscaledTime+r:0;return true;}
/// <summary>
/// Every 2 seconds, the server makes sure each of regions 2 to 8 that has exactly five planned
/// quest points owns entries at X = -90000 - region and Z = 0 to 4. Each is keyed by
/// Generation(legacy key, planner seed), and addresses that already exist are left alone. The index
/// is searched for a camp core with creator 0 tagged with the same slot; two different matches
/// count as ambiguous.
/// </summary>
private void SeedAuthoritativeQuestPlan(){if(!odinHealthy||!RealmCampObjectIndex.Ready||Time.unscaledTime<nextQuestSeed)return;nextQuestSeed=Time.unscaledTime+2f;List<string>added=new List<string>();try{for(int region=2;region<=8;region++){IList<RealmQuestSites.Point>planned=RealmQuestSites.For(region);if(planned.Count!=5)continue;for(int idx=0;idx<5;idx++){int qx=-90000-region;string key=Key(false,qx,idx);if(entries.ContainsKey(key))continue;int oldSite=RealmOutposts.LegacyQuestKey(region,idx),stableSite=RealmSiteKeys.Generation(oldSite,plannerSeed);RealmQuestSites.Point p=planned[idx];Vector3 point=new Vector3((float)p.X,(float)p.Y,(float)p.Z);ZDO authoritative=null;bool ambiguous=false;foreach(ZDO item in RealmCampObjectIndex.ForCamp(stableSite))if(item!=null&&item.GetInt("vr_campcore",0)==1&&item.GetLong("creator",0)==0&&item.GetInt("vr_site_x",int.MaxValue)==qx&&item.GetInt("vr_site_z",-1)==idx&&RealmCampCorePrefab.Supported(item)){if(authoritative!=null&&authoritative.m_uid!=item.m_uid){ambiguous=true;break;}authoritative=item;}
// A single unambiguous core moves the entry to its recorded forge origin, or to its position, when
// that point is finite and in the same region; otherwise the planned point stands.
if(authoritative!=null&&!ambiguous){Vector3 o=authoritative.GetVec3("vr_forge_origin",authoritative.GetPosition());if(FinitePoint(o)&&RealmTerrain.Region(o.x,o.z)==region)point=o;}
// Config values are set per slot but written only once, after the loop.
Entry q=new Entry{Village=false,X=qx,Z=idx,Key=stableSite,Region=region,Point=point,Target=point,Phase=0};entries[key]=q;added.Add(key);ZPackage w=new ZPackage();Write(w,q);file.Bind("Sites",key,"","").Value=Convert.ToBase64String(w.GetArray());}}
// On any failure the added addresses are removed from memory and config and the journal is closed,
// which stops rotation and state sends until the world is loaded again.
if(added.Count>0){RealmAtomicConfig.Save(file);Broadcast();Debug.Log("Authoritative quest locations persisted and synchronized: "+added.Count+" slots; existing native cores and conquests preserved");}}catch(Exception e){foreach(string k in added){entries.Remove(k);file.Remove(new ConfigDefinition("Sites",k));}OdinFail(e);}}
/// <summary>
/// Returns true once this world's retirement is stamped in config. Until then it returns false,
/// which halts the server part of Update. The coroutine starts only when no peers are connected,
/// and `retiring` blocks a second start while it runs.
/// </summary>
private bool RetireDedicatedIslandSites(){if(retiredWorld==world)return true;if(retiring||!RealmCampObjectIndex.Ready)return false;if(file.Bind("QuestMode","RandomIslandCamps042",false,"Five dedicated island camps retired; previous quest credits retained").Value){retiredWorld=world;return true;}if(ZNet.instance.GetPeers().Count>0)return false;retiring=true;StartCoroutine(RetireIsland(world));return false;}
/// <summary>
/// QueueWorldBossCycle accepts only server calls for the current, synced world with region 1 to 8
/// and cycle of at least 1. QueueChapter is idempotent per region: a stored cycle at or above the
/// requested one returns true without changes. Otherwise each canonical campaign site of the region
/// is marked phase -1, while sites already mid-rotation keep their phase, and the prior entries and
/// config strings are recorded first. Auto-save is switched off so all records and the new cycle
/// land in one atomic save.
/// </summary>
internal static bool QueueWorldBossCycle(long uid,int region,long cycle){if(!instance||!ZNet.instance||!ZNet.instance.IsServer()||instance.world!=uid||!instance.synced||instance.file==null||region<1||region>8||cycle<1)return false;return instance.QueueChapter(region,cycle);}private bool QueueChapter(int region,long cycle){bool autoSave=file.SaveOnConfigSet;file.SaveOnConfigSet=false;var oldEntries=new Dictionary<string,Entry>();var oldConfig=new Dictionary<string,string>();ConfigEntry<long>cycleEntry=null;long previous=0;try{cycleEntry=file.Bind("WorldBossCycles",region.ToString(),0L,"Last durable final-boss renewal intent for this realm only");previous=cycleEntry.Value;if(previous>=cycle)return true;Dictionary<string,RealmOutposts.RotationSite>wanted=new Dictionary<string,RealmOutposts.RotationSite>();foreach(RealmOutposts.RotationSite s in RealmOutposts.CampaignRotationSites(region))wanted[Key(false,s.X,s.Z)]=s;if(wanted.Count<1)return false;foreach(var pair in wanted){Entry oldEntry;entries.TryGetValue(pair.Key,out oldEntry);oldEntries[pair.Key]=oldEntry;oldConfig[pair.Key]=file.Bind("Sites",pair.Key,"","").Value;RealmOutposts.RotationSite s=pair.Value;Entry e=oldEntry==null?new Entry{Village=false,Large=s.Large,X=s.X,Z=s.Z,Key=s.Key,Region=region,Point=s.Point}:new Entry{Village=oldEntry.Village,Large=oldEntry.Large,X=oldEntry.X,Z=oldEntry.Z,Key=oldEntry.Key,Region=oldEntry.Region,Revision=oldEntry.Revision,Phase=oldEntry.Phase,Point=oldEntry.Point,Target=oldEntry.Target,PreviousKey=oldEntry.PreviousKey};if(e.Phase==0)e.Phase=-1;entries[pair.Key]=e;
// Clearing nextRetry lets the next eligible tick start a pass without waiting. Any exception
// restores the recorded entries, config strings and cycle, and the finally block restores the
// auto-save setting. RenewCaptured offsets the revision by the site's search round and collects
// personal-object positions and every current camp point as exclusion zones. It yields every 2 ms
// and gives up if the world changes.
ZPackage p=new ZPackage();Write(p,e);file.Bind("Sites",pair.Key,"","").Value=Convert.ToBase64String(p.GetArray());}cycleEntry.Value=cycle;RealmAtomicConfig.Save(file);nextRetry=0;Broadcast();Debug.Log("World boss renewal intent committed: realm="+region+" cycle="+cycle+"; canonical hostile camps="+wanted.Count+"; fresh generation keys via normal rotation; conquered/player structures preserved.");return true;}catch(Exception e){foreach(var kv in oldEntries){if(kv.Value==null)entries.Remove(kv.Key);else entries[kv.Key]=kv.Value;}foreach(var kv in oldConfig)file.Bind("Sites",kv.Key,"","").Value=kv.Value;if(cycleEntry!=null)cycleEntry.Value=previous;Debug.LogError("World boss renewal intent failed closed: "+e);return false;}finally{file.SaveOnConfigSet=autoSave;}}private IEnumerator RenewCaptured(Entry previous,long expected){try{int round;capturedSearchRound.TryGetValue(previous.Key,out round);previous.Revision+=round*104729;List<Vector3>protectedSites=new List<Vector3>();List<Vector3>camps=new List<Vector3>();foreach(RealmOutposts.RotationSite siteRecord in RealmOutposts.RotationSites())camps.Add(siteRecord.Point);foreach(RealmOutposts.RotationSite siteRecord in RealmSettlements.RotationSites())camps.Add(siteRecord.Point);Stopwatch time=Stopwatch.StartNew();foreach(ZDO z in RotationObjects()){if(world!=expected)yield break;if(RealmCampRotation.Personal(z))protectedSites.Add(z.GetPosition());if(time.ElapsedMilliseconds>=2){yield return null;time.Restart();}}
bool chosen=false;Vector3 target=Vector3.zero;
// Choose runs in empty-repair mode, so it keeps searching outside a fury pause. On failure the
// next try waits 60 s plus 30 s per earlier round, capped at 300 s (round 0 gives 60 s, round 3
// gives 150 s, round 8 gives 300 s). A camp that is no longer captured is dropped. The new entry
// keeps the address, records the old key as PreviousKey and takes a fresh key. It is restored if
// saving throws, and only after a good save is the camp rebuilt, broadcast and the world saved.
yield return Choose(previous,protectedSites,camps,(ok,point)=>{chosen=ok;target=point;},true);if(!chosen){capturedSearchRound[previous.Key]=round+1;capturedRetryAt[previous.Key]=Time.unscaledTime+Mathf.Min(300,60+round*30);Debug.LogWarning("Captured camp renewal pending: no protected new site for "+previous.Key+"; next search uses a fresh sample, other camps may proceed");yield break;}if(world!=expected||!RealmOutposts.Instance.Captured(previous.Key))yield break;string key=Key(false,previous.X,previous.Z);Entry old;entries.TryGetValue(key,out old);Entry next=new Entry{Village=false,Large=previous.Large,X=previous.X,Z=previous.Z,Key=previous.Key,PreviousKey=previous.Key,Region=previous.Region,Point=target,Target=target,Revision=++revision,Phase=0};next.Key=NewCampKey(next);entries[key]=next;try{Save(next);}catch{if(old==null)entries.Remove(key);else entries[key]=old;throw;}Reset(next,previous.Key);Broadcast();ZNet.instance.Save(true,false,false);Debug.Log("Captured camp renewed at new site: address="+next.X+","+next.Z+" old="+previous.Key+" new="+next.Key+" from="+previous.Point+" to="+next.Point+"; old conquest credits and player property retained");capturedRetryAt.Remove(previous.Key);capturedSearchRound.Remove(previous.Key);}finally{working=false;}}
/// <summary>
/// Yields outposts only, never villages, whose current point lies within 2300 m.
/// </summary>
internal static IEnumerable<Entry> Nearby(Vector3 at){if(instance)foreach(Entry e in instance.entries.Values)if(!e.Village&&Vector3.Distance(e.Point,at)<2300f)yield return e;}
/// <summary>
/// Sampling is reproducible: the seed mixes key, revision and world, so a new revision gives new
/// candidates. Up to 4096 candidates are drawn on a ring 350 to 1350 m around the current point.
/// Each must stay in the same region, lie beyond 800 m of the world origin (640000 = 800²) and fall
/// inside ±32568. From the 320th try, entries in a numbered region instead sample evenly by area
/// over a disc of 90% of the region's radius around its centre, still at least 350 m from the old
/// point.
/// </summary>
private IEnumerator Choose(Entry e,List<Vector3>protectedPoints,List<Vector3>camps,Action<bool,Vector3> result,bool emptyRepair=false){var rng=new System.Random(e.Key*397+e.Revision*7919+(int)world);Stopwatch time=Stopwatch.StartNew();Heightmap.Biome biome=WorldGenerator.instance.GetBiome(e.Point);int regionReject=0,biomeReject=0,propertyReject=0,campReject=0,terrainReject=0,auditReject=0,tries;for(tries=0;tries<4096;tries++){float angle=(float)(rng.NextDouble()*Math.PI*2),dist=350f+(float)rng.NextDouble()*1000f;Vector3 p=e.Point+new Vector3(Mathf.Sin(angle)*dist,0,Mathf.Cos(angle)*dist);bool inside=RealmTerrain.Region(p.x,p.z)==e.Region&&p.x*p.x+p.z*p.z>640000&&Mathf.Abs(p.x)<32568&&Mathf.Abs(p.z)<32568;bool emergencyDestination=tries>=320&&e.Region>0;if(emergencyDestination){float r=(float)RealmTerrain.Radius(e.Region)*.9f*Mathf.Sqrt((float)rng.NextDouble());p.x=(float)RealmTerrain.CenterX(e.Region)+Mathf.Sin(angle)*r;p.z=(float)RealmTerrain.CenterZ(e.Region)+Mathf.Cos(angle)*r;Vector2 movedRaw=new Vector2(p.x-e.Point.x,p.z-e.Point.z);inside=RealmTerrain.Region(p.x,p.z)==e.Region&&movedRaw.sqrMagnitude>=350f*350f&&Mathf.Abs(p.x)<32568&&Mathf.Abs(p.z)<32568;}
// Numbered regions reject only ocean; region 0 requires the biome the camp already stands in.
if(!inside)regionReject++;bool wasInside=inside;if(inside){Heightmap.Biome b=WorldGenerator.instance.GetBiome(p);if(e.Region>0?b==Heightmap.Biome.Ocean:b!=biome)inside=false;}
// Candidates within 220 m of a protected object are dropped. Each reject counter counts only the
// stage that failed first.
if(wasInside&&!inside)biomeReject++;wasInside=inside;if(inside)foreach(Vector3 v in protectedPoints)if((p-v).sqrMagnitude<220*220){inside=false;break;}
if(wasInside&&!inside)propertyReject++;wasInside=inside;
// The same rule applies within 260 m of any listed camp point.
if(inside)foreach(Vector3 v in camps)if((p-v).sqrMagnitude<260*260){inside=false;break;}
// Samples a 5×5 grid at half-spacing steps, covering ±spacing. For example, a normal village in
// region 2 uses spacing 60 and relief 3.5 and samples at -60, -30, 0, 30 and 60 m on each axis.
// Each sample must stay in the region and reach the minimum height: 34 in numbered regions, or in
// region 0 either 32, 30.1 for swamp, or 0 for ocean. Region-0 ocean samples must also stay at or
// below 26. Any sample with lava above 0.02 fails, and max minus min height must stay within
// relief. PlacementClear then judges the footprint, and with no delegate set every candidate
// fails. Outside empty-repair mode the search stops without a result once the fury ends.
if(wasInside&&!inside)campReject++;wasInside=inside;float minH=float.MaxValue,maxH=float.MinValue;bool reliefSite=e.Region==1&&!e.Village,largeMarkerSite=reliefSite||e.Village&&e.Large;float spacing=reliefSite?40:largeMarkerSite?100:60;float relief=reliefSite?14:e.Region==0?12:3.5f;if(emptyRepair&&!e.Village&&e.Region>0){spacing=40;relief=14;}for(int x=-2;x<=2&&inside;x++)for(int z=-2;z<=2;z++){Vector3 q=p+new Vector3(x*spacing/2,0,z*spacing/2);if(RealmTerrain.Region(q.x,q.z)!=e.Region){inside=false;break;}float h=WorldGenerator.instance.GetHeight(q.x,q.z);if(h<(e.Region==0?biome==Heightmap.Biome.Ocean?0:(biome==Heightmap.Biome.Swamp?30.1f:32):34)||e.Region==0&&biome==Heightmap.Biome.Ocean&&h>26||e.Region>0&&RealmTerrain.Lava(q.x,q.z,WorldGenerator.instance.m_world.m_seed,e.Region)>.02){inside=false;break;}minH=Mathf.Min(minH,h);maxH=Mathf.Max(maxH,h);if(maxH-minH>relief){inside=false;break;}}if(wasInside&&!inside)terrainReject++;wasInside=inside;if(inside){Bounds bounds=new Bounds(new Vector3(p.x,(minH+maxH)*.5f,p.z),new Vector3(spacing*2,Mathf.Max(.01f,maxH-minH),spacing*2));if(PlacementClear==null||!PlacementClear(world,e.Region,bounds,e.Large,e.Village))inside=false;}if(wasInside&&!inside)auditReject++;if(inside){p.y=e.Region==0&&biome==Heightmap.Biome.Ocean?34f:maxH+.4f;result(true,p);yield break;}if(time.ElapsedMilliseconds>=2){yield return null;time.Restart();}if(!emptyRepair&&!Resting())yield break;}Debug.LogWarning("Camp relocation exhausted: key="+e.Key+" realm="+e.Region+" previousBiome="+biome+" rejectRegion="+regionReject+" rejectBiome="+biomeReject+" rejectProperty="+propertyReject+" rejectCamp="+campReject+" rejectTerrain="+terrainReject+" rejectAudit="+auditReject+" lastAudit="+RealmPlacementAudit.ArenaFailure+"; new regional sites require dry ground in the same themed realm, native ocean sites retain ocean platforms");result(false,Vector3.zero);}
/// <summary>
/// Collects the same exclusion lists as captured renewal, yielding every 2 ms and giving up if the
/// world changes; the finally block releases the working flag.
/// </summary>
private IEnumerator MoveEmptySite(Entry failed,long expected){try{List<Vector3>protectedSites=new List<Vector3>(),camps=new List<Vector3>();foreach(RealmOutposts.RotationSite siteRecord in RealmOutposts.RotationSites())camps.Add(siteRecord.Point);foreach(RealmOutposts.RotationSite siteRecord in RealmSettlements.RotationSites())camps.Add(siteRecord.Point);Stopwatch time=Stopwatch.StartNew();foreach(ZDO z in RotationObjects()){if(world!=expected)yield break;if(Personal(z))protectedSites.Add(z.GetPosition());if(time.ElapsedMilliseconds>=2){yield return null;time.Restart();}}
bool chosen=false;Vector3 target=Vector3.zero;
// After a successful search the site must still be movable. It settles directly at phase 0 with a
// new revision. A fresh key, with the old one kept as PreviousKey, is taken only when objects
// remain under the old key, so leftovers do not join the new camp. Memory is restored if saving
// throws, and the rebuild and broadcast follow only a good save.
yield return Choose(failed,protectedSites,camps,(ok,point)=>{chosen=ok;target=point;},true);if(!chosen){Debug.LogWarning("Empty hostile relocation pending: no protected clear ground for "+failed.Key);yield break;}bool hasObjects;if(!FailedSiteMovable(failed.Key,out hasObjects)||world!=expected)yield break;string key=Key(false,failed.X,failed.Z);Entry old;entries.TryGetValue(key,out old);failed.Point=failed.Target=target;failed.Phase=0;failed.Revision=++revision;int removedKey=failed.Key;if(hasObjects){failed.PreviousKey=removedKey;failed.Key=NewCampKey(failed);}entries[key]=failed;try{Save(failed);}catch{if(old==null)entries.Remove(key);else entries[key]=old;throw;}Reset(failed,failed.PreviousKey);Broadcast();Debug.Log("Incomplete hostile camp relocated: address="+failed.X+","+failed.Z+" key="+failed.Key+" target="+target+"; same themed realm, fresh key for retained remnants, protected footprint, no existing objects or player pieces moved.");}finally{working=false;}}
/// <summary>
/// Reads ZDOMan's private per-sector lists by reflection and throws if the field is missing. Each
/// sector is copied with ToArray before yielding, so callers can destroy objects between steps.
/// </summary>
private static IEnumerable<ZDO> RotationObjects(){var field=AccessTools.Field(typeof(ZDOMan),"m_objectsBySector");List<ZDO>[]sectors=field.GetValue(ZDOMan.instance) as List<ZDO>[];if(sectors==null)throw new InvalidOperationException("Native world sector index unavailable");foreach(var objects in sectors){if(objects==null)continue;foreach(ZDO z in objects.ToArray())if(z!=null)yield return z;}}
/// <summary>
/// One rotation pass, run only during a fury pause. queueRetry starts equal to fresh, so a fresh
/// pass that ends early retries after 1 s instead of 15 s. The finally block sets that delay and
/// releases working. Most loops stop when the world changes or the pause ends, leaving journaled
/// phases for the next pass.
/// </summary>
private IEnumerator Rotate(long expected,bool fresh){bool queueRetry=fresh;bool applied=false;try{if(!odinHealthy||!RealmCampObjectIndex.Ready)yield break;List<RealmOutposts.RotationSite> records=RealmOutposts.RotationSites();
records.AddRange(RealmSettlements.RotationSites());
// targets holds the entries to process; camps collects exclusion points for Choose.
List<Entry>targets=new List<Entry>();List<Vector3>camps=new List<Vector3>();
// A fresh pass covering region 1 ends at once unless that region's records include village 1, and
// the queue request then stays on disk.
if(fresh&&RenewalScope(1)){bool liveHardClear=false;foreach(RealmOutposts.RotationSite site in records)if(site.Region==1)if(site.Village&&site.X==1)liveHardClear=true;if(!liveHardClear)yield break;}
// Each in-scope record gets an entry, created from the record when missing. A fresh pass marks
// settled entries -1 and saves them one by one, so a restart resumes the queue; entries already
// mid-rotation keep their phase.
foreach(RealmOutposts.RotationSite record in records){if(!RenewalScope(record.Region))continue;camps.Add(record.Point);string key=Key(record.Village,record.X,record.Z);Entry e;if(!entries.TryGetValue(key,out e))entries[key]=e=new Entry{Village=record.Village,Large=record.Large,X=record.X,Z=record.Z,Key=record.Key,Region=record.Region,Point=record.Point};if(fresh&&e.Phase==0){e.Phase=-1;Save(e);}if(fresh||e.Phase!=0)targets.Add(e);}
// Journaled entries that no current record lists are picked up too, except addresses with X equal
// to -90001.
foreach(Entry e in entries.Values)if(e.X!=-90001&&e.Phase!=0&&RenewalScope(e.Region)&&!targets.Contains(e))targets.Add(e);
// QueueNeeded is cleared only after every target has been journaled; then the state is broadcast
// and the world saved.
if(fresh){QueueMarked();Broadcast();ZNet.instance.Save(true,false,false);Debug.Log("Odin renewal journal queued "+targets.Count+" ally/enemy camps; personal properties and occupied destinations remain explicit pending; source players do not defer lightning.");}
List<Vector3>protectedSites=new List<Vector3>();
Dictionary<Entry,HashSet<ZDOID>>local=new Dictionary<Entry,HashSet<ZDOID>>();
Dictionary<int,Entry>outposts=new Dictionary<int,Entry>();
Dictionary<int,Entry>villages=new Dictionary<int,Entry>();
// local maps each target to the object IDs tagged for it. Villages are indexed by their X number
// and outposts by generation key, matching the vr_village and vr_outpost tags.
foreach(Entry item in targets){local[item]=new HashSet<ZDOID>();if(item.Village)villages.Add(item.X,item);else outposts.Add(item.Key,item);}
Stopwatch timer=Stopwatch.StartNew();
// A single world scan, yielding every 2 ms, collects protected positions and assigns tagged
// objects and guards to their target: kind 1 by outpost garrison key, kind 0 by village key.
foreach(ZDO z in RotationObjects()){if(world!=expected||!Resting())yield break;if(ProtectsLocation(z,outposts,villages))protectedSites.Add(z.GetPosition());Entry site;if(outposts.TryGetValue(z.GetInt("vr_outpost",0),out site))local[site].Add(z.m_uid);if(villages.TryGetValue(z.GetInt("vr_village",0),out site))local[site].Add(z.m_uid);int guardKind=z.GetInt("vr_guard_kind",-1),garrison=z.GetInt("vr_garrison",0);if(guardKind==1&&outposts.TryGetValue(garrison,out site))local[site].Add(z.m_uid);if(guardKind==0)foreach(Entry village in villages.Values)if(village.Key==garrison)local[village].Add(z.m_uid);if(timer.Elapsed.TotalMilliseconds>=2){yield return null;timer.Restart();}}
// Phase 3 entries only need recovery. Camps the settlement or outpost system reports as busy, or
// that lie within 160 m of a protected object, wait for a later pass. Settled or queued entries
// take a new revision before choosing, which also gives Choose and NewCampKey fresh seeds.
List<Entry>acquired=new List<Entry>();queueRetry=false;foreach(Entry e in targets){if(world!=expected||!Resting())yield break;if(e.Phase==3){if(RecoverCamp(e))applied=true;continue;}if(e.Village?!RealmSettlements.RotationIdle(e.X):!RealmOutposts.RotationIdle(e.Key))continue;bool near=false;foreach(Vector3 p in protectedSites){if(Vector3.Distance(p,e.Point)<160f){near=true;break;}if(timer.Elapsed.TotalMilliseconds>=2){yield return null;timer.Restart();}}if(near)continue;if(e.Phase<=0){e.Revision=++revision;
bool chosen=false;Vector3 target=Vector3.zero;
// A found target moves the entry to phase 1, and it is saved and broadcast before anything is
// destroyed.
yield return Choose(e,protectedSites,camps,(ok,p)=>{chosen=ok;target=p;},false);if(!chosen)continue;e.Target=target;e.Phase=1;Save(e);Broadcast();}
// Nothing is cleared while a player is within 200 m of the destination.
if(Occupied(e.Target))continue;
// The strike must have been sent and its 3 s delay must have passed. Phase 2 is then saved before
// the old camp is reset, so a restart after this point resumes at the clearing step.
if(!JudgmentReady(e)){queueRetry=true;continue;}if(e.Phase!=2){e.Phase=2;Save(e);Reset(e,0);applied=true;}
// Removes objects from the old camp that still belong to it, skipping personal objects, world-boss
// roles, ships, item drops, players and unknown prefabs. Ownership is taken before DestroyZDO, and
// the loop yields after 16 removals or 2 ms.
int removed=0;foreach(ZDOID id in local[e]){if(world!=expected||!Resting())yield break;ZDO z=ZDOMan.instance.GetZDO(id);if(z==null||!Belongs(z,e)||Personal(z)||z.GetInt("vr_worldboss_role",0)==1)continue;GameObject prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(!prefab||prefab.GetComponent<Ship>()||prefab.GetComponent<ItemDrop>()||prefab.GetComponent<Player>())continue;z.SetOwner(ZNet.GetUID());ZDOMan.instance.DestroyZDO(z);applied=true;if(++removed>=16||timer.Elapsed.TotalMilliseconds>=2){removed=0;yield return null;timer.Restart();}}
acquired.Add(e);
}
HashSet<Entry>acquiredSet=new HashSet<Entry>(acquired);
// Collects cleared sites that still have a removable object of their own; those do not move in
// this pass.
HashSet<Entry>protectedSiteMarker=new HashSet<Entry>();
// The second world scan runs only when at least one site was cleared.
if(acquired.Count>0)foreach(ZDO z in RotationObjects()){if(world!=expected||!Resting())yield break;
HashSet<Entry> markerLocal=new HashSet<Entry>();Entry site;if(outposts.TryGetValue(z.GetInt("vr_outpost",0),out site))markerLocal.Add(site);if(villages.TryGetValue(z.GetInt("vr_village",0),out site))markerLocal.Add(site);int guardKind=z.GetInt("vr_guard_kind",-1),garrison=z.GetInt("vr_garrison",0);if(guardKind==1&&outposts.TryGetValue(garrison,out site))markerLocal.Add(site);if(guardKind==0)foreach(Entry village in villages.Values)if(village.Key==garrison)markerLocal.Add(village);if(!Personal(z)&&z.GetInt("vr_worldboss_role",0)!=1)foreach(Entry item in markerLocal)if(acquiredSet.Contains(item)&&Belongs(z,item)){GameObject prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(prefab&&!prefab.GetComponent<Ship>()&&!prefab.GetComponent<ItemDrop>()&&!prefab.GetComponent<Player>())protectedSiteMarker.Add(item);}if(timer.Elapsed.TotalMilliseconds>=2){yield return null;timer.Restart();}}
// A cleared site moves when nothing is left and no player is near the target. Villages keep their
// key, outposts take a fresh one, the old key becomes PreviousKey, and phase 3 is saved (reverted
// in memory if the save throws). The new point joins camps so later targets in this pass keep
// clear of it, and RecoverCamp rebuilds and settles the site.
foreach(Entry e in acquired){if(world!=expected||!Resting())yield break;if(protectedSiteMarker.Contains(e)||Occupied(e.Target)){queueRetry=true;continue;}Vector3 previous=e.Point;int previousKey=e.Key;int key=e.Village?e.Key:NewCampKey(e);e.PreviousKey=previousKey;e.Point=e.Target;e.Key=key;e.Phase=3;try{Save(e);}catch{e.Point=previous;e.Key=previousKey;e.Phase=2;throw;}camps.Add(e.Point);if(RecoverCamp(e)){applied=true;Debug.Log("Odin camp generation renewed: "+Key(e.Village,e.X,e.Z)+" old="+previousKey+" new="+e.Key+"; rebuild uses037 generator/recovery on loaded terrain");}yield return null;}
// The next pass comes after 1 s when something waits on a player, a strike or leftover objects,
// otherwise after 15 s.
if(applied)ZNet.instance.Save(true,false,false);}finally{working=false;nextRetry=Time.unscaledTime+(queueRetry?1:15);}}
/// <summary>
/// Retires the legacy region-1 quest camps once per world, only while no peers are connected.
/// </summary>
private IEnumerator RetireIsland(long expected){
// Keys to retire: each legacy key for slots 0 to 4 and its planner-seed generation, plus the
// current and previous keys of any stored address with X equal to -90001.
HashSet<int>sites=new HashSet<int>();for(int i=0;i<5;i++){int old=RealmOutposts.LegacyQuestKey(1,i);sites.Add(old);sites.Add(RealmSiteKeys.Generation(old,plannerSeed));}foreach(Entry site in entries.Values)if(!site.Village&&site.X==-90001){sites.Add(site.Key);if(site.PreviousKey!=0)sites.Add(site.PreviousKey);}
try{Stopwatch time=Stopwatch.StartNew();int removed=0,protectedItems=0;
// Each scan stops as soon as a peer connects or the world changes; the next qualifying Update
// starts retirement over.
foreach(ZDO z in RotationObjects()){if(world!=expected||ZNet.instance.GetPeers().Count>0)yield break;
// Collect identifiers first, then destroy.
if(z.GetInt("vr_campcore",0)==1&&z.GetInt("vr_site_x",0)==-90001)sites.Add(z.GetInt("vr_outpost",0));
if(time.ElapsedMilliseconds>=2){yield return null;time.Restart();}}
// Destroys objects tagged with one of those keys, and outpost guards (kind 1) garrisoned on them.
// Personal objects, containers, item drops, ships, players and unknown prefabs are kept and
// counted as protected.
foreach(ZDO z in RotationObjects()){if(world!=expected||ZNet.instance.GetPeers().Count>0)yield break;int site=z.GetInt("vr_outpost",0),guard=z.GetInt("vr_garrison",0);bool dedicated=site!=0&&sites.Contains(site)||(guard!=0&&sites.Contains(guard)&&z.GetInt("vr_guard_kind",-1)==1);if(dedicated){GameObject prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(!Personal(z)&&prefab&&!prefab.GetComponent<Container>()&&!prefab.GetComponent<ItemDrop>()&&!prefab.GetComponent<Ship>()&&!prefab.GetComponent<Player>()){z.SetOwner(ZNet.GetUID());ZDOMan.instance.DestroyZDO(z);removed++;}else protectedItems++;}
if(time.ElapsedMilliseconds>=2){yield return null;time.Restart();}}
bool empty=false;
// The object index is polled once a second for up to 30 s, until it lists no removable object for
// those keys.
for(int attempt=0;attempt<30&&!empty;attempt++){yield return new WaitForSecondsRealtime(1f);empty=true;foreach(int site in sites)foreach(ZDO z in RealmCampObjectIndex.ForCamp(site)){GameObject prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(!Personal(z)&&prefab&&!prefab.GetComponent<Container>()&&!prefab.GetComponent<ItemDrop>()&&!prefab.GetComponent<Ship>()&&!prefab.GetComponent<Player>())empty=false;}}
// Without an empty index the stamp is not written, so the next qualifying Update tries again.
if(!empty){Debug.LogWarning("Dedicated quest retirement pending native deletion; completion stamp not saved");yield break;}
// The -90001 addresses are then dropped from memory and config, the stamp is set, the config and
// world are saved, and clients receive the reduced state.
foreach(string key in new List<string>(entries.Keys))if(!entries[key].Village&&entries[key].X==-90001){entries.Remove(key);file.Remove(new ConfigDefinition("Sites",key));}file.Bind("QuestMode","RandomIslandCamps042",false,"").Value=true;RealmAtomicConfig.Save(file);ZNet.instance.Save(true,false,false);retiredWorld=world;Broadcast();Debug.Log("Island dedicated quest sites retired: generatedObjects="+removed+" protected="+protectedItems+"; prior CampClaims unchanged; random hostile camps award normal conquest credits.");}finally{retiring=false;}}
/// <summary>
/// Journal record for one address (Village, X, Z). Key is the current generation key and
/// PreviousKey the one it replaced. Region 0 and numbered regions follow different placement rules.
/// Phase is -1 queued, 0 settled, 1 target chosen, 2 old camp being cleared, 3 moved and awaiting
/// rebuild. Point is the live location and Target the chosen destination.
/// </summary>
internal sealed class Entry{public bool Village;public bool Large;public int X;public int Z;public int Key;public int Region;public int Revision;public int Phase;public int PreviousKey;public Vector3 Point;public Vector3 Target;}}}
