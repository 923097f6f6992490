/*
 * Computes the ground of nineteen round realms set in the sea outside the original world disc, and
 * patches terrain-modifier loading so it waits for its heightmap. Region and SeaRegion map a world
 * position to a realm number, considering only realms that RealmTopology.Active reports.
 * UncachedHeight builds a realm's height from hashed value noise, shaped per realm and then carved
 * by a river, a lake, a town plateau and a harbour. Lava marks hot cells in a few realms. The
 * Harmony prefix on TerrainComp.CheckLoad holds loading back until a valid view and painted
 * heightmap exist, then runs the component's own setup by reflection.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    /// <summary>
    /// Realms are numbered 1 to Count; every per-realm accessor indexes with r - 1, so 0 or
    /// anything above Count is out of range.
    /// </summary>
    public static class RealmTerrain
    {
        public const int Count = 19;
        public const double WorldLimit = 32768.0;
        public const double MapSpan = 131072.0;
        public const double OriginalRadius = 11000.0;
        public const double RealmRadius = 2450.0;
        public const double CenterDistance = 13500.0;

        public static readonly string[] Names = RealmExpansion.Extend(new[] {"Isole dei Rinnegati", "Regno del Gelo", "Mare degli Abissi",
            "Terre della Cenere", "Bosco delle Rune", "Altopiano di Cristallo", "Palude degli Echi", "Deserto di Ossidiana"}, RealmExpansion.Names);
        /// <summary>
        /// Centres for realms 1 to 8 only: four at CenterDistance on the axes and four on the
        /// diagonals at 11500 per axis, which is about 16263 from the world origin.
        /// </summary>
        private static readonly double[] Cx = {CenterDistance, 0.0, -CenterDistance, 0.0, 11500.0, -11500.0, -11500.0, 11500.0};
        private static readonly double[] Cz = {0.0, CenterDistance, 0.0, -CenterDistance, 11500.0, 11500.0, -11500.0, -11500.0};
        private static readonly double[] CentersX = MakeCenters(true);
        private static readonly double[] CentersZ = MakeCenters(false);
        private static double[] MakeCenters(bool x)
        {
            double[] a = new double[Count];
            // Realm 19 sits at (0, 22000). Realms 9 to 18 lie on a circle of radius 28000, 36
            // degrees apart; realm 9 is at (28000, 0) and realm 14 at (-28000, 0).
            for (int r = 1; r <= Count; r++) a[r - 1] = r == Count ? (x ? 0 : 22000)
                : r <= 8 ? (x ? Cx[r - 1] : Cz[r - 1])
                : 28000.0 * (x ? Math.Cos((r - 9) * Math.PI / 5.0) : Math.Sin((r - 9) * Math.PI / 5.0));
            return a;
        }

        public static double CenterX(int r) { return CentersX[r - 1]; }
        public static double CenterZ(int r) { return CentersZ[r - 1]; }
        /// <summary>
        /// Radii by group: realms 1 to 4 use 2450, 5 to 8 use 4700, 9 to 18 use 3200 and realm 19
        /// uses 2600.
        /// </summary>
        public static double Radius(int r) { return r == Count ? 2600.0 : r <= 4 ? RealmRadius : r <= 8 ? 4700.0 : 3200.0; }
        /// <summary>
        /// Distance from the realm centre to the harbour basin, used by UncachedHeight, grouped the
        /// same way as Radius.
        /// </summary>
        public static double HarbourOffset(int r) { return r == Count ? 2200 : r <= 4 ? 1300 : r <= 8 ? 4000 : 2700; }
        /// <summary>
        /// The town sits slightly off centre; for realm 1 it is at (13500 + 441, 196).
        /// </summary>
        public static double TownX(int r) { return CenterX(r) + Radius(r) * 0.18; }
        public static double TownZ(int r) { return CenterZ(r) + Radius(r) * 0.08; }
        /// <summary>
        /// Flat ground height of each realm's town plateau. Realms 1 to 8 without their own case
        /// use 52, and realms 9 to 18 without their own case use 60.
        /// </summary>
        public static double TownHeight(int r)
        { return r == Count ? 80 : r == 2 || r == 6 ? 95 : r == 4 || r == 8 ? 70 : r == 7 ? 39 : r == 16 ? 75 : r == 12 ? 100 : r == 14 ? 45 : r == 17 ? 90 : r == 11 ? 39 : r <= 8 ? 52 : 60; }

        /// <summary>
        /// True only inside the square world limit, outside the original disc and outside every
        /// active realm.
        /// </summary>
        public static bool ExteriorSea(double x, double z)
        {
            return Math.Abs(x) <= WorldLimit && Math.Abs(z) <= WorldLimit && x * x + z * z > OriginalRadius * OriginalRadius && Region(x, z) == 0;
        }
        /// <summary>
        /// Picks the active realm whose rim is nearest, measuring centre distance minus radius, so
        /// a point inside a realm scores negative. It returns 1 when no realm is active.
        /// </summary>
        public static int SeaRegion(double x, double z)
        {
            int best = 1; double score = double.MaxValue;
            for (int r = 1; r <= Count; r++) if (RealmTopology.Active(r))
            {
                double dx = x - CenterX(r), dz = z - CenterZ(r), d = Math.Sqrt(dx * dx + dz * dz) - Radius(r);
                if (d < score) { score = d; best = r; }
            }
            return best;
        }

        /// <summary>
        /// Returns the first active realm, in index order, whose disc contains the point. It
        /// returns 0 for the original disc, for open sea and for non-finite input.
        /// </summary>
        public static int Region(double x, double z)
        {
            // Non-finite coordinates would fail every distance test anyway; returning early makes
            // the result 0 explicitly.
            if (double.IsNaN(x) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(z)) return 0;
            if (x * x + z * z <= OriginalRadius * OriginalRadius) return 0;
            for (int r = 1; r <= Count; r++) if (RealmTopology.Active(r))
            {
                double dx = x - CenterX(r), dz = z - CenterZ(r), rad = Radius(r);
                if (dx * dx + dz * dz <= rad * rad) return r;
            }
            return 0;
        }

        /// <summary>
        /// Integer hash of a lattice point and seed, scaled to the range 0 to 1. The unchecked cast
        /// lets the multiplications wrap instead of throwing.
        /// </summary>
        private static double Random(int x, int z, int seed)
        {
            uint n = unchecked((uint)(x * 374761393 + z * 668265263 + seed * 1442695041));
            n = (n ^ (n >> 13)) * 1274126177u;
            return (n ^ (n >> 16)) / 4294967295.0;
        }
        /// <summary>
        /// Value noise: the four surrounding lattice values are blended bilinearly with smoothstep
        /// weights, so the result stays between 0 and 1 and is continuous across cells.
        /// </summary>
        private static double Noise(double x, double z, int seed)
        {
            int xi = (int)Math.Floor(x), zi = (int)Math.Floor(z);
            double xf = x - xi, zf = z - zi;
            xf = xf * xf * (3.0 - 2.0 * xf); zf = zf * zf * (3.0 - 2.0 * zf);
            double a = Random(xi, zi, seed) * (1.0 - xf) + Random(xi + 1, zi, seed) * xf;
            double b = Random(xi, zi + 1, seed) * (1.0 - xf) + Random(xi + 1, zi + 1, seed) * xf;
            return a * (1.0 - zf) + b * zf;
        }

        public static double Lava(double x, double z, int seed, int region)
        {
            return LavaForWorld(WorldGenerator.instance, x, z, seed, region);
        }
        /// <summary>
        /// Returns a heat value from 0 to 1. Apart from the realm 1 special case, only realms 4, 8
        /// and 16 can be nonzero, and only at points actually inside that realm.
        /// </summary>
        internal static double LavaForWorld(WorldGenerator gen, double x, double z, int seed, int region)
        {
            if (region == 1 && seed == 92839021 && RealmTerrainUpgrade.AppliesTo(gen) && RealmPoisonSea.Hazard((float)x, (float)z)) return 1.0;
            if (region != 4 && region != 8 && region != 16 || Region(x, z) != region) return 0.0;
            double h = Height(x, z, seed, region);
            // Lowland below 60, ground the upgrade layer puts below 30.5, and a 300-unit circle
            // around the town never get lava.
            if (h < 60.0) return 0.0;
            if (RealmTerrainUpgrade.ApplyForWorld(gen, x, z, h) < 30.5) return 0.0;
            double tx = x - TownX(region), tz = z - TownZ(region);
            if (tx * tx + tz * tz < 300.0 * 300.0) return 0.0;

            double dx = x - CenterX(region), dz = z - CenterZ(region);
            double channel = Math.Abs((dx - 500.0) - Math.Sin(dz / 240.0) * 140.0);
            double channelHeat = Math.Abs(dz) < 900.0 ? Math.Max(0.0, Math.Min(1.0, (16.0 - channel) / 8.0)) : 0.0;
            double ring = Math.Sqrt(dx * dx + dz * dz);
            // Realm 4 adds a thin ring at radius 410; for example a point at radius 418 gets 1 -
            // 8/16 = 0.5.
            double emberRing = region == 4 ? Math.Max(0.0, 1.0 - Math.Abs(ring - 410.0) / 16.0) : 0.0;
            return Math.Max(channelHeat, emberRing);
        }

        /// <summary>
        /// Rejects bad realm numbers before the cache lookup, so callers get the same exception as
        /// from UncachedHeight.
        /// </summary>
        public static double Height(double x, double z, int seed, int region)
        {
            if (region < 1 || region > Count) throw new ArgumentOutOfRangeException("region");
            return RealmHeightCache.Get(x, z, seed, region);
        }

        internal static double UncachedHeight(double x, double z, int seed, int region)
        {
            if (region < 1 || region > Count) throw new ArgumentOutOfRangeException("region");
            double cx = CenterX(region), cz = CenterZ(region), rad = Radius(region);
            // d is the distance from the centre as a fraction of the radius: 0 at the centre and 1
            // on the rim.
            double x0 = x - cx, z0 = z - cz, d = Math.Sqrt(x0 * x0 + z0 * z0) / rad;
            // The weight is 1 up to 80% of the radius and falls to 0 at the rim. At d = 0.9 the
            // raw value is 0.5, which the smoothstep leaves at 0.5.
            double blend = Math.Max(0.0, Math.Min(1.0, (1.0 - d) * 5.0));
            blend = blend * blend * (3.0 - 2.0 * blend);
            // Three noise scales are used: n1 with 420-unit cells, n2 with 110-unit cells, and
            // ridge, which folds 1100-unit noise so it peaks at 1 where the noise is 0.5. Each
            // layer gets its own seed offset per realm.
            double n1 = Noise(x0 / 420.0, z0 / 420.0, seed + region * 31);
            double n2 = Noise(x0 / 110.0, z0 / 110.0, seed + region * 53);
            double ridge = 1.0 - Math.Abs(Noise(x0 / 1100.0, z0 / 1100.0, seed + region * 97) * 2.0 - 1.0);
            double inner;
            // Region 18 has no case and takes the default shape, which adds a sine ripple to the
            // noise.
            switch (region)
            {
                case 1: inner = 40.0 + (n1 - 0.3) * 90.0 + (n2 - 0.5) * 12.0; break;
                case 2: inner = 65.0 + Math.Pow(ridge, 3.0) * 180.0 + (n1 - 0.4) * 35.0; break;
                case 3: inner = 34.0 + (n1 - 0.45) * 85.0 + ridge * 20.0; break;
                case 4: inner = 55.0 + ridge * ridge * 125.0 + (n2 - 0.5) * 18.0; break;
                case 5: inner = 45.0 + (n1 - 0.3) * 85.0 + (n2 - 0.5) * 14.0; break;
                case 6: inner = 70.0 + Math.Pow(ridge, 5.0) * 230.0 + (n1 - 0.4) * 45.0; break;
                case 7: inner = 32.0 + (n1 - 0.35) * 20.0 + (n2 - 0.5) * 6.0; break;
                case 8: inner = 45.0 + n1 * 100.0 + ridge * 25.0; break;
                case 9: inner = 44.0 + n1 * 46.0 + ridge * 24.0 + Math.Sin(x0 / 340.0) * 8.0; break;
                case 10: inner = 42.0 + n1 * 90.0 + Math.Pow(ridge, 4.0) * 70.0; break;
                case 11: inner = 31.0 + n1 * 28.0 + Math.Floor(ridge * 3.0) * 5.0; break;
                case 12: inner = 68.0 + Math.Pow(ridge, 5.0) * 270.0 + n1 * 38.0; break;
                case 13: inner = 42.0 + n1 * 52.0 + Math.Pow(ridge, 9.0) * 105.0; break;
                case 14: inner = -32.0 + Math.Pow(n1, 3.0) * 170.0 + Math.Pow(ridge, 10.0) * 65.0; break;
                case 15: inner = 42.0 + n1 * 64.0 + Math.Pow(ridge, 7.0) * 150.0; break;
                case 16:
                    {
                        double cd = Math.Sqrt(x0 * x0 + z0 * z0);
                        inner = 55.0 + Math.Exp(-Math.Pow((cd - 1250.0) / 380.0, 2.0)) * 150.0 + n1 * 30.0; break;
                    }
                case 17: inner = 55.0 + Math.Pow(ridge, 4.0) * 155.0 + n1 * 32.0; break;
                case 19: inner = 62.0 + n1 * 45.0 + Math.Pow(ridge, 6.0) * 95.0; break;
                default: inner = 43.0 + n1 * 27.0 + (Math.Sin(x0 / 100.0 + Math.Sin(z0 / 300.0)) * 0.5 + 0.5) * 26.0 + Math.Pow(ridge, 8.0) * 75.0; break;
            }
            // With blend 0 on the rim the height is -35, and with full blend it equals inner, so
            // every realm slopes into the surrounding sea.
            double result = -35.0 + blend * (35.0 + inner);

            // Even realms run their river along x and odd realms along z; the river is a sine
            // curve with amplitude 18% of the radius.
            double a = region % 2 == 0 ? x0 : z0, o = region % 2 == 0 ? z0 : x0;
            double river = Math.Abs(o - Math.Sin(a / (rad * 0.45) + region) * rad * 0.18);
            // The river bed is full width up to a base distance (40, or 65 for realm 7, or 25 for
            // realms 2 and 6), then fades out over the next 100 units.
            double rw = Math.Max(0.0, Math.Min(1.0, ((region == 7 ? 65.0 : region == 2 || region == 6 ? 25.0 : 40.0) + 100.0 - river) / 100.0)); rw = rw * rw * (3.0 - 2.0 * rw);
            // The bed is pulled to height 5, except in realm 18 where it is pulled to 34.
            result = result * (1.0 - rw) + (region == 18 ? 34 : 5) * rw;

            // One shallow basin is always present.
            double lx = (x0 - (region % 2 == 0 ? -0.28 : 0.30) * rad) / (rad * 0.13);
            // The basin is an ellipse 13% by 9% of the radius, offset from the centre by the
            // realm's parity and whether the realm number divides by 3.
            double lz = (z0 - (region % 3 == 0 ? 0.30 : -0.25) * rad) / (rad * 0.09);
            double lake = Math.Sqrt(lx * lx + lz * lz);
            // Full weight inside the ellipse (lake at most 1), fading to 0 at 1.25; the floor sits
            // between 5 and 10 depending on n2.
            double lw = Math.Max(0.0, Math.Min(1.0, (1.25 - lake) / 0.25)); lw = lw * lw * (3.0 - 2.0 * lw);
            result = result * (1.0 - lw) + (5.0 + n2 * 5.0) * lw;
            // Realm 16 is flattened to 38 within 450 of the centre, blending linearly out to 650.
            if (region == 16)
            {
                double cd = Math.Sqrt(x0 * x0 + z0 * z0);
                double canyon = Math.Max(0.0, Math.Min(1.0, (650.0 - cd) / 200.0));
                result = result * (1.0 - canyon) + 38.0 * canyon;
            }
            // Realm 4 gets a crater floor of 8 within 280 of the centre, blending to the
            // surrounding ground at 380.
            if (region == 4)
            {
                double cd = Math.Sqrt(x0 * x0 + z0 * z0);
                double crater = Math.Max(0.0, Math.Min(1.0, (380.0 - cd) / 100.0));
                crater = crater * crater * (3.0 - 2.0 * crater);
                result = result * (1.0 - crater) + 8.0 * crater;
            }
            double tx = x - TownX(region), tz = z - TownZ(region);
            double td = Math.Sqrt(tx * tx + tz * tz);
            // The town is flat at TownHeight within 45 units (105 for realm 19) and blends to the
            // ground at 220.
            double tw = Math.Max(0.0, Math.Min(1.0, (220.0 - td) / (region == Count ? 115.0 : 175.0))); tw = tw * tw * (3.0 - 2.0 * tw);
            result = result * (1.0 - tw) + TownHeight(region) * tw;

            // Per-realm unique harbour on the exact centre-to-exterior side.
            double dist = Math.Sqrt(cx * cx + cz * cz), outX = cx / dist, outZ = cz / dist;
            // The outward unit vector comes from the world origin through the realm centre. No
            // centre lies at the origin, so the division is safe.
            double off = HarbourOffset(region);
            // The basin centre is where x0 equals -outX * off and z0 equals -outZ * off; for realm
            // 1 that is world x 12200, 1300 toward the origin from the centre.
            double hx = x0 + outX * off, hz = z0 + outZ * off;
            double hd = Math.Sqrt(hx * hx + hz * hz);
            // The basin is 0 within 110 of its centre and reaches full height at 200.
            double head = Math.Max(0.0, Math.Min(1.0, (hd - 110.0) / 90.0)); head = head * head * (3.0 - 2.0 * head);
            double along = hx * outX + hz * outZ;
            double side = -hx * outZ + hz * outX;
            // The channel is a segment along the outward axis from along = -(rad - off + 150) to
            // 180. For realm 1 that spans x0 from -2600, past the rim at -2450, to -1120.
            double clamped = along - Math.Max(-(rad - off + 150.0), Math.Min(180.0, along));
            double mouth = Math.Sqrt(side * side + clamped * clamped);
            // Ground within 75 of the channel segment is cut, and full height returns at 185.
            double shelter = Math.Max(0.0, Math.Min(1.0, (mouth - 75.0) / 110.0)); shelter = shelter * shelter * (3.0 - 2.0 * shelter);
            head = Math.Min(head, shelter);
            // Multiplying drives basin and channel ground to 0 while leaving everything else
            // unchanged.
            return result * head;
        }
    }

    // Keeps TerrainComp from loading until its heightmap and paint mask exist;
    // then runs its own initializer once.
    [HarmonyPatch(typeof(TerrainComp), "CheckLoad")]
    internal static class RealmTerrainCompilerReady
    {
        private static readonly System.Reflection.FieldInfo Map = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly System.Reflection.FieldInfo View = AccessTools.Field(typeof(TerrainComp), "m_nview");
        private static readonly System.Reflection.FieldInfo Initialized = AccessTools.Field(typeof(TerrainComp), "m_initialized");
        private static readonly System.Reflection.FieldInfo Revision = AccessTools.Field(typeof(TerrainComp), "m_lastDataRevision");
        private static readonly System.Reflection.FieldInfo Registry = AccessTools.Field(typeof(TerrainComp), "s_instances");
        private static readonly System.Reflection.MethodInfo Awake = AccessTools.Method(typeof(TerrainComp), "Awake");
        private static readonly System.Reflection.MethodInfo Initialize = AccessTools.Method(typeof(TerrainComp), "Initialize");

        /// <summary>
        /// Returning false skips the original CheckLoad. Outside a realm world the original always
        /// runs.
        /// </summary>
        private static bool Prefix(TerrainComp __instance)
        {
            if (!RealmContent.InWorld()) return true;
            ZNetView view = View.GetValue(__instance) as ZNetView;
            // Without a valid network view nothing can load yet, so the call is retried on a later
            // CheckLoad.
            if (!view || !view.IsValid()) return false;
            Heightmap map = Map.GetValue(__instance) as Heightmap;
            // Falls back to the heightmap under the component when none was assigned.
            if (!map) map = Heightmap.FindHeightmap(__instance.transform.position);
            // The heightmap must have a positive width and a paint mask before anything is stored
            // or initialized.
            if (!map || map.m_width <= 0 || !map.GetPaintMask()) return false;
            Map.SetValue(__instance, map);
            if (!(bool)Initialized.GetValue(__instance))
            {
                uint data = view.GetZDO().DataRevision;
                // Sets the stored revision one below the ZDO's current revision so the two differ.
                // A revision of 0 wraps to uint.MaxValue instead of underflowing.
                Revision.SetValue(__instance, data == 0u ? uint.MaxValue : data - 1u);
                var instances = (System.Collections.Generic.List<TerrainComp>)Registry.GetValue(null);
                // A component already in the static instance list only needs Initialize; otherwise
                // Awake is invoked.
                if (instances.Contains(__instance)) Initialize.Invoke(__instance, null);
                else Awake.Invoke(__instance, null);
                UnityEngine.Debug.Log("Valhalla terrain compiler recovered after heightmap initialization at " + __instance.transform.position);
            }
            // The original CheckLoad runs only once the component reports itself initialized.
            return (bool)Initialized.GetValue(__instance);
        }
    }
}
