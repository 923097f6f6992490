/*
 * Runs an admin-started migration on the server that finds legacy camp objects in the world's
 * object store and deletes them camp by camp, but only after a saved and verified zip backup. The
 * console command sends a mode string to the server's Packet handler. That handler starts either a
 * backup-only coroutine or Apply. Apply gathers camp keys and groups matching objects into cohorts
 * per key. It protects captured cohorts and those near player-made objects, and defers cohorts
 * with a player nearby. In commit mode it records pending keys in a per-world config file, saves,
 * backs up and then removes. The working flag lets only one coroutine run at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace ValhallaRealms
{
    public sealed class RealmCampRenewal : MonoBehaviour
    {
        private const string Rpc = "Valhalla_CampRenewal_v1";
        /// <summary>
        /// The routed-RPC instance the handler was last registered on; Update compares it with
        /// ZRoutedRpc.instance so a replaced instance gets the handler registered again.
        /// </summary>
        private ZRoutedRpc rpc;
        /// <summary>
        /// World UID last seen; a change makes the server open that world's own config file.
        /// </summary>
        private long world;
        private ConfigFile file;
        /// <summary>
        /// Set only on the server, so on a client file and finished stay null and Packet ignores
        /// requests.
        /// </summary>
        private ConfigEntry<bool> finished;
        private bool working;
        /// <summary>
        /// Reflection handle to ZDOMan's private object dictionary, read by Apply to list every
        /// object.
        /// </summary>
        private static readonly FieldInfo Objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        void Awake()
        {
            // With no argument the mode defaults to "preview", so a bare command never removes
            // anything.
            new Terminal.ConsoleCommand("vr_replace_camps", "Admin: vr_replace_camps preview|backup|apply. Replace legacy quest camps and first-realm hostile camps after verified backup.", delegate (Terminal.ConsoleEventArgs args)
            {
                // rpc stays null until Update has run inside a world and registered the handler.
                if (rpc == null || !RealmContent.InWorld())
                    return;
                ZPackage package = new ZPackage();
                package.Write(args.Args.Length > 1 ? args.Args[1] : "preview");
                ZNetPeer server = ZNet.instance.GetServerPeer();
                // Targets this machine's own UID when it is the server, otherwise the server peer,
                // or 0 when no server peer is known.
                rpc.InvokeRoutedRPC(ZNet.instance.IsServer() ? ZNet.GetUID() : server == null ? 0L : server.m_uid, Rpc, package);
            });
        }

        void Update()
        {
            if (!RealmContent.InWorld())
                return;
            if (rpc != ZRoutedRpc.instance)
            {
                rpc = ZRoutedRpc.instance;
                rpc.Register<ZPackage>(Rpc, Packet);
            }
            if (world != ZNet.instance.GetWorldUID())
            {
                world = ZNet.instance.GetWorldUID();
                if (ZNet.instance.IsServer())
                {
                    // The file name includes the world UID, so each world keeps its own completion
                    // flag, pending keys and backup path.
                    file = new ConfigFile(Path.Combine(Paths.ConfigPath, "ValhallaCampRenewal-" + world + ".cfg"), true);
                    finished = file.Bind("Migration", "RandomCamps7Complete", false, "True only after backed-up, exact-tag legacy camp removal. Player progression is never reset.");
                }
            }
        }

        private void Packet(long sender, ZPackage package)
        {
            // Requests are dropped unless this is the server, the sender is an admin, a remote
            // sender's peer is ready, no migration is running and the world config is open.
            if (!ZNet.instance.IsServer() || !RealmContent.Instance || !RealmContent.Instance.Admin(sender) || ((sender != ZNet.GetUID() && !RealmContent.PeerReady(sender)) || working || file == null))
                return;
            string mode = package.ReadString();
            if (mode == "backup")
            {
                StartCoroutine(BackupOnly());
                return;
            }
            if (mode != "preview" && mode != "apply")
                return;
            // The completion flag blocks only apply; preview and backup still run after
            // completion.
            if (mode == "apply" && finished.Value)
            {
                Debug.Log("Valhalla camp renewal: migration already completed.");
                return;
            }
            StartCoroutine(Apply(mode == "apply"));
        }
        /// <summary>
        /// Builds the removal plan and, when commit is true, writes pending keys, saves, backs up
        /// and destroys objects while yielding often so the game keeps running.
        /// </summary>
        private IEnumerator Apply(bool commit)
        {
            working = true;
            string backup = null;
            if (!AllPlansReady() || !ModelReady())
            {
                Debug.LogError("Camp renewal refused: five randomized sites per realm or Necronnir prefab catalogue not ready.");
                working = false;
                yield break;
            }
            // Copies the dictionary values into a list so destroying objects later does not change
            // the collection being looped over.
            List<ZDO> objects = new List<ZDO>(((Dictionary<ZDOID, ZDO>)Objects.GetValue(ZDOMan.instance)).Values);
            HashSet<int> keys = new HashSet<int>();
            Dictionary<int, Vector2i> addresses = new Dictionary<int, Vector2i>();
            // Seeds 8 scenarios × 5 sites = 40 legacy keys, each with an initial address of
            // (-90000 - scenario, site); for example, scenario 3, site 2 gets (-90003, 2).
            for (int scenario = 1; scenario <= 8; scenario++)
                for (int site = 0; site < 5; site++)
                {
                    int key = RealmOutposts.LegacyQuestKey(scenario, site);
                    keys.Add(key);
                    addresses[key] = new Vector2i(-90000 - scenario, site);
                }
            // Keys that an earlier apply marked as pending are added again; a stored "x,z" address
            // is parsed, and a malformed one leaves any address already set.
            foreach (ConfigDefinition item in new List<ConfigDefinition>(RealmPersistedConfig.Definitions(file, null)))
                if (item.Section == "PendingKeys" && int.TryParse(item.Key, out int parsed))
                {
                    keys.Add(parsed);
                    string[] address = file.Bind("PendingAddresses", item.Key, "", "").Value.Split(',');
                    if (address.Length == 2 && int.TryParse(address[0], out int x) && int.TryParse(address[1], out int z))
                        addresses[parsed] = new Vector2i(x, z);
                }
            // The shared stopwatch makes each loop yield a frame once 2 ms have passed.
            Stopwatch timer = Stopwatch.StartNew();
            foreach (ZDO zdo in objects)
            {
                int key = zdo.GetInt("vr_outpost", 0);
                int kind = zdo.GetInt("vr_kind", 0);
                Vector3 position = zdo.GetPosition();
                // A tagged object counts as a legacy camp only in region 1 and below revision 7,
                // and only if it is a camp core or kind 1, 5 or 6; camp cores also supply the site
                // address.
                if (key != 0 && RealmTerrain.Region(position.x, position.z) == 1 && zdo.GetInt("vr_arch_revision", 0) < 7 && (zdo.GetInt("vr_campcore", 0) == 1 || kind == 1 || kind == 5 || kind == 6))
                {
                    keys.Add(key);
                    if (zdo.GetInt("vr_campcore", 0) == 1)
                        addresses[key] = new Vector2i(zdo.GetInt("vr_site_x", 0), zdo.GetInt("vr_site_z", 0));
                }
                if (timer.ElapsedMilliseconds >= 2) { yield return null; timer.Restart(); }
            }
            // Keys still without an address ask RealmOutposts for one; keys it cannot resolve stay
            // without an address.
            foreach (int key in keys)
                if (!addresses.ContainsKey(key) && RealmOutposts.TryAddress(key, out Vector2i address))
                    addresses[key] = address;
            Dictionary<int, List<ZDOID>> cohorts = new Dictionary<int, List<ZDOID>>();
            Dictionary<int, Vector3> locations = new Dictionary<int, Vector3>();
            // A cohort takes every non-personal object below revision 7 with a collected key, in
            // any region; its location is the position of the first object found.
            foreach (ZDO zdo in objects)
            {
                int key = zdo.GetInt("vr_outpost", 0);
                if (keys.Contains(key) && !RealmCampRenewal.Personal(zdo) && zdo.GetInt("vr_arch_revision", 0) < 7)
                {
                    if (!cohorts.TryGetValue(key, out List<ZDOID> list)) { list = new List<ZDOID>(); cohorts[key] = list; locations[key] = zdo.GetPosition(); }
                    list.Add(zdo.m_uid);
                }
                if (timer.ElapsedMilliseconds >= 2) { yield return null; timer.Restart(); }
            }
            HashSet<int> occupied = new HashSet<int>();
            HashSet<int> protect = new HashSet<int>();
            // Captured cohorts are protected first; only those not captured are checked for a
            // player within range and deferred.
            foreach (KeyValuePair<int, List<ZDOID>> item in cohorts)
                if (RealmOutposts.Instance && RealmOutposts.Instance.Captured(item.Key))
                    protect.Add(item.Key);
                else if (RealmCampRenewal.Occupied(locations[item.Key]))
                    occupied.Add(item.Key);
            // Any personal object within 160 units of a cohort location protects the whole cohort.
            foreach (ZDO zdo in objects)
            {
                if (!RealmCampRenewal.Personal(zdo))
                    continue;
                foreach (KeyValuePair<int, Vector3> place in locations)
                    if (Vector3.Distance(zdo.GetPosition(), place.Value) < 160f)
                        protect.Add(place.Key);
                if (timer.ElapsedMilliseconds >= 2) { yield return null; timer.Restart(); }
            }
            // Counts objects in cohorts that are neither protected nor deferred; the per-object
            // checks at removal time can skip some of them.
            int total = 0;
            foreach (KeyValuePair<int, List<ZDOID>> item in cohorts)
                if (!protect.Contains(item.Key) && !occupied.Contains(item.Key))
                    total += item.Value.Count;
            Debug.Log("Valhalla camp renewal " + (commit ? "APPLY" : "PREVIEW") + ": cohorts=" + cohorts.Count + " removableObjects=" + total + " protectedCohorts=" + protect.Count + " occupiedDeferred=" + occupied.Count + "; 40 randomized quest slots ready.");
            // Preview ends here, having written nothing.
            if (!commit) { working = false; yield break; }
            // Occupied cohorts are written as pending too, so a later apply finds them again
            // through the PendingKeys section.
            foreach (KeyValuePair<int, List<ZDOID>> item in cohorts)
                if (!protect.Contains(item.Key)) { file.Bind("PendingKeys", item.Key.ToString(), true, "").Value = true; if (addresses.TryGetValue(item.Key, out Vector2i address)) file.Bind("PendingAddresses", item.Key.ToString(), "", "").Value = address.x + "," + address.y; }
            file.Save();
            // Saves the world and waits for the save to finish so the backup holds the current
            // state.
            ZNet.instance.Save(true, false, false);
            while (ZNet.instance.IsSaving()) yield return null;
            yield return Backup(delegate(string path) { backup = path; });
            // If the backup fails, the run stops before any removal, and the pending keys already
            // written remain.
            if (string.IsNullOrEmpty(backup))
            {
                Debug.LogError("Camp renewal aborted: verified backup unavailable.");
                working = false;
                yield break;
            }
            file.Bind("Migration", "VerifiedBackup", "", "").Value = backup;
            file.Save();
            int removed = 0;
            foreach (KeyValuePair<int, List<ZDOID>> item in cohorts)
            {
                if (protect.Contains(item.Key) || occupied.Contains(item.Key))
                    continue;
                foreach (ZDOID id in item.Value)
                {
                    // The occupancy check repeats for each object; a player arriving stops the
                    // whole run and leaves the completion flag unset.
                    if (RealmCampRenewal.Occupied(locations[item.Key]))
                    {
                        Debug.LogWarning("Camp renewal postponed occupied cohort " + item.Key);
                        working = false;
                        yield break;
                    }
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo == null) continue;
                    int currentKey = zdo.GetInt("vr_outpost", 0);
                    bool personalNow = RealmCampRenewal.Personal(zdo);
                    // Objects that are gone, now carry another key, have become personal or have
                    // been raised to revision 7 are skipped.
                    if (currentKey != item.Key || personalNow || zdo.GetInt("vr_arch_revision", 0) >= 7)
                        continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    // Unknown prefabs, ships, item drops and players are never destroyed.
                    if (!prefab || prefab.GetComponent<Ship>() || prefab.GetComponent<ItemDrop>() || prefab.GetComponent<Player>())
                        continue;
                    // Takes ownership before destroying, so the destroy is issued by the server as
                    // owner.
                    zdo.SetOwner(ZNet.GetUID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                    // Yields after every 16 removals or 2 ms, whichever comes first.
                    if ((removed % 16) == 0 || timer.ElapsedMilliseconds >= 2) { yield return null; timer.Restart(); }
                }
                if (RealmCampObjectives.Instance)
                    RealmCampObjectives.Instance.RotationReset(item.Key);
                // Resets the legacy outpost at the cohort's address unless the address is (0,0),
                // which is the value when none was found.
                if (addresses.TryGetValue(item.Key, out Vector2i address) && (address.x != 0 || address.y != 0))
                    RealmOutposts.ResetLegacy(address.x, address.y, item.Key);
            }
            // Completion is recorded only when no cohort was deferred, so deferred camps need
            // another apply.
            finished.Value = occupied.Count == 0;
            file.Save();
            ZNet.instance.Save(true, false, false);
            Debug.Log("Valhalla camp renewal " + (finished.Value ? "COMPLETE" : "PARTIAL - repeat apply after occupied camps clear") + ": removed=" + removed + " backup=" + backup + "; player pieces, inventories, recruits, captured bases and all quest progress preserved.");
            working = false;
        }

        /// <summary>
        /// An object counts as personal if it has a creator or player ID, an ally owner, is tamed
        /// or planted, or holds item data.
        /// </summary>
        private static bool Personal(ZDO zdo)
        {
            return zdo.GetLong("creator", 0L) != 0 || zdo.GetLong("playerID", 0L) != 0 || zdo.GetLong("vr_ally_owner", 0L) != 0 || zdo.GetBool("tamed", false) || zdo.GetBool("planted", false) || !string.IsNullOrEmpty(zdo.GetString("items", ""));
        }

        /// <summary>
        /// True when any peer's character, or its reference position if the character object is
        /// missing, is within 200 units.
        /// </summary>
        private static bool Occupied(Vector3 center)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (Vector3.Distance(character == null ? peer.m_refPos : character.GetPosition(), center) < 200f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Requires exactly five quest sites for each realm from 1 to 8.
        /// </summary>
        private static bool AllPlansReady()
        {
            for (int realm = 1; realm <= 8; realm++)
                if (RealmQuestSites.For(realm).Count != 5)
                    return false;
            return true;
        }

        /// <summary>
        /// Fails if any part of the layout names a prefab that is missing or has no ZNetView.
        /// </summary>
        private static bool ModelReady()
        {
            foreach (RealmBlueprints.Part part in RealmSoulForgeLayout.Build())
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(part.Id);
                if (!prefab || !prefab.GetComponent<ZNetView>())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Zips the world save files, the world metadata file and Valhalla*.cfg configs, then
        /// reopens the archive and checks entry count and per-entry byte lengths. It logs a SHA-256
        /// of the archive and reports the path through done, or null on refusal.
        /// </summary>
        private IEnumerator Backup(Action<string> done)
        {
            World world = WorldGenerator.instance.m_world;
            string folder = Path.Combine(Paths.BepInExRootPath, "backups", "random-camps-" + this.world);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "before-renewal-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".zip");
            Dictionary<string, string> files = new Dictionary<string, string>();
            foreach (string value in world.GetSavePaths())
            {
                if (Directory.Exists(value))
                {
                    // Adds a trailing separator so Substring yields a relative path; backslashes
                    // become forward slashes in entry names.
                    string root = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (string item in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                        files["world/" + item.Substring(root.Length).Replace('\\', '/')] = item;
                }
                else if (File.Exists(value))
                    files["world/" + Path.GetFileName(value)] = value;
            }
            string meta = world.GetSaveFWLPath();
            if (File.Exists(meta)) files["world-meta/" + Path.GetFileName(meta)] = meta;
            int nativeFiles = files.Count;
            // Fewer than two world files means the save paths did not resolve, so the backup is
            // refused before any zip is created.
            if (nativeFiles < 2)
            {
                Debug.LogError("Camp backup refused: native world save paths did not resolve at least two files.");
                done(null);
                yield break;
            }
            foreach (string item in Directory.GetFiles(Paths.ConfigPath, "Valhalla*.cfg"))
                files["config/" + Path.GetFileName(item)] = item;
            if (files.Count < 2)
            {
                done(null);
                yield break;
            }
            long totalBytes = 0L;
            // One 64 KiB buffer is reused for every copy and read-back.
            byte[] buffer = new byte[1 << 16];
            Dictionary<string, long> expected = new Dictionary<string, long>();
            // FileMode.CreateNew throws if a zip with the same second-resolution timestamp already
            // exists.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, false))
            {
                foreach (KeyValuePair<string, string> pair in files)
                {
                    ZipArchiveEntry entry = archive.CreateEntry(pair.Key, CompressionLevel.Fastest);
                    long count = 0L;
                    using (FileStream input = new FileStream(pair.Value, FileMode.Open, FileAccess.Read, FileShare.Read)) using (Stream output = entry.Open())
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, read); count += read; }
                    }
                    expected[pair.Key] = count; totalBytes += count;
                    // Yields a frame after each file is written.
                    yield return null;
                }
            }
            // Reopens the finished archive and checks that each entry's uncompressed length
            // matches the bytes copied in.
            using (FileStream stream = File.OpenRead(path))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
            {
                if (archive.Entries.Count != expected.Count)
                    throw new InvalidDataException("Backup entry count mismatch");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    long count = 0L;
                    using (Stream input = entry.Open()) { int read; while ((read = input.Read(buffer, 0, buffer.Length)) > 0) count += read; }
                    if (count != expected[entry.FullName]) throw new InvalidDataException("Backup verification failed: " + entry.FullName);
                    yield return null;
                }
            }
            string digest;
            // Hashes the whole archive file and formats it as uppercase hex without dashes.
            using (SHA256 hash = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) digest = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
            Debug.Log("Valhalla camp renewal BACKUP VERIFIED: files=" + expected.Count + " bytes=" + totalBytes + " sha256=" + digest + " path=" + path);
            done(path);
        }

        /// <summary>
        /// Saves the world, waits, backs up and records the backup path without removing objects or
        /// changing the completion flag.
        /// </summary>
        private IEnumerator BackupOnly()
        {
            working = true;
            ZNet.instance.Save(true, false, false);
            while (ZNet.instance.IsSaving()) yield return null;
            string backup = null;
            yield return Backup(delegate(string path) { backup = path; });
            if (!string.IsNullOrEmpty(backup)) { file.Bind("Migration", "VerifiedBackup", "", "").Value = backup; file.Save(); Debug.Log("Valhalla camp renewal backup-only complete; no objects removed."); }
            working = false;
        }
    }
}
