/*
 * Adds Valheim content for generated ground arenas: region-based giant choices, a nearest-surface
 * query, a usable skull and damage immunity for arena pieces. Two Harmony patches drive the
 * runtime parts. Every networked object's Awake checks its ZDO flag and name and may attach the
 * skull component, whose Interact forwards the object's ZDO id to the summon code. Damage patches
 * on WearNTear and Destructible skip the original method for objects carrying the same arena flag
 * and no creator.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    internal static class RealmGiants
    {
        internal static bool Roll(int region)
        {
            // Uses key 800 plus region, distinct from the 1800 key in Prefab.
            return RealmVariety.Draw(800 + region, 3) == 0;
        }

        internal static string Prefab(int region)
        {
            if (RealmExpansion.Cold(region) && ZNetScene.instance)
            {
                string[] cold = { "TrollFrost", "JotunWarrior", "JotunWitch" };
                // The draw only chooses where the scan starts. The loop then wraps with the
                // modulo, so all three names are tried before falling back.
                int first = RealmVariety.Draw(1800 + region, cold.Length);
                for (int i = 0; i < cold.Length; i++)
                {
                    GameObject option = ZNetScene.instance.GetPrefab(cold[(first + i) % cold.Length]);
                    // A prefab counts only if it exists and has both Character and MonsterAI.
                    // Otherwise the next name is tried.
                    if (option && option.GetComponent<Character>() && option.GetComponent<MonsterAI>())
                        return option.name;
                }
            }
            return "Troll";
        }

        internal static string Name(int region)
        {
            if (RealmExpansion.Cold(region)) return "Gigante delle Brine";
            switch (region)
            {
                case 18: return "Colosso delle Dune";
                case 4:
                case 8:
                case 16: return "Gigante delle Braci";
                // Region must be at least 1 here because the names array is indexed from region
                // minus one.
                default: return "Gigante di " + RealmTerrain.Names[region - 1];
            }
        }
    }

    public static class RealmGroundSkullSurface
    {
        /// <summary>
        /// Returns the closest point on the view's own colliders to from, or false with distance
        /// left at float.MaxValue when none qualify.
        /// </summary>
        public static bool TryDistance(ZNetView view, Vector3 from, out Vector3 point, out float distance)
        {
            point = Vector3.zero;
            distance = float.MaxValue;
            if (!view || !view.IsValid()) return false;
            Collider[] colliders = view.GetComponentsInChildren<Collider>(false);
            // Objects with more than 256 colliders are not measured at all.
            if (colliders.Length > 256) return false;
            foreach (Collider collider in colliders)
            {
                if (!collider || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy) continue;
                // Skips colliders that belong to a nested ZNetView rather than this one.
                if (collider.GetComponentInParent<ZNetView>() != view) continue;
                Bounds bounds = collider.bounds;
                // Ignores empty bounds and bounds farther than 100 m (the square of 100 is 10000).
                if (bounds.size.sqrMagnitude == 0f || bounds.SqrDistance(from) > 10000f) continue;
                MeshCollider mesh = collider as MeshCollider;
                // ClosestPoint is used only for these collider types; non-convex meshes fall
                // through to the ray probe below.
                if (collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || (mesh && mesh.convex))
                {
                    Vector3 direct = collider.ClosestPoint(from);
                    float directDistance = Vector3.Distance(from, direct);
                    if (directDistance < distance)
                    {
                        distance = directDistance;
                        point = direct;
                    }
                    continue;
                }
                // Casts rays toward 27 points of the bounds: corners, edge midpoints, face centres
                // and the centre. For example, x=y=z=1 targets center plus extents, the max
                // corner. This only approximates the nearest hit.
                for (int x = -1; x <= 1; x++)
                    for (int y = -1; y <= 1; y++)
                        for (int z = -1; z <= 1; z++)
                {
                    Vector3 target = bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z));
                    Vector3 delta = target - from;
                    float magnitude = delta.magnitude;
                    // The extra 0.1 lets a ray reach a surface lying exactly on its target point.
                    if (magnitude < 0.001f || !collider.Raycast(new Ray(from, delta / magnitude), out RaycastHit hit, magnitude + 0.1f)) continue;
                    if (hit.distance >= distance) continue;
                    distance = hit.distance;
                    point = hit.point;
                }
            }
            return distance < float.MaxValue;
        }
    }

    public sealed class RealmGroundSkull : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView view;
        internal static void Ensure(ZNetView v)
        {
            // Only objects flagged as ground arena and named with one of the two skull prefixes
            // get the component, and only once.
            if (!v || !v.IsValid() || v.GetZDO().GetInt("vr_groundarena", 0) != 1) return;
            string name = v.gameObject.name;
            if (!name.StartsWith("Skull2", StringComparison.Ordinal) &&
                !name.StartsWith("giant_skull", StringComparison.Ordinal)) return;
            if (!v.GetComponent<RealmGroundSkull>()) v.gameObject.AddComponent<RealmGroundSkull>();
        }
        private void Awake() { view = GetComponent<ZNetView>(); }
        public string GetHoverName() { return "Teschio di Necronnir"; }
        public float GetHoverOffset() { return 0.5f; }
        public string GetHoverText()
        {
            return GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Evoca";
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player acts. Held input and other users return false.
            if (hold || user != Player.m_localPlayer || !view || !view.IsValid()) return false;
            RealmContent.SummonGroundSkull(view.GetZDO().m_uid);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        /// <summary>
        /// Runs after every ZNetView Awake, so arena skulls gain the component when they load.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "Awake")] private static class Attach { private static void Postfix(ZNetView __instance) { RealmGroundSkull.Ensure(__instance); } }
    }

    internal static class RealmGroundArenaProtection
    {
        private static bool Generated(Component c)
        {
            ZNetView view = c ? c.GetComponentInParent<ZNetView>() : null;
            // Creator 0 marks pieces not placed by a player, so player builds inside the arena
            // stay damageable.
            return view && view.IsValid() && view.GetZDO().GetInt("vr_groundarena", 0) == 1 &&
                   view.GetZDO().GetLong("creator", 0L) == 0L;
        }

        /// <summary>
        /// Returning false from a prefix skips the original Damage, so generated pieces take no
        /// harm.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Damage")] private static class Wear { private static bool Prefix(WearNTear __instance) { return !Generated(__instance); } }
        [HarmonyPatch(typeof(Destructible), "Damage")] private static class Destruction { private static bool Prefix(Destructible __instance) { return !Generated(__instance); } }
    }
}
