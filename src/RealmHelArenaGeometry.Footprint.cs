/*
 * Measures the native footprint of arena prefabs from their colliders and renderers, then uses
 * that measurement to size reservations and find which authored parts still need space. It also
 * checks stored objects against the authored blueprint by prefab, position, rotation and scale,
 * and recovers an arena's anchor from parts that already exist. Build steps a build job one step
 * per frame and catches its failures. When the job does not commit, its cleanup removes only
 * objects that job created and stamped with its token, then restores wear components and releases
 * the realm lock. Measurements count only on the Unity main thread, which is learned when
 * ZNetScene wakes, and only while the scene and its prefab lookups are unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    /// Builds Hel's authored arena geometry for a realm. Existing, tagged parts
    /// are validated and kept; only newly created parts are rolled back.
    public static partial class RealmHelArenaGeometry
    {
        /// Margin added around the measured footprint for protection.
        public static float ProtectionMargin = 12f;
        /// <summary>
        /// Realms with a build in progress. Build's cleanup removes a realm only when its job
        /// recorded that it took the lock.
        /// </summary>
        private static readonly HashSet<int> busy = new HashSet<int>();

        /// <summary>
        /// One authored blueprint entry. Index is the part key in ZDO tags, Id is the prefab name
        /// whose stable hash is compared with a ZDO's prefab, Position is an offset from the
        /// anchor, and SavedRotations is a cache that RotationMatches fills on first use.
        /// </summary>
        private sealed class Part
        {
            internal int Index;
            internal string Id;
            internal Vector3 Position, Scale;
            internal Quaternion Rotation;
            internal List<Quaternion> SavedRotations;
        }
        /// <summary>
        /// Runs after every ZNetView wakes. Objects whose ZDO carries a positive region tag get
        /// their spawners turned off and their stored scale reapplied, so arena pieces reload
        /// without spawning creatures.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class PersistentSpawnGuard
        {
            private static void Postfix(ZNetView __instance)
            {
                if (!__instance || !__instance.IsValid() || __instance.GetZDO().GetInt(RegionTag, 0) <= 0) return;
                DisableSpawns(__instance.gameObject);
                __instance.m_syncInitialScale = true;
                // With no stored scale this applies (1,1,1).
                __instance.SetLocalScale(__instance.GetZDO().GetVec3(ZDOVars.s_scaleHash, Vector3.one));
            }
        }

        /// <summary>
        /// ZNetScene wakes on the Unity thread, so its id is recorded here for OnMainThread. Cached
        /// measurements are cleared because they belong to the previous scene's prefabs.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class GeometryUnityThread
        {
            private static void Postfix()
            {
                unityThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                measuredReady = false;
                measuredScene = null;
                measuredPrefabs = null;
            }
        }

        /// <summary>
        /// Each access calls Read() again, and PartIndices yields lazily in blueprint order.
        /// </summary>
        public static int PartCount { get { return Read().Count; } }
        public static System.Collections.Generic.IEnumerable<int> PartIndices
        {
            get { foreach (Part p in Read()) yield return p.Index; }
        }
        private static bool OnMainThread
        {
            // Until a ZNetScene has woken, unityThread is 0 and every thread counts as off the
            // main thread.
            get { return unityThread != 0 && System.Threading.Thread.CurrentThread.ManagedThreadId == unityThread; }
        }

        /// <summary>
        /// Forces MeasurementCurrent to fail until a new measurement is stored.
        /// </summary>
        public static void InvalidateMeasurements()
        {
            if (!OnMainThread) throw new InvalidOperationException("Footprint invalidation requires the Unity main thread");
            measuredReady = false;
            measuredScene = null;
            measuredPrefabs = null;
        }

        /// <summary>
        /// Throws rather than return bounds measured against another scene or changed prefabs.
        /// </summary>
        public static Bounds LocalBounds
        {
            get
            {
                if (!OnMainThread || !MeasurementCurrent())
                    throw new InvalidOperationException("Native prefab footprint has not been measured on the Unity thread");
                return measuredBounds;
            }
        }

        /// <summary>
        /// Returns the XZ distance from the local origin to the farthest corner of the bounds after
        /// growing each side by margin. For example, bounds centred at 0 with size x 10 and z 6 and
        /// margin 2 give x 7 and z 5, so the radius is sqrt(74), about 8.6. Because the distance is
        /// taken from the origin and not from the bounds centre, offset bounds need a larger
        /// radius. A negative or non-finite margin throws.
        /// </summary>
        public static float RequiredReservationRadius(float margin)
        {
            if (!Finite(margin) || margin < 0f) throw new ArgumentOutOfRangeException("margin");
            Bounds b = LocalBounds;
            // Bounds.Expand grows the total size, so twice the margin adds one margin on each
            // side.
            b.Expand(margin * 2f);
            float x = Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x));
            float z = Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z));
            return Mathf.Sqrt(x * x + z * z);
        }

        private static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
        private static bool Finite(Vector3 p) { return Finite(p.x) && Finite(p.y) && Finite(p.z); }
        private static bool Finite(Bounds b)
        {
            // A Bounds can hold a negative size, so the size is checked for sign as well as for
            // finiteness.
            return Finite(b.center) && Finite(b.size) && b.size.x >= 0f && b.size.y >= 0f && b.size.z >= 0f;
        }
        private static bool MeasurementCurrent()
        {
            // Unity's overloaded comparison makes a destroyed scene compare as missing.
            if (!OnMainThread || !measuredReady || !measuredScene ||
                measuredScene != ZNetScene.instance || measuredPrefabs == null) return false;
            // Each prefab recorded at measurement time must still be the same object under its
            // name. A replaced or removed prefab makes the measurement stale.
            foreach (KeyValuePair<string, GameObject> p in measuredPrefabs)
                if (measuredScene.GetPrefab(p.Key) != p.Value) return false;
            return true;
        }

        /// <summary>
        /// Either a box in the shape's own local space or a sphere given by Center and Radius.
        /// Relative maps that local space into the prefab root's space.
        /// </summary>
        private sealed class Shape
        {
            internal Bounds Box;
            internal Matrix4x4 Relative;
            internal bool Sphere;
            internal Vector3 Center;
            internal float Radius;
        }
        /// <summary>
        /// Collects every collider and renderer, including inactive ones. Unsupported collider
        /// types, meshless mesh colliders, non-finite values, or a prefab with nothing measurable
        /// all throw. Shapes with zero size are skipped.
        /// </summary>
        private static List<Shape> Shapes(GameObject prefab)
        {
            var result = new List<Shape>();
            Matrix4x4 rootInv = prefab.transform.worldToLocalMatrix;
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Multiplying the root's inverse by the child's world matrix gives a child-to-root
                // transform, so where the prefab sits in the world cancels out.
                var s = new Shape {Relative = rootInv * col.transform.localToWorldMatrix};
                BoxCollider box = col as BoxCollider;
                MeshCollider mesh = col as MeshCollider;
                SphereCollider sphere = col as SphereCollider;
                CapsuleCollider cap = col as CapsuleCollider;
                if (box) s.Box = new Bounds(box.center, box.size);
                else if (mesh)
                {
                    if (!mesh.sharedMesh) throw new InvalidOperationException("Unmeasurable mesh collider in " + prefab.name);
                    s.Box = mesh.sharedMesh.bounds;
                }
                else if (sphere) { s.Sphere = true; s.Center = sphere.center; s.Radius = sphere.radius; }
                else if (cap) { s.Sphere = true; s.Center = cap.center; s.Radius = Mathf.Max(cap.radius, cap.height * .5f); }
                else throw new InvalidOperationException("Unsupported native collider type " + col.GetType().Name + " in " + prefab.name);
                if (s.Sphere)
                {
                    if (!Finite(s.Center) || !Finite(s.Radius) || s.Radius < 0f) throw new InvalidOperationException("Invalid round collider in " + prefab.name);
                    if (s.Radius > 0f) result.Add(s);
                }
                else
                {
                    if (!Finite(s.Box)) throw new InvalidOperationException("Invalid collider bounds in " + prefab.name);
                    // A box is dropped only when all three sizes are zero, so flat boxes still
                    // count.
                    if (s.Box.size.sqrMagnitude > 0f) result.Add(s);
                }
            }
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Bounds b = r.localBounds;
                if (!Finite(b)) throw new InvalidOperationException("Unmeasurable renderer in " + prefab.name);
                // Empty renderer bounds are skipped quietly, unlike non-finite ones.
                if (b.size.sqrMagnitude <= 0f) continue;
                result.Add(new Shape {Box = b, Relative = rootInv * r.transform.localToWorldMatrix});
            }
            if (result.Count == 0) throw new InvalidOperationException("No measurable collider/renderer in " + prefab.name);
            return result;
        }

        /// <summary>
        /// The first point seeds zero-size bounds at itself. Encapsulating into a default Bounds
        /// would wrongly pull in the origin.
        /// </summary>
        private static void Enclose(ref Bounds result, ref bool any, Vector3 point)
        {
            if (!Finite(point)) throw new InvalidOperationException("Non-finite transformed Hel bounds");
            if (!any) { result = new Bounds(point, Vector3.zero); any = true; return; }
            result.Encapsulate(point);
        }

        /// Footprint of the parts not yet present for the realm at the given
        /// anchor, expanded by the protection margin. Parts that already exist
        /// must match the blueprint.
        internal static Bounds PendingFootprint(int realm, Vector3 anchor)
        {
            // Besides a current measurement, this needs the per-part bounds, the stored-id lookup
            // and the ZDO manager.
            if (!MeasurementCurrent() || measuredParts == null || ExistingPart == null || ZDOMan.instance == null)
                throw new InvalidOperationException("Native pending-part measurement/index unavailable");
            var result = new Bounds(); bool any = false; int measured = 0;
            foreach (Part p in Read())
            {
                ZDO d = ZDOMan.instance.GetZDO(ExistingPart(realm, p.Index));
                if (d != null)
                {
                    // Existing parts are validated rather than reserved again.
                    if (!MatchesPart(d, p.Index, anchor))
                        throw new InvalidOperationException("Existing geometry conflicts with additive upgrade");
                    continue;
                }
                // Bounds is a struct, so shifting this copy to the anchor leaves the cached
                // per-part bounds untouched.
                Bounds b = measuredParts[p.Index]; b.center += anchor;
                // Enclosing both corners of each axis-aligned box covers the whole box.
                Enclose(ref result, ref any, b.min); Enclose(ref result, ref any, b.max); measured++;
            }
            // When every part already exists, the whole arena's local bounds are used so that the
            // result is never empty.
            if (!any) { result = LocalBounds; result.center += anchor; }
            result.Expand(ProtectionMargin * 2f);
            return result;
        }

        /// <summary>
        /// Scans every loaded network object inside the work footprint. It returns true, with a
        /// warning, at the first personal object, player, container, ship or item drop. The realm's
        /// own current-version parts and free-swimming non-personal fish are passed over, and any
        /// other object is ignored.
        /// </summary>
        private static bool Protected(Job j)
        {
            Bounds b = j.WorkFootprint;
            foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (!v || !v.IsValid() || !b.Contains(v.transform.position)) continue;
                ZDO d = v.GetZDO();
                if (d.GetInt(RegionTag,0) == j.Realm && d.GetInt(VersionTag,0) == Version && d.GetInt(PartTag,0) > 0) continue;
                Fish fish = v.GetComponent<Fish>();
                if (fish && !fish.IsHooked() && !fish.IsOutOfWater() && !Personal(d)) continue;
                if (Personal(d) || v.GetComponent<Player>() || v.GetComponent<Container>() || v.GetComponent<Ship>() || v.GetComponent<ItemDrop>())
                { Debug.LogWarning("Hel protected native object: " + v.name + " at=" + v.transform.position); return true; }
            }
            return false;
        }

        /// <summary>
        /// One object a job created. WearEnabled holds its wear component's original enabled state
        /// so that Build can restore it.
        /// </summary>
        private sealed class Created
        {
            internal ZDOID Id;
            internal GameObject Object;
            internal WearNTear Wear;
            internal bool WearEnabled;
        }
        /// <summary>
        /// State for one build. Token is a random transaction id compared against TransactionTag in
        /// Rollback, and New lists created objects, which are the only rollback candidates.
        /// </summary>
        private sealed class Job
        {
            internal int Realm, Token;
            internal long World;
            internal Vector3 Anchor;
            internal bool Locked, Committed;
            internal ZNetScene Scene;
            internal Func<int, int, ZDOID> Lookup;
            internal Action<ZDO> Note;
            internal Func<int, Bounds, bool> Clear;
            internal Bounds Footprint, WorkFootprint;
            internal List<Vector2s> Zones;
            internal List<Created> New = new List<Created>();
            internal Dictionary<int, ZDOID> Existing = new Dictionary<int, ZDOID>();
            internal Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Off the main thread this reports false at once. Otherwise it advances Run manually,
        /// because C# forbids yield return inside a try that has a catch. A throwing step is logged
        /// and ends the coroutine, and the finally block then rolls back.
        /// </summary>
        public static IEnumerator Build(int realm, Vector3 anchor, Action<bool> complete)
        {
            if (!OnMainThread) { if (complete != null) complete(false); yield break; }
            // Random.Range with int bounds excludes the maximum, so the token is 1 to
            // int.MaxValue-1. It is never 0, the value Rollback reads from an untagged ZDO.
            Job job = new Job {Realm = realm, Anchor = anchor, Clear = FootprintClear, Token = UnityEngine.Random.Range(1, int.MaxValue),
                Lookup = ExistingPart, Note = NotePart};
            IEnumerator run = Run(job);
            try
            {
                while (true)
                {
                    bool next = false; object value = null; Exception error = null;
                    try { next = run.MoveNext(); if (next) value = run.Current; }
                    catch (Exception ex) { error = ex; }
                    if (error != null) { Debug.LogError("HEL ARENA refused/rolled back: " + error); yield break; }
                    if (!next) yield break;
                    yield return value;
                }
            }
            finally
            {
                IDisposable disposable = run as IDisposable;
                // Disposing first runs the inner job's own finally blocks before any rollback.
                if (disposable != null) disposable.Dispose();
                // The nested try ensures that wear components are restored, the lock is released
                // and complete is called even if Rollback throws.
                try { if (!job.Committed) Rollback(job); }
                finally {
                    // This covers committed builds too. Wear components whose objects were
                    // destroyed are skipped by Unity's null check.
                    foreach (Created c in job.New) if (c.Wear) c.Wear.enabled = c.WearEnabled;
                    if (job.Locked) busy.Remove(job.Realm);
                    if (complete != null) complete(job.Committed);
                }
            }
        }

        private sealed class MeasureJob { internal bool Success; internal Bounds Bounds; }
        /// <summary>
        /// Requires a server in a real world, not the menu, with the same world id and ZNetScene
        /// the job recorded. This keeps rollback away from another session's objects.
        /// </summary>
        private static bool SameWorld(Job j)
        {
            return ZNet.instance && ZNet.instance.IsServer() &&
                WorldGenerator.instance != null && WorldGenerator.instance.m_world != null &&
                !WorldGenerator.instance.m_world.m_menu &&
                ZNet.instance.GetWorldUID() == j.World && ZNetScene.instance == j.Scene && ZDOMan.instance != null;
        }
        /// <summary>
        /// A ZDO counts as personal if it has a creator, a player id or an ally owner, is tamed or
        /// planted, or holds items.
        /// </summary>
        private static bool Personal(ZDO d)
        {
            return d.GetLong("creator", 0L) != 0L || d.GetLong("playerID", 0L) != 0L ||
                d.GetLong("vr_ally_owner", 0L) != 0L || d.GetBool("tamed", false) ||
                d.GetBool("planted", false) || !string.IsNullOrEmpty(d.GetString("items", ""));
        }
        private static bool Tagged(ZDO d, int realm, int index)
        {
            return d != null && d.GetInt(RegionTag,0) == realm && d.GetInt(VersionTag,0) == Version &&
                d.GetInt(PartTag,0) == index;
        }
        /// <summary>
        /// Returns null when no stored object exists. Otherwise the object must carry this realm,
        /// version and index, have the right prefab, lie within 0.1 units of its authored position,
        /// match the rotation, and have a scale within 0.01 of the authored scale. Any mismatch
        /// throws with diagnostics.
        /// </summary>
        private static ZDO Existing(Job j, Part p)
        {
            ZDOID id = j.Lookup(j.Realm, p.Index);
            ZDO d = ZDOMan.instance.GetZDO(id);
            if (d == null) return null;
            if (!Tagged(d,j.Realm,p.Index) || d.GetPrefab() != StringExtensionMethods.GetStableHashCode(p.Id) ||
                (d.GetPosition()-(j.Anchor+p.Position)).sqrMagnitude > .01f || !RotationMatches(d.GetRotation(),p) ||
                (d.GetVec3(ZDOVars.s_scaleHash, Vector3.one)-p.Scale).sqrMagnitude > .0001f)
                throw new InvalidOperationException("Existing Hel part conflicts with blueprint: " + p.Index +
                    " actual=" + d.GetPosition() + " expected=" + (j.Anchor + p.Position) +
                    " rotationError=" + Quaternion.Angle(d.GetRotation(),p.Rotation) +
                    " scale=" + d.GetVec3(ZDOVars.s_scaleHash, Vector3.one));
            return d;
        }
        /// <summary>
        /// Derives the anchor from each retained ZDO as its position minus the authored offset.
        /// Every derived anchor must lie within 0.1 of proposed in x and z, with y left free, and
        /// all must agree within 0.1 units. For example, proposed (100,30,200) and offset (5,2,-3)
        /// at (105.05,40,197) give (100.05,38,200), which is accepted. With no retained parts, this
        /// returns false and leaves recovered equal to proposed.
        /// </summary>
        internal static bool RecoverAnchor(int realm, Vector3 proposed, out Vector3 recovered)
        {
            recovered = proposed; bool any = false;
            if (byOriginalIndex == null) { byOriginalIndex = new Dictionary<int,Part>();
                // Dictionary.Add throws if the blueprint repeats an index.
                foreach (Part q in Read()) byOriginalIndex.Add(q.Index,q); }
            foreach (ZDO d in RealmHelArenaIndex.ForArena(realm))
            {
                Part p; if (!byOriginalIndex.TryGetValue(d.GetInt(PartTag,0), out p)) throw new InvalidOperationException("Unknown retained arena part");
                Vector3 c = d.GetPosition() - p.Position;
                // Since c comes from this ZDO's own position, this mainly checks the prefab,
                // version, rotation and scale.
                if (!MatchesPart(d,p.Index,c)) throw new InvalidOperationException("Retained arena part differs from authored transform: part=" + p.Index + " rotationError=" + Quaternion.Angle(d.GetRotation(),p.Rotation) + " scale=" + d.GetVec3(ZDOVars.s_scaleHash, Vector3.one) + " expectedScale=" + p.Scale);
                if (Mathf.Abs(c.x-proposed.x) > .1f || Mathf.Abs(c.z-proposed.z) > .1f)
                    throw new InvalidOperationException("Existing arena belongs to another candidate; retained geometry will not be moved");
                if (any && (c-recovered).sqrMagnitude > .01f)
                    throw new InvalidOperationException("Retained arena parts disagree on original anchor");
                recovered = c; any = true;
            }
            return any;
        }
        /// <summary>
        /// Returns false off the main thread, for null data or for an unknown index. The realm tag
        /// is not checked here, so the caller chooses the realm through the ZDO it passes.
        /// </summary>
        public static bool MatchesPart(ZDO data, int originalPartIndex, Vector3 anchor)
        {
            if (!OnMainThread || data == null) return false;
            if (byOriginalIndex == null) { byOriginalIndex = new Dictionary<int,Part>(); foreach (Part q in Read()) byOriginalIndex.Add(q.Index,q); }
            Part p; if (!byOriginalIndex.TryGetValue(originalPartIndex,out p)) return false;
            return data.GetInt(VersionTag,0) == Version && data.GetInt(PartTag,0) == originalPartIndex &&
                data.GetPrefab() == StringExtensionMethods.GetStableHashCode(p.Id) &&
                (data.GetPosition()-(anchor+p.Position)).sqrMagnitude <= .01f && RotationMatches(data.GetRotation(),p) &&
                (data.GetVec3(ZDOVars.s_scaleHash, Vector3.one)-p.Scale).sqrMagnitude <= .0001f;
        }
        // Accepts rotations that differ from the authored one only by the
        // precision lost in the saved small-rotation format.
        private static bool RotationMatches(Quaternion actual, Part p)
        {
            // A direct match within 0.1 degrees skips building the cache.
            if (Quaternion.Angle(actual, p.Rotation) <= .1f) return true;
            if (p.SavedRotations == null)
            {
                // Round-trip the authored rotation, nudged slightly on each axis,
                // through the saved format.
                p.SavedRotations = new List<Quaternion>();
                // Both Euler forms are tried with eight sign combinations of a 0.001 degree nudge
                // per axis, giving 16 candidates. The nudges probe both sides of each value in
                // case the saved format rounds either way. Mathf.Repeat wraps a value such as
                // -0.001 to 359.999.
                foreach (Vector3 e in new[]{p.Rotation.eulerAngles, p.Rotation.normalized.eulerAngles}) for(int ex=-1;ex<=1;ex+=2) for(int ey=-1;ey<=1;ey+=2) for(int ez=-1;ez<=1;ez+=2)
                {
                    var z = new ZPackage();
                    z.WriteSmallRotation(new Vector3(Mathf.Repeat(e.x+ex*.001f,360f),Mathf.Repeat(e.y+ey*.001f,360f),Mathf.Repeat(e.z+ez*.001f,360f)));
                    // SetPos(0) rewinds the package so the rotation just written is read back.
                    z.SetPos(0); p.SavedRotations.Add(Quaternion.Euler(z.ReadSmallRotation()));
                }
            }
            foreach (Quaternion q in p.SavedRotations) if (Quaternion.Angle(actual,q) <= .1f) return true;
            return false;
        }

        /// <summary>
        /// Turns off spawn components on the object and all of its children, including inactive
        /// ones.
        /// </summary>
        private static void DisableSpawns(GameObject go)
        {
            foreach (SpawnArea a in go.GetComponentsInChildren<SpawnArea>(true)) a.enabled = false;
            foreach (CreatureSpawner c in go.GetComponentsInChildren<CreatureSpawner>(true)) c.enabled = false;
        }
        private static bool Loaded(Job j)
        {
            // Reports not loaded until the job's zone list is set, then requires every listed zone
            // to be loaded.
            if (j.Zones == null) return false;
            foreach (Vector2s z in j.Zones) if (!ZoneSystem.instance.IsZoneLoaded(z)) return false;
            return true;
        }
        /// <summary>
        /// Looks only at objects this job created. A created object whose ZDO is already gone only
        /// has its leftover GameObject destroyed.
        /// </summary>
        private static void Rollback(Job j)
        {
            int removed = 0, kept = 0;
            if (j.Scene == null || !SameWorld(j)) return;
            foreach (Created c in j.New)
            {
                ZDO d = ZDOMan.instance.GetZDO(c.Id);
                if (d == null) { if (c.Object) UnityEngine.Object.Destroy(c.Object); continue; }
                GameObject authoritative = j.Scene.GetPrefab(d.GetPrefab());
                // An object is kept unless it still carries this realm, version and token, is not
                // personal, and its prefab resolves to one without a container, ship, item drop or
                // character component.
                if (d.GetInt(RegionTag,0)!=j.Realm || d.GetInt(VersionTag,0)!=Version || d.GetInt(TransactionTag,0)!=j.Token ||
                    Personal(d) || !authoritative || authoritative.GetComponent<Container>() || authoritative.GetComponent<Ship>() || authoritative.GetComponent<ItemDrop>() || authoritative.GetComponent<Character>()) { kept++; continue; }
                // Claims ownership first so that this peer is the owner issuing the destroy.
                d.SetOwner(ZNet.GetUID()); ZDOMan.instance.DestroyZDO(d); removed++;
            }
            Debug.Log("HEL ARENA ROLLBACK realm="+j.Realm+" removedNewGeometry="+removed+" retainedPersonalOrContainer="+kept+"; no pre-existing parts touched");
        }
    }
}
