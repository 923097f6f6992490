/*
 * Keeps per-key blueprint data and the helpers used while placing realm structures. A Harmony
 * postfix on ZNetScene.Awake gathers the part ids that Parts returns for kinds 0 through 10 and
 * logs each one that Resolve cannot find. BeginBuild and EndBuild keep a nested build count per
 * key, with a deadline that Assembling checks against a ZDO's outpost or village key. FitOffsets
 * yields candidate shifts, and PersonalFitBounds plus PersonalFitClear test a rotated footprint
 * against player-built pieces and ships.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValhallaRealms
{
    internal static partial class RealmBlueprints
    {
        /// <summary>
        /// One placed prefab in a blueprint: its prefab id and its position, scale and rotation.
        /// </summary>
        internal sealed class Part
        {
            public string Id;
            public Vector3 Position;
            public Vector3 Scale;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Static tables keyed by blueprint or build key, shared by every caller of this partial
        /// class.
        /// </summary>
        private static readonly Dictionary<int, List<Part>> cache = new Dictionary<int, List<Part>>();
        private static readonly Dictionary<int, List<Vector3>> guardPoints = new Dictionary<int, List<Vector3>>();
        private static readonly Dictionary<int, Vector3> centers = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, Quaternion> rotations = new Dictionary<int, Quaternion>();
        private static readonly Dictionary<int, Bounds> footprints = new Dictionary<int, Bounds>();
        private static readonly Dictionary<string, GameObject> resolved = new Dictionary<string, GameObject>();

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class CatalogPatch
        {
            private static void Postfix()
            {
                // The catalog check runs only when RealmContent reports a world is loaded.
                if (!RealmContent.InWorld()) return;
                int missing = 0;
                // The set removes ids shared by several kinds, so each missing prefab is warned
                // about and counted once.
                HashSet<string> all = new HashSet<string>();
                int[] kinds = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
                foreach (int kind in kinds)
                    foreach (Part part in Parts(kind))
                        all.Add(part.Id);
                foreach (string id in all)
                {
                    if (Resolve(id)) continue;
                    missing++;
                    UnityEngine.Debug.LogWarning("BEST blueprint prefab missing: " + id);
                }
                UnityEngine.Debug.Log("BEST BLUEPRINT CATALOG: " + all.Count + " prefabs; missing=" + missing);
            }
        }

        private static List<Part> Necronnir()
        {
            return RealmSoulForgeLayout.Build();
        }

        /// <summary>
        /// Each call raises the nesting depth by one and moves the deadline to 120 seconds after
        /// this call. A second Begin on the same key raises the depth from 1 to 2 and restarts the
        /// window.
        /// </summary>
        private static void BeginBuild(int key)
        {
            int current;
            buildDepth.TryGetValue(key, out current);
            buildDepth[key] = current + 1;
            buildUntil[key] = Time.unscaledTime + 120f;
        }

        /// <summary>
        /// Only the call that ends the outermost build drops both entries. Until then the depth
        /// just counts down. A key that was never begun is ignored.
        /// </summary>
        private static void EndBuild(int key)
        {
            int current;
            if (!buildDepth.TryGetValue(key, out current)) return;
            if (current > 1) buildDepth[key] = current - 1;
            else { buildDepth.Remove(key); buildUntil.Remove(key); }
        }

        private static readonly Dictionary<int, int> buildDepth = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> buildUntil = new Dictionary<int, float>();
        private static readonly HashSet<int> relocationNeeded = new HashSet<int>();

        internal static bool Assembling(ZDO data)
        {
            if (data == null) return false;
            int key = data.GetInt("vr_outpost", 0);
            // The outpost key wins over the village key, which villages build with the 100000
            // offset (village 3 builds as 100003); 0 means the object belongs to neither.
            if (key == 0) { key = data.GetInt("vr_village", 0); if (key != 0) key += 100000; }
            float until;
            // Unscaled time keeps a paused or slowed time scale from stretching the 120-second
            // window. After the deadline this returns false even if EndBuild was never called.
            return key != 0 && buildUntil.TryGetValue(key, out until) && Time.unscaledTime < until;
        }

        internal static bool PlanningAllowed(GameObject prefab)
        {
            return Allowed(prefab);
        }

        /// <summary>
        /// Accepts only networked prefabs, and rejects any that carry a Character, ItemDrop or Ship
        /// component.
        /// </summary>
        private static bool Allowed(GameObject prefab)
        {
            return prefab && prefab.GetComponent<ZNetView>() &&
                   !prefab.GetComponent<Character>() && !prefab.GetComponent<ItemDrop>() && !prefab.GetComponent<Ship>();
        }

        internal static bool NeedsRelocation(int key)
        {
            // HashSet.Remove returns true only while the key is present, so the first call takes
            // the flag and later calls return false.
            return relocationNeeded.Remove(key);
        }

        /// <summary>
        /// Yields the origin first, then eight offsets per ring along the axes and diagonals at
        /// ring × 16 units. A forge gets 4 rings, giving 33 offsets out to 64 units. Anything else
        /// gets 1 ring, giving 9 offsets.
        /// </summary>
        private static IEnumerable<Vector3> FitOffsets(bool forge)
        {
            yield return Vector3.zero;
            int rings = forge ? 4 : 1;
            for (int ring = 1; ring <= rings; ring++)
            {
                float step = ring * 16f;
                yield return new Vector3(step, 0f, 0f);
                yield return new Vector3(-step, 0f, 0f);
                yield return new Vector3(0f, 0f, step);
                yield return new Vector3(0f, 0f, -step);
                yield return new Vector3(step, 0f, step);
                yield return new Vector3(-step, 0f, -step);
                yield return new Vector3(step, 0f, -step);
                yield return new Vector3(-step, 0f, step);
            }
        }

        private static List<Bounds> PersonalFitBounds()
        {
            List<Bounds> result = new List<Bounds>();
            Piece[] pieces = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            foreach (Piece piece in pieces)
            {
                // Pieces whose creator id is 0 are skipped, so only pieces with a recorded creator
                // count.
                if (!piece || piece.GetCreator() == 0L) continue;
                Renderer[] graphics = piece.GetComponentsInChildren<Renderer>();
                foreach (Renderer graphic in graphics)
                    if (graphic) result.Add(graphic.bounds);
                Collider[] geometry = piece.GetComponentsInChildren<Collider>();
                foreach (Collider piece_collider in geometry)
                    if (piece_collider && piece_collider.enabled && !piece_collider.isTrigger) result.Add(piece_collider.bounds);
            }

            // Ships count whatever their creator, but only through their renderer bounds.
            Ship[] ships = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
            foreach (Ship ship in ships)
            {
                if (!ship) continue;
                Renderer[] graphics = ship.GetComponentsInChildren<Renderer>();
                foreach (Renderer graphic in graphics)
                    if (graphic) result.Add(graphic.bounds);
            }
            return result;
        }

        /// <summary>
        /// Builds an axis-aligned XZ box around the four rotated corners, pads it by 64 units on X
        /// and Z, and fails on any XZ overlap; height is ignored. For example, with identity yaw at
        /// the origin and X from -10 to 10, the box spans -74 to 74.
        /// </summary>
        private static bool PersonalFitClear(Vector3 point, Quaternion yaw, float minX, float maxX, float minZ, float maxZ, List<Bounds> personal)
        {
            Bounds candidate = new Bounds(point, Vector3.zero);
            foreach (float x in new[] { minX, maxX })
                foreach (float z in new[] { minZ, maxZ })
                    candidate.Encapsulate(point + yaw * new Vector3(x, 0f, z));
            candidate.Expand(new Vector3(64f, 0f, 64f));
            foreach (Bounds bounds in personal)
                if (bounds.min.x <= candidate.max.x && bounds.max.x >= candidate.min.x &&
                    bounds.min.z <= candidate.max.z && bounds.max.z >= candidate.min.z)
                    return false;
            return true;
        }
    }
}
