/*
 * Drives the realm's PvE content each frame for both host and clients. Update re-registers the
 * content RPC whenever a new ZRoutedRpc instance appears and wipes per-world state when the world
 * UID changes. It ticks the world boss inside a guard, handles the local player's journal, zone
 * banners and periodic sync requests, and once a second attaches helper components to characters
 * and ships that carry marker values in their ZDOs. On the server it also prunes peers, pumps
 * raids, runs patrol and spawn cycles and broadcasts queue state. Clients send kind-tagged packets
 * to ServerID through Request and related senders, and the server answers through Sync and
 * SendQueueState. Quest counters are cached per character id, loaded from a per-world config file
 * by State and written back by Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms {
    // Eight rune chapters, raids and host-side PvE progress.
    public sealed partial class RealmContent : MonoBehaviour {
        /// <summary>
        /// Single RPC name carrying every kind-tagged content packet in both directions; Update
        /// registers OnPacket under it.
        /// </summary>
        const string Rpc = "Valhalla_Content_v5";
        const string GroundArenaRpc = "Valhalla_GroundArena_v1";
        const string WorldBossRpc = "Valhalla_WorldBoss_v1";
        const string WBProofRpc = "Valhalla_WorldBossProof_v1";
        // Hel arena source blueprint and the vr_worldboss_arena_version every arena part carries.
        public const string HelSourceHash = "83254c951cf6609e92d08fd1a3fc07241c893d0f4fb8cb5aa1076bd8887e0906";
        /// <summary>
        /// Compile-time copy of the geometry version, so the two values cannot drift apart within
        /// one build.
        /// </summary>
        public const int HelArenaVersion = RealmHelArenaGeometry.Version;
        /// <summary>
        /// Assigned in Awake; PeerReady and OverJournal use Unity's null check on it before
        /// touching instance state.
        /// </summary>
        public static RealmContent Instance;
        ManualLogSource log;
        ConfigEntry<bool> originalEvents;
        ConfigEntry<bool> immediateLoginConsumed;
        ConfigFile eventSettings;
        ConfigFile progressFile;
        /// <summary>
        /// Reference to the ZRoutedRpc instance the handler was registered on. A new instance
        /// triggers a fresh registration, and every sender returns early while this is null.
        /// </summary>
        ZRoutedRpc registered;
        /// <summary>
        /// world is 0 outside a realm world, so re-entering forces a full reset. odinSessionCycle
        /// remembers the last rest cycle, so a repeated cycle only moves the origin.
        /// </summary>
        long world, odinSessionCycle;
        /// <summary>
        /// Deadlines in Time.unscaledTime seconds, which makes them independent of game time
        /// scaling.
        /// </summary>
        float nextTick, nextSync, nextSpawn;
        bool journal;
        float bannerAt;
        GUIStyle runeStyle;
        Vector2 scroll, runeScroll;
        GUIStyle bodyStyle, timerStyle;
        int spawned;
        int encounterTrack;
        float nextPatrol, nextAssault;
        float prepareEnds, phaseEnds, breatherEnds;
        bool sessionActive;
        /// <summary>
        /// queueSequence increases with each queue_state_v1 packet sent; both counters return to
        /// zero on a world change.
        /// </summary>
        long queueSequence, receivedQueueSequence;
        internal bool MusicHold;
        RunningRaid runningRaid;
        bool raidSpawning;
        ConfigFile gfDeploymentFile;
        ConfigEntry<bool> gfSelectEntry, gfBuildEntry;
        bool gfSelectAllowed, gfBuildAllowed, gfIndexCaptured, gfCandidateReported, gfDeploymentReported;
        float gfDeploymentNext, gfProgressNext;
        ConfigFile gfFile;
        long gfWorld;
        ZRoutedRpc gfRpc;
        Vector3 gfCenter, gfSpawn;
        bool gfSelected, gfBuilt, gfWorking, gfRetired;
        RealmHelArenaBackend helBackend;
        RealmHelArenaPhysics helPhysics;
        ZDOMan helManager;
        long helWorld;
        bool helMeasuring, helMeasured, helValidating, helReportWritten;
        float helNext, helNextValidationFailure;
        ConfigEntry<bool> helValidation;
        Vector3? helSeed;
        float gfNext, gfSend;
        Vector3 gfDryPoint;
        float gfDryHeight, gfDryRange;
        bool gfVerified, gfSkullSummonAuthorized;
        float gfVerifiedAt, gfSnapshotAt;
        ZDOMan gfVerifiedManager, gfBoundManager;
        RealmHelArenaPhysics gfBodyProbe;
        bool helBuilding;
        float helNextBuild, helNextBuildStatus;
        int wbClaimCursor;
        WorldBossRecord[] wb;
        ZRoutedRpc wbRpc;
        long wbWorld, wbSequence, wbReceived;
        bool wbHealthy, wbClientHealthy;
        float wbNext;
        string wbPath;
        ZRoutedRpc wbProofRpc;
        long wbProofWorld;
        RealmWorldBossProofOutbox wbOutbox;
        RealmWorldBossProofStore wbProofStore;
        bool wbProofRecoveryReady;
        float wbProofRetry, wbProofWarning;
        int wbProofCursor;
        /// <summary>
        /// Exposes sessionOrigin, which is -1 until a rest has set it after the last world change.
        /// </summary>
        internal double RotationOrigin { get { return sessionOrigin; } }
        /// <summary>
        /// Server-only and same-world; remaining must lie in (0, 1200.5]. Every accepted call moves
        /// the origin, but only a new cycle clears raids and cooldowns. Example: cycle 3 with 600
        /// at t=100 sets origin 700 and resets; cycle 3 again with 590 at t=110 gives origin 700
        /// and no reset.
        /// </summary>
        internal void BeginOdinRest(long cycle, float remaining) {
            if (!ZNet.instance.IsServer() || world != ZNet.instance.GetWorldUID() || remaining <= 0f || remaining > 1200.5) return;
            sessionOrigin = Time.unscaledTime + remaining;
            if (odinSessionCycle == cycle) return;
            odinSessionCycle = cycle;
            // Playlist reservations held by pending raids and permits are released first, because
            // clearing those collections would otherwise leave their tracks reserved.
            foreach (PendingRaid pending in pendingRaids) eventPlaylist.Release(pending.Track);
            foreach (Permit permit in permits.Values) eventPlaylist.Release(permit.Track);
            pendingRaids.Clear(); permits.Clear();
            runningRaid = null; raidLocks.Clear(); musicUntil.Clear();
            cooldown.Clear(); cadence.Clear();
            if (RandEventSystem.instance) RandEventSystem.instance.ResetRandomEvent();
            // Spawn and patrol deadlines both move to the new origin, so neither fires during the
            // rest.
            nextSpawn = (float)sessionOrigin; nextPatrol = (float)sessionOrigin;
            // Pushes the new timers to every ready actor right away instead of waiting for the
            // next client sync.
            foreach (Actor actor in Actors()) if (PeerReady(actor.Peer)) Sync(actor.Peer, State(actor.Id));
        }
        /// <summary>
        /// True only when ZNet exists and the plugin applies to the current world generator.
        /// </summary>
        public static bool InWorld() {
            return ZNet.instance && RealmsPlugin.Applies(WorldGenerator.instance);
        }
        internal static bool PeerReady(long peer) {
            return Instance && Instance.ready.Contains(peer);
        }
        /// <summary>
        /// Squared distance avoids a square root. Example: (12000, 0) gives 144e6 &gt; 121e6, so
        /// exterior; (8000, 8000) gives 128e6, also exterior.
        /// </summary>
        static bool Exterior(Vector3 p) { return p.x * p.x + p.z * p.z > 11000f * 11000f && Mathf.Abs(p.x) < 32568 && Mathf.Abs(p.z) < 32568; }
        /// <summary>
        /// A realm region wins, and its 1-based index selects the name. Non-exterior points outside
        /// any region give null; exterior points use SeaRegion as a 1-based index into Seas.
        /// </summary>
        public static string Area(Vector3 p) {
            int i = RealmTerrain.Region(p.x, p.z);
            if (i > 0) return RealmTerrain.Names[i - 1];
            if (!Exterior(p)) return null;
            return Seas[RealmTerrain.SeaRegion(p.x, p.z) - 1];
        }
        /// <summary>
        /// Creates the event config and log source and registers console commands. Admin commands
        /// only send requests, so the server decides what happens.
        /// </summary>
        void Awake() {
            Instance = this;
            eventSettings = new ConfigFile(Path.Combine(Paths.ConfigPath, "ValhallaEvents.cfg"), true);
            // The shown code binds this flag but never writes it.
            immediateLoginConsumed = eventSettings.Bind("OneShot", "ImmediateLogin_20261106_1058_Consumed", false,
                "Single-use immediate raid for the owner requested on 6 November. True means already consumed; never reset automatically.");
            originalEvents = eventSettings.Bind("Events", "OriginalWorld", true, "Custom raids and patrols in all original-world biomes, also solo and away from bases.");
            log = BepInEx.Logging.Logger.CreateLogSource("Valhalla Content");
            new Terminal.ConsoleCommand("vr_quests", "M o F7: mappa e diario delle Otto Rune", delegate { ToggleJournal(); });
            new Terminal.ConsoleCommand("vr_event", "Admin: vr_event [1-8], incontro locale",
                delegate(Terminal.ConsoleEventArgs a) {
                    int value = 0;
                    // A missing or unparsable argument leaves value at 0, and that 0 is still sent
                    // to the server.
                    if (a.Args.Length > 1) int.TryParse(a.Args[1], out value);
                    Request("event", value);
                });
            new Terminal.ConsoleCommand("vr_camps", "vr_camps <regno 1..8>: coordinate dei cinque accampamenti correnti", delegate(Terminal.ConsoleEventArgs a) {
                // Defaults to the player's current region, which may be 0 outside realms; the
                // range check then drops the command unless an argument is given.
                int number = Player.m_localPlayer ? RealmTerrain.Region(Player.m_localPlayer.transform.position.x,
                    Player.m_localPlayer.transform.position.z) : 1;
                // A non-numeric argument aborts silently.
                if (a.Args.Length > 1 && !int.TryParse(a.Args[1], out number)) return;
                if (number < 1 || number > 8) return;
                foreach (string line in RealmOutposts.QuestPlanLines(number)) a.Context.AddString(line);
            });
            new Terminal.ConsoleCommand("vr_tracks", "Elenco eventi musicali: indice, titolo e durata", delegate(Terminal.ConsoleEventArgs a) {
                for (int i = 0; i < RealmLore.Battles.Length; i++) {
                    float duration = RealmLore.Duration(i);
                    // Duration is printed as minutes and zero-padded seconds, for example 185
                    // seconds becomes 3:05.
                    a.Context.AddString(i + " - " + RealmLore.Battles[i] + " (" + ((int)duration / 60) + ":" + ((int)duration % 60).ToString("00") + ")");
                }
            });
            new Terminal.ConsoleCommand("vr_music_event", "Admin: vr_music_event <indice da vr_tracks>, evento nella zona attuale", delegate(Terminal.ConsoleEventArgs a) {
                int track;
                // The track index is checked against the catalogue on the client before the
                // request is sent.
                if (a.Args.Length > 1 && int.TryParse(a.Args[1], out track) && track >= 0 &&
                    track < RealmLore.Battles.Length) Request("music_event", track);
            });
            new Terminal.ConsoleCommand("vr_boss", "Admin: evoca il custode locale [1-8]",
                delegate(Terminal.ConsoleEventArgs a) {
                    int value = 0;
                    if (a.Args.Length > 1) int.TryParse(a.Args[1], out value);
                    Request("boss", value);
                });
        }
        void Update() {
            if (!InWorld()) {
                // Zeroing the ids here makes a return to the same world run the full
                // reinitialisation below.
                world = 0; wbWorld = 0; wbProofWorld = 0; wbHealthy = false; lastZone = -1; return;
            }
            // Registers once per ZRoutedRpc instance, which covers reconnects that create a new
            // instance.
            if (registered != ZRoutedRpc.instance && ZRoutedRpc.instance != null) {
                registered = ZRoutedRpc.instance;
                registered.Register<ZPackage>(Rpc, OnPacket);
            }
            if (world != ZNet.instance.GetWorldUID()) {
                world = ZNet.instance.GetWorldUID();
                // Queue counters, timers and playlists from the previous world must not leak into
                // the new one.
                queuedLabel = ""; queueSequence = receivedQueueSequence = 0;
                prepareEnds = phaseEnds = breatherEnds = 0;
                eventPlaylist.Clear(); eventAudio.Clear();
                runningRaid = null; raidLocks.Clear(); pendingRaids.Clear(); musicUntil.Clear(); MusicHold = false;
                sessionOrigin = -1.0;
                // Session state resets with the world; cycle detection prevents
                // trailing/reconnect messages from clearing a current shift.
                odinSessionCycle = 0;
                // The foundation remains wiped only with the server world identity;
                // individual client state is cleared when that character disconnects.
                organized.Clear(); progress.Clear(); cooldown.Clear(); counted.Clear(); ready.Clear();
                obsoleteSince.Clear(); permits.Clear(); appliedEncounters.Clear(); appliedMilestones.Clear();
                cadence.Clear();
                // Fresh local counter array sized to RealmProgress.Size; lastZone -1 forces the
                // next zone check to show a banner.
                local = new int[RealmProgress.Size]; lastZone = -1;
                // The progress file exists only on the server and is keyed by world UID; State and
                // Save depend on it, so they are server-side paths.
                if (ZNet.instance.IsServer()) progressFile = new ConfigFile(Path.Combine(Paths.ConfigPath, "ValhallaQuests-" + world + ".cfg"), true);
                if (ZNet.instance.IsServer()) {
                    // Restores the played-titles record persisted for this world before the
                    // catalogue is validated and counted.
                    eventPlaylist.Restore(progressFile.Bind("MusicRotation", "PlayedCatalogue", "", "Persist played titles across updates; reservations are never consumed").Value);
                    ValidateCatalog();
                    log.LogInfo("RAID VARIETY: families=" + RealmRaidFamilies.All.Length +
                        " uniqueEventNames=" + eventPlaylist.Count +
                        "; reserve queued, consume on actual spawn; no reset during rests.");
                }
                // First spawn check after 30 s, first patrol after 100 s, first client sync after
                // 3 s.
                nextSpawn = Time.unscaledTime + 30; nextPatrol = Time.unscaledTime + 100; nextSync = Time.unscaledTime + 3;
            }
            // A world-boss exception marks it unhealthy and is logged, so the rest of Update still
            // runs this frame.
            try { WorldBossTick(); } catch (Exception bossException) { wbHealthy = false; log.LogError("World boss update failed closed: " + bossException); }
            if (Player.m_localPlayer) {
                if (Input.GetKeyDown(KeyCode.F7)) ToggleJournal();
                bool open = Minimap.IsOpen();
                // Requests a sync (value 0) only on the frame the map goes from closed to open.
                if (open && !journal) Request("sync", 0);
                journal = open;
                string a = Area(Player.m_localPlayer.transform.position);
                // Zone codes are 1..N for realm regions, 100 plus the sea region for seas, and 0
                // for none. Example: the second realm name gives 2.
                int zone = a == null ? 0 : 1 + Array.IndexOf(RealmTerrain.Names, a);
                if (zone == 0 && a != null) zone = 100 + RealmTerrain.SeaRegion(Player.m_localPlayer.transform.position.x, Player.m_localPlayer.transform.position.z);
                // A banner appears only when the zone code changes, and at most once every 4
                // seconds.
                if (zone != lastZone) { lastZone = zone; if (a != null && Time.unscaledTime > bannerAt) { bannerAt = Time.unscaledTime + 4; ShowBanner(a); } }
                // The periodic sync, every 5 seconds, carries the village requirements protocol
                // value.
                if (Time.unscaledTime > nextSync) { nextSync = Time.unscaledTime + 5; Request("sync", RealmVillageRequirements.Protocol); }
            }
            // Everything below runs at most once per second.
            if (Time.unscaledTime < nextTick) return; nextTick = Time.unscaledTime + 1;
            // Each attachment is guarded by a component check, so repeated passes never add
            // duplicates. Decisions come from ZDO values, so every peer reaches the same result.
            foreach (Character c in Character.GetAllCharacters())
                if (c) {
                    ZNetView view = c.GetComponent<ZNetView>();
                    if (view && view.IsValid() && view.GetZDO().GetZDOID("vr_shipcrew") != ZDOID.None && !c.GetComponent<RealmCrew>())
                        c.gameObject.AddComponent<RealmCrew>();
                    if (view && view.IsValid()) RealmWorldBossActor.Ensure(c, view.GetZDO());
                    if (c is Player && view && view.IsValid() && view.GetZDO().GetLong("vr_archer_volley_at", 0L) > 0)
                        RealmArcherVolleyVisual.Ensure((Player)c);
                    if (view && view.IsValid() && view.GetZDO().GetInt("vr_kind") > 0 && !c.GetComponent<RealmCreature>()) c.gameObject.AddComponent<RealmCreature>();
                    if (view && view.IsValid() && view.GetZDO().GetInt("vr_finale_preview") > 0 && !c.GetComponent<RealmPreviewLifetime>()) c.gameObject.AddComponent<RealmPreviewLifetime>();
                    if (view && view.IsValid() && RealmEncounterLife.Candidate(view.GetZDO(), c) && !c.GetComponent<RealmEncounterLife>())
                        c.gameObject.AddComponent<RealmEncounterLife>();
                }
            foreach (Ship s in Ship.Instances) {
                // Labels are added only where a local player exists; markers on the ZDO decide
                // raider and lifetime components.
                if (Player.m_localPlayer && !s.GetComponent<RealmShipLabel>()) s.gameObject.AddComponent<RealmShipLabel>();
                var sv = s.GetComponent<ZNetView>();
                if (sv && sv.IsValid() && sv.GetZDO().GetInt("vr_ship") > 0) {
                    if (!s.GetComponent<RealmRaider>()) s.gameObject.AddComponent<RealmRaider>();
                    if (!s.GetComponent<RealmEncounterLife>()) s.gameObject.AddComponent<RealmEncounterLife>();
                }
            }
            if (ZNet.instance.IsServer()) {
                // Keys are copied first because entries are removed during the loop. Gone peers
                // are forgotten; peers flagged for 300 s get a notice and are then disconnected.
                foreach (long id in new List<long>(obsoleteSince.Keys)) {
                    ZNetPeer p = ZNet.instance.GetPeer(id);
                    if (p == null) obsoleteSince.Remove(id);
                    else if (Time.unscaledTime - obsoleteSince[id] >= 300) { Notice(id, "Aggiornamento richiesto: riavvia Valheim da Gale dopo aver premuto Aggiorna (F10)."); ZNet.instance.Disconnect(p); obsoleteSince.Remove(id); }
                }
                // Ready peers that disconnected lose their organized and music entries too; the
                // host's own UID is kept.
                foreach (long id in new List<long>(ready)) if (id != ZNet.GetUID() && ZNet.instance.GetPeer(id) == null) { ready.Remove(id); organized.Remove(id); musicUntil.Remove(id); }
                PumpRaids();
                // Patrol cycles repeat every 600 seconds.
                if (ZNet.instance.IsServer() && Time.unscaledTime > nextPatrol) { nextPatrol = Time.unscaledTime + 600; PatrolCycle(); }
                if (ZNet.instance.IsServer() && Time.unscaledTime > nextSpawn) {
                    // Spawning happens only once a session origin exists and the schedule is
                    // active.
                    if (sessionOrigin >= 0 && RealmSchedule.IsActive(Time.unscaledTime, sessionOrigin)) SpawnCycle();
                    // Without an origin it polls every 5 s; otherwise it sleeps until the
                    // schedule's next boundary.
                    nextSpawn = sessionOrigin < 0 ? Time.unscaledTime + 5f : (float)RealmSchedule.Next(Time.unscaledTime, sessionOrigin);
                }
                if (ZNet.instance.IsServer()) BroadcastQueueState();
            }
        }
        /// <summary>
        /// Merges every prefab name the content uses into one set, so duplicates are counted once.
        /// Missing prefabs are only logged and never stop loading.
        /// </summary>
        void ValidateCatalog() {
            RealmArmorNutrition.PrepareCatalog();
            int missing = 0; HashSet<string> prefabs = new HashSet<string>(Enemy);
            foreach (string prefab in Boss) prefabs.Add(prefab);
            foreach (string prefab in MiniBoss) prefabs.Add(prefab);
            foreach (RealmRenegadeRanks.Rank rank in RealmRenegadeRanks.Minis) prefabs.Add(rank.Prefab);
            foreach (RealmRenegadeRanks.Rank rank in RealmRenegadeRanks.Bosses) { prefabs.Add(rank.Prefab); prefabs.Add(rank.Reinforcement); }
            prefabs.Add("TrophySkeleton");
            foreach (string prefab in Fauna) prefabs.Add(prefab);
            foreach (string prefab in new[] { "Hare", "Deer", "VikingShip", "Coins", "Ruby", "Crystal", "AmberPearl", "SurtlingCore",
                "Dverger", "wood_floor", "woodwall", "wood_roof", "wood_pole", "wood_door", "piece_workbench", "blackforge", "piece_chest_wood", "fire_pit", "FirTree" }) prefabs.Add(prefab);
            foreach (string prefab in prefabs) if (!ZNetScene.instance.GetPrefab(prefab)) { missing++; log.LogError("Content prefab missing: " + prefab); }
            log.LogInfo("CONTENT CATALOG: " + prefabs.Count + " native prefabs checked; missing=" + missing +
                ". Eight rune chapters and the Valhalla finale ready. Original-world raids=" + originalEvents.Value +
                "; no base or multiplayer minimum required.");
        }
        void ToggleJournal() {
            if (!InWorld() || !Minimap.instance) return;
            // Flips between the small and large map, and journal mirrors the resulting state
            // before a sync is requested.
            Minimap.instance.SetMapMode(Minimap.IsOpen() ? Minimap.MapMode.Small : Minimap.MapMode.Large);
            journal = Minimap.IsOpen(); Request("sync", 0);
        }
        /// <summary>
        /// Accepts chapters 1..8 only. It scrolls 260 pixels per chapter, so chapter 3 scrolls to
        /// 520, then centres the map on the settlement.
        /// </summary>
        internal void OpenChapter(int r) {
            if (r < 1 || r > 8 || !InWorld()) return;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            journal = true; Minimap.instance.ShowPointOnMap(RealmSettlements.Center(r));
            scroll.y = (r - 1) * 260; Request("sync", RealmVillageRequirements.Protocol);
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, RealmContent.Story[r - 1]);
        }
        static Rect JournalPanel() {
            // Example at 1920x1080: width min(350, 576) = 350 and height max(200, 910) = 910.
            return new Rect(18f, 85f, Mathf.Min(350f, Screen.width * 0.30f), Mathf.Max(200f, Screen.height - 170f));
        }
        static bool OverJournal() {
            if (!Instance || !Instance.journal || !InWorld()) return false;
            Vector3 mouse = Input.mousePosition;
            // Mouse position has a bottom-left origin, so y is flipped to match GUI coordinates.
            return JournalPanel().Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }
        /// <summary>
        /// Calls a MessageHud method through the reflective Banner handle with the text and true.
        /// </summary>
        internal static void ShowBanner(string text) { if (MessageHud.instance) Banner.Invoke(MessageHud.instance, new object[] { text, true }); }

        // --- shared client/server request protocol --------------------------
        static long ServerID() {
            // The host addresses itself; a client uses the server peer's uid, or 0 when none is
            // connected.
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer == null ? 0 : peer.m_uid;
        }
        void Request(string kind, int value) {
            if (!InWorld() || registered == null || !Player.m_localPlayer) return;
            ZPackage p = new ZPackage(); p.Write(kind); p.Write(value);
            // Sync requests also tell the server whether this client has event audio.
            if (kind == "sync") p.Write(RealmMusic.HasEventAudio);
            registered.InvokeRoutedRPC(ServerID(), Rpc, p);
        }
        internal void ReportMusicLock(float remaining) {
            if (!InWorld() || registered == null || !Player.m_localPlayer) return;
            ZPackage p = new ZPackage(); p.Write("music_lock");
            // Reported remaining lock time is clamped to 0..900 seconds.
            p.Write(Mathf.Clamp(remaining, 0f, 900f));
            registered.InvokeRoutedRPC(ServerID(), Rpc, p);
        }
        internal void ReportRaidEnded() {
            // The 300-second local breather starts even if the packet could not be sent.
            if (InWorld() && registered != null) { ZPackage p = new ZPackage(); p.Write("raid_ended"); p.Write(0); registered.InvokeRoutedRPC(ServerID(), Rpc, p); }
            breatherEnds = Time.unscaledTime + 300f;
        }
        internal void Assault(ZDOID target) {
            if (!InWorld() || registered == null || Time.unscaledTime < nextAssault) return;
            // Limits assault requests to one every 10 seconds per client.
            nextAssault = Time.unscaledTime + 10; ZPackage p = new ZPackage(); p.Write("assault"); p.Write(target);
            registered.InvokeRoutedRPC(ServerID(), Rpc, p);
        }
        // --- server-owned account quests ------------------------------------
        int[] State(long id) {
            int[] values;
            if (progress.TryGetValue(id, out values)) return values;
            values = new int[RealmProgress.Size];
            ConfigEntry<string> e = progressFile.Bind("Characters", id.ToString(CultureInfo.InvariantCulture), "", "Quest counters; server managed");
            values = RealmProgress.Parse(e.Value);
            for (int c = 1; c <= 8; c++) values[RealmProgress.Camps(c)] = CampCount(id, c);
            progress[id] = values; return values;
        }
        /// <summary>
        /// Writes invariant-culture integers joined by commas, so [3, 0, 12] becomes "3,0,12", and
        /// saves the file at once.
        /// </summary>
        void Save(long id, int[] state) {
            string[] strings = new string[state.Length];
            for (int i = 0; i < strings.Length; i++) strings[i] = state[i].ToString(CultureInfo.InvariantCulture);
            progressFile.Bind("Characters", id.ToString(CultureInfo.InvariantCulture), "", "").Value = string.Join(",", strings);
            progressFile.Save();
        }
        /// <summary>
        /// Sends four packets in order: state, breather, queue state, then conquest count. The
        /// write order inside the state packet must match the reader's order.
        /// </summary>
        void Sync(long peer, int[] state) {
            ZPackage p = new ZPackage(); p.Write("state");
            for (int i = 0; i < state.Length; i++) p.Write(state[i]);
            float until;
            if (!organized.TryGetValue(peer, out until)) until = Time.unscaledTime + 180;
            // Preparation is 0 while fury is active. Remaining falls back to 180 seconds when no
            // session origin exists.
            float prepare = RealmCampRotation.FuryActive ? 0f : (float)RealmEventSync.Preparation(Time.unscaledTime, sessionOrigin);
            p.Write(prepare);
            p.Write(sessionOrigin < 0 ? 180f : (float)RealmSchedule.Remaining(Time.unscaledTime, sessionOrigin));
            p.Write(sessionOrigin >= 0 && RealmSchedule.IsActive(Time.unscaledTime, sessionOrigin));
            int track = SharedQueueTrack();
            p.Write(track < 0 ? "" : RealmLore.Battles[track]);
            // Absolute deadlines in ZNet time ticks let clients count down against synchronised
            // time.
            p.Write(ZNet.instance.GetTime().AddSeconds(prepare).Ticks);
            p.Write(ZNet.instance.GetTime().AddSeconds(sessionOrigin < 0 ? 180f : RealmSchedule.Remaining(Time.unscaledTime, sessionOrigin)).Ticks);
            registered.InvokeRoutedRPC(peer, Rpc, p);
            ZPackage breather = new ZPackage(); breather.Write("breather");
            breather.Write((float)raidLocks.RestRemaining(peer, Time.unscaledTime));
            registered.InvokeRoutedRPC(peer, Rpc, breather);
            SendQueueState(peer);
            ZPackage conquests = new ZPackage(); conquests.Write("conquests_count");
            conquests.Write(RealmOutposts.ConqueredCount);
            registered.InvokeRoutedRPC(peer, Rpc, conquests);
        }
        // One shared waiting label: never invent per-client queue positions.
        int SharedQueueTrack() {
            Permit selected = null;
            foreach (Permit permit in permits.Values)
                if (Time.unscaledTime < permit.Expires && ActorFor(permit.Peer) != null && permit.Track >= 0 && permit.Track < RealmLore.Battles.Length &&
                    (selected == null || permit.Expires < selected.Expires || (permit.Expires == selected.Expires && permit.Peer < selected.Peer))) selected = permit;
            if (selected != null) return selected.Track;
            foreach (PendingRaid pending in pendingRaids)
                if (RealmEventQueueState.PendingValid(Time.unscaledTime, pending.Since, ActorFor(pending.Peer) != null, pending.Track, RealmLore.Battles.Length))
                    return pending.Track;
            return -1;
        }
        void SendQueueState(long peer) {
            // The three deadlines sent below (rest, preparation, wave) are based on the server's
            // ZNet time.
            long now = ZNet.instance.GetTime().Ticks;
            double pre = RealmCampRotation.FuryActive ? 0d : RealmEventSync.Preparation(Time.unscaledTime, sessionOrigin);
            double wave = sessionOrigin < 0 ? 180d : RealmSchedule.Remaining(Time.unscaledTime, sessionOrigin);
            ZPackage p = new ZPackage(); p.Write("queue_state_v1"); p.Write(world);
            // The increment happens before the write, so the first packet after a reset carries 1.
            p.Write(++queueSequence); p.Write(SharedQueueTrack());
            p.Write(RealmEventQueueState.Deadline(now, raidLocks.RestRemaining(peer, Time.unscaledTime)));
            p.Write(RealmEventQueueState.Deadline(now, pre));
            p.Write(RealmEventQueueState.Deadline(now, wave));
            p.Write(sessionOrigin >= 0 && RealmSchedule.IsActive(Time.unscaledTime, sessionOrigin));
            registered.InvokeRoutedRPC(peer, Rpc, p);
        }
        void BroadcastQueueState() {
            if (registered == null) return;
            // Called every second from Update on the server; only ready actors receive the state.
            foreach (Actor actor in Actors()) if (ready.Contains(actor.Peer)) SendQueueState(actor.Peer);
        }
    }
}
