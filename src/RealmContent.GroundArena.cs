/*
 * Manages a ground-level final arena for world-boss region 1: it keeps per-world arena state in a
 * config file, answers client sync and summon requests over one routed RPC, and plugs region 1
 * into WorldBossArenaCatalog by wrapping the previous delegates. GroundFinalTick drives
 * everything. On a world or ZDO manager change it resets state, reloads the config on the server
 * and rebinds the catalog. Clients then poll for state every 3 seconds, while the server
 * broadcasts, refreshes focus and may start a deployment coroutine. Terrain checks sample
 * generator height, region and lava, and GroundProbeDryBody also tests live ground, water and
 * colliders against the measured boss body before a spawn point is accepted. Readiness always
 * flows through GroundVerified, which uses a short snapshot window on clients and a longer
 * verification window on servers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValhallaRealms
{
    // Historical durable filenames retain the original "Valhalla" identifier.
    public sealed partial class RealmContent : MonoBehaviour
    {
        // Deployment reports are purely diagnostic: no automatic legacy selector,
        // building, persistence mutation, or player authorization is performed here.
        void GroundDeploymentReport(string stage, bool fit, string reason)
        {
            // Reports are written only on the server; clients and a missing ZNet return without
            // output.
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            try {
                StringBuilder report = new StringBuilder();
                report.AppendLine("GROUND_ARENA_DEPLOYMENT_NO_AUTOMATIC_AUTHORIZATION");
                report.AppendLine("utc=" + DateTime.UtcNow.ToString("o"));
                report.AppendLine("world=" + world);
                report.AppendLine("stage=" + stage);
                report.AppendLine("SelectCandidate=" + gfSelectAllowed);
                report.AppendLine("BuildCandidate=" + gfBuildAllowed);
                report.AppendLine("selected=" + gfSelected + " complete=" + gfBuilt + " verified=" + gfVerified);
                report.AppendLine("center=" + gfCenter.ToString("F4"));
                report.AppendLine("spawn=" + gfSpawn.ToString("F4"));
                report.AppendLine("entrance=" + RealmGroundFinalLayout.Entrance(gfCenter).ToString("F4"));
                report.AppendLine("nativeDryFitAndOccupancy=" + fit);
                report.AppendLine("reason=" + (reason ?? ""));
                // The expected count is six times the layout source count and is printed beside
                // the live gfParts count.
                report.AppendLine("persistentParts=" + gfParts.Count + " expected=" + (6 * RealmGroundFinalLayout.Source().Count));
                report.AppendLine("blueprint=83254c951cf6609e92d08fd1a3fc07241c893d0f4fb8cb5aa1076bd8887e0906");
                // World-placed bounds are added only for a selected arena with finite center,
                // spawn and six finite heights; a throw becomes a report line instead of aborting
                // the report.
                if (gfSelected && GroundConfigFinite()) {
                    try {
                        Bounds bounds = RealmGroundFinalLayout.NativeFootprint(gfCenter, gfHeights);
                        report.AppendLine("nativeBounds=" + bounds.ToString("F4"));
                        report.AppendLine("nativeMin=" + bounds.min.ToString("F4"));
                        report.AppendLine("nativeMax=" + bounds.max.ToString("F4"));
                    } catch (Exception ex) { report.AppendLine("nativeBoundsUnavailable=" + ex.Message); }
                }
                try {
                    // The footprint is measured at the origin with all six heights zero, so these
                    // values are offsets from the center, as the appended note states.
                    Bounds source = RealmGroundFinalLayout.NativeFootprint(Vector3.zero, new float[6]);
                    report.AppendLine("sourceNativeBoundsRelative=" + source.ToString("F4"));
                    report.AppendLine("sourceNativeMinRelative=" + source.min.ToString("F4"));
                    report.AppendLine("sourceNativeMaxRelative=" + source.max.ToString("F4"));
                    report.AppendLine("sourceModuleRadius=" + 92f +
                        " courtRadius=42 reservation=158; relative Y assumes module heights zero");
                } catch (Exception ex) { report.AppendLine("sourceNativeBoundsUnavailable=" + ex.Message); }
                string text = report.ToString();
                // The same file is overwritten on every call, and its name carries no world id, so
                // only the latest report survives.
                File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Valhalla-groundarena-deployment-report.txt"), text);
                // Newlines are replaced so the whole report lands on one log line.
                Debug.Log("GROUND_DEPLOYMENT " + text.Replace("\n", "; "));
            }
            catch (Exception ex) { Debug.LogWarning("Ground deployment report unavailable: " + ex.Message); }
        }

        // Shared by retained action requests and native skull menus: the deterministic
        // mouse range plus a small face height is required here because explicit action
        // requests expose only the player's position, not their camera rotation.
        bool GroundSkullReachable(ZDO skull, Vector3 player)
        {
            // A null skull, a non-finite position or a missing scene is never reachable.
            if (skull == null || !FiniteGround(player) || !ZNetScene.instance) return false;
            GameObject instance = ZNetScene.instance.FindInstance(skull.m_uid);
            ZNetView view = instance ? instance.GetComponent<ZNetView>() : null;
            // The skull must have a live, valid instance whose ZDO carries the same uid, so a
            // skull that is not instantiated nearby counts as unreachable.
            if (!view || !view.IsValid() || view.GetZDO().m_uid != skull.m_uid) return false;
            // Distance is measured from one metre above the player's position; for example, 9.5
            // passes and 10.01 fails.
            return RealmGroundSkullSurface.TryDistance(view, player + Vector3.up, out _, out float distance) &&
                distance <= 10f;
        }

        /// <summary>
        /// Candidates are tried in order: the preferred point, the center, then 5 rings of 16
        /// sectors spaced 22.5 degrees apart at radii of 8 to 40 metres. The first probe that
        /// passes wins. For example, ring 2 sector 4 gives angle pi/2 and the point
        /// center+(16,0,0).
        /// </summary>
        bool GroundFindSpawnSite(Vector3 preferred, out Vector3 point)
        {
            point = Vector3.zero;
            if (!GroundVerified(world) || !FiniteGround(preferred)) return false;
            if (GroundProbeDryBody(preferred, out point) || GroundProbeDryBody(gfCenter, out point)) return true;
            for (int ring = 1; ring <= 5; ring++) for (int sector = 0; sector < 16; sector++) {
                float angle=sector*Mathf.PI/8f;
                Vector3 c=gfCenter+new Vector3(Mathf.Sin(angle)*ring*8f,0f,Mathf.Cos(angle)*ring*8f);
                if(GroundProbeDryBody(c,out point)) return true;
            }
            // GroundProbeDryBody can leave point set after a failed overlap test, so it is reset
            // here to keep a failed search at zero.
            point=Vector3.zero; return false;
        }

        // Only the calling pure hook checks region id 1, preserving all native fallbacks.
        bool GroundContext(long uid) { return InWorld() && gfWorld == uid && world == uid && gfSelected; }
        /// <summary>
        /// Readiness for region 1 is exactly the verification state.
        /// </summary>
        bool GroundReady(long uid) { return GroundVerified(uid); }
        /// <summary>
        /// The arena is a vertical cylinder of radius 155 reaching from 20 below to 85 above the
        /// center. For example, an offset of (100,100) gives 20000 &lt; 24025 and is inside, while
        /// (110,110) gives 24200 and is outside.
        /// </summary>
        bool GroundContains(long uid, Vector3 at)
        {
            if (!GroundReady(uid) || !FiniteGround(at)) return false;
            Vector3 d=at-gfCenter;
            return d.x*d.x+d.z*d.z<155f*155f && at.y>gfCenter.y-20f && at.y<gfCenter.y+85f;
        }
        /// <summary>
        /// Rejects NaN and infinity on any axis; every position and scale check here relies on it.
        /// </summary>
        static bool FiniteGround(Vector3 p) { return !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z); }

        void GroundFinalTick()
        {
            // Nothing runs unless the release flag is set, a world is active and helBackend
            // exists.
            if (!GroundArenaReleaseEnabled||!InWorld() || !helBackend) return;
            // Rebinding happens when the world id changes or the ZDO manager instance is replaced.
            // The destroy handler is detached from the old manager and attached to the new one
            // only on the server.
            if (gfWorld != world || !object.ReferenceEquals(gfBoundManager, ZDOMan.instance))
            {
                if (gfBoundManager != null) gfBoundManager.m_onZDODestroyed -= GroundDestroyed;
                gfBoundManager = ZDOMan.instance;
                if (ZNet.instance.IsServer()) gfBoundManager.m_onZDODestroyed += GroundDestroyed;
                // All cached arena state is cleared so nothing from a previous world or manager
                // carries over.
                GroundInvalidate(); gfIndexCaptured = gfCandidateReported = false; gfSnapshotAt = 0f; gfWorld = world; gfSelected = gfBuilt = gfWorking = gfRetired = false; gfParts.Clear(); gfRequests.Clear();
                if (ZNet.instance.IsServer()) {
                    // The file is per world id. SaveOnConfigSet is off, so the Bind writes in
                    // GroundSave reach disk only through RealmAtomicConfig.Save.
                    gfFile = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "ValhallaGroundArena-" + world + ".cfg"), true); gfFile.SaveOnConfigSet = false;
                    gfSelected = gfFile.Bind("Arena", "Selected", false, "").Value; gfCenter = gfFile.Bind("Arena", "Center", Vector3.zero, "").Value; gfSpawn = gfFile.Bind("Arena", "Spawn", Vector3.zero, "").Value; gfBuilt = gfFile.Bind("Arena", "Complete", false, "").Value; gfRetired = gfFile.Bind("Arena", "LegacyEncounterChecked", false, "").Value;
                    // Only the heights are loaded in the loop; resetting gfNext lets deployment
                    // start on the first eligible tick.
                    for (int i = 0; i < 6; i++) gfHeights[i] = gfFile.Bind("Arena", "ModuleY" + i, 0f, "").Value; gfNext = 0f;
                }
                // The current delegates are captured so each wrapper answers region 1 and forwards
                // every other region. Each rebind wraps the delegates again, so the newest wrapper
                // answers region 1.
                var oldReady=WorldBossArenaCatalog.Ready; var oldContains=WorldBossArenaCatalog.Contains; var oldSpawnPoint=WorldBossArenaCatalog.SpawnPoint; var oldMap=WorldBossArenaCatalog.MapPoint; var oldSpawn=WorldBossArenaCatalog.Spawn; var oldResolve=WorldBossArenaCatalog.Resolve; var oldRenew=WorldBossArenaCatalog.Renew;
                WorldBossArenaCatalog.Ready=(long uid,int r)=>r==1?GroundReady(uid):oldReady(uid,r);
                WorldBossArenaCatalog.Contains=(long uid,int r,Vector3 p)=>r==1?GroundContains(uid,p):oldContains(uid,r,p);
                // Unlike MapPoint, SpawnPoint returns gfSpawn without checking readiness.
                WorldBossArenaCatalog.SpawnPoint=(long uid,int r)=>r==1?gfSpawn:oldSpawnPoint(uid,r);
                WorldBossArenaCatalog.MapPoint=(long uid,int r)=>r==1?(!GroundReady(uid)?(Vector3?)null:RealmGroundFinalLayout.Entrance(gfCenter)):oldMap(uid,r);
                WorldBossArenaCatalog.Spawn=(long uid,int r,string token)=>r==1?GroundSpawn(uid,token):oldSpawn(uid,r,token);
                WorldBossArenaCatalog.Resolve=(long uid,int r,string token)=>r==1?HelResolveActor(uid,r,token):oldResolve(uid,r,token);
                WorldBossArenaCatalog.Renew=(long uid,int r,long cycle)=>r==1?RealmCampRotation.QueueWorldBossCycle(uid,r,cycle):oldRenew(uid,r,cycle);
            }
            // The handler is registered once per ZRoutedRpc instance and re-registered when that
            // instance changes.
            if (!ReferenceEquals(gfRpc,ZRoutedRpc.instance)) { gfRpc=ZRoutedRpc.instance; gfRpc.Register<ZPackage>(GroundArenaRpc,GroundPacket); }
            if (!ZNet.instance.IsServer()) {
                // A client with a local player asks for state every 3 seconds, and the server
                // replies with a state packet to that sender.
                if (Time.unscaledTime>=gfSend && Player.m_localPlayer) { gfSend=Time.unscaledTime+3f; ZPackage p=new ZPackage(); p.Write("sync"); p.Write(world); gfRpc.InvokeRoutedRPC(ServerID(),GroundArenaRpc,p); }
                return;
            }
            GroundDeploymentPoll();
            // The server hands the world-placed footprint to focus refreshes only while the arena
            // is ready.
            if (GroundReady(world)) RealmHelServerFocus.RefreshGround(true,gfCenter,
                RealmGroundFinalLayout.NativeFootprint(gfCenter,gfHeights));
            if (Time.unscaledTime>=gfSend) { gfSend=Time.unscaledTime+3f; GroundSend(0); }
            // A deployment run needs no run in progress, a 30-second gap since the last start,
            // ready indexes and a healthy world-boss state. gfWorking is set before the coroutine
            // starts.
            if (!gfWorking && Time.unscaledTime>=gfNext && GroundDeploymentCanWork() && RealmCampObjectIndex.Ready &&
                RealmHelArenaIndex.Ready && wbHealthy) { gfNext=Time.unscaledTime+30f; gfWorking=true; StartCoroutine(GroundDeploymentRun(world)); }
        }

        void GroundSave()
        {
            // Each key is rebound and overwritten with current values and then saved atomically.
            // gfFile is created only on the server in GroundFinalTick, so this must run there
            // after a rebind.
            gfFile.Bind("Arena","Selected",false,"").Value=gfSelected; gfFile.Bind("Arena","Center",Vector3.zero,"").Value=gfCenter; gfFile.Bind("Arena","Spawn",Vector3.zero,"").Value=gfSpawn; gfFile.Bind("Arena","Complete",false,"").Value=gfBuilt; gfFile.Bind("Arena","LegacyEncounterChecked",false,"").Value=gfRetired; for (int i=0;i<6;i++) gfFile.Bind("Arena","ModuleY"+i,0f,"").Value=gfHeights[i]; RealmAtomicConfig.Save(gfFile);
        }

        /// <summary>
        /// Packet layout: tag, world, selected, ready, center, spawn. GroundPacket reads these
        /// fields in the same order, and ready is stored as gfBuilt on clients.
        /// </summary>
        void GroundSend(long peer) { ZPackage p=new ZPackage(); p.Write("state"); p.Write(world); p.Write(gfSelected); p.Write(GroundReady(world)); p.Write(gfCenter); p.Write(gfSpawn); gfRpc.InvokeRoutedRPC(peer,GroundArenaRpc,p); }

        void GroundPacket(long sender,ZPackage p)
        {
            try {
                // Packets over 160 bytes or for another world are dropped, and any read failure
                // ends in the logged warning below.
                if (!InWorld()||p==null||p.Size()>160) return; string t=p.ReadString(); if (p.ReadLong()!=world) return;
                if (t=="state") {
                    // Clients accept state only from the server, and reject non-finite points,
                    // built-without-selected and trailing bytes.
                    if (sender!=ServerID()||ZNet.instance.IsServer()) return; bool selected=p.ReadBool(),built=p.ReadBool(); Vector3 center=p.ReadVector3(),spawnAt=p.ReadVector3(); if (!FiniteGround(center)||!FiniteGround(spawnAt)||(built&&!selected)||p.GetPos()!=p.Size()) return;
                    // gfSnapshotAt starts the 7-second window that GroundVerified grants clients.
                    gfSelected=selected;gfBuilt=built;gfCenter=center;gfSpawn=spawnAt;gfSnapshotAt=Time.unscaledTime; return;
                }
                // Requests are handled only on the server and only from peers that pass PeerReady.
                if (!ZNet.instance.IsServer()||!PeerReady(sender)) return;
                float next; if (gfRequests.TryGetValue(sender,out next)&&Time.unscaledTime<next) return;
                // The cooldown is stored before the tag is checked, so every accepted packet
                // throttles its sender: 1 second after a sync, 3 seconds after anything else.
                gfRequests[sender]=Time.unscaledTime+(t=="sync"?1f:3f);
                // A sync must carry no extra payload.
                if (t=="sync") { if (p.GetPos()==p.Size()) GroundSend(sender); return; }
                if (t!="summon") return;
                ZDO skull=ZDOMan.instance.GetZDO(p.ReadZDOID()); Actor actor=ActorFor(sender);
                // A summon needs the recorded skull part, an exact payload, a ready arena, and a
                // living actor within 10 metres of the skull and inside the arena cylinder.
                if (skull==null||!GroundSkullMatches(skull)||p.GetPos()!=p.Size()||!GroundReady(world)||actor==null||!actor.Alive||
                    !GroundSkullReachable(skull,actor.Position)||!GroundContains(world,actor.Position))
                    return;
                GameObject prefab=ZNetScene.instance.GetPrefab(skull.GetPrefab());
                if (!prefab||(prefab.name!="Skull2"&&prefab.name!="giant_skull")) return;
                // The preferred spot is 22 metres from the center toward the actor on the
                // horizontal plane. An actor straight above the center gives a zero direction, so
                // the spot becomes the center.
                Vector3 side=actor.Position-gfCenter; side.y=0f; Vector3 preferred=gfCenter+side.normalized*22f;
                if (!GroundSpawnSite(preferred,out Vector3 spawn)&&!GroundSpawnSite(gfCenter,out spawn)) {
                    // The sender gets a notice when neither the preferred spot nor the center
                    // yields a site.
                    Notice(sender,"Punto di evocazione occupato: libera lo spazio davanti al teschio."); return;
                }
                // The new spawn is saved and broadcast before the summon is forwarded.
                gfSpawn=spawn; GroundSave(); GroundSend(0);
                // The package is rewound so WorldBossPacket reads the tag, world and region 1 from
                // the start.
                ZPackage summon=new ZPackage(); summon.Write("summon"); summon.Write(world); summon.Write(1); summon.SetPos(0);
                // The authorization flag is set only for this call; finally clears it even if the
                // call throws.
                gfSkullSummonAuthorized=true;
                try { WorldBossPacket(sender,summon); } finally { gfSkullSummonAuthorized=false; }
            }
            catch (Exception ex) { Debug.LogWarning("Ground final arena request rejected: " + ex.Message); }
        }

        /// <summary>
        /// Client side: sends the skull id to the server, which repeats every check itself in
        /// GroundPacket.
        /// </summary>
        internal static void SummonGroundSkull(ZDOID id){RealmContent content=Instance;if(!content||content.gfRpc==null||!Player.m_localPlayer)return;ZPackage p=new ZPackage();p.Write("summon");p.Write(content.world);p.Write(id);content.gfRpc.InvokeRoutedRPC(ServerID(),GroundArenaRpc,p);}

        bool GroundSpawnSite(Vector3 preferred,out Vector3 point)=>GroundFindSpawnSite(preferred,out point);

        /// <summary>
        /// On the server, reuses a resolved actor and spawns only when the resolver proves absence;
        /// an uncertain result returns None.
        /// </summary>
        ZDOID GroundSpawn(long uid, string token)
        {
            if (!GroundReady(uid)||!ZNet.instance.IsServer()) return ZDOID.None;
            WorldBossResolution existing=HelResolveActor(uid,1,token);
            if (existing.Actor!=ZDOID.None) return existing.Actor;
            if (!existing.ProvenAbsent) return ZDOID.None;
            if (!GroundSpawnSite(gfSpawn,out Vector3 point)) return ZDOID.None;
            // The persisted spawn follows the probed point before the actor is created.
            gfSpawn=point; GroundSave();
            return GroundSpawnVerifiedActor(uid,token,point);
        }

        /// <summary>
        /// Treats an object as player-linked if it has a creator, player id or ally owner, is tamed
        /// or planted, or holds items.
        /// </summary>
        static bool GroundPersonal(ZDO d) { return d.GetLong("creator",0L)!=0L || d.GetLong("playerID",0L)!=0L || d.GetLong("vr_ally_owner",0L)!=0L || d.GetBool("tamed",false) || d.GetBool("planted",false) || !string.IsNullOrEmpty(d.GetString("items","")); }

        /// <summary>
        /// Records the failure details and returns false so callers can return it directly.
        /// </summary>
        bool GroundDryFail(string reason,Vector3 point,float height,float range) { gfDryReason=reason;gfDryPoint=point;gfDryHeight=height;gfDryRange=range;return false; }

        /// <summary>
        /// Site test: every point of a 15-metre grid within radius 150 (22500 = 150 squared) must
        /// be finite, in region 1, at least 36 high and below 0.02 lava.
        /// </summary>
        bool GroundDry(Vector3 c, out float[] heights)
        {
            gfDryReason="";
            heights=new float[6];
            float low=float.MaxValue,high=float.MinValue;
            for(int x=-150;x<=150;x+=15)for(int z=-150;z<=150;z+=15)if(x*x+z*z<=22500){
                Vector3 p=c+new Vector3(x,0,z);float h=WorldGenerator.instance.GetHeight(p.x,p.z);
                if(float.IsNaN(h)||float.IsInfinity(h)) return GroundDryFail("nonfinite",p,h,0f);
                if(RealmTerrain.Region(p.x,p.z)!=1) return GroundDryFail("region",p,h,0f);
                if(h<36f) return GroundDryFail("height",p,h,0f);
                if(RealmTerrain.Lava(p.x,p.z,WorldGenerator.instance.m_world.m_seed,1)>0.02) return GroundDryFail("poison",p,h,0f);
                // Only samples strictly inside radius 42 count toward the court's height range.
                if(x*x+z*z<42*42){low=Mathf.Min(low,h);high=Mathf.Max(high,h);}
            }
            // The court may vary by at most 12. For example, a low of 40 and a high of 52 passes,
            // while 53 fails.
            if(high-low>12f) return GroundDryFail("court-range",c,low,high-low);
            // Each module samples a 7 by 7 grid at 14-metre steps over plus or minus 42 around its
            // offset. A spread above 16 fails; otherwise its height is the midpoint, so lo 40 and
            // hi 50 give 45.
            for(int i=0;i<6;i++){
                Vector3 p=c+RealmGroundFinalLayout.Offset(i);float lo=float.MaxValue,hi=float.MinValue;
                for(int x=-42;x<=42;x+=14)for(int z=-42;z<=42;z+=14){float h=WorldGenerator.instance.GetHeight(p.x+x,p.z+z);lo=Mathf.Min(lo,h);hi=Mathf.Max(hi,h);}
                if(hi-lo>16f) return GroundDryFail("module-range",p,lo,hi-lo);
                heights[i]=(lo+hi)*.5f;
            }
            return true;
        }

        bool GroundVerified(long uid)
        {
            // Verification needs the matching world context, finite center and spawn, and a built
            // arena on both sides.
            if (!GroundContext(uid) || !FiniteGround(gfCenter) || !FiniteGround(gfSpawn) || !gfBuilt) return false;
            // Clients trust only a state packet under 7 seconds old; with 3-second sends, one lost
            // packet is tolerated.
            if (!ZNet.instance.IsServer()) return Time.unscaledTime - gfSnapshotAt < 7f;
            // Servers need a verification made for the current ZDO manager within the last 120
            // seconds, and a ready actor index.
            return gfVerified && object.ReferenceEquals(gfVerifiedManager, ZDOMan.instance) &&
                Time.unscaledTime - gfVerifiedAt < 120f && RealmWorldBossActorIndex.Ready;
        }
        void GroundInvalidate() { gfVerified=false;gfVerifiedAt=0f;gfVerifiedManager=null; }
        bool GroundConfigFinite()
        {
            if(!FiniteGround(gfCenter)||!FiniteGround(gfSpawn)||gfHeights==null||gfHeights.Length!=6) return false;
            foreach(float h in gfHeights) if(float.IsNaN(h)||float.IsInfinity(h)) return false;
            return true;
        }
        /// <summary>
        /// Destroying any ZDO tagged as an arena part clears verification until it is
        /// re-established.
        /// </summary>
        void GroundDestroyed(ZDO data) { if(data!=null&&data.GetInt("vr_groundarena")==1) GroundInvalidate(); }

        bool GroundProtected(ZDO data)
        {
            // Null, player-linked and arena-tagged objects count as protected, and so do unknown
            // prefabs, containers, ships, dropped items, players and terrain modifiers.
            if (data==null||GroundPersonal(data)||data.GetInt("vr_worldboss_arena_region")>0) return true;
            GameObject prefab=ZNetScene.instance.GetPrefab(data.GetPrefab());
            return !prefab || prefab.GetComponent<Container>() || prefab.GetComponent<Ship>() || prefab.GetComponent<ItemDrop>() || prefab.GetComponent<Player>() || prefab.name.IndexOf("terraincomp",StringComparison.OrdinalIgnoreCase)>=0 || prefab.name.IndexOf("terrainmodifier",StringComparison.OrdinalIgnoreCase)>=0;
        }

        bool GroundDryFootprint(Bounds area)
        {
            // Stepping past the maximum and clamping makes sure the far edges are sampled. For
            // example, a minimum of 0 and a maximum of 20 visit 0, 15, and then 30 clamped to 20.
            for(float x=area.min.x;x<=area.max.x+15f;x+=15f)for(float z=area.min.z;z<=area.max.z+15f;z+=15f){
                float sx=Mathf.Min(x,area.max.x), sz=Mathf.Min(z,area.max.z), h=WorldGenerator.instance.GetHeight(sx,sz);
                if(float.IsNaN(h)||float.IsInfinity(h)||h<36f||RealmTerrain.Region(sx,sz)!=1||RealmTerrain.Lava(sx,sz,WorldGenerator.instance.m_world.m_seed,1)>.02f) return false;
            }
            return true;
        }

        bool GroundPartMatches(ZDO data,RealmGroundFinalLayout.Part part)
        {
            // A part must carry every arena tag, the current world, the layout prefab hash, a
            // position within 0.1 metre and a scale within 0.01 of its definition, and must not be
            // player-linked.
            if(data==null||!FiniteGround(data.GetPosition())||!FiniteGround(data.GetVec3(ZDOVars.s_scaleHash,Vector3.one))||
                data.GetInt("vr_groundarena")!=1||data.GetInt("vr_groundarena_part")!=part.Index||
                data.GetInt("vr_groundarena_version")!=1||
                data.GetLong("vr_groundarena_world")!=world||GroundPersonal(data)||
                data.GetPrefab()!=(part.Id).GetStableHashCode()||
                (data.GetPosition()-part.Position).sqrMagnitude>.01f||
                (data.GetVec3(ZDOVars.s_scaleHash,Vector3.one)-part.Scale).sqrMagnitude>.0001f) return false;
            // The direct check accepts a rotation within 0.1 degree.
            if(Quaternion.Angle(data.GetRotation(),part.Rotation)<=.1f) return true;
            // Stored rotations may have been quantized: also accept small-rotation round trips
            // of the exact and normalized orientation, each axis nudged by a thousandth of a degree.
            Vector3[] expected = { part.Rotation.eulerAngles, part.Rotation.normalized.eulerAngles };
            foreach (Vector3 euler in expected)
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2) {
                    // Each nudged angle goes through the same small-rotation encoding and
                    // decoding, giving 16 attempts: 2 Euler sources times 8 sign combinations.
                    ZPackage package = new ZPackage();
                    package.WriteSmallRotation(new Vector3(Mathf.Repeat(euler.x + x * .001f, 360f),
                        Mathf.Repeat(euler.y + y * .001f, 360f), Mathf.Repeat(euler.z + z * .001f, 360f)));
                    package.SetPos(0);
                    if (Quaternion.Angle(data.GetRotation(), Quaternion.Euler(package.ReadSmallRotation())) <= .1f) return true;
                }
            return false;
        }

        bool GroundSkullMatches(ZDO skull)
        {
            if (!GroundVerified(world) || skull == null) return false;
            // The part index comes from the skull's ZDO; the recorded ZDOID for that index must be
            // this skull, and its layout definition must be one of the two skull prefabs.
            int part = skull.GetInt("vr_groundarena_part", 0);
            if (!gfParts.TryGetValue(part, out ZDOID id) || id != skull.m_uid) return false;
            if (RealmGroundFinalLayout.TryPart(gfCenter, gfHeights, part, out RealmGroundFinalLayout.Part definition) &&
                (definition.Id == "Skull2" || definition.Id == "giant_skull"))
                return GroundPartMatches(skull, definition);
            return false;
        }

        bool GroundProbeDryBody(Vector3 preferred, out Vector3 point)
        {
            point = Vector3.zero;
            // Probing requires verification, a finite point and a loaded zone at the preferred
            // point.
            if (!GroundVerified(world) || !FiniteGround(preferred) || !ZoneSystem.instance ||
                !ZoneSystem.instance.IsZoneLoaded(preferred)) return false;
            Vector2 radial=new Vector2(preferred.x-gfCenter.x,preferred.z-gfCenter.z);
            // Only points within the court radius of 42 are considered.
            if (radial.magnitude>42f) return false;
            // The physics probe is created once and stays gated by verification for this world.
            if (!gfBodyProbe) {
                gfBodyProbe=gameObject.AddComponent<RealmHelArenaPhysics>();
                gfBodyProbe.RuntimeProbesAuthorized=()=>GroundVerified(world);
                gfBodyProbe.BossPrefab=r=>r==1?Boss[0]:null;
                gfBodyProbe.BossStature=RealmStature.FinalBoss;
            }
            Bounds nativeBody;
            // If the body cannot be measured, the failure is logged and the point is rejected.
            try { nativeBody=gfBodyProbe.MeasureBossForMaintenance(world,1); }
            catch (Exception ex) {
                Debug.LogWarning("Ground native boss body unavailable: "+ex.Message);
                return false;
            }
            if (!FiniteGround(nativeBody.center)||!FiniteGround(nativeBody.size)||
                nativeBody.size.x<=0f||nativeBody.size.y<=0f||nativeBody.size.z<=0f) return false;
            Vector2 extent=new Vector2(nativeBody.extents.x,nativeBody.extents.z);
            // The point's distance plus the body's horizontal half-diagonal must fit in 42. With
            // extents of 3 and 4 the half-diagonal is 5, so 37 metres from the center passes and
            // 38 fails.
            if (radial.magnitude+extent.magnitude>42f) return false;
            // Every footprint sample must be inside the rectangular native boss
            // envelope and entirely loaded/dry before any ray or overlap is trusted.
            float low=float.MaxValue,high=float.MinValue;
            // Nine samples cover the corners, edge midpoints and center of the body's rectangle.
            for(int sx=-1;sx<=1;sx++)for(int sz=-1;sz<=1;sz++){
                Vector3 s=preferred+new Vector3(nativeBody.extents.x*sx,0f,nativeBody.extents.z*sz);
                if(!ZoneSystem.instance.IsZoneLoaded(s)||
                    RealmTerrain.Region(s.x,s.z)!=1||
                    !ZoneSystem.instance.GetGroundHeight(s,out float h)||float.IsNaN(h)||float.IsInfinity(h)||
                    h<36f||RealmTerrain.Lava(s.x,s.z,WorldGenerator.instance.m_world.m_seed,
                    1)>.02f) return false;
                WaterVolume water=null; float level=Floating.GetWaterLevel(s,ref water);
                // Water must sit at least 0.2 below the ground at each sample.
                if(float.IsNaN(level)||float.IsInfinity(level)||level>=h-.2f) return false;
                // A terrain ray from 1 metre above must hit within 2 metres, on a surface whose
                // normal y is at least 0.7.
                if(!Physics.Raycast(new Vector3(s.x,h+1f,s.z),Vector3.down,out RaycastHit groundHit,2f,
                    LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore)||groundHit.normal.y<.7f) return false;
                low=Mathf.Min(low,h);high=Mathf.Max(high,h);
            }
            // The nine heights may differ by at most 0.5.
            if(high-low>.5f) return false;
            // Lifts the body so its bottom sits 0.08 above the highest sample. For example, high
            // 40 and min.y -1 give y 41.08.
            point=new Vector3(preferred.x,high+.08f-nativeBody.min.y,preferred.z);
            Collider[] hits=new Collider[128];
            int n=Physics.OverlapBoxNonAlloc(point+nativeBody.center,nativeBody.extents,hits,Quaternion.identity,
                LayerMask.GetMask("piece","static_solid","Default","Default_small","terrain",
                "character","character_net","character_ghost"),QueryTriggerInteraction.Ignore);
            // A full buffer may hide further hits, so it counts as blocked.
            if(n==hits.Length) return false;
            // Any hit not belonging to the actor recorded in wb[0] for this world, with region 1
            // and role 1, blocks the point.
            for(int i=0;i<n;i++){
                Collider c=hits[i];ZNetView view=c?c.GetComponentInParent<ZNetView>():null;
                ZDO d=view&&view.IsValid()?view.GetZDO():null;
                // Only the recorded ground boss itself may overlap the probed body volume.
                if(d==null||d.m_uid!=wb[0].Actor||d.GetLong("vr_worldboss_world",0L)!=world||
                    d.GetInt("vr_worldboss_region",0)!=1||
                    d.GetInt("vr_worldboss_role",0)!=1)
                    return false;
            }
            // Every check passed, so point holds the lifted spawn position.
            return true;
        }
    }
}
