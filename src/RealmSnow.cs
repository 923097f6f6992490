/*
 * Tints terrain toward the DeepNorth biome colour after blizzards in region 2, then fades it over
 * a set number of world days; it also builds a fixed list of blueprint parts for a forge building.
 * Clients detect storms from the current environment and report them to the server through one
 * routed RPC. The server stores the storm time in a config file for each world and replies with a
 * state packet holding the storm time and the melt days. Each client eases Cover toward the
 * resulting amount and recolours cached heightmap meshes, while Harmony postfixes recolour rebuilt
 * terrain and raise roof snow buildup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    public sealed class RealmSnow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and read by the Harmony postfixes, which check it before use.
        /// </summary>
        public static RealmSnow Instance;
        const string Rpc = "Valhalla_Snow_v1";
        /// <summary>
        /// Keeps the mesh's original colours and its vertices, so each recolour starts from
        /// unmodified colours and Restore can write them back.
        /// </summary>
        sealed class Surface { public Mesh Mesh; public Color32[] Base; public Vector3[] Vertices; }
        /// <summary>
        /// Entries whose heightmap or mesh has been destroyed are pruned on each Update tick.
        /// </summary>
        readonly Dictionary<Heightmap, Surface> surfaces = new Dictionary<Heightmap, Surface>();
        /// <summary>
        /// Holds the routed RPC instance the handler was registered on, so a new instance gets the
        /// handler registered again.
        /// </summary>
        ZRoutedRpc registered;
        /// <summary>
        /// Zero means no world is initialised yet.
        /// </summary>
        long world;
        ConfigFile file;
        ConfigEntry<double> saved;
        /// <summary>
        /// lastStorm is in world seconds, and 0 means no storm, which makes Amount return 0;
        /// meltDays is clamped to the range 2 to 3.
        /// </summary>
        double lastStorm, meltDays = 2.5;
        /// <summary>
        /// Starting lastApplied at -1 guarantees the first comparison exceeds the 0.008 threshold.
        /// </summary>
        float next, nextSync, nextReport, lastApplied = -1f;
        public float Cover;

        void Awake() { Instance = this; }
        /// <summary>
        /// Returns its own UID when hosting, otherwise the server peer's UID, or 0 when there is no
        /// server peer.
        /// </summary>
        static long Server() { return ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0; }

        void Update()
        {
            // Colours are restored once on leaving a world, because world is zero afterwards.
            if (!RealmContent.InWorld()) { if (world != 0) Restore(); world = 0; return; }
            if (registered != ZRoutedRpc.instance)
            {
                registered = ZRoutedRpc.instance;
                registered.Register<ZPackage>(Rpc, Packet);
            }
            if (world != ZNet.instance.GetWorldUID())
            {
                // A world change resets the storm state, and nextSync = 0 triggers a sync on the
                // next tick.
                world = ZNet.instance.GetWorldUID(); lastStorm = 0; Cover = 0;
                lastApplied = -1f;
                nextSync = 0;
                if (ZNet.instance.IsServer())
                {
                    // Only the server reads the config; clients receive these values through state
                    // packets.
                    file = new ConfigFile(Path.Combine(Paths.ConfigPath, "ValhallaSnow-" + world + ".cfg"), true);
                    saved = file.Bind("Snow", "LastStorm", 0d, "Last observed blizzard, world seconds");
                    lastStorm = saved.Value;
                    meltDays = file.Bind("Snow", "MeltDays", 2.5, "World days until storm snow melts").Value;
                    // An out-of-range setting such as 5 becomes 3.
                    meltDays = Math.Max(2d, Math.Min(3d, meltDays));
                }
            }

            // The snow logic runs at most every 2 seconds of unscaled time.
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 2f;
                if (Player.m_localPlayer)
                {
                    Vector3 p = Player.m_localPlayer.transform.position;
                    if (RealmTerrain.Region(p.x, p.z) == 2 && EnvMan.instance)
                    {
                        EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
                        string envName = env == null ? "" : env.m_name.ToLowerInvariant();
                        // A storm is an environment named with "snow" plus "storm" or "blizzard",
                        // or any environment with snow buildup above 0.8.
                        bool storm = (envName.Contains("snow") && (envName.Contains("storm") || envName.Contains("blizzard"))) || (env != null && env.m_snowBuildup > 0.8f);
                        if (storm)
                        {
                            lastStorm = ZNet.instance.GetTimeSeconds();
                            // Storm reports are throttled to one per 15 seconds; the 20-second
                            // sync below keeps clients updated even when no storm is seen.
                            if (Time.unscaledTime > nextReport) { nextReport = Time.unscaledTime + 15f; Send("storm"); }
                        }
                    }
                    if (Time.unscaledTime > nextSync) { nextSync = Time.unscaledTime + 20f; Send("sync"); }
                }
                // Day length has a floor of 1 second and falls back to 1200 when EnvMan is absent.
                double day = EnvMan.instance ? Math.Max(1, EnvMan.instance.m_dayLengthSec) : 1200;
                float target = Amount(lastStorm, ZNet.instance.GetTimeSeconds(), day, meltDays);
                // At 2/60 per 2-second tick, a full change from 0 to 1 takes 30 ticks, or about a
                // minute.
                Cover = Mathf.MoveTowards(Cover, target, 2f / 60f);
                // Meshes are recoloured only after Cover moves more than 0.008, so tiny steps do
                // not rewrite every heightmap.
                if (Mathf.Abs(Cover - lastApplied) > .008f)
                {
                    lastApplied = Cover;
                    foreach (Heightmap hm in Heightmap.GetAllHeightmaps()) if (hm) Apply(hm, false);
                }
                // Dead keys are collected first because a Dictionary cannot be modified while it
                // is enumerated.
                List<Heightmap> gone = new List<Heightmap>();
                foreach (KeyValuePair<Heightmap, Surface> pair in surfaces)
                    if (!pair.Key || !pair.Value.Mesh) gone.Add(pair.Key);
                foreach (Heightmap g in gone) surfaces.Remove(g);
            }
        }

        /// <summary>
        /// Linear fade from 1 at the storm to 0 after day × days seconds. With day 1200 and days
        /// 2.5 the span is 3000, so 1500 seconds later the result is 1 - 1500/3000 = 0.5. A now
        /// earlier than the storm is treated as no elapsed time and gives 1.
        /// </summary>
        public static float Amount(double storm, double now, double day, double days)
        {
            if (storm <= 0) return 0;
            return (float)Math.Max(0, Math.Min(1, 1d - Math.Max(0d, now - storm) / (Math.Max(1d, day) * Math.Max(2d, Math.Min(3d, days)))));
        }

        void Send(string kind)
        {
            // Nothing is sent until the RPC is registered and a server UID is known.
            if (registered == null || Server() == 0) return;
            ZPackage p = new ZPackage(); p.Write(kind);
            registered.InvokeRoutedRPC(Server(), Rpc, new object[] { p });
        }

        /// <summary>
        /// "state" is handled on clients, while "storm" and "sync" are handled only by the server;
        /// a read error is logged instead of thrown.
        /// </summary>
        void Packet(long sender, ZPackage p)
        {
            try
            {
                string kind = p.ReadString();
                if (kind == "state")
                {
                    // State is accepted only from the server. Max keeps an older packet from
                    // moving lastStorm backwards, but meltDays is taken as sent.
                    if (sender != Server()) return;
                    lastStorm = Math.Max(lastStorm, p.ReadDouble()); meltDays = p.ReadDouble();
                    return;
                }
                if (!ZNet.instance.IsServer()) return;
                // The sender must be a known peer, or the host itself with a local player.
                ZNetPeer peer = ZNet.instance.GetPeer(sender); if (peer == null && (sender != ZNet.GetUID() || !Player.m_localPlayer)) return;
                if (kind == "storm")
                {
                    // The position comes from the character's ZDO, then the peer's reference
                    // position, then the host's local player.
                    ZDO zdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    Vector3 where = zdo != null ? zdo.GetPosition() : peer != null ? peer.m_refPos : Player.m_localPlayer.transform.position;
                    // Storm reports only count if the sender's character, or else its reference
                    // position (the host's local player), is inside the snow region.
                    if (RealmTerrain.Region(where.x, where.z) != 2) return;
                    lastStorm = ZNet.instance.GetTimeSeconds();
                    // The config is written only once lastStorm has advanced at least 30 world
                    // seconds past the saved value, which limits disk writes.
                    if (saved != null && lastStorm - saved.Value >= 30) { saved.Value = lastStorm; file.Save(); }
                }
                // A storm report from outside region 2 returned earlier, so it gets no state
                // reply.
                if (kind == "storm" || kind == "sync")
                {
                    ZPackage r = new ZPackage(); r.Write("state"); r.Write(lastStorm); r.Write(meltDays);
                    registered.InvokeRoutedRPC(sender, Rpc, new object[] { r });
                }
            }
            catch (Exception e) { Debug.LogWarning("Valhalla snow: " + e.Message); }
        }

        /// <summary>
        /// rebuilt forces a new cache, since a mesh rebuild replaces its colours. A heightmap is
        /// cached only if at least one vertex lies in region 2 and its colour array matches the
        /// vertex count.
        /// </summary>
        void Apply(Heightmap map, bool rebuilt)
        {
            MeshFilter filter = map.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) return;
            Mesh mesh = filter.sharedMesh;
            Surface cache;
            if (rebuilt || !surfaces.TryGetValue(map, out cache) || cache.Mesh != mesh)
            {
                Vector3[] vertices = mesh.vertices;
                bool any = false;
                foreach (Vector3 v in vertices)
                {
                    Vector3 w = map.transform.TransformPoint(v);
                    if (RealmTerrain.Region(w.x, w.z) == 2) { any = true; break; }
                }
                if (!any) return;
                cache = new Surface { Mesh = mesh, Base = mesh.colors32, Vertices = vertices };
                if (cache.Base.Length != vertices.Length) return;
                surfaces[map] = cache;
            }
            Color32 snow = Heightmap.GetBiomeColor(Heightmap.Biome.DeepNorth);
            // Cloning the base means Cover 0 reproduces the original colours exactly, with no
            // drift between passes.
            Color32[] colors = (Color32[])cache.Base.Clone();
            for (int i = 0; i < colors.Length; i++)
            {
                Vector3 w = map.transform.TransformPoint(cache.Vertices[i]);
                // Only vertices above world height 30 inside region 2 are tinted; the rest keep
                // their base colour.
                if (w.y > 30 && RealmTerrain.Region(w.x, w.z) == 2) colors[i] = Color32.Lerp(cache.Base[i], snow, Cover);
            }
            mesh.colors32 = colors;
        }

        void Restore()
        {
            // Original colours are written back only to meshes that still exist.
            foreach (KeyValuePair<Heightmap, Surface> p in surfaces) if (p.Value.Mesh) p.Value.Mesh.colors32 = p.Value.Base;
            surfaces.Clear(); Cover = 0;
        }

        void OnDestroy() { Restore(); }

        /// <summary>
        /// Reapplies snow after a heightmap regenerates its render mesh, which would otherwise lose
        /// the tint.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
        static class TerrainPatch { static void Postfix(Heightmap __instance) { if (Instance && RealmContent.InWorld()) Instance.Apply(__instance, true); } }

        [HarmonyPatch(typeof(EnvMan), "GetSnowBuildup")]
        static class RoofSnowPatch
        {
            /// <summary>
            /// Inside region 2 the reported snow buildup is raised to at least Cover, and never
            /// lowered.
            /// </summary>
            static void Postfix(ref float __result)
            {
                if (!Instance || !Player.m_localPlayer || !RealmContent.InWorld()) return;
                Vector3 p = Player.m_localPlayer.transform.position;
                if (RealmTerrain.Region(p.x, p.z) == 2) __result = Math.Max(__result, Instance.Cover);
            }
        }
    }

    /// <summary>
    /// Returns blueprint parts in a local frame centred on the origin, with y = 0 as the floor
    /// level.
    /// </summary>
    internal static class RealmSoulForgeLayout
    {
        internal const int Revision = 7;
        /// <summary>
        /// These match the outer walls placed at x = ±28 and z = ±38 in Build.
        /// </summary>
        internal const float HalfWidth = 28, HalfDepth = 38;
        static void Add(List<RealmBlueprints.Part> p, string id, float x, float y, float z, float yaw = 0, float sx = 1, float sy = 1, float sz = 1, float pitch = 0, float roll = 0)
        {
            // Euler takes pitch, yaw, roll as the x, y, z angles.
            p.Add(new RealmBlueprints.Part { Id = id, Position = new Vector3(x, y, z), Rotation = Quaternion.Euler(pitch, yaw, roll), Scale = new Vector3(sx, sy, sz) });
        }
        static void Block(List<RealmBlueprints.Part> p, float x, float y, float z, float sx = 1, float sy = 1, float sz = 1, float yaw = 0)
        {
            Add(p, "blackmarble_2x2x2", x, y, z, yaw, sx, sy, sz);
        }
        /// <summary>
        /// Builds a wide base at y = 1 and a shaft every 2 units up to height, then a cap at height
        /// + 1 and three layers tapering 1.6, 1.15, 0.7 from height + 2. Poles run every 2 units
        /// from the ground.
        /// </summary>
        static void Column(List<RealmBlueprints.Part> p, float x, float z, float height)
        {
            Block(p, x, 1, z, 1.8f, .75f, 1.8f); for (float y = 2; y <= height; y += 2)Block(p, x, y, z);
            Block(p, x, height + 1, z, 1.7f, .5f, 1.7f);
            for (int i = 0; i < 3; i++)Block(p, x, height + 2 + i * .7f, z, 1.6f - i * .45f, .35f, 1.6f - i * .45f);
            for (float y = 0; y < height + 3; y += 2)Add(p, "woodiron_pole", x, y, z);
        }
        /// <summary>
        /// side true runs the wall along z, making blocks 1 wide in x and 2 in z. A slit replaces
        /// the blocks at y 3 and 5 with two thin blocks offset ±1.5, leaving an opening between
        /// them.
        /// </summary>
        static void Wall(List<RealmBlueprints.Part> p, float x, float z, bool side, float height, bool slit)
        {
            for (float y = 1; y < height; y += 2)
                if (slit && y >= 3 && y <= 5)
                {
                    Block(p, x + (side ? 0 : -1.5f), y, z + (side ? -1.5f : 0), side ? 1 : .4f, 1, side ? .4f : 1);
                    Block(p, x + (side ? 0 : 1.5f), y, z + (side ? 1.5f : 0), side ? 1 : .4f, 1, side ? .4f : 1);
                }
                else Block(p, x, y, z, side ? 1 : 2, 1, side ? 2 : 1);
            Block(p, x, height, z, side ? 1.15f : 2.1f, .35f, side ? 2.1f : 1.15f);
        }
        internal static List<RealmBlueprints.Part> Build()
        {
            List<RealmBlueprints.Part> p = new List<RealmBlueprints.Part>();
            // Floor grid of 27 × 37 = 999 tiles.
            for (int x = -26; x <= 26; x += 2) for (int z = -36; z <= 36; z += 2) Add(p, "blackmarble_floor", x, 0, z);
            foreach (int side in new[] { -1, 1 })
            {
                // C# remainder keeps the sign, so z % 12 == 2 holds only for z = 2, 14 and 26 (for
                // example -34 % 12 is -10).
                for (int z = -34; z <= 34; z += 4) Wall(p, side * HalfWidth, z, true, 8, z % 12 == 2);
                // Skipping |x| ≤ 5 drops x = ±2, leaving an entrance between x = -6 and 6 that the
                // columns at x = ±7 flank.
                for (int x = -26; x <= 26; x += 4) if (Math.Abs(x) > 5) Wall(p, x, side * HalfDepth, false, 8, false);
                Column(p, side * 7, -37, 13);
                foreach (float z in new[] { -25, -11, 3, 17 }) Column(p, side * 11, z, 10);
                foreach (int depth in new[] { -1, 1 })
                {
                    float x = side * 26, z = depth * 34;
                    // Tall corner towers, each topped by four small blocks offset ±2 at y = 16.
                    Column(p, x, z, 14); for (int cx = -2; cx <= 2; cx += 4) for (int cz = -2; cz <= 2; cz += 4) Block(p, x + cx, 16, z + cz, .6f, 1, .6f);
                }
                for (int z = -4; z <= 24; z += 4)
                {
                    Wall(p, side * 21, z, true, 7, z % 8 == 4);
                    // Three steps run outward at x = 22, 24 and 26, dropping from y = 5 to 3.5 to
                    // 2.
                    for (int step = 0; step < 3; step++) Block(p, side * (22 + step * 2), 5 - step * 1.5f, z, 1, 1, 2);
                }
                // Gallery floor at y = 7 spans x 16 to 24 and z -4 to 24.
                for (int x = 16; x <= 24; x += 2) for (int z = -4; z <= 24; z += 2) Add(p, "blackmarble_floor", side * x, 7, z);
                for (int z = 0; z <= 20; z += 4) Add(p, "blackmarble_arch", side * 18, 4, z, 90);

                foreach (float z in new[] { -28f, -20, -12, -4, 4, 12 })
                {
                    Add(p, "blackmarble_2x1x1", side * 17, 1, z, 90, 1, 2, 1);
                    Add(p, "blackmarble_1x1", side * 17, 2.6f, z, 0, 1.5f, .5f, 1.5f);
                    Add(p, "blackmarble_1x1", side * 17, .3f, z, 0, 2, .4f, 2);
                }
            }
            // Lintel blocks with horizontal poles (roll 90) span the entrance at y = 12.
            for (int x = -6; x <= 6; x += 2) { Block(p, x, 12, -37); Add(p, "woodiron_pole", x, 12, -37, 0, 1, 1, 1, 0, 90); }

            // Four tiers rise 0.8 each, narrowing in x (half widths 10, 8, 6, 4) while the z range
            // widens by one per tier.
            for (int y = 0; y < 4; y++) { int half = 10 - y * 2; for (int x = -half; x <= half; x += 2) for (int z = 20 - y; z <= 32 + y; z += 2) Block(p, x, y * .8f + 1, z, 1, .4f, 1); }
            // Five stair lanes climb 0.8 per 2 units of z, starting at z = 14.
            for (int lane = -4; lane <= 4; lane += 2) for (int i = 0; i < 4; i++) Add(p, "blackmarble_stair", lane, i * .8f, 14 + i * 2);
            foreach (int side in new[] { -1, 1 })
            {
                foreach (float z in new[] { 22f, 30f })
                {
                    float x = side * 7;
                    // Pillars at x = ±7, z = 22 and 30, rise to a capped top at y = 21 to 23.
                    for (float y = 4; y <= 21; y += 2) Block(p, x, y, z);
                    for (float y = 2; y <= 24; y += 2) Add(p, "woodiron_pole", x, y, z);
                    Block(p, x, 21, z, 1.6f, .5f, 1.6f); Block(p, x, 23, z, 1.3f, .7f, 1.3f, 45);
                    for (int i = 0; i < 4; i++)Block(p, side * (8 + i * 1.5f), 2 + i * 2, 26, 1, 1, 3 - i * .45f);
                }
            }
            // Roof slab at y = 22 over the pillars, topped by three stacked blocks turned 45
            // degrees.
            for (int x = -6; x <= 6; x += 2) for (int z = 22; z <= 30; z += 2) Block(p, x, 22, z, 1, .5f, 1);
            Block(p, 0, 23, 26, 3, .75f, 3, 45); Block(p, 0, 24.4f, 26, 2, .75f, 2, 45); Block(p, 0, 25.5f, 26, 1, .5f, 1, 45);
            for (int x = -2; x <= 2; x += 2) for (int z = 23; z <= 27; z += 2) Block(p, x, 4, z, 1, .5f, 1);
            Add(p, "piece_dvergr_lantern", -4, 5, 20);
            Add(p, "piece_dvergr_lantern", 4, 5, 20);
            return p;
        }
        /// <summary>
        /// Nine points in the same local frame as Build: eight paired at x = ±5, plus one near the
        /// entrance.
        /// </summary>
        internal static IEnumerable<Vector3> GuardSpots()
        {
            foreach (float z in new[] { -24f, -10, 4, 13 })
            {
                foreach (int side in new[] { -1, 1 }) yield return new Vector3(side * 5, 1.5f, z);
            }
            yield return new Vector3(0, 1.5f, -31);
        }
    }
}
