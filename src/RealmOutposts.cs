using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    /// <summary>Deterministic dynamic camps and fixed rare-quest sites.</summary>
    public sealed class RealmOutposts : MonoBehaviour
    {
        /// <summary>
        /// Every message on this routed RPC begins with a string kind, and Packet dispatches on
        /// that kind; Update registers the handler under this name.
        /// </summary>
        private const string Rpc = "Valhalla_Outposts_v3";
        /// <summary>
        /// Set in Awake. The static helpers return empty or false results while it is missing.
        /// </summary>
        internal static RealmOutposts Instance;
        /// <summary>
        /// On the host this is set from the conquered set's size. On clients it comes from the
        /// count carried by "built", "captured" and "grant" messages, and after a snapshot it is
        /// raised to at least the local set's size.
        /// </summary>
        internal static int ConqueredCount;
        /// <summary>
        /// Maps a site key to the unscaled time before which the host refuses a new "request" for
        /// that site. It is set 60 s ahead after failed builds, rollbacks and core conflicts.
        /// </summary>
        private readonly Dictionary<int, float> retries = new Dictionary<int, float>();
        /// <summary>
        /// Each access reads the pin state's Captured set. Update calls pinState.Reset before
        /// loading saved captures into it, so the reset comes before the load.
        /// </summary>
        private HashSet<int> conquered { get { return pinState.Captured; } }
        private readonly RealmCampPinState pinState = new RealmCampPinState();
        /// <summary>
        /// Holds only the minimap pins this class created, keyed by site key, so Forget and
        /// RemoveMarker remove exactly those pins and no player or game pins.
        /// </summary>
        private readonly Dictionary<int, Minimap.PinData> pins =
            new Dictionary<int, Minimap.PinData>();
        private void Awake()
        {
            Instance = this;
        }
        /// <summary>
        /// World UID last handled by Update. It is zeroed whenever the player is out of a world,
        /// which forces the full reset on the next entry.
        /// </summary>
        private long world;
        /// <summary>
        /// Created only on the host. On clients it stays null, which is why the helpers that read
        /// site flags return early there.
        /// </summary>
        private ConfigFile file;
        /// <summary>
        /// Unscaled time of the next 5-second tick in Update.
        /// </summary>
        private float next;
        /// <summary>
        /// Region whose quest pins ShowQuestSites had to defer until the pin state is ready and
        /// rotation is synced; 0 means nothing is pending.
        /// </summary>
        private int pendingQuestRegion;

        /// <summary>
        /// Host-only, keyed by site key, so each site has at most one outstanding build at a time.
        /// </summary>
        private readonly Dictionary<int, Permit> permits = new Dictionary<int, Permit>();
        /// <summary>
        /// Keys for which the host has replied "built"; Update stops sending requests for these.
        /// </summary>
        private readonly HashSet<int> seen = new HashSet<int>();
        /// <summary>
        /// Grant tokens this client has already acted on, so a repeated grant does not start a
        /// second build.
        /// </summary>
        private readonly HashSet<int> used = new HashSet<int>();
        /// <summary>
        /// Keys that already have a pin, so the 5-second pin passes do not add duplicates.
        /// </summary>
        private readonly HashSet<int> marked = new HashSet<int>();
        /// <summary>
        /// Keys the host has confirmed as built. Only these feed the Nearby fields and garrison
        /// notes, and on clients they decide AlliedSafe.
        /// </summary>
        private readonly HashSet<int> real = new HashSet<int>();
        /// <summary>
        /// The routed RPC object the handler was registered on. Update compares by reference and
        /// registers again when the game supplies a new one.
        /// </summary>
        private ZRoutedRpc registered;

        /// <summary>
        /// One planned camp. X and Z are its address, not world coordinates; Key identifies the
        /// current generation and is written into every spawned object as vr_outpost.
        /// </summary>
        private sealed class Site
        {
            public int X;
            public int Z;
            /// <summary>
            /// Never 0 for the ordinary and native branches, because 0 is the "untagged" default
            /// when ZDO integers are read.
            /// </summary>
            public int Key;
            public int Theme;
            /// <summary>
            /// Index into RealmLore.Villages, taken from the address hash and not from the attempt
            /// hash.
            /// </summary>
            public int Song;
            public bool Allied;
            /// <summary>
            /// Set only by the two rare-site branches of BaseCandidate. It widens AlliedSafe's
            /// radius and selects the large blueprint variant.
            /// </summary>
            public bool Large;
            public Vector3 Point;
            public string Name;
        }

        /// <summary>
        /// Host record of one grant. Objects stays null until the ack arrives. Until is the
        /// deadline: 240 s after the grant, replaced by 60 s after the ack.
        /// </summary>
        private sealed class Permit
        {
            /// <summary>
            /// Only an ack from this sender, carrying the matching Token, is accepted.
            /// </summary>
            public long Peer;
            public int Token;
            public int CoreAttempts;
            public Site Site;
            public float Until;
            /// <summary>
            /// Set when the site was already flagged as built at grant time.
            /// </summary>
            public bool Upgrade;
            /// <summary>
            /// True when only the command core needs to be spawned again on an already built
            /// hostile camp.
            /// </summary>
            public bool CoreOnly;
            public List<ZDOID> Objects;
            /// <summary>
            /// Existing objects at the site that the host may clear once the new generation has
            /// been validated.
            /// </summary>
            public List<ZDOID> Previous;
        }

        /// <summary>
        /// Read-only description of a site handed to the rotation and campaign code. Region is the
        /// realm index, 0 outside realms.
        /// </summary>
        internal sealed class RotationSite
        {
            public bool Village;
            public bool Large;
            public int X, Z;
            public int Key;
            public int Region;
            public Vector3 Point;
        }

        /// <summary>
        /// Mixes two integers into a well-spread 32-bit value. The multiplications wrap silently in
        /// C#'s default unchecked context. Equal inputs always give equal output, so every peer
        /// plans the same site for an address without any exchange.
        /// </summary>
        private static uint Hash(int x, int z)
        {
            uint h = (uint)(x * 374761393 + z * 668265263 + 71931);
            h = (h ^ (h >> 13)) * 1274126177u;
            return h ^ (h >> 16);
        }
        /// <summary>
        /// Target UID for host-bound messages. On the host it is its own UID; on a client it is the
        /// server peer's UID, or 0 when there is no server peer.
        /// </summary>
        private static long Server()
        {
            ZNet n = ZNet.instance;
            if (n.IsServer()) return ZNet.GetUID();
            ZNetPeer peer = n.GetServerPeer();
            return peer == null ? 0L : peer.m_uid;
        }
        /// <summary>
        /// Turns an address into an unrotated Site. Native lattice addresses are checked first,
        /// then the two fixed rare sites, then quest slots -90002..-90008, and anything else is
        /// treated as an ordinary 1000 m grid cell. It returns null when the address has no site.
        /// </summary>
        private static Site BaseCandidate(int x, int z)
        {
            // Address -90001, the realm 1 quest slots, never yields a site; RemoveRetiredQuestPins
            // removes pins left under those slot names.
            if (x == -90001) return null;
            if (RealmNativeCamps.Address(x)) return NativeCandidate(x, z);
            if (x == -91001 && z == 0)
            {
                // Rare sites take their position from RealmQuestSites and use the raw address hash
                // as their key.
                RealmQuestSites.Point village = RealmQuestSites.RareVillage;
                if (village == null) return null;
                return new Site
                {
                    X = x, Z = z, Key = (int)Hash(x, z), Theme = 1, Song = 0,
                    Allied = true, Large = true,
                    Point = new Vector3((float)village.X, (float)village.Y, (float)village.Z),
                    Name = "Borgo del Primo Giuramento"
                };
            }
            if (x == -91002 && z == 0)
            {
                RealmQuestSites.Point bastion = RealmQuestSites.RareAllied;
                if (bastion == null) return null;
                return new Site
                {
                    X = x, Z = z, Key = (int)Hash(x, z), Theme = 2, Song = 1,
                    Allied = true, Large = true,
                    Point = new Vector3((float)bastion.X, (float)bastion.Y, (float)bastion.Z),
                    Name = "Bastione delle Dieci Lance"
                };
            }
            // Quest slots map back to a realm index: x = -90003 gives realm 3. The key mixes the
            // planner seed into the address hash through RealmSiteKeys.Generation.
            if (x <= -90001 && x >= -90008)
            {
                int realm = -90000 - x;
                RealmQuestSites.Point quest = RealmQuestSites.Get(realm, z);
                if (quest == null) return null;
                return new Site
                {
                    X = x, Z = z,
                    Key = RealmSiteKeys.Generation((int)Hash(x, z), RealmCampRotation.PlannerSeed),
                    Theme = realm, Song = 0, Allied = false,
                    Point = new Vector3((float)quest.X, (float)quest.Y, (float)quest.Z),
                    Name = realm == 1 ? "Accampamento di Necronnir " + (z + 1)
                        : "Accampamento di " + RealmTerrain.Names[realm - 1] + " " + (z + 1)
                };
            }
            // Ordinary cell. A hash of 0 is moved to 1 so the key never equals the "untagged"
            // default that ZDO lookups return.
            uint h = Hash(x, z);
            int key = (int)h; if (key == 0) key = 1;
            // Up to 12 jittered tries, each inside the central 600 m of the cell, leaving 200 m
            // margins. Example: x=3, z=-2, s%600=150, (s>>12)%600=400 gives px=3350, pz=-1400.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                uint s = Hash(x + attempt * 71, z - attempt * 43);
                float px = x * 1000 + 200 + (s % 600), pz = z * 1000 + 200 + ((s >> 12) % 600);
                // Rejects points past ±32268 on either axis, and points within 800 m of the origin
                // (640000 = 800²).
                if (Mathf.Abs(px) > 32268f || Mathf.Abs(pz) > 32268f || px * px + pz * pz < 640000f) continue;
                float center = WorldGenerator.instance.GetHeight(px, pz);
                // The centre must be at least 36 high. The four corners ±24 m away must all be at
                // least 33, and the spread must be at most 14.
                if (center < 36f) continue;
                float low = center, high = center;
                foreach (float dx in new[] { -24f, 24f })
                    foreach (float dz in new[] { -24f, 24f })
                    {
                        float hq = WorldGenerator.instance.GetHeight(px + dx, pz + dz);
                        low = Mathf.Min(low, hq); high = Mathf.Max(high, hq);
                    }
                if (low < 33f || high - low > 14f) continue;
                int region = RealmTerrain.Region(px, pz);
                // The camp sits 0.4 above the highest sampled point, so no corner is buried.
                Vector3 point = new Vector3(px, high + 0.4f, pz);
                // Inside a realm, a camp may not be within 280 m of that realm's settlement
                // centre.
                if (region > 0 && Vector3.Distance(point, RealmSettlements.Center(region)) < 280f) continue;
                // Song and alignment come from the address hash h, so they stay the same whichever
                // attempt succeeds. Allied when the low bit is 0.
                int song = (int)(h % RealmLore.Villages.Length);
                bool allied = (h & 1u) == 0u;
                return new Site
                {
                    X = x, Z = z, Key = key,
                    Theme = region > 0 ? region : RealmContent.NativeTheme(point),
                    Song = song, Allied = allied, Point = point,
                    Name = allied ? RealmLore.Villages[song]
                        : "Fortezza " + RealmLore.Battles[RealmLore.OutpostTrack(h)]
                };
            }
            // All 12 tries failed, so this cell has no camp.
            return null;
        }
        /// <summary>
        /// PlanNative results per address, including null results. NativeCandidate clears it when
        /// the world UID changes.
        /// </summary>
        private static readonly Dictionary<Vector2i, Site> nativeCache = 
            new Dictionary<Vector2i, Site>();
        /// <summary>
        /// Coroutine that plans the native lattice over cells -10..9 on both axes, two columns per
        /// cell. It logs how many camps land in each biome and alignment, with a sample position
        /// and key. It yields whenever 2 ms have passed, and stops when the player leaves the world
        /// or the world changes.
        /// </summary>
        internal static IEnumerator NativePlanDiagnostics()
        {
            long seed = WorldGenerator.instance.m_world.m_uid;
            Dictionary<string, int> counts = new Dictionary<string, int>();
            Dictionary<string, Site> sample = new Dictionary<string, Site>();
            Stopwatch timer = Stopwatch.StartNew();
            for (int x = -10; x <= 9; x++)
            {
                for (int z = -10; z <= 9; z++)
                {
                    for (int column = 0; column < 2; column++)
                    {
                        if (!RealmContent.InWorld() || WorldGenerator.instance.m_world.m_uid != seed)
                            yield break;
                        // Lattice column x becomes address -100000-x, and column index z*2+column.
                        // Even z is allied and odd z is hostile. Example: x=3, z=-1, column=1
                        // gives (-100003, -1), which is hostile in lane -1.
                        Site planned = Candidate(-100000 - x, z * 2 + column);
                        if (planned != null)
                        {
                            string key = WorldGenerator.instance.GetBiome(planned.Point) + " " +
                                (planned.Allied ? "allied" : "hostile");
                            int value;
                            counts.TryGetValue(key, out value);
                            counts[key] = value + 1;
                            if (!sample.ContainsKey(key)) sample[key] = planned;
                        }
                        if (timer.ElapsedMilliseconds >= 2L)
                        {
                            yield return null;
                            timer.Restart();
                        }
                    }
                }
            }
            foreach (KeyValuePair<string, int> item in counts)
            {
                Site p = sample[item.Key];
                // The logged height adds 3 to the site's y, so the printed position stands above
                // the ground.
                UnityEngine.Debug.Log("NATIVE CAMP PLAN " + item.Key + " count=" + item.Value +
                    " goto " + p.Point.x.ToString("F1", CultureInfo.InvariantCulture) + " " +
                    p.Point.z.ToString("F1", CultureInfo.InvariantCulture) + " " +
                    (p.Point.y + 3f).ToString("F1", CultureInfo.InvariantCulture) +
                    " address=" + p.X + "," + p.Z + " key=" + p.Key);
            }
            UnityEngine.Debug.Log("NATIVE CAMP PLAN COMPLETE categories=" + counts.Count +
                " seed=" + WorldGenerator.instance.m_world.m_seed);
        }
        /// <summary>
        /// Yields one readable line for each quest slot 0..4 of a region that has a site, with the
        /// rotated position and generation key. Slots without a site are skipped.
        /// </summary>
        internal static IEnumerable<string> QuestPlanLines(int region)
        {
            for (int slot = 0; slot < 5; slot++)
            {
                Site site = Candidate(-90000 - region, slot);
                if (site == null) continue;
                yield return site.Name + " | goto " +
                    site.Point.x.ToString("F0", CultureInfo.InvariantCulture) + " " +
                    site.Point.z.ToString("F0", CultureInfo.InvariantCulture) + " " +
                    (site.Point.y + 3f).ToString("F0", CultureInfo.InvariantCulture) +
                    " | generation=" + site.Key;
            }
        }
        /// <summary>
        /// Returns a fresh copy of the cached plan, because Candidate overwrites Point and Key on
        /// the object it receives; handing out the cached instance would let rotation change the
        /// cache.
        /// </summary>
        private static Site NativeCandidate(int x, int z)
        {
            long seed = WorldGenerator.instance.m_world.m_uid;
            if (nativeWorld != seed) { nativeWorld = seed; nativeCache.Clear(); }
            Vector2i key = new Vector2i(x, z);
            Site planned;
            if (!nativeCache.TryGetValue(key, out planned))
            {
                planned = PlanNative(x, z);
                nativeCache[key] = planned;
            }
            if (planned == null) return null;
            return new Site
            {
                X = planned.X, Z = planned.Z, Key = planned.Key,
                Theme = planned.Theme, Song = planned.Song,
                Allied = planned.Allied, Point = planned.Point, Name = planned.Name
            };
        }
        /// <summary>
        /// Plans a native camp. wx recovers the lattice column, lane = floor(z/2) and even z means
        /// allied. Example: z=-3 gives lane floor(-1.5) = -2, hostile. The world seed is XORed into
        /// the hash so each world lays out its own camps.
        /// </summary>
        private static Site PlanNative(int x, int z)
        {
            int wx = -100000 - x, lane = (int)System.Math.Floor(z / 2.0);
            bool allied = (z & 1) == 0;
            uint h = Hash(x ^ WorldGenerator.instance.m_world.m_seed, z);
            int key = (int)h; if (key == 0) key = 1;
            // Up to 48 tries. Allied camps fall 80..319 m into the column cell and hostile ones
            // 680..919 m; along the lane the offset is 80..919 m. Example: wx=4, allied, s%240=100
            // gives px=4180.
            for (int attempt = 0; attempt < 48; attempt++)
            {
                uint s = Hash((int)h + attempt * 71, z - attempt * 43);
                float px = wx * 1000 + 80 + (allied ? 0 : 600) + (s % 240), pz = lane * 1000 + 80 + ((s >> 12) % 840);
                Vector3 p = new Vector3(px, 0, pz);
                float dd = px * px + pz * pz;
                // Rejects points within 800 m or beyond 9800 m of the origin (9.604e7 = 9800²),
                // and any point inside a realm.
                if (dd < 640000f || dd > 9.604e7f || RealmTerrain.Region(px, pz) != 0) continue;
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(p);
                float center = WorldGenerator.instance.GetHeight(px, pz);
                // An ocean biome gives a floating platform instead of a land camp, with its own
                // height rules below.
                bool water = biome == Heightmap.Biome.Ocean;
                float low = center, high = center; bool level = true;
                // Samples a 3×3 grid at 28 m spacing. Every sample must share the centre's biome
                // and lie outside realms.
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                {
                    Vector3 q = p + new Vector3(dx * 28f, 0, dz * 28f);
                    float hq = WorldGenerator.instance.GetHeight(q.x, q.z);
                    if (RealmTerrain.Region(q.x, q.z) != 0 || WorldGenerator.instance.GetBiome(q) != biome) level = false;
                    low = Mathf.Min(low, hq); high = Mathf.Max(high, hq);
                }
                // Land needs all nine samples at 30.1 or higher and at most 12 of spread. Water
                // needs the lowest at 0 or higher and the highest at 26 or lower.
                if (!level || (!water && (low < 30.1f || high - low > 12f)) || (water && (low < 0f || high > 26f))) continue;
                // Skips points within 280 m (78400 = 280²) of the ordinary grid camp in cell (wx,
                // lane), so native and grid camps do not overlap.
                Site blocked = BaseCandidate(wx, lane); if (blocked != null && (blocked.Point - p).sqrMagnitude < 78400f) continue;
                // Platforms sit at a fixed height of 34; land camps sit 0.4 above the highest
                // sample.
                p.y = water ? 34f : high + 0.4f;
                int song = (int)(h % RealmLore.Villages.Length);
                return new Site { X = x, Z = z, Key = key, Theme = RealmContent.NativeTheme(p), Song = song, Allied = allied, Point = p,
                    Name = (water ? "Piattaforma " : "Accampamento ") + (allied ? "alleato - " : "ostile - ") + biome + " - " +
                        (allied ? RealmLore.Villages[song] : RealmLore.Battles[RealmLore.OutpostTrack(h)]) };
            }
            return null;
        }
        /// <summary>
        /// The only path to a site that reflects rotation: RealmCampRotation may move the point and
        /// replace the key. Callers that need the current generation go through this; CampaignSites
        /// uses BaseCandidate directly.
        /// </summary>
        private static Site Candidate(int x, int z)
        {
            Site c = BaseCandidate(x, z);
            if (c != null)
            {
                c.Point = RealmCampRotation.Position(false, x, z, c.Point);
                c.Key = RealmCampRotation.SiteKey(false, x, z, c.Key);
            }
            return c;
        }
        /// <summary>
        /// Raw hash of a quest address, without the generation mixing that BaseCandidate now
        /// applies to quest keys.
        /// </summary>
        internal static int LegacyQuestKey(int realm, int slot)
        {
            return (int)Hash(-90000 - realm, slot);
        }
        /// <summary>
        /// Sites the rotation code may choose from. These are every address flagged true under
        /// "Sites" in the host's file, parsed from "x_z" keys, plus each quest slot of realms 1..8
        /// that is not already listed. It returns an empty list without a file, so clients always
        /// get an empty list.
        /// </summary>
        internal static List<RotationSite> RotationSites()
        {
            List<RotationSite> choices = new List<RotationSite>();
            if (!Instance || Instance.file == null) return choices;
            foreach (ConfigDefinition d in new List<ConfigDefinition>(
                RealmPersistedConfig.Definitions(Instance.file, null)))
            {
                // Bind creates a missing entry with default false, so only entries explicitly set
                // true pass. Entries that do not parse as two integers are skipped.
                if (d.Section != "Sites" || !Instance.file.Bind("Sites", d.Key, false, "").Value)
                    continue;
                string[] part = d.Key.Split('_');
                int x, z;
                if (part.Length != 2 || !int.TryParse(part[0], out x) ||
                    !int.TryParse(part[1], out z)) continue;
                Site site = Candidate(x, z);
                if (site == null) continue;
                choices.Add(new RotationSite
                {
                    X = x, Z = z, Key = site.Key,
                    Region = RealmTerrain.Region(site.Point.x, site.Point.z),
                    Point = site.Point, Large = site.Large
                });
            }
            for (int region = 1; region <= 8; region++)
                for (int slot = 0; slot < 5; slot++)
                {
                    Site planned = Candidate(-90000 - region, slot);
                    // Removes duplicates by address, so a quest slot already flagged under "Sites"
                    // appears once.
                    if (planned == null || choices.Exists(p => p.X == planned.X && p.Z == planned.Z))
                        continue;
                    choices.Add(new RotationSite
                    {
                        X = planned.X, Z = planned.Z, Key = planned.Key,
                        Region = region, Point = planned.Point, Large = false
                    });
                }
            return choices;
        }
        private static readonly Dictionary<int, List<RotationSite>> campaignSites =
            new Dictionary<int, List<RotationSite>>();
        private static long nativeWorld;
        private static WorldGenerator campaignGenerator;

        internal static List<RotationSite> CampaignSites(int region)
        {
            // World-driven and deterministic. Iterate a bounded area rather
            // than every world tile; the result is cached per region.
            List<RotationSite> sites = new List<RotationSite>();
            // Regions outside 1..8, or no world generator, give an empty list that is not cached.
            if (region < 1 || region > 8 || WorldGenerator.instance == null) return sites;
            // The cache belongs to one WorldGenerator instance and is emptied when a new one
            // appears.
            if (campaignGenerator != WorldGenerator.instance)
            {
                campaignGenerator = WorldGenerator.instance;
                campaignSites.Clear();
            }
            if (campaignSites.TryGetValue(region, out sites)) return sites;
            sites = new List<RotationSite>();
            double radius = RealmTerrain.Radius(region);
            // Cell bounds of the square around the region. Example: centre X 5000 with radius 1500
            // gives cells floor(3.5)=3 to ceil(6.5)=7.
            int minX = (int)System.Math.Floor((RealmTerrain.CenterX(region) - radius) / 1000d);
            int maxX = (int)System.Math.Ceiling((RealmTerrain.CenterX(region) + radius) / 1000d);
            int minZ = (int)System.Math.Floor((RealmTerrain.CenterZ(region) - radius) / 1000d);
            int maxZ = (int)System.Math.Ceiling((RealmTerrain.CenterZ(region) + radius) / 1000d);
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                {
                    // Uses BaseCandidate, so the cache holds unrotated hostile cells whose planned
                    // point lies in this region. Allied cells are left out.
                    Site p = BaseCandidate(x, z);
                    if (p != null && !p.Allied &&
                        RealmTerrain.Region(p.Point.x, p.Point.z) == region)
                    {
                        sites.Add(new RotationSite
                        {
                            X = x, Z = z, Key = p.Key, Region = region, Point = p.Point,
                            Large = p.Large
                        });
                    }
                }
            campaignSites[region] = sites;
            return sites;
        }

        /// <summary>
        /// Re-evaluates each cached address through Candidate, so results follow the current
        /// rotation. Addresses that now have no site, or have become allied, are dropped.
        /// </summary>
        internal static List<RotationSite> CampaignRotationSites(int region)
        {
            List<RotationSite> sites = new List<RotationSite>();
            foreach (RotationSite p in CampaignSites(region))
            {
                Site effective = Candidate(p.X, p.Z);
                if (effective != null && !effective.Allied)
                    sites.Add(new RotationSite {
                        X = effective.X, Z = effective.Z, Key = effective.Key,
                        Region = region, Point = effective.Point, Large = effective.Large
                    });
            }
            return sites;
        }
        /// <summary>
        /// Finds the "x_z" address in the host's "Sites" section, whatever its value, whose raw
        /// hash or current key equals key. It returns false on clients, where there is no file.
        /// </summary>
        internal static bool TryAddress(int key, out Vector2i address)
        {
            address = new Vector2i();
            if (!Instance || Instance.file == null) return false;
            foreach (ConfigDefinition d in new List<ConfigDefinition>(
                RealmPersistedConfig.Definitions(Instance.file, null)))
            {
                if (d.Section != "Sites") continue;
                string[] part = d.Key.Split('_');
                int x, z;
                if (part.Length != 2 || !int.TryParse(part[0], out x) ||
                    !int.TryParse(part[1], out z)) continue;
                Site site = Candidate(x, z);
                if ((int)Hash(x, z) == key || (site != null && site.Key == key))
                {
                    address = new Vector2i(x, z);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True only when the address currently holds a hostile site whose key equals key. The
        /// region returned is the site's Theme: the realm index for realm sites and a native theme
        /// otherwise.
        /// </summary>
        internal static bool TryCoreSite(int key, int x, int z, out Vector3 point, out int region)
        {
            point = Vector3.zero; region = 0;
            Site site = Candidate(x, z);
            if (site == null || site.Allied || site.Key != key) return false;
            point = site.Point; region = site.Theme;
            return true;
        }
        /// <summary>
        /// False when there is no instance; otherwise true while no permit is outstanding for key.
        /// </summary>
        internal static bool RotationIdle(int key)
        {
            return Instance && !Instance.permits.ContainsKey(key);
        }
        /// <summary>
        /// Drops all runtime state for one key: seen, real, retry cooldown, pin, marked flag,
        /// garrison and objective state. The config file and the conquered set are left alone.
        /// </summary>
        private static void Forget(int key)
        {
            if (!Instance) return;
            Instance.seen.Remove(key); Instance.real.Remove(key); Instance.retries.Remove(key);
            Minimap.PinData pin;
            if (Instance.pins.TryGetValue(key, out pin))
            {
                if (Minimap.instance) Minimap.instance.RemovePin(pin);
                Instance.pins.Remove(key);
            }
            Instance.marked.Remove(key);
            RealmGarrison.RotationReset(key);
            if (RealmCampObjectives.Instance)
                RealmCampObjectives.Instance.RotationReset(key);
        }
        /// <summary>
        /// When the file already records the current key as this address's CampGeneration, only the
        /// old key's runtime state is dropped. Otherwise the full RotationReset also clears the
        /// address flags. Clients have no file, so they always take the reset path.
        /// </summary>
        internal static void ResetLegacy(int x, int z, int previousKey)
        {
            Site current = Candidate(x, z);
            bool currentCommitted = Instance && Instance.file != null && current != null &&
                Instance.file.Bind<int>("CampGeneration", x + "_" + z, 0, "")
                    .Value == current.Key;
            if (currentCommitted) Forget(previousKey);
            else RotationReset(x, z, previousKey);
        }
        internal static void RotationReset(int x, int z, int previousKey = 0)
        {
            if (!Instance) return;
            Site site = Candidate(x, z);
            if (site == null) return;
            // Remove runtime projections first. File metadata is only a
            // command surface; deleting it cannot retract an authoritative
            // visit that a client already projected.
            Forget(site.Key);
            // A previousKey of 0 means there is none. A key equal to the current one was already
            // forgotten on the line above.
            if (previousKey != 0 && previousKey != site.Key) Forget(previousKey);
            if (Instance.file != null && ZNet.instance.IsServer())
            {
                // These are the build flags Update commits for an address. CampGeneration and the
                // fortress rebuild flag are left in place.
                string[] sections = {
                    "Sites", "Architecture2", "BestBlueprint2",
                    "HostileBlueprint3", "VoidForge7", "CampCore4"
                };
                foreach (string section in sections)
                    Instance.file.Bind(
                        section, x + "_" + z, false, "").Value = false;
                Instance.file.Save();
            }
        }
        /// <summary>
        /// Sites relevant near a position. It gathers ordinary cells in the (2·reach+1)² square of
        /// cells, both native lattice columns of those cells, the quest slots and rare site of the
        /// realm the position is in, and nearby rotation entries whose key is not yet listed.
        /// Example: reach 1 at (1500, -200) covers cells x 0..2, z -1..1.
        /// </summary>
        private static List<Site> Around(Vector3 from, int reach)
        {
            List<Site> sites = new List<Site>();
            int x0 = (int)System.Math.Floor(from.x / 1000f);
            int z0 = (int)System.Math.Floor(from.z / 1000f);
            for (int x = x0 - reach; x <= x0 + reach; x++)
                for (int z = z0 - reach; z <= z0 + reach; z++)
                {
                    Site p = Candidate(x, z); if (p != null) sites.Add(p);
                }
            // Native villages live on a lattice, not every camp grid address.
            // Keep that native lattice live without changing its coordinates.
            for (int x = x0 - reach; x <= x0 + reach; x++)
                for (int z = z0 - reach; z <= z0 + reach; z++)
                    for (int k = 0; k < 2; k++)
                    {
                        Site p = Candidate(-100000 - x, z * 2 + k);
                        if (p != null) sites.Add(p);
                    }
            int here = RealmTerrain.Region(from.x, from.z);
            if (here >= 1 && here <= 8)
                for (int i = 0; i < 5; i++)
                {
                    Site p = Candidate(-90000 - here, i);
                    if (p != null) sites.Add(p);
                }
            if (here == 1) { Site p = Candidate(-91001, 0); if (p != null) sites.Add(p); }
            if (here == 2) { Site p = Candidate(-91002, 0); if (p != null) sites.Add(p); }
            // An exact active site beyond the nine-cell band must never remain
            // invisible merely because the player is a few meters farther away.
            foreach (RealmCampRotation.Entry entry in RealmCampRotation.Nearby(from))
            {
                Site extra = Candidate(entry.X, entry.Z);
                if (extra != null && !sites.Exists(a => a.Key == extra.Key)) sites.Add(extra);
            }
            return sites;
        }
        /// <summary>
        /// Fills the outputs from the current candidate even for hostile sites, and zero values
        /// when there is none. It returns true only for an allied site.
        /// </summary>
        internal static bool FriendlySite(int x, int z, out int key, out int region, out Vector3 point, out string name)
        {
            Site site = Candidate(x, z);
            key = site == null ? 0 : site.Key;
            region = site == null ? 0 : site.Theme;
            point = site == null ? Vector3.zero : site.Point;
            name = site == null ? "" : site.Name;
            return site != null && site.Allied;
        }
        /// <summary>
        /// True when point lies within 100 m horizontally (160 m for Large sites) and 80 m
        /// vertically of a built allied site near it. The host decides "built" from the "Sites"
        /// flag; clients use real. It is false until rotation is synced.
        /// </summary>
        internal static bool AlliedSafe(Vector3 point)
        {
            if (!Instance || !RealmCampRotation.Synced) return false;
            foreach (Site site in Around(point, 1))
            {
                if (!site.Allied) continue;
                bool built = Instance.real.Contains(site.Key);
                if (ZNet.instance.IsServer() && Instance.file != null)
                    built = Instance.file.Bind("Sites", site.X + "_" + site.Z, false, "").Value;
                if (!built) continue;
                // Compares squared horizontal distances, so it needs no square root; height is
                // checked separately.
                float reach = site.Large ? 160f : 100f;
                Vector3 d = point - site.Point;
                if (Mathf.Abs(d.y) <= 80f && d.x * d.x + d.z * d.z <= reach * reach)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Host-only, because it needs the file. It picks whichever is nearest the death point: the
        /// region's settlement, if ready, or any built allied site in the region, comparing squared
        /// distances. It returns false when neither exists.
        /// </summary>
        internal static bool FriendlyRespawn(int region, Vector3 death, out Vector3 point, out string name)
        {
            point = Vector3.zero;
            name = null;
            if (!Instance || Instance.file == null) return false;
            float best = float.MaxValue;
            if (region >= 1 && region <= RealmTerrain.Count && RealmSettlements.Ready(region))
            {
                point = RealmSettlements.Center(region);
                name = RealmSettlements.Names[region - 1];
                Vector3 d = point - death; best = d.sqrMagnitude;
            }
            foreach (ConfigDefinition value in new List<ConfigDefinition>(
                RealmPersistedConfig.Definitions(Instance.file, null)))
            {
                if (value.Section != "Sites" || !Instance.file.Bind("Sites", value.Key, false, "").Value)
                    continue;
                string[] part = value.Key.Split('_');
                int x, z;
                if (part.Length != 2 || !int.TryParse(part[0], out x) ||
                    !int.TryParse(part[1], out z)) continue;
                Site site = Candidate(x, z);
                if (site == null || !site.Allied ||
                    RealmTerrain.Region(site.Point.x, site.Point.z) != region)
                    continue;
                float sqrDistance = (site.Point - death).sqrMagnitude;
                if (sqrDistance < best) { best = sqrDistance; point = site.Point; name = site.Name; }
            }
            return name != null;
        }
        /// <summary>
        /// Walks the straight line in steps of at most 16 m, endpoints included. It fails when the
        /// line is longer than 1800 m, leaves the region, or any sample is lower than 32. Example:
        /// 100 m gives 7 steps and 8 samples.
        /// </summary>
        internal static bool LandRoute(Vector3 from, Vector3 to, int region)
        {
            float dist = Vector3.Distance(from, to);
            if (dist > 1800f) return false;
            int steps = System.Math.Max(1, (int)System.Math.Ceiling(dist / 16f));
            for (int j = 0; j <= steps; j++)
            {
                Vector3 s = Vector3.Lerp(from, to, j / (float)steps);
                if (RealmTerrain.Region(s.x, s.z) != region || WorldGenerator.instance.GetHeight(s.x, s.z) < 32f) return false;
            }
            return true;
        }
        /// <summary>
        /// Nearest hostile site in the region, within 1800 m and reachable by LandRoute. best
        /// starts at the range limit and shrinks, so each later site must be closer still.
        /// </summary>
        internal static bool Explore(Vector3 from, int region,
            out Vector3 target, out string label, long player = 0L)
        {
            target = Vector3.zero; label = null;
            if (!Instance) return false;
            float best = 1800f;
            foreach (Site site in Around(from, 2))
            {
                if (site == null || site.Allied) continue;
                // Keep conquered camps as valid destinations until that
                // specific player has visited their rebuilt garrison.
                if (Instance.conquered.Contains(site.Key) &&
                    (!RealmContent.Instance ||
                     !RealmContent.Instance.NeedsCampVisit(player, region, site.Key)))
                    continue;
                if (RealmTerrain.Region(site.Point.x, site.Point.z) != region)
                    continue;
                float dist = Vector3.Distance(from, site.Point);
                if (dist >= best || !LandRoute(from, site.Point, region))
                    continue;
                best = dist;
                target = site.Point;
                label = (Instance.conquered.Contains(site.Key) ? "Riconosci la conquista: " : "") + site.Name;
            }
            return label != null;
        }

        /// <summary>
        /// Pins the quest slots of a region and centres the map on its settlement. Before pin state
        /// and rotation are ready it only centres the map and records the region for Update to
        /// retry.
        /// </summary>
        internal static void ShowQuestSites(int region)
        {
            if (!Instance || !Minimap.instance) return;
            if (!Instance.pinState.Ready || !RealmCampRotation.Synced)
            {
                Instance.pendingQuestRegion = region;
                // Keep it on the map; never alter fog/explored terrain.
                Minimap.instance.ShowPointOnMap(RealmSettlements.Center(region));
                return;
            }
            for (int i = 0; i < 5; i++)
            {
                Site site = Candidate(-90000 - region, i);
                // Hidden sites and sites that already have a pin are skipped. A site is marked
                // only when AddMarker returned a pin, so a failed add is retried on a later call.
                if (site == null || !Instance.pinState.Visible(site.Key, site.Allied) || Instance.marked.Contains(site.Key)) continue;
                Minimap.PinData pin = NativeRealmMap.AddMarker(Minimap.instance, site.Point, "Quest: " + site.Name);
                if (pin != null)
                {
                    Instance.marked.Add(site.Key);
                    Instance.pins[site.Key] = pin;
                }
            }
            Minimap.instance.ShowPointOnMap(RealmSettlements.Center(region));
        }

        /// <summary>
        /// The closest confirmed site within 160 m of the local player, refreshed every 5 s; null
        /// when there is none. NearbyHostile is false once the site has been conquered.
        /// </summary>
        public static string NearbyName;
        public static int NearbySong;
        public static int NearbyBattle;

        public static bool NearbyHostile;

        /// <summary>
        /// Runs in order: reset when out of world, register the RPC, reset when the world changes,
        /// flush deferred quest pins, throttle to 5 s, process host permits, then project pins and
        /// send requests for the local player.
        /// </summary>
        private void Update()
        {
            if (!RealmContent.InWorld()) { world = 0L; NearbyName = null; return; }
            // A new routed RPC object appears for each session, so reference comparison triggers
            // registering again.
            if (!ReferenceEquals(registered, ZRoutedRpc.instance))
            {
                registered = ZRoutedRpc.instance;
                registered.Register<ZPackage>(Rpc, Packet);
            }
            // World change: all runtime state is cleared. The host opens this world's own config
            // file and reloads saved captures into the conquered set.
            if (world != ZNet.instance.GetWorldUID())
            {
                world = ZNet.instance.GetWorldUID();
                permits.Clear(); seen.Clear(); used.Clear(); marked.Clear(); real.Clear();
                pinState.Reset(world, ZNet.instance.IsServer());
                pins.Clear();
                pendingQuestRegion = 0;
                ConqueredCount = 0;
                if (ZNet.instance.IsServer())
                {
                    // The file name includes the world UID, so flags never cross worlds. The
                    // second argument saves the file when it is created.
                    file = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath,
                        "ValhallaOutposts-" + world + ".cfg"), true);
                    foreach (ConfigDefinition value in RealmPersistedConfig.Definitions(file, "Captured"))
                    {
                        int key;
                        if (value.Section == "Captured" && file.Bind("Captured", value.Key, false, "")
                            .Value && int.TryParse(value.Key, out key)) conquered.Add(key);
                    }
                    ConqueredCount = conquered.Count;
                }
            }
            if (pendingQuestRegion > 0 && pinState.Ready && RealmCampRotation.Synced && Minimap.instance)
            {
                int region = pendingQuestRegion; pendingQuestRegion = 0; ShowQuestSites(region);
            }
            // Everything below runs at most once per 5 unscaled seconds.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 5f;
            RemoveRetiredQuestPins();
            // Clients keep asking for a capture snapshot every tick until the pin state reports
            // ready.
            if (!ZNet.instance.IsServer() && !pinState.Ready)
            {
                ZPackage request = new ZPackage(); request.Write("captures_request");
                request.Write(world); registered.InvokeRoutedRPC(Server(), Rpc, request);
            }
            if (ZNet.instance.IsServer())
            {
                List<int> finished = new List<int>();
                foreach (KeyValuePair<int, Permit> pair in permits)
                {
                    Permit p = pair.Value;
                    // State flags alone are not placement proof. Validate
                    // native ZDO instances first.
                    if (p.Objects != null)
                    {
                        // Every reported object must still exist and carry this site's key and
                        // token. Otherwise the permit waits, and falls to the expiry check below.
                        bool present = true;
                        foreach (ZDOID id in p.Objects)
                        {
                            ZDO value = ZDOMan.instance.GetZDO(id);
                            if (value == null || value.GetInt("vr_outpost", 0) != p.Site.Key ||
                                value.GetInt("vr_otoken", 0) != p.Token)
                            { present = false; break; }
                        }
                        if (present)
                        {
                            // For full hostile builds in realm 1, older unowned command cores of
                            // this address within 220 m (48400 = 220²) that are not part of the
                            // new build are added to Previous so they are cleared.
                            if (!p.CoreOnly && !p.Site.Allied &&
                                p.Site.Theme == 1)
                            {
                                if (p.Previous == null)
                                    p.Previous = new List<ZDOID>();
                                foreach (ZDO value in RealmCampObjectIndex.ForCamp(p.Site.Key))
                                {
                                    if (value.GetInt("vr_campcore", 0) != 1 ||
                                        value.GetLong("creator", 0L) != 0L ||
                                        !RealmCampCorePrefab.Supported(value) ||
                                        value.GetInt("vr_site_x", int.MaxValue) !=
                                            p.Site.X ||
                                        value.GetInt("vr_site_z", int.MaxValue) !=
                                            p.Site.Z) continue;
                                    Vector3 delta = value.GetPosition() - p.Site.Point;
                                    if (delta.sqrMagnitude <= 48400f &&
                                        !p.Objects.Contains(value.m_uid) &&
                                        !p.Previous.Contains(value.m_uid))
                                        p.Previous.Add(value.m_uid);
                                }
                            }
                            // Previous entries are destroyed only when they are unowned, have
                            // vr_kind 0, and are neither containers nor characters, and when they
                            // are either tagged with this key or clearable natural objects within
                            // 80 × 100 m of the site.
                            if (p.Previous != null)
                            {
                                foreach (ZDOID oldId in p.Previous)
                                {
                                    ZDO old = ZDOMan.instance.GetZDO(oldId);
                                    if (old == null ||
                                        old.GetLong("creator", 0L) != 0L ||
                                        old.GetInt("vr_kind", 0) != 0) continue;
                                    GameObject oldPrefab = ZNetScene.instance.GetPrefab(old.GetPrefab());
                                    if (!oldPrefab || oldPrefab.GetComponent<Container>() ||
                                        oldPrefab.GetComponent<Character>()) continue;
                                    Vector3 d = old.GetPosition() - p.Site.Point;
                                    bool inside = RealmBlueprints.NaturalClearable(oldPrefab, old) &&
                                        Mathf.Abs(d.x) < 80f && Mathf.Abs(d.z) < 100f;
                                    if (old.GetInt("vr_outpost", 0) == p.Site.Key || inside)
                                        RealmBlueprints.DestroyServer(old);
                                }
                            }
                            // Hostile camps need their core registered before anything is
                            // committed. A failure keeps the permit and retries each tick until
                            // Until, then rolls the objects back and sets a 60 s cooldown.
                            if (!p.Site.Allied)
                            {
                                bool coreIndexed = false;
                                string indexFailure = "core registry unavailable or rejected";
                                try
                                {
                                    coreIndexed = RealmCampObjectives.Instance &&
                                        RealmCampObjectives.Instance.Register(
                                            p.Site.Key, p.Site.X, p.Site.Z,
                                            p.Site.Theme, p.Site.Point, p.Objects);
                                }
                                catch (System.Exception failure)
                                {
                                    indexFailure = failure.Message;
                                }
                                if (!coreIndexed)
                                {
                                    p.CoreAttempts++;
                                    UnityEngine.Debug.LogWarning(
                                        "Outpost core registration pending: camp=" +
                                        p.Site.Key + " attempt=" + p.CoreAttempts +
                                        "; no site flags committed; " + indexFailure);
                                    if (Time.unscaledTime <= p.Until)
                                        continue;
                                    RealmBlueprints.Rollback(
                                        "vr_outpost", p.Site.Key,
                                        "vr_otoken", p.Token);
                                    retries[p.Site.Key] = Time.unscaledTime + 60f;
                                    finished.Add(pair.Key);
                                    UnityEngine.Debug.LogWarning(
                                        "Outpost new generation rolled back after core registration failure: " +
                                        p.Site.Key);
                                    continue;
                                }
                            }
                            // The newly validated generation must be durable
                            // before it becomes authoritative and before
                            // clients are informed.
                            ZNet.instance.Save(true, false, false);
                            // Recording the key lets a later request tell whether the built flags
                            // belong to the current generation.
                            file.Bind<int>("CampGeneration", p.Site.X + "_" + p.Site.Z, 0, "").Value = p.Site.Key;
                            file.Bind<bool>("Sites", p.Site.X + "_" + p.Site.Z, false, "").Value = true;
                            file.Bind<bool>("Architecture2", p.Site.X + "_" + p.Site.Z, false, "").Value = true;
                            file.Bind<bool>("BestBlueprint2", p.Site.X + "_" + p.Site.Z, false, "").Value = true;
                            if (!p.Site.Allied)
                            {
                                file.Bind<bool>("HostileBlueprint3", p.Site.X + "_" + p.Site.Z, false, "").Value = true;
                                if (p.Site.Theme == 1)
                                    file.Bind<bool>("VoidForge7", p.Site.X + "_" + p.Site.Z, false, "").Value = true;
                            }
                            if (!p.Site.Allied)
                                file.Bind<bool>("CampCore4", p.Site.X + "_" + p.Site.Z, false, "").Value = true;
                            // These fortress names get a per-key flag so NeedsHostileBlueprint
                            // stops forcing a rebuild once one has been committed.
                            if (string.Equals(p.Site.Name,
                                    "Fortezza Altkeir", System.StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(p.Site.Name,
                                    "Fortezza Altgeir", System.StringComparison.OrdinalIgnoreCase))
                            file.Bind<bool>("AltkeirRebuilt040",
                                p.Site.Key.ToString(), false, "").Value = true;
                            file.Save();
                            finished.Add(pair.Key);
                            UnityEngine.Debug.Log("Valhalla outpost committed: " + p.Site.Name +
                                " allied=" + p.Site.Allied + " objects=" + p.Objects.Count);
                            continue;
                        }
                    }
                    // A permit with no ack, or whose objects never validated, is rolled back by
                    // key and token once its deadline passes.
                    if (Time.unscaledTime > p.Until)
                    {
                        RealmBlueprints.Rollback("vr_outpost", p.Site.Key,
                            "vr_otoken", p.Token);
                        finished.Add(pair.Key);
                        UnityEngine.Debug.LogWarning("Valhalla outpost grant expired: " + p.Site.Key);
                    }
                }
                // Removal happens after the loop because the dictionary cannot change while it is
                // enumerated.
                foreach (int key in finished) permits.Remove(key);
            }
            // Both clients and a host with a local player run the projection below once rotation
            // is synced.
            if (!RealmCampRotation.Synced || !Player.m_localPlayer) return;
            Vector3 home = Player.m_localPlayer.transform.position;
            NearbyName = null; float best = 160f;
            // In realm 1, cells x 11..15 and z -3..2 are scanned for visible hostile camps and
            // pinned whatever the distance.
            if (Minimap.instance && RealmTerrain.Region(home.x, home.z) == 1)
            {
                for (int x = 11; x <= 15; x++) for (int z = -3; z <= 2; z++)
                {
                    Site site = Candidate(x, z);
                    if (site == null || site.Allied ||
                        RealmTerrain.Region(site.Point.x, site.Point.z) != 1 ||
                        marked.Contains(site.Key) || !pinState.Visible(site.Key, false)) continue;
                    Minimap.PinData pin = NativeRealmMap.AddMarker(Minimap.instance, site.Point, "Ostili: " + site.Name);
                    if (pin != null) { marked.Add(site.Key); pins[site.Key] = pin; }
                }
            }
            // Pins visible sites within 700 m and sets the Nearby fields from confirmed sites
            // within 160 m. It notes the garrison for confirmed allied sites within 170 m. It
            // sends "request" for each unseen site within 170 m whose zone is loaded, repeating
            // every tick until "built" arrives.
            foreach (Site site in Around(home, 1))
            {
                if (site == null) continue;
                float distance = Vector3.Distance(home, site.Point);
                if (distance < 700f && Minimap.instance && pinState.Visible(site.Key, site.Allied) && !marked.Contains(site.Key))
                {
                    Minimap.PinData pin = NativeRealmMap.AddMarker(Minimap.instance, site.Point, (site.Allied ? "Alleati: " : "Ostili: ") + site.Name);
                    if (pin != null) { marked.Add(site.Key); pins[site.Key] = pin; }
                }
                if (distance < best && real.Contains(site.Key))
                {
                    best = distance;
                    NearbyName = site.Name;
                    NearbySong = site.Song;
                    NearbyBattle = RealmLore.OutpostTrack((uint)site.Key);
                    NearbyHostile = !site.Allied && !conquered.Contains(site.Key);
                }
                if (distance < 170f && site.Allied && real.Contains(site.Key))
                {
                    RealmGarrison.Note(1, site.X, site.Z);
                }
                if (distance > 170f || !ZoneSystem.instance.IsZoneLoaded(site.Point) || seen.Contains(site.Key)) continue;
                ZPackage request = new ZPackage(); request.Write("request");
                request.Write(site.X); request.Write(site.Z);
                registered.InvokeRoutedRPC(Server(), Rpc, request);
            }
        }

        /// <summary>
        /// False when any loaded player-built piece (non-zero creator) stands within 100 m of the
        /// site.
        /// </summary>
        private static bool Clear(Site site)
        {
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<
                Piece>(FindObjectsSortMode.None))
                if (piece && piece.GetCreator() != 0L && Vector3.Distance(piece.transform.position, site.Point) < 100f) return false;
            return true;
        }
        /// <summary>
        /// Decides whether a hostile, unconquered site must be rebuilt even though its flags say
        /// built. It scans the site's indexed, unowned objects within 220 m for a boss altar,
        /// command cores, a finished forge and the count of non-container pieces. It returns false
        /// when the index is not ready.
        /// </summary>
        private bool NeedsHostileBlueprint(Site site)
        {
            if (site.Allied || conquered.Contains(site.Key) ||
                !RealmCampObjectIndex.Ready)
                return false;
            bool plainCore = false, forgeFinished = false, anyCore = false, altarBoss = false;
            int pieceCount = 0;
            foreach (ZDO value in RealmCampObjectIndex.ForCamp(site.Key))
            {
                if (value == null || value.GetLong("creator", 0L) != 0L ||
                    (value.GetPosition() - site.Point).sqrMagnitude > 48400f)
                    continue;
                if (RealmForgeObjectives.IsAltarBoss(value)) altarBoss = true;
                if (value.GetInt("vr_campcore", 0) == 1)
                {
                    anyCore = true;
                    if (RealmForgeObjectives.IsForge(value)) forgeFinished = true;
                    else if (RealmCampCorePrefab.Supported(value) &&
                        value.GetInt("vr_site_x", int.MaxValue) == site.X &&
                        value.GetInt("vr_site_z", int.MaxValue) == site.Z)
                        plainCore = true;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(
                    value.GetPrefab());
                if (prefab && prefab.GetComponent<Piece>() &&
                    !prefab.GetComponent<Container>()) ++pieceCount;
            }
            // The two named fortresses need a rebuild until their rebuild flag is set, unless a
            // boss altar is present.
            if ((string.Equals(site.Name, "Fortezza Altkeir",
                    System.StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(site.Name, "Fortezza Altgeir",
                    System.StringComparison.OrdinalIgnoreCase)) && !altarBoss &&
                file != null && !file.Bind<bool>("AltkeirRebuilt040",
                    site.Key.ToString(), false, "Explicit requested fortress rebuild completed").Value)
                return true;
            // In realm 1 a rebuild is needed unless the forge is finished: either a plain matching
            // core exists, or there is no core and fewer than 128 pieces. Elsewhere only a camp
            // with no core and no pieces at all is rebuilt.
            if (RealmTerrain.Region(site.Point.x, site.Point.z) == 1)
                return !forgeFinished &&
                    (plainCore || (!anyCore && pieceCount < 128));
            return !anyCore && pieceCount == 0;
        }

        /// <summary>
        /// Handles every message kind on this RPC. Any exception, such as a read past the end of a
        /// packet, is caught and logged, so a bad packet ends only its own handling.
        /// </summary>
        private void Packet(long sender, ZPackage p)
        {
            try
            {
                string kind = p.ReadString();
                // The host answers only for the world the client names, once captures are loaded
                // and the peer is ready. The snapshot layout is world, count, then keys.
                if (kind == "captures_request")
                {
                    long requested = p.ReadLong();
                    if (!ZNet.instance || !ZNet.instance.IsServer() || world != requested ||
                        !pinState.Ready || !RealmContent.PeerReady(sender)) return;
                    ZPackage snapshot = new ZPackage(); snapshot.Write("captures_snapshot");
                    snapshot.Write(world); snapshot.Write(conquered.Count);
                    foreach (int key in conquered) snapshot.Write(key);
                    registered.InvokeRoutedRPC(sender, Rpc, snapshot);
                    return;
                }
                if (kind == "captures_snapshot")
                {
                    // Clients accept snapshots only from the server, for the current world, with a
                    // count between 0 and the pin state's limit.
                    if (!ZNet.instance || ZNet.instance.IsServer() || !RealmContent.InWorld() ||
                        sender != Server() || world != ZNet.instance.GetWorldUID()) return;
                    long snapshotWorld = p.ReadLong();
                    int count = p.ReadInt();
                    if (snapshotWorld != world || count < 0 || count > RealmCampPinState.MaxSnapshotKeys) return;
                    List<int> keys = new List<int>(count);
                    for (int i = 0; i < count; i++) keys.Add(p.ReadInt());
                    if (pinState.ApplySnapshot(snapshotWorld, keys))
                    {
                        ConqueredCount = System.Math.Max(ConqueredCount, conquered.Count);
                        RemoveCapturedMarkers();
                    }
                    return;
                }
                // All remaining kinds begin with the address. Sites with no candidate, or whose
                // rotation is suspended, are ignored.
                int x = p.ReadInt(), z = p.ReadInt();
                Site site = Candidate(x, z);
                if (site == null || RealmCampRotation.Suspended(false, x, z)) return;
                if (kind == "built")
                {
                    if (sender == Server())
                    {
                        // Marks the site as confirmed. RefreshPin removes the old pin, so the next
                        // projection pass adds a fresh one.
                        seen.Add(site.Key); real.Add(site.Key);
                        if (p.ReadBool()) conquered.Add(site.Key);
                        ConqueredCount = p.ReadInt();
                        RefreshPin(site);
                    }
                    return;
                }
                if (kind == "captured")
                {
                    if (sender == Server())
                    {
                        conquered.Add(site.Key);
                        ConqueredCount = p.ReadInt();
                        RefreshPin(site);
                        if (MessageHud.instance && Player.m_localPlayer &&
                            Vector3.Distance(Player.m_localPlayer.transform.position, site.Point) < 540f)
                            MessageHud.instance.ShowBiomeFoundMsg("Accampamento conquistato", true);
                    }
                    return;
                }
                if (kind == "grant")
                {
                    // Field order matches the writer below: x, z, token, party, built, captured,
                    // count, coreOnly. A reused token, or a player more than 200 m from the site,
                    // starts no build. Party is clamped to 1..10.
                    if (sender != Server() || !Player.m_localPlayer) return;
                    int token = p.ReadInt();
                    int party = p.ReadInt();
                    bool upgrade = p.ReadBool();
                    bool captured = p.ReadBool();
                    ConqueredCount = p.ReadInt();
                    bool coreOnly = p.ReadBool();
                    if (captured) conquered.Add(site.Key);
                    if (!used.Add(token) ||
                        Vector3.Distance(Player.m_localPlayer.transform.position, site.Point) > 200f) return;
                    StartCoroutine(BuildBlueprint(site, token,
                        System.Math.Max(1, System.Math.Min(10, party)), upgrade, coreOnly));
                    return;
                }
                // The remaining kinds are host-only and need the sender's character within 250 m
                // of the site. The sender's reference position is used when no character exists,
                // and the host, which has no peer entry for itself, uses its local player.
                if (!ZNet.instance.IsServer() || !RealmContent.PeerReady(sender)) return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null && (sender != ZNet.GetUID() || !Player.m_localPlayer)) return;
                ZDO playerZdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                Vector3 playerPosition = playerZdo != null ? playerZdo.GetPosition() : peer != null ? peer.m_refPos : Player.m_localPlayer.transform.position;
                if (Vector3.Distance(playerPosition, site.Point) > 250f) return;
                string address = x + "_" + z;
                // Only the host reaches this point, with a requester within 250 m. Realm 1 hostile
                // camps use the VoidForge7 flag and others HostileBlueprint3.
                if (kind == "request")
                {
                    if (!site.Allied && !RealmCampObjectIndex.Ready) return;
                    string hostileSection = RealmTerrain.Region(site.Point.x, site.Point.z) == 1
                        ? "VoidForge7" : "HostileBlueprint3";
                    bool built = file.Bind<bool>("Sites", address, false, "").Value;
                    // When the key differs from the raw hash, the site was re-keyed, so the
                    // "Sites" flag counts only if CampGeneration records this exact key.
                    if (site.Key != (int)Hash(x, z) &&
                        file.Bind<int>("CampGeneration", address, 0, "").Value != site.Key)
                        built = false;
                    bool repair = NeedsHostileBlueprint(site);
                    if (built && !repair)
                    {
                        // Answers "built" for conquered camps. Otherwise the blueprint flag must
                        // be set, and hostile camps also need CampCore4 and a core registration
                        // that matches the site.
                        if (conquered.Contains(site.Key) ||
                            file.Bind<bool>(site.Allied ? "BestBlueprint2" : hostileSection, address, false, "").Value &&
                            (site.Allied || file.Bind<bool>("CampCore4", address, false, "").Value &&
                             RealmCampObjectives.Instance &&
                             RealmCampObjectives.Instance.Registered(site.Key, x, z, site.Theme, site.Point)))
                        {
                            ZPackage done = new ZPackage(); done.Write("built");
                            done.Write(x); done.Write(z);
                            done.Write(conquered.Contains(site.Key)); done.Write(ConqueredCount);
                            registered.InvokeRoutedRPC(sender, Rpc, done);
                            // Every qualifying request for a conquered realm camp is passed to
                            // ConquestReward for the sender.
                            int region = RealmTerrain.Region(site.Point.x, site.Point.z);
                            if (conquered.Contains(site.Key) && region >= 1 && region <= 8 &&
                                RealmContent.Instance)
                                RealmContent.Instance.ConquestReward(sender, site.Theme, site.Key, site.Point);
                            return;
                        }
                    }
                    // Nothing is granted while a permit for the site is outstanding or its
                    // cooldown is running.
                    float retry;
                    if (permits.ContainsKey(site.Key) ||
                        retries.TryGetValue(site.Key, out retry) && Time.unscaledTime < retry) return;
                    // The host has no peer entry for itself, so its local player is counted the same way.
                    int party = Player.m_localPlayer &&
                        Vector3.Distance(Player.m_localPlayer.transform.position, playerPosition) < 180f ? 1 : 0;
                    foreach (ZNetPeer other in ZNet.instance.GetPeers())
                        if (Vector3.Distance(other.m_refPos, playerPosition) < 180f) party++;
                    // A built hostile camp whose only gap is its core registration first tries to
                    // reuse one existing core without rebuilding.
                    if (built && !repair && !site.Allied &&
                        file.Bind<bool>(hostileSection, address, false, "").Value)
                    {
                        if (!RealmCampObjectIndex.Ready) return;
                        List<ZDOID> cores = new List<ZDOID>();
                        bool conflict = false;
                        foreach (ZDO value in RealmCampObjectIndex.ForCamp(site.Key))
                        {
                            if (value.GetInt("vr_campcore", 0) != 1) continue;
                            if (value.GetLong("creator", 0L) != 0L || !RealmCampCorePrefab.Supported(value) ||
                                value.GetInt("vr_site_x", int.MaxValue) != x ||
                                value.GetInt("vr_site_z", int.MaxValue) != z)
                                conflict = true;
                            cores.Add(value.m_uid);
                        }
                        // A core that is player-owned, of an unsupported prefab or tagged for
                        // another address, or more than one core, blocks reuse for 60 s.
                        if (conflict || cores.Count > 1)
                        {
                            retries[site.Key] = Time.unscaledTime + 60f;
                            UnityEngine.Debug.LogWarning(
                                "Camp core repair suspended: conflicting existing identities at " + site.Key);
                            return;
                        }
                        if (cores.Count == 1)
                        {
                            if (RealmCampObjectives.Instance &&
                                RealmCampObjectives.Instance.Register(site.Key, x, z, site.Theme, site.Point, cores))
                            {
                                file.Bind<bool>("CampCore4", address, false, "").Value = true;
                                file.Save();
                                ZPackage reused = new ZPackage(); reused.Write("built");
                                reused.Write(x); reused.Write(z);
                                reused.Write(false); reused.Write(ConqueredCount);
                                registered.InvokeRoutedRPC(sender, Rpc, reused);
                                UnityEngine.Debug.Log("Camp core repair reused native identity: " +
                                    site.Key + " core=" + cores[0]);
                            }
                            else retries[site.Key] = Time.unscaledTime + 60f;
                            return;
                        }
                    }
                    // Otherwise a new permit is granted. CoreOnly tells the client to spawn just
                    // the core. Random.Range with int bounds excludes the maximum, so the token
                    // lies in 1..int.MaxValue-1 and is never 0.
                    Permit permit = new Permit
                    {
                        Peer = sender, Site = site, Upgrade = built,
                        CoreOnly = built && !repair && !site.Allied &&
                            file.Bind<bool>(hostileSection, address, false, "").Value,
                        Token = UnityEngine.Random.Range(1, int.MaxValue),
                        Until = Time.unscaledTime + 240f
                    };
                    permits[site.Key] = permit;
                    ZPackage grant = new ZPackage(); grant.Write("grant");
                    grant.Write(x); grant.Write(z); grant.Write(permit.Token);
                    grant.Write(System.Math.Max(1, party)); grant.Write(built);
                    grant.Write(conquered.Contains(site.Key)); grant.Write(ConqueredCount);
                    grant.Write(permit.CoreOnly);
                    registered.InvokeRoutedRPC(sender, Rpc, grant);
                    return;
                }
                // Accepted only from the granted peer with the same token, once per permit, and
                // with at most 11500 objects.
                if (kind == "ack")
                {
                    int token = p.ReadInt();
                    int count = p.ReadInt();
                    Permit permit;
                    if (!permits.TryGetValue(site.Key, out permit) || permit.Peer != sender ||
                        permit.Token != token || permit.Objects != null || count < 0 || count > 11500) return;
                    // A count of 0 reports a failed build. It ends the permit with a 60 s
                    // cooldown. A trailing bool, when present, asks to relocate an unconquered
                    // hostile site.
                    if (count == 0)
                    {
                        bool relocate = p.GetPos() < p.Size() && p.ReadBool();
                        permits.Remove(site.Key);
                        retries[site.Key] = Time.unscaledTime + 60f;
                        if (relocate && !site.Allied && !conquered.Contains(site.Key))
                            RealmCampRotation.RelocateEmptySite(site.X, site.Z, site.Key,
                                site.Theme, site.Point, site.Large);
                        return;
                    }
                    permit.Objects = new List<ZDOID>();
                    for (int i = 0; i < count; i++) permit.Objects.Add(p.ReadZDOID());
                    int previous = p.ReadInt();
                    // An out-of-range previous count drops the permit without a cooldown or
                    // rollback.
                    if (previous < 0 || previous > 32768) { permits.Remove(site.Key); return; }
                    permit.Previous = new List<ZDOID>();
                    for (int i = 0; i < previous; i++) permit.Previous.Add(p.ReadZDOID());
                    // Once ids arrive, validation in Update gets 60 s before expiry.
                    permit.Until = Time.unscaledTime + 60f;
                }
            }
            catch (System.Exception failure)
            {
                UnityEngine.Debug.LogWarning("Valhalla outposts: " + failure);
            }
        }

        /// <summary>
        /// Client coroutine for one grant. It runs the core-only path, or checks for nearby player
        /// building, collects previous objects, builds the blueprint or platform, clears natural
        /// objects, repositions or spawns guards and adds the core, then acks the host. Each
        /// failure path sends an empty ack instead.
        /// </summary>
        private IEnumerator BuildBlueprint(Site site, int token, int party, bool upgrade, bool coreOnly = false)
        {
            if (coreOnly)
            {
                yield return CoreOnly(site, token);
                yield break;
            }
            List<ZDOID> ids = new List<ZDOID>();
            List<ZDOID> previous = new List<ZDOID>();
            bool success = false;
            // Allied camps and ocean platforms are never built over player construction within 100
            // m.
            if (site.Allied || RealmNativeCamps.Address(site.X) &&
                WorldGenerator.instance.GetBiome(site.Point) == Heightmap.Biome.Ocean)
            {
                if (!Clear(site)) { UnityEngine.Debug.LogWarning(
                    "Blueprint upgrade skipped: player construction near " + site.Name);
                    BuildFailed(site, token);
                    yield break;
                }
            }
            // Older objects of this site, other than characters, containers and player-built
            // pieces, are reported as previous so the host can clear them.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<
                ZNetView>(FindObjectsSortMode.None))
            {
                if (!view || !view.IsValid() || view.GetZDO().GetInt("vr_outpost", 0) != site.Key ||
                    view.GetComponent<Character>() || view.GetComponent<Container>()) continue;
                Piece piece = view.GetComponent<Piece>();
                if (!piece || piece.GetCreator() == 0L) previous.Add(view.GetZDO().m_uid);
            }
            if (RealmNativeCamps.Address(site.X) && WorldGenerator.instance.GetBiome(site.Point) == Heightmap.Biome.Ocean)
            {
                // Every spawn goes through Put, which tags the object with key and token and
                // records its id for the ack.
                yield return RealmNativeCamps.BuildPlatform(site.Point,
                    (id, pos, rot) => Put(id, pos, rot, site, token, ids), yes => success = yes);
            }
            else
            yield return RealmBlueprints.Build(site.Point, site.Key,
                (id, pos, rot) => Put(id, pos, rot, site, token, ids), yes => success = yes,
                site.Allied, false, !site.Allied,
                site.Large ? (site.Theme == 1 ? 9 : 5) : -1);
            if (!success)
            {
                // A failed build destroys what it spawned so far, then reports failure, asking for
                // relocation if the blueprint says so.
                foreach (ZDOID plannedId in ids)
                {
                    GameObject item = ZNetScene.instance.FindInstance(plannedId);
                    if (item) ZNetScene.instance.Destroy(item);
                }
                BuildFailed(site, token, RealmBlueprints.NeedsRelocation(site.Key));
                yield break;
            }
            RealmBlueprints.Center(site.Key, site.Point);
            // Clearable natural objects inside the footprint are added to previous for the host to
            // remove.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<
                ZNetView>(FindObjectsSortMode.None))
            {
                if (!view || !view.IsValid()) continue;
                ZDO value = view.GetZDO(); GameObject prefab = ZNetScene.instance.GetPrefab(value.GetPrefab());
                if (RealmBlueprints.NaturalClearable(prefab, value) && RealmBlueprints.NaturalInFootprint(site.Key, prefab, value) && !previous.Contains(value.m_uid)) previous.Add(value.m_uid);
            }
            Physics.SyncTransforms();
            // On upgrade, live tagged characters are moved to guard points. Ownership is claimed
            // first so the new position is written by this client.
            if (upgrade)
            {
                int slot = 0;
                foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<
                    ZNetView>(FindObjectsSortMode.None))
                {
                    if (!view || !view.IsValid() || view.GetZDO().GetInt("vr_outpost", 0) != site.Key) continue;
                    Character creature = view.GetComponent<Character>();
                    if (!creature || creature.IsDead()) continue;
                    view.ClaimOwnership();
                    Vector3 guard = RealmBlueprints.GuardPoint(site.Key, slot++, creature.transform.position);
                    creature.transform.position = guard;
                    if (creature.TryGetComponent<Rigidbody>(out Rigidbody body)) body.position = guard;
                    view.GetZDO().SetPosition(guard);
                }
            }
            // Guards spawn only on a fresh build of an allied or unconquered site. Allied sites
            // get 3; hostile sites get 6 + min(2, (party-1)/2), so party 2 gives 6, 3 gives 7 and
            // 5 or more gives 8.
            if (!upgrade && (site.Allied || !conquered.Contains(site.Key)))
            {
                int count = site.Allied ? 3 : 6 + System.Math.Min(2, (party - 1) / 2);
                for (int k = 0; k < count; k++)
                {
                    // Land guards start in a row 30 m toward negative z, at x offsets -9, -6, -3
                    // and so on, on generated terrain height.
                    Vector3 p = site.Point + new Vector3(k * 3 - 9, 0, -30);
                    p.y = WorldGenerator.instance.GetHeight(p.x, p.z) + 1f;
                    if (RealmNativeCamps.Address(site.X) && WorldGenerator.instance.GetBiome(site.Point) == Heightmap.Biome.Ocean)
                    {
                        // Platform guards stand on a three-wide grid at 4 m spacing, 1 above the
                        // site point.
                        p = site.Point + new Vector3((k % 3 - 1) * 4f, 1f, (k / 3 - 1) * 4f);
                    }
                    p = RealmBlueprints.GuardPoint(site.Key, k, p);
                    GameObject guardObject = Put(
                        site.Allied ? RealmVariety.Friendly(site.Theme) : RealmIdentities.Guard(site.Theme, k),
                        p, Quaternion.identity, site, token, ids);
                    if (guardObject)
                    {
                        ZNetView spawned = guardObject.GetComponent<ZNetView>();
                        if (spawned && spawned.IsValid())
                        {
                            ZDO value = spawned.GetZDO();
                            value.Set("vr_track", RealmLore.OutpostTrack((uint)site.Key));
                            // The first hostile guard (k == 0) is the commander with kind 5, the
                            // others have kind 1, and allied guards have kind 4; the same kind
                            // sets difficulty.
                            value.Set("vr_kind", site.Allied ? 4 :
                                (k == 0 ? 5 : 1));
                            value.Set("vr_name", site.Name + (site.Allied
                                    ? " - Esploratore alleato"
                                    : (k == 0 ? " - Comandante" : " - Razziatore")));
                            value.Set("vr_scale", 1);
                            RealmDifficulty.Apply(value, site.Allied ? 4 :
                                (k == 0 ? 5 : 1),
                                party);
                            RealmDifficulty.Initialize(guardObject.GetComponent<Character>(), value);
                            guardObject.AddComponent<RealmCreature>();
                        }
                    }
                }
            }
            // The core is spawned before the report is built, so its id is part of the ack. The
            // layout is x, z, token, count, ids, previous count, previous ids.
            Core(site, token, ids);
            ZPackage report = new ZPackage(); report.Write("ack");
            report.Write(site.X); report.Write(site.Z); report.Write(token);
            report.Write(ids.Count); foreach (ZDOID id in ids) report.Write(id);
            report.Write(previous.Count); foreach (ZDOID id in previous) report.Write(id);
            registered.InvokeRoutedRPC(Server(), Rpc, report);
        }
        internal void GuardDefeated(ZDO defeated)
        {
            if (RealmCampObjectives.Instance)
                RealmCampObjectives.Instance.GuardDefeated(defeated);
        }
        internal bool Captured(int key)
        {
            return conquered.Contains(key);
        }
        internal void CaptureCore(int key, int x, int z)
        {
            // Host only, once per key, and only for a hostile site whose current key matches.
            if (!ZNet.instance || !ZNet.instance.IsServer() || file == null || conquered.Contains(key)) return;
            Site site = Candidate(x, z);
            if (site == null || site.Allied || site.Key != key) return;
            // Conquest is persisted and saved before it is announced. Every peer within 540 m of
            // the site is rewarded, and so is the host's local player, which has no peer entry.
            conquered.Add(key); RemoveMarker(key);
            ConqueredCount = conquered.Count;
            file.Bind<bool>("Captured", key.ToString(), false, "").Value = true;
            file.Save();
            ZPackage message = new ZPackage(); message.Write("captured");
            message.Write(site.X); message.Write(site.Z); message.Write(ConqueredCount);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                registered.InvokeRoutedRPC(peer.m_uid, Rpc, message);
                ZDO playerZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                Vector3 playerPosition = playerZdo == null ? peer.m_refPos : playerZdo.GetPosition();
                if (Vector3.Distance(playerPosition, site.Point) < 540f && RealmContent.Instance)
                    RealmContent.Instance.ConquestReward(peer.m_uid, site.Theme, key, site.Point);
            }
            if (Player.m_localPlayer)
            {
                registered.InvokeRoutedRPC(ZNet.GetUID(), Rpc, message);
                if (Vector3.Distance(Player.m_localPlayer.transform.position, site.Point) < 540f && RealmContent.Instance)
                    RealmContent.Instance.ConquestReward(ZNet.GetUID(), site.Theme, key, site.Point);
            }
            UnityEngine.Debug.Log("Valhalla camp objective destroyed: " + site.Name +
                "; command core destroyed after garrison, structures reusable; conquests=" + ConqueredCount);
        }

        /// <summary>
        /// Removes the stored pin when there is one, and always clears the marked flag so the site
        /// can be pinned again.
        /// </summary>
        private void RemoveMarker(int key)
        {
            Minimap.PinData pin; if (pins.TryGetValue(key, out pin))
            {
                if (Minimap.instance) { Minimap.instance.RemovePin(pin); if (conquered.Contains(key)) UnityEngine.Debug.Log("Captured camp marker removed from shared M/minimap pins: camp=" + key); }
                pins.Remove(key);
            }
            marked.Remove(key);
        }
        private void RemoveRetiredQuestPins()
        {
            // A saved/vanilla marker can outlive its quest-site path or module
            // geometry at the same fixed address. Remove only retired camp
            // identities, never POIs or markers the game/player placed.
            if (!Minimap.instance) return;
            // The game's pin list is private and read by reflection. The loop walks a copy so
            // RemovePin cannot disturb the enumeration.
            System.Reflection.FieldInfo field = AccessTools.Field(typeof(Minimap), "m_pins");
            List<Minimap.PinData> list = field == null ? null :
                field.GetValue(Minimap.instance) as List<Minimap.PinData>;
            if (list == null) return;
            foreach (Minimap.PinData candidate in new List<Minimap.PinData>(list))
            {
                for (int i = 1; i <= 5; i++)
                {
                    string old = "Accampamento di Necronnir " + i;
                    if (string.Equals(candidate.m_name, old,
                            System.StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(candidate.m_name, "Quest: " + old,
                            System.StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(candidate.m_name, "Ostili: " + old,
                            System.StringComparison.OrdinalIgnoreCase))
                    {
                        Minimap.instance.RemovePin(candidate);
                        break;
                    }
                }
            }
        }
        private void RemoveCapturedMarkers()
        {
            // The keys are copied because RemoveMarker removes entries from pins.
            foreach (int key in new List<int>(pins.Keys)) if (conquered.Contains(key)) RemoveMarker(key);
        }
        private void RefreshPin(Site site)
        {
            // A repaired camp returns to its normal native identity. Remove
            // every quest/objective/legacy marker, then let the ordinary native
            // projection restore the camp's white/red icon independently.
            RemoveMarker(site.Key);
        }

        /// <summary>
        /// Spawns the hostile command core; it does nothing for allied or conquered sites. The
        /// anchor is guard slot 1, lifted above the ground when it lies below it. The core gets
        /// health 400 and its address. In realm 1 it also gets forge metadata, which is published
        /// to RealmForgeTerrain.
        /// </summary>
        private void Core(Site site, int token, List<ZDOID> ids)
        {
            if (site.Allied || conquered.Contains(site.Key)) return;
            Vector3 coreAnchor = RealmBlueprints.GuardPoint(site.Key, 1, site.Point);
            float groundHeight;
            if (ZoneSystem.instance.GetGroundHeight(coreAnchor, out groundHeight) &&
                coreAnchor.y < groundHeight) coreAnchor.y = groundHeight + 0.2f;
            GameObject core = Put("blackforge",
                coreAnchor, Quaternion.identity, site, token, ids);
            if (!core) return;
            ZNetView view = core.GetComponent<ZNetView>();
            ZDO value = view.GetZDO();
            value.Set("vr_campcore", 1);
            // Durable site key and identity belong to the command core. After
            // blueprint placement detaches it, it is the authoritative record
            // that both flags and exact generation metadata must repair.
            value.Set("vr_site_x", site.X);
            value.Set("vr_site_z", site.Z);
            value.Set(ZDOVars.s_health, 400f);
            if (RealmTerrain.Region(site.Point.x, site.Point.z) == 1)
            {
                value.Set("vr_forge_version", 7);
                value.Set("vr_forge_origin",
                    RealmBlueprints.Center(site.Key, site.Point));
                value.Set("vr_forge_yaw",
                    RealmBlueprints.Rotation(site.Key).eulerAngles.y);
                RealmForgeTerrain.Publish(site.Key, value);
            }
            core.AddComponent<RealmCampCore>();
        }
        /// <summary>
        /// Failure ack: zero objects followed by the relocate flag that the ack handler reads when
        /// bytes remain.
        /// </summary>
        private void BuildFailed(Site site, int token, bool relocate = false)
        {
            ZPackage empty = new ZPackage(); empty.Write("ack");
            empty.Write(site.X); empty.Write(site.Z); empty.Write(token);
            empty.Write(0); empty.Write(relocate);
            registered.InvokeRoutedRPC(Server(), Rpc, empty);
        }
        /// <summary>
        /// Spawns only the core, waits one frame, then acks with its ids and an empty previous
        /// list.
        /// </summary>
        private IEnumerator CoreOnly(Site site, int token)
        {
            List<ZDOID> ids = new List<ZDOID>();
            Core(site, token, ids);
            yield return null;
            ZPackage empty = new ZPackage(); empty.Write("ack");
            empty.Write(site.X); empty.Write(site.Z); empty.Write(token);
            empty.Write(ids.Count);
            foreach (ZDOID id in ids) empty.Write(id);
            empty.Write(0);
            registered.InvokeRoutedRPC(Server(), Rpc, empty);
        }

        /// <summary>
        /// Spawns a prefab and tags its ZDO with site key, token and theme, plus native,
        /// architecture and quest markers by address. It returns null for an unknown prefab. Only
        /// objects with a valid view are added to ids and so reach the host.
        /// </summary>
        private GameObject Put(string prefab, Vector3 pos, Quaternion rot, Site site, int token, List<ZDOID> ids)
        {
            GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
            if (!prefabObject) return null;
            GameObject spawned = UnityEngine.Object.Instantiate(prefabObject, pos, rot);
            ZNetView view = spawned.GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                view.GetZDO().Set("vr_outpost", site.Key);
                view.GetZDO().Set("vr_otoken", token);
                view.GetZDO().Set("vr_region", site.Theme);
                if (RealmNativeCamps.Address(site.X))
                {
                    view.GetZDO().Set("vr_nativecamp", 1);
                    view.GetZDO().Set("vr_platform",
                        WorldGenerator.instance.GetBiome(site.Point) == Heightmap.Biome.Ocean ? 1 : 0);
                }
                if (RealmTerrain.Region(site.Point.x, site.Point.z) == 1 && !site.Allied)
                    view.GetZDO().Set("vr_arch_revision", 7);
                if (site.X <= -90001 && site.X >= -90008)
                    view.GetZDO().Set("vr_quest_epoch",
                        RealmCampRotation.PlannerSeed);
                RealmSettlements.Protect(spawned.GetComponent<WearNTear>());
                ids.Add(view.GetZDO().m_uid);
            }
            return spawned;
        }
    }
}
