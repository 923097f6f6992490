using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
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
        /// Region 1's terrain from the un-basined height (HeightPatch's and RealmGroundRepair's): while a layout
        /// exists, the layout ground that RealmPoisonOcean.Wet reads, before RealmTerrainUpgrade applies.
        /// </summary>
        internal static float Ground(float x, float z, float original)
        {
            return Layout != null && RealmPoisonOcean.Valid() && RealmTerrain.Region(x, z) == 1 ? Layout.Ground(x, z, original) : original;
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
