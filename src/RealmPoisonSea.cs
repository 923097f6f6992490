using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using NecronnirPoison;
using UnityEngine;

namespace ValhallaRealms
{
    /// <summary>
    /// The poison sea of region 1, only in the world RealmPoisonOcean.Valid accepts. The basin layout
    /// is read from ValhallaPoisonSea--750880413.txt, or built once, after the region 1 quest plan,
    /// with that plan's sites, its village and the town reserved, and then written there. It is not
    /// rebuilt when the planner changes: RealmQuestSites.RandomSelect avoids the hazards of a layout
    /// made for another planner. The centre of the region stays dry for the final arena.
    /// </summary>
    public sealed class RealmPoisonSea : MonoBehaviour
    {
        const int Seed = 92839021;
        public static Layout Layout { get; private set; }
        readonly Dictionary<Basin, GameObject> liquids = new Dictionary<Basin, GameObject>();
        bool loading; float next;

        /// <summary>Region 1 ground as HeightPatch gives it, before RealmTerrainUpgrade and without basins.</summary>
        public static float BaseHeight(float x, float z) { return (float)RealmTerrain.Height(x, z, Seed, 1); }
        /// <summary>
        /// The surface of the basin whose disc holds the point, or float.MinValue outside every basin.
        /// below tells whether the layout ground there lies under that surface.
        /// </summary>
        public static float VisibleSurface(float x, float z, out bool below)
        {
            Basin basin = Layout?.At(x, z); below = false;
            if (basin == null) return float.MinValue;
            below = Layout.Ground(x, z, BaseHeight(x, z)) < basin.Surface;
            return basin.Surface;
        }
        public static bool Hazard(float x, float z) { return Layout?.At(x, z) != null; }
        /// <summary>Terrain as planning sees it, without RealmTerrainUpgrade's plan.</summary>
        public static double PlanningHeight(double x, double z, int seed, int region) { return RealmTerrain.Height(x, z, seed, region); }

        /// <summary>
        /// While a layout exists, region 1's terrain is the layout ground, the value RealmPoisonOcean.Wet
        /// reads, before RealmTerrainUpgrade applies: it runs ahead of that postfix.
        /// </summary>
        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight))]
        static class BasinHeight
        {
            [HarmonyPriority(Priority.High)]
            static void Postfix(float __1, float __2, ref float __result)
            {
                if (Layout != null && RealmPoisonOcean.Valid() && RealmTerrain.Region(__1, __2) == 1) __result = Layout.Ground(__1, __2, __result);
            }
        }
        /// <summary>
        /// RealmGroundRepair rebuilds every realm point of a heightmap from the un-basined height; this
        /// runs after it and lowers the region-1 points inside a basin the same way.
        /// </summary>
        [HarmonyPatch(typeof(HeightmapBuilder), "Build")]
        static class BasinHeightmap
        {
            static readonly Type Data = AccessTools.Inner(typeof(HeightmapBuilder), "HMBuildData");
            static readonly FieldInfo World = AccessTools.Field(Data, "m_worldGen"), Center = AccessTools.Field(Data, "m_center"), Width = AccessTools.Field(Data, "m_width"), Scale = AccessTools.Field(Data, "m_scale"), Heights = AccessTools.Field(Data, "m_baseHeights");
            [HarmonyPriority(Priority.Low)]
            static void Postfix(object __0)
            {
                WorldGenerator g = (WorldGenerator)World.GetValue(__0);
                if (Layout == null || !RealmPoisonOcean.Valid() || g != WorldGenerator.instance) return;
                Vector3 c = (Vector3)Center.GetValue(__0); int w = (int)Width.GetValue(__0), n = w + 1; float step = (float)Scale.GetValue(__0);
                var h = (List<float>)Heights.GetValue(__0); if (h == null || h.Count != n * n) return;
                for (int row = 0; row <= w; row++) for (int col = 0; col <= w; col++)
                {
                    float x = c.x - w * step * 0.5f + col * step, z = c.z - w * step * 0.5f + row * step;
                    if (Layout.At(x, z) != null && RealmTerrain.Region(x, z) == 1)
                        h[row * n + col] = (float)RealmTerrainUpgrade.ApplyForWorld(g, x, z, Layout.Ground(x, z, BaseHeight(x, z)));
                }
            }
        }

        void Update()
        {
            if (!RealmPoisonOcean.Valid()) { if (Layout != null || loading) { StopAllCoroutines(); loading = false; Layout = null; foreach (GameObject liquid in liquids.Values) if (liquid) Destroy(liquid); liquids.Clear(); } return; }
            if (Layout == null) { if (!loading) { loading = true; StartCoroutine(Load()); } return; }
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            // Each basin has a liquid volume while its zone is loaded. RealmPoisonOcean leaves them untinted.
            foreach (Basin basin in Layout.Basins)
            {
                bool loaded = ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(new Vector3(basin.X, basin.Surface, basin.Z));
                liquids.TryGetValue(basin, out GameObject liquid);
                if (loaded && !liquid)
                {
                    liquid = new GameObject("Necronnir poison basin");
                    liquid.transform.position = new Vector3(basin.X, basin.Surface, basin.Z);
                    liquid.AddComponent<NecronnirLiquid>().Basin = basin; liquids[basin] = liquid;
                    // The liquid stands at the basin surface, not at sea level.
                    HarmonyLib.Traverse.Create(liquid.AddComponent<WaterVolume>()).Field("m_forceDepth").SetValue(0f);
                }
                else if (!loaded && liquid) { Destroy(liquid); liquids.Remove(basin); }
            }
        }

        IEnumerator Load()
        {
            string path = Path.Combine(Paths.ConfigPath, "ValhallaPoisonSea--750880413.txt");
            Layout layout = null;
            if (File.Exists(path)) try { layout = Layout.Decode(File.ReadAllText(path)); } catch (Exception e) { Debug.LogWarning("Necronnir poison sea layout rejected: " + e.Message); }
            bool built = layout == null;
            if (built)
            {
                // Region 2's sites are stored only after region 1's sites and village search are done.
                while (RealmCampRotation.PlannerSeed == 0 || RealmQuestSites.For(1).Count == 0 || RealmQuestSites.For(2).Count == 0) yield return null;
                // The town keeps 300 like the lava realms' towns; a forge camp covers 80 by 80 and a
                // large village site 200 by 200 (RealmCampRotation's relocation bounds). The final
                // arena's survey starts at the realm's centre, whose ring keeps its reservation of 158.
                var reserves = new List<Reserve> { new Reserve((float)RealmTerrain.TownX(1), (float)RealmTerrain.TownZ(1), 300f) };
                foreach (RealmQuestSites.Point site in RealmQuestSites.For(1)) reserves.Add(new Reserve((float)site.X, (float)site.Z, 60f));
                if (RealmQuestSites.RareVillage is { } village) reserves.Add(new Reserve((float)village.X, (float)village.Z, 100f));
                reserves.Add(new Reserve((float)RealmTerrain.CenterX(1), (float)RealmTerrain.CenterZ(1), 158f));
                layout = Layout.Prepare(reserves); layout.Planner = RealmCampRotation.PlannerSeed;
                yield return null;
                layout.SelectBasins(BaseHeight);
                yield return null;
            }
            Layout = layout; loading = false;
            // Zones loaded before the layout existed are built again on the basins' ground.
            foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray())
                if (map && RealmPoisonOcean.Zone(map.transform.position.x, map.transform.position.z)) map.Regenerate();
            Debug.Log("Necronnir poison sea: layout " + (built ? "built" : "loaded") + "; basins=" + layout.Basins.Count + " planner=" + layout.Planner);
            // The map may have been drawn before the layout existed.
            if (Minimap.instance) NativeRealmMap.PaintPoison(Minimap.instance);
            if (built) File.WriteAllText(path, layout.Encode());
        }
    }
}
