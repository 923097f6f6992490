/*
 * Runs the server-side Hel arena pipeline and the per-world boss journal, driven each frame by
 * WorldBossTick. WorldBossTick resets all boss state when the world changes, then loads or
 * bootstraps the journal file. It then chains into HelRuntimeTick, which rebuilds the arena
 * physics and backend components whenever the world or ZDOMan instance changes. From there it
 * measures bosses once, builds arenas near players and validates realms 1–8 in rotation. Every 2
 * seconds, clients request a sync, while the server reconciles each region's pending and active
 * boss against the arena catalog and pushes snapshots. Journal mutations go through WBCommit,
 * which snapshots the encoded state, writes through a pending file, and rolls back and fails
 * closed on any error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValhallaRealms
{
    public sealed partial class RealmContent : MonoBehaviour
    {
        /// <summary>
        /// Spawns the realm 1 boss at a ground point on the server. It returns ZDOID.None unless
        /// the uid passes GroundVerified and RealmWorldBossActorIndex.BeginSpawn accepts the token;
        /// BeginSpawn is reached only after the other checks pass.
        /// </summary>
        private ZDOID GroundSpawnVerifiedActor(long uid, string token, Vector3 point)
        {
            if (!GroundVerified(uid) || !ZNet.instance.IsServer() ||
                !RealmWorldBossActorIndex.BeginSpawn(uid, 1, token)) return ZDOID.None;
            // Counts ready peers within 540 units in full 3D distance (squared comparison). The
            // count is passed to Spawn with a floor of 1, so zero nearby players still scales as
            // one.
            int near = 0; foreach (var p in ZNet.instance.GetPeers()) if (PeerReady(p.m_uid) &&
                           (p.m_refPos - point).sqrMagnitude < 540f*540f) near++;
            return RealmWorldBossActor.Spawn(uid, 1, token, point, Boss[0], BossName[0],
                                             Math.Max(1, near));
        }

        /// <summary>
        /// On the server, logs a status line every 30 seconds. At most every 15 seconds, it starts
        /// one construction coroutine for the first proposal that still needs building and has a
        /// player nearby.
        /// </summary>
        private void HelConstructionTick()
        {
            if (ZNet.instance.IsServer() && Time.unscaledTime >= helNextBuildStatus)
            {
                helNextBuildStatus = Time.unscaledTime + 30f;
                UnityEngine.Debug.Log("Arena construction status: authorized=" + HelAuthorized() + " measured=" + helMeasured + " building=" + helBuilding + " campIndex=" + RealmCampObjectIndex.Ready + " arenaIndex=" + RealmHelArenaIndex.Ready + " indexReason=" + RealmHelArenaIndex.LastFailure + " peers=" + ZNet.instance.GetPeers().Count);
            }
            // helBuilding stays true from the moment a construction starts, so no second
            // construction is started while it is set.
            if (!ZNet.instance.IsServer() || !HelAuthorized() || !helMeasured || helBuilding ||
                Time.unscaledTime < helNextBuild || !RealmCampObjectIndex.Ready ||
                !RealmHelArenaIndex.Ready) return;
            helNextBuild = Time.unscaledTime + 15f;
            for (int i = 0; i < RealmHelArenaProposals.Count; i++)
            {
                var proposal = RealmHelArenaProposals.Get(i);
                // Realm 1 proposals are skipped entirely while GroundArenaReleaseEnabled is set.
                if (GroundArenaReleaseEnabled && proposal.Realm == 1) continue;
                // Proposals whose arena is already ready, or whose geometry is already known to
                // the backend, are not rebuilt.
                if (helBackend.Ready(world, proposal.Realm) ||
                    helBackend.GeometryKnown(world, proposal.Realm)) continue;
                var point = new Vector3(proposal.X, 0f, proposal.Z);
                bool nearPlayer = false;
                // The proximity test uses horizontal XZ distance only, with a 180-unit radius,
                // unlike the 540-unit 3D count used for boss scaling.
                foreach (var peer in ZNet.instance.GetPeers())
                    if (PeerReady(peer.m_uid) &&
                        new Vector2(peer.m_refPos.x-point.x, peer.m_refPos.z-point.z).sqrMagnitude < 180f*180f)
                    { nearPlayer = true; break; }
                // Building also needs the zone to be loaded and a ground height to be available at
                // the point; otherwise the next proposal is tried.
                if (!nearPlayer || !ZoneSystem.instance.IsZoneLoaded(point) ||
                    !ZoneSystem.instance.GetGroundHeight(point, out float ground)) continue;
                // The realm 3 arena is sunk below the water surface by the boss's measured height
                // plus 8; for example, water at 30 and boss height 12 gives y = 10. Other realms
                // sit 0.5 above the ground clamped to at least 31, so ground 20 gives 31.5 and
                // ground 40 gives 40.5.
                if (proposal.Realm == 3)
                {
                    var water = helPhysics.NativeWaterSurface(point);
                    if (!water.HasValue) continue;
                    var bounds = helPhysics.MeasureBossForMaintenance(world, 3);
                    point.y = water.Value - bounds.size.y - 8f;
                }
                else point.y = Mathf.Max(ground, 31f) + 0.5f;
                // The flag is set before the coroutine starts, and the early return below limits
                // each tick to a single new build.
                helBuilding = true;
                StartCoroutine(HelConstruct(proposal.Realm, i, point, world));
                return;
            }
        }

        /// <summary>
        /// Requires the cached world and ZDOMan to match the live ones. Clients pass without the
        /// validation flag, but the server additionally needs the Validation.Enabled config entry
        /// to be non-null and true.
        /// </summary>
        private bool HelAuthorized()
        {
            return InWorld() && helWorld == world && ReferenceEquals(helManager, ZDOMan.instance) &&
                   ZNet.instance && (!ZNet.instance.IsServer() || (helValidation != null && helValidation.Value));
        }

        /// <summary>
        /// Skips everything until the world, scene, ZDOMan and a nonzero server id all exist.
        /// </summary>
        private void HelRuntimeTick()
        {
            if (!InWorld() || !ZNetScene.instance || ZDOMan.instance == null || ServerID() == 0L) return;
            // A new world or ZDOMan replaces both components and resets the measurement,
            // validation and report flags. The validation rotation also restarts at realm 1.
            if (helWorld != world || !ReferenceEquals(helManager, ZDOMan.instance))
            {
                if (helBackend) UnityEngine.Object.Destroy(helBackend);
                if (helPhysics) UnityEngine.Object.Destroy(helPhysics);
                helWorld = world; helManager = ZDOMan.instance; helMeasured = helMeasuring = helValidating = false; helRealm = 1; helNext = 0f; helReportWritten = false;
                var config = new ConfigFile(Path.Combine(Paths.ConfigPath,
                                                     "ValhallaHelValidation.cfg"), true);
                helValidation = config.Bind("Validation", "Enabled", false,
                    "Enable only during authorized native validation after measured geometry and occupancy review.");
                helPhysics = gameObject.AddComponent<RealmHelArenaPhysics>();
                helPhysics.RuntimeProbesAuthorized = HelAuthorized;
                // Only realms 1–8 map to a boss prefab (Boss[r-1]); any other realm yields null.
                helPhysics.BossPrefab = r => r >= 1 && r <= 8 ? Boss[r - 1] : null;
                helPhysics.BossStature = RealmStature.FinalBoss;
                helPhysics.AllPartsLoadedAndValidated = RealmHelLoadedParts.AllPartsLoadedAndValidated;
                helPhysics.IsValidatedArenaPart = RealmHelLoadedParts.IsValidatedArenaPart;
                helPhysics.VolumeInsideArena = helPhysics.NativeArenaVolume;
                // Ignores its arguments and returns helSeed, which is non-null only while
                // HelProbeSpawn is iterating seeds.
                helPhysics.InteriorSpawnSeed = (uid, r, anchor, actual) => helSeed;
                helPhysics.CurrentActor = (uid, r) => helBackend ? helBackend.CurrentActor(uid, r) : ZDOID.None;
                // A NaN or infinite water level is reported as null, meaning no usable water
                // surface.
                helPhysics.NativeWaterSurface = point => { WaterVolume water = null; float level = Floating.GetWaterLevel(point, ref water); return float.IsNaN(level) || float.IsInfinity(level) ? (float?)null : level; };
                helPhysics.GroundMask = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain");
                helPhysics.ObstacleMask = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","character","character_net","character_ghost");
                helPhysics.EnclosureMask = helPhysics.ObstacleMask;
                RealmHelLoadedParts.ValidationAuthorized = HelAuthorized;
                RealmHelArenaGeometry.ExistingPart = RealmHelArenaIndex.ExistingPart;
                // Each noted part is recorded in both the arena index and the loaded-part tracker,
                // keeping the two in step.
                RealmHelArenaGeometry.NotePart = data => { RealmHelArenaIndex.NotePart(data); RealmHelLoadedParts.NotePart(data); };
                helBackend = gameObject.AddComponent<RealmHelArenaBackend>();
                // The catalog file is per world. The BindGeometry and ProbeContains hooks re-check
                // authorization and measurement at call time, so backend callbacks do nothing if
                // either becomes false later.
                helBackend.Initialize(world, Path.Combine(Paths.ConfigPath,
                                                          "ValhallaHelCatalog-" + world + ".bin"),
                                      new RealmHelArenaBackend.Hooks
                {
                    ServerUID = ServerID,
                    PeerReady = PeerReady,
                    BindGeometry = (uid, r, anchor, actual, epoch) => HelAuthorized() && helMeasured &&
                                   RealmHelLoadedParts.Bind(uid, r, anchor, actual, epoch),
                    ProbeSpawn = HelProbeSpawn,
                    ProbeContains = (uid, r, anchor, actual, at) => HelAuthorized() && helMeasured &&
                                    helPhysics.ProbeContains(uid, r, anchor, actual, at),
                    SpawnActor = HelSpawnActor,
                    ResolveActor = HelResolveActor,
                    RenewCycle = RealmCampRotation.QueueWorldBossCycle
                });
            }
            // Refreshed before the authorization gate, so focus is turned off whenever the arena
            // is unauthorized or not yet measured.
            RealmHelServerFocus.Refresh(HelAuthorized() && helMeasured);
            if (!HelAuthorized()) return;
            // helMeasuring prevents a second measurement coroutine from starting while one is
            // already running.
            if (!helMeasured && !helMeasuring && Time.unscaledTime >= helNext)
            { helMeasuring = true; StartCoroutine(HelMeasure(world, helManager)); }
            // Written once per world, because helReportWritten is cleared only on a world or
            // manager change.
            if (helMeasured && !helReportWritten) HelWriteMeasurements();
            HelConstructionTick();
            if (!helMeasured || helValidating || !ZNet.instance.IsServer() || Time.unscaledTime < helNext) return;
            // Validation is server-only, one realm at a time, at most once per second. helRealm
            // cycles 1→2→…→8→1, since 8 % 8 + 1 = 1.
            helNext = Time.unscaledTime + 1f; helValidating = true; int realm = helRealm; helRealm = helRealm % 8 + 1;
            StartCoroutine(HelValidate(realm, world, helManager));
        }

        private void HelWriteMeasurements()
        {
            // Marked written before any work, so a failing file write is not retried every tick.
            helReportWritten = true;
            var lines = new List<string>();
            lines.Add("Native geometry/collider measurement ONLY; not placement approval or gameplay PASS");
            lines.Add("world="+world); lines.Add("utc="+DateTime.UtcNow.ToString("o"));
            lines.Add("hel_local_bounds="+RealmHelArenaGeometry.LocalBounds.ToString("F4"));
            lines.Add("hel_required_radius="+RealmHelArenaGeometry.RequiredReservationRadius(RealmHelArenaGeometry.ProtectionMargin).ToString(CultureInfo.InvariantCulture));
            // A failed boss measurement is logged as a line in the report instead of aborting the
            // remaining bosses.
            for (int r = 1; r <= 8; r++) try { var b = helPhysics.MeasureBossForMaintenance(world, r); lines.Add("boss="+r+" prefab="+Boss[r-1]+" stature="+RealmStature.FinalBoss(r)+" bounds="+b.ToString("F4")); } catch (Exception e) { lines.Add("boss="+r+" MEASUREMENT_FAILED="+e.Message); }
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, "Valhalla-hel-native-measurements.txt"), lines.ToArray());
            Debug.Log("Hel native measurements recorded; no arena or boss spawned.");
        }

        /// <summary>
        /// Tries each local seed offset in order, publishing anchor + offset through helSeed for
        /// the physics probe, and returns the first point found. The finally block clears helSeed
        /// on every exit path.
        /// </summary>
        private Vector3? HelProbeSpawn(long uid, int realm, Vector3 anchor, Bounds actual)
        {
            if (!HelAuthorized() || !helMeasured) return null;
            try
            {
                var failures = new List<string>();
                foreach (var local in RealmHelArenaSeeds.Local)
                {
                    helSeed = anchor + local;
                    var point = helPhysics.ProbeSpawn(uid, realm, anchor, actual);
                    if (point.HasValue) return point;
                    failures.Add(local + ": " + helPhysics.LastFailure);
                }
                // Collected failures are logged on the server at most once per 30 seconds per
                // realm; helSeedReport is indexed by realm - 1.
                if (ZNet.instance.IsServer() && Time.unscaledTime >= helSeedReport[realm - 1])
                {
                    helSeedReport[realm - 1] = Time.unscaledTime + 30f;
                    Debug.LogWarning("Arena native seed review realm=" + realm + " " + string.Join(" | ", failures.ToArray()));
                }
                return null;
            }
            finally { helSeed = null; }
        }

        /// <summary>
        /// Same spawn path as the ground variant, but for any realm 1–8, and the uid must equal the
        /// current world.
        /// </summary>
        private ZDOID HelSpawnActor(long uid, int realm, string token, Vector3 at)
        {
            if (!HelAuthorized() || !ZNet.instance.IsServer() || uid != world || realm < 1 || realm > 8 ||
                !RealmWorldBossActorIndex.BeginSpawn(uid, realm, token)) return ZDOID.None;
            int near = 0; foreach (var p in ZNet.instance.GetPeers()) if (PeerReady(p.m_uid) && (p.m_refPos - at).sqrMagnitude < 540f*540f) near++;
            return RealmWorldBossActor.Spawn(uid, realm, token, at, Boss[realm - 1], BossName[realm - 1], Math.Max(1, near));
        }

        /// <summary>
        /// Returns an empty resolution unless this is the server for this world and the proof store
        /// recovers successfully.
        /// </summary>
        private WorldBossResolution HelResolveActor(long uid, int realm, string token)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || uid != world ||
                wbProofStore == null || !wbProofStore.Recover()) return new WorldBossResolution();
            return RealmWorldBossActorIndex.Resolve(uid, realm, token);
        }

        /// <summary>
        /// An existing pin is removed when hidden or moved more than 1 unit (squared distance above
        /// 1), and a new pin is added only when visible and none remains; an unchanged position
        /// keeps the current pin.
        /// </summary>
        private void WBArenaPin(int r,bool visible,Vector3 point){if(!Minimap.instance)return;int i=r-1;if(wbArenaPins[i]!=null&&(!visible||(wbArenaPins[i].m_pos-point).sqrMagnitude>1f)){Minimap.instance.RemovePin(wbArenaPins[i]);wbArenaPins[i]=null;}if(visible&&wbArenaPins[i]==null)wbArenaPins[i]=NativeRealmMap.AddMarker(Minimap.instance,point,"Boss finale: "+BossName[i]+" — Arena");}

        private static bool WBRegion(int r) { return r >= 1 && r <= 8; }

        /// <summary>
        /// Writes format version 2: version, world, sequence, then each record's fields, then
        /// credit strings and death claims. WBDecode reads in exactly this order.
        /// </summary>
        private ZPackage WBEncode()
        {
            var p=new ZPackage(); p.Write(2); p.Write(wbWorld); p.Write(wbSequence);
            foreach(var r in wb)
            {
                p.Write(r.Enemies);p.Write(r.Minis);p.Write(r.Bosses);p.Write(r.Camps);
                p.Write(r.Kills);p.Write(r.Cycle);p.Write(r.ResetPending);p.Write(r.Pending);p.Write(r.Active);p.Write(r.Actor);
            }
            p.Write(wbSeen.Count);foreach(string s in wbSeen)p.Write(s);
            p.Write(wbClaims.Count);foreach(var c in wbClaims){p.Write(c.Actor);p.Write(c.Region);p.Write(c.Category);p.Write(c.Owner);p.Write(c.Cycle);p.Write(c.Token);}
            return p;
        }

        private void WBDecode(byte[] data)
        {
            // Versions 1 and 2 are accepted, and the journal must belong to wbWorld; version 1 has
            // no death-claim section.
            var p=new ZPackage(data); int v=p.ReadInt(); if((v!=1&&v!=2)||p.ReadLong()!=wbWorld) throw new InvalidDataException("Wrong boss journal world/version");
            long sequence=p.ReadLong(); if(sequence<0) throw new InvalidDataException("Negative sequence");
            var loaded=new WorldBossRecord[8];
            for(int i=0;i<8;i++){loaded[i]=new WorldBossRecord{Enemies=p.ReadInt(),Minis=p.ReadInt(),Bosses=p.ReadInt(),
                Camps=p.ReadInt(),Kills=p.ReadLong(),Cycle=p.ReadLong(),ResetPending=p.ReadBool(),
                Pending=p.ReadString(),Active=p.ReadString(),Actor=p.ReadZDOID()};
                // Limits match the clamps used by WBInitialProgress. Pending and Active tokens are
                // at most 64 characters, and they cannot both be set at once.
                if(loaded[i].Enemies<0||loaded[i].Enemies>10||loaded[i].Minis<0||loaded[i].Minis>2||loaded[i].Bosses<0||loaded[i].Bosses>1||loaded[i].Camps<0||loaded[i].Camps>5||loaded[i].Kills<0||loaded[i].Cycle<0||loaded[i].Pending.Length>64||loaded[i].Active.Length>64||(loaded[i].Pending!=""&&loaded[i].Active!="")) throw new InvalidDataException("Invalid boss record");}
            // Counts above 2,000,000 and duplicate credit strings are rejected.
            int n=p.ReadInt();if(n<0||n>2_000_000)throw new InvalidDataException("Invalid credit count");var seen=new HashSet<string>();
            for(int i=0;i<n;i++){string s=p.ReadString();if(s.Length>256||!seen.Add(s))throw new InvalidDataException("Invalid duplicate credit");}
            var loadedClaims=new List<WorldBossDeathClaim>();
            if(v==2){n=p.ReadInt();if(n<0||n>2_000_000)throw new InvalidDataException("Invalid death claim count");
                for(int i=0;i<n;i++){var c=new WorldBossDeathClaim{Actor=p.ReadZDOID(),Region=p.ReadInt(),Category=p.ReadInt(),Owner=p.ReadLong(),Cycle=p.ReadLong(),Token=p.ReadString()};
                    if(!WBRegion(c.Region)||c.Category<1||c.Category>4||c.Cycle<0||c.Token.Length>64)throw new InvalidDataException("Invalid death claim");loadedClaims.Add(c);}}
            // All state is built in locals and assigned only here, so any throw above leaves the
            // live state untouched; the claim cursor restarts at 0.
            wb=loaded;wbSeen=seen;wbSequence=sequence;wbClaims=loadedClaims;wbClaimCursor=0;
        }

        private void WBWrite()
        {
            // The full content is written and flushed to disk in a .pending file before it
            // replaces or becomes the journal.
            byte[] bytes=WBEncode().GetArray();string pending=wbPath+".pending";
            using(var s=new FileStream(pending,FileMode.Create,FileAccess.Write,FileShare.None)){s.Write(bytes,0,bytes.Length);s.Flush(true);}
            if(File.Exists(wbPath))File.Replace(pending,wbPath,null);else File.Move(pending,wbPath);
        }

        private bool WBCommit(Action change)
        {
            // When unhealthy, the change is refused without running. The pre-change encoding is
            // kept so it can be restored.
            if(!wbHealthy)return false;byte[] before=WBEncode().GetArray();
            // The checked increment throws at long.MaxValue. Any exception from the change, the
            // increment or the write restores the snapshot and disables further commits.
            try{change();checked{wbSequence++;}WBWrite();return true;}
            catch(Exception e){WBDecode(before);wbHealthy=false;log.LogError("World boss journal failure; fail closed: "+e);return false;}
        }

        private List<ConfigDefinition> WBQuestKeys()
        {
            // Keys only lists bound entries, so the raw file is also scanned for Characters and
            // CampClaims keys that exist on disk but are not yet bound.
            var keys=new HashSet<ConfigDefinition>(progressFile.Keys);string section="";
            if(File.Exists(progressFile.ConfigFilePath))foreach(string raw in File.ReadAllLines(progressFile.ConfigFilePath))
            {string line=raw.Trim();
                if(line.StartsWith("[")&&line.EndsWith("]")){section=line.Substring(1,line.Length-2);continue;}
                // Lines with no '=' or an empty key before '=' are skipped.
                if(line.StartsWith("#")||line.StartsWith(";")||line.Length==0)continue;int pos=line.IndexOf('=');
                if(pos<1||(section!="Characters"&&section!="CampClaims"))continue;
                keys.Add(new ConfigDefinition(section,line.Substring(0,pos).Trim()));
            }
            return new List<ConfigDefinition>(keys);
        }

        private void WBInitialProgress()
        {
            // Bootstrap: max of each atomic counter across all profiles and camp claims.
            foreach(var key in WBQuestKeys())
            {
                if(key.Section=="Characters")
                {
                    // Each profile's counters are clamped to the record ranges and then maxed into
                    // the record; for example, 14 enemies becomes 10 and -3 becomes 0.
                    int[] q=RealmProgress.Parse(progressFile.Bind<string>("Characters",key.Key,"","").Value);
                    for(int r=1;r<=8;r++){var x=wb[r-1];x.Enemies=Math.Max(x.Enemies,Math.Min(10,Math.Max(0,q[r-1])));x.Minis=Math.Max(x.Minis,Math.Min(2,Math.Max(0,q[RealmProgress.Mini(r)])));x.Bosses=Math.Max(x.Bosses,Math.Min(1,Math.Max(0,q[RealmProgress.Boss(r)])));x.Camps=Math.Max(x.Camps,Math.Min(5,Math.Max(0,q[RealmProgress.Camps(r)])));}
                }
                if(key.Section=="CampClaims" && progressFile.Bind<bool>("CampClaims",key.Key,false,"").Value)
                {string[] p=key.Key.Split('_');int r,z;if(p.Length==3&&int.TryParse(p[1],out r)&&WBRegion(r)&&int.TryParse(p[2],out z))wbSeen.Add("camp:"+r+":"+z);}
            }
        }

        private void WorldBossTick()
        {
            if(wbWorld!=world)
            {
                // Stale visuals are cleaned before any load/write failure can return.
                for(int region=1;region<=8;region++)WBArenaPin(region,false,Vector3.zero);
                // Health starts false, so no commit or status unlock happens until the load below
                // succeeds.
                wbWorld=world;wbSequence=wbReceived=0;wbHealthy=false;wbClientHealthy=false;wbSeen.Clear();wbClaims.Clear();wbClaimCursor=0;
                wb=new WorldBossRecord[8];for(int i=0;i<8;i++){wb[i]=new WorldBossRecord();wbClientStatus[i]="Bloccato";wbClientKills[i]=0;wbClientProgress[i]=null;}
                if(ZNet.instance.IsServer())
                {
                    wbPath=Path.Combine(Paths.ConfigPath,"ValhallaWorldBoss-"+world.ToString(CultureInfo.InvariantCulture)+".bin");
                    // An existing journal is decoded; otherwise one is bootstrapped from progress
                    // and written. Any exception leaves wbHealthy false.
                    try{if(File.Exists(wbPath))WBDecode(File.ReadAllBytes(wbPath));else{WBInitialProgress();WBWrite();}wbHealthy=true;}
                    catch(Exception e){log.LogError("World boss load failed; fail closed: "+e);}
                }
            }
            // Re-registers the handler whenever ZRoutedRpc is recreated.
            if(wbRpc!=ZRoutedRpc.instance){wbRpc=ZRoutedRpc.instance;wbRpc.Register<ZPackage>(WorldBossRpc,WorldBossPacket);}
            WorldBossProofTick();
            HelRuntimeTick();
            GroundFinalTick();
            if(Time.unscaledTime<wbNext)return;wbNext=Time.unscaledTime+2;
            if(!ZNet.instance.IsServer())
            {
                // Clients request a sync only while a local player exists.
                if(Player.m_localPlayer){var p=new ZPackage();p.Write("sync");p.Write(world);wbRpc.InvokeRoutedRPC(ServerID(),WorldBossRpc,p);}
                return;
            }
            if(wbHealthy)WBConfirmDeathClaims();
            bool proofRecovered = wbHealthy && wbProofStore != null && wbProofStore.Recover();
            wbProofRecoveryReady = wbHealthy && proofRecovered && wbOutbox != null;
            // Regions with a pending reset are replayed first and skip the rest; catalog
            // reconciliation additionally needs recovered proofs and a valid catalog entry.
            if(wbHealthy)for(int region=1;region<=8&&wbHealthy;region++)
            {
                var r=wb[region-1];
                if(r.ResetPending){WBReplayReset(region);continue;}
                if(!proofRecovered||!WorldBossArenaCatalog.Valid(world,region))continue;
                // A pending spawn becomes active once the catalog reports an actor, and is cleared
                // only when proven absent and not verified dead. Otherwise it stays pending.
                if(r.Pending!="")
                {
                    var resolved=WorldBossArenaCatalog.Resolve(world,region,r.Pending);
                    if(resolved!=null){
                        if(resolved.Actor!=ZDOID.None)
                        {
                            WBActivate(region,r.Pending,resolved.Actor);
                            if(resolved.VerifiedDead && wbProofStore != null) wbProofStore.Recover();
                        }
                        else if(resolved.ProvenAbsent && !resolved.VerifiedDead) WBCommit(delegate{r.Pending="";r.Actor=ZDOID.None;});
                    }
                    continue;
                }
                if(r.Active=="")continue;
                var z=ZDOMan.instance.GetZDO(r.Actor);
                // A live actor verified at zero health records a defeat, except for role 1 actors.
                if(WBActorMatches(z,region,r.Active)&&WBVerifiedZeroHealth(z))
                {if(z.GetInt("vr_worldboss_role",0)!=1)WBRecordDefeat(region,r.Active,r.Actor);continue;}
                // When the actor can't be verified directly, the catalog decides, and Active is
                // cleared only when proven absent with no actor.
                var resolved2=WorldBossArenaCatalog.Resolve(world,region,r.Active);
                if(resolved2!=null){
                    if(resolved2.VerifiedDead)
                    {
                        if(wbProofStore != null) wbProofStore.Recover();
                    }
                    else if(resolved2.ProvenAbsent && resolved2.Actor == ZDOID.None) WBCommit(delegate{r.Active="";r.Actor=ZDOID.None;});
                }
            }
            foreach(var a in Actors())if(PeerReady(a.Peer))WBSend(a.Peer);
        }

        private string WBStatus(int r)
        {
            // Already active wins over every other state; otherwise any failed gate gives
            // Bloccato.
            var x=wb[r-1];if(x.Active!="")return"Già attivo";
            return!wbHealthy||!wbProofRecoveryReady||x.ResetPending||x.Pending!=""||!WBAllCamps(r)||!WBLocation(r).HasValue?"Bloccato":"Evocabile";
        }

        private Vector3? WBLocation(int r)
        {
            // A missing MapPoint or one that throws is treated as no location.
            try{return WorldBossArenaCatalog.MapPoint==null?(Vector3?)null:WorldBossArenaCatalog.MapPoint(world,r);}
            catch{return null;}
        }

        private bool WBAllCamps(int r)
        {
            int done;int total;WBCampProgress(r,out done,out total);
            // total is always 5 here, so this requires at least 5 sites credited.
            return total>0&&done>=total;
        }

        private void WBCampProgress(int region,out int done,out int total)
        {
            done=0;var sites=RealmOutposts.CampaignSites(region);total=5;
            foreach(var site in sites)
            {
                // A site counts if credited under the current cycle's address key. Bootstrap camp
                // keys also count, but only in cycle 0; for example, in cycle 2 camp:* credits are
                // ignored.
                if(!wbSeen.Contains("campaddress:"+region+":"+wb[region-1].Cycle+":"+site.X+":"+site.Z)&&
                   !(wb[region-1].Cycle==0L&&wbSeen.Contains("camp:"+region+":"+site.Key)))continue;done++;
            }
        }

        /// <summary>
        /// done is capped for display; for example, 7 credited sites show as 5/5.
        /// </summary>
        private string WBProgress(int r){int done,total;WBCampProgress(r,out done,out total);return"Accampamenti e Custodi sconfitti: "+Math.Min(done,total)+"/"+total;}

        private void WBSend(long peer)
        {
            if(wbRpc==null||wb==null)return;ZPackage p=new ZPackage();p.Write("snapshot");p.Write(world);p.Write(wbSequence);p.Write(wbHealthy);
            // Each region sends status, kills, progress, a show flag and a position. The position
            // is zero unless the status is Evocabile or Già attivo and a location is known.
            for(int r=1;r<=8;r++){p.Write(WBStatus(r));p.Write(wb[r-1].Kills);p.Write(WBProgress(r));Vector3?c=WBLocation(r);bool show=(WBStatus(r)=="Evocabile"||WBStatus(r)=="Già attivo")&&c.HasValue;p.Write(show);p.Write(show?c.Value:Vector3.zero);}
            wbRpc.InvokeRoutedRPC(peer,WorldBossRpc,p);
        }
    }
}
