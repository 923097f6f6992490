/*
 * Builds a fixed set of arena parts into a loaded server world from a coroutine, and measures
 * their combined native footprint. Run validates the job and the world, claims the realm in busy,
 * then preloads prefabs while waiting for each part's zone. It calls MeasureBounds, grows the
 * result into a zone rectangle and waits for all of those zones. After the job's Clear callback
 * approves, it adopts or instantiates every part, tags the new ZDOs and verifies the full set, and
 * saves the world only when something was created. MeasureBounds wraps Measure so failures end in
 * a callback, and Measure caches its result in the shared measured* fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ValhallaRealms {
/// Coroutine-safe part of the bespoke Hel arena: prefab pre-load, footprint
/// measuring, persistent exact-once instantiation, part tagging,
/// and world-save commit.
public static partial class RealmHelArenaGeometry {
  /// <summary>
  /// Because this is an iterator, none of these checks run until the first MoveNext, so the
  /// exceptions surface in whatever drives the coroutine.
  /// </summary>
  private static IEnumerator Run(Job j) {
    if (j.Lookup == null || j.Note == null || j.Clear == null)
      throw new InvalidOperationException(
          "Hel ExistingPart/NotePart/FootprintClear callbacks are mandatory; complete shared indices required");
    // The anchor is added to every part position and to the footprint bounds, so each component
    // must be finite; realm numbers start at 1.
    if (j.Realm < 1 || float.IsNaN(j.Anchor.x) || float.IsNaN(j.Anchor.y) ||
        float.IsNaN(j.Anchor.z) || float.IsInfinity(j.Anchor.x) ||
        float.IsInfinity(j.Anchor.y) || float.IsInfinity(j.Anchor.z))
      throw new InvalidOperationException("Invalid caller-supplied arena anchor/realm");
    if (!ZNet.instance || !ZNet.instance.IsServer() ||
        !ZNetScene.instance || !ZoneSystem.instance ||
        WorldGenerator.instance == null ||
        WorldGenerator.instance.m_world == null ||
        WorldGenerator.instance.m_world.m_menu ||
        ZDOMan.instance == null)
      throw new InvalidOperationException("Arena requires a loaded native server world");
    j.World = ZNet.instance.GetWorldUID();
    j.Scene = ZNetScene.instance;
    // A false return from busy.Add means a build for this realm is already active, and this call
    // throws before setting Locked.
    if (!busy.Add(j.Realm))
      throw new InvalidOperationException(
          "Arena build already active for realm " + j.Realm);
    j.Locked = true;
    Stopwatch sw = Stopwatch.StartNew();
    // Wait only for the approximate footprint zones; the full native
    // shape/AABB census is deferred to MeasureBounds.
    foreach (Part p in Read()) {
      if (!SameWorld(j))
        throw new InvalidOperationException("Arena world changed during preflight");
      GameObject prefab;
      if (!j.Prefabs.TryGetValue(p.Id, out prefab)) {
        prefab = j.Scene.GetPrefab(p.Id);
        // Only networked prefabs are accepted, and characters, ships and item drops are refused as
        // arena geometry.
        if (!prefab || !prefab.GetComponent<ZNetView>() ||
            prefab.GetComponent<Character>() ||
            prefab.GetComponent<Ship>() ||
            prefab.GetComponent<ItemDrop>())
          throw new InvalidOperationException(
              "Missing/non-geometric native prefab: " + p.Id);
        j.Prefabs[p.Id] = prefab;
      }
      // Unscaled time keeps the 30 second limit independent of Time.timeScale; the limit applies
      // to each part separately.
      float deadline = Time.unscaledTime + 30f;
      while (!ZoneSystem.instance.IsZoneLoaded(j.Anchor + p.Position)) {
        if (!SameWorld(j) || Time.unscaledTime >= deadline)
          throw new InvalidOperationException(
              "Hel footprint zone load timeout for part " + p.Index);
        yield return null;
      }
      ZDO z = Existing(j, p);
      if (z != null) j.Existing[p.Index] = z.m_uid;
      // Time-slicing: once about 2 ms of work has run since the last restart, yield one frame and
      // restart the stopwatch.
      if (sw.ElapsedMilliseconds >= 2) {
        yield return null;
        sw.Restart();
      }
    }
    bool measured = false;
    // The bounds argument is ignored here; MeasureBounds reports only success, and Run then reads
    // LocalBounds.
    yield return MeasureBounds((ok, bounds) => measured = ok);
    if (!measured) throw new InvalidOperationException(
        "Native geometry footprint cannot be measured");
    if (float.IsNaN(ProtectionMargin) || float.IsInfinity(ProtectionMargin) ||
        ProtectionMargin < 0f)
      throw new InvalidOperationException("Invalid arena protection margin");
    j.Footprint = LocalBounds;
    j.Footprint.center += j.Anchor;
    // Expand grows the size by the given amount, so each face moves out by one margin; a margin of
    // 5 adds 10 to every axis.
    j.Footprint.Expand(ProtectionMargin * 2f);
    j.Zones = new List<Vector2s>();
    Vector2s first = ZoneSystem.GetZone(j.Footprint.min);
    Vector2s last = ZoneSystem.GetZone(j.Footprint.max);
    // The zone rectangle is counted in long to avoid int overflow; first (-2,-3) and last (3,4)
    // give 6 × 8 = 48 zones, far below the 4096 cap.
    if (((long)last.x - first.x + 1) * ((long)last.y - first.y + 1) > 4096)
      throw new InvalidOperationException(
          "Arena footprint exceeds bounded zone preflight");
    for (int x = first.x; x <= last.x; x++)
      for (int y = first.y; y <= last.y; y++) {
        Vector2s z = new Vector2s(x, y);
        float deadline = Time.unscaledTime + 30f;
        while (!ZoneSystem.instance.IsZoneLoaded(z)) {
          if (!SameWorld(j) || Time.unscaledTime >= deadline)
            throw new InvalidOperationException(
                "A full-footprint arena zone load timed out");
          yield return null;
        }
        j.Zones.Add(z);
        if (sw.ElapsedMilliseconds >= 2) {
          yield return null;
          sw.Restart();
        }
      }
    // The footprint handed to Clear comes from PendingFootprint for this realm and anchor, and the
    // same value is checked again just before commit.
    j.WorkFootprint = PendingFootprint(j.Realm, j.Anchor);
    if (!j.Clear(j.Realm, j.WorkFootprint))
      throw new InvalidOperationException(
          "Hel new-part footprint approval: " + RealmPlacementAudit.ArenaFailure);
    if (Protected(j))
      throw new InvalidOperationException("Hel full footprint contains protected native object");
    if (!Loaded(j))
      throw new InvalidOperationException("Hel full footprint zone became unloaded");
    // Build from the geometry census; already-tagged ZDOs are adopted
    // instead of duplicated.
    foreach (Part p in Read()) {
      if (!SameWorld(j) || !ZoneSystem.instance.IsZoneLoaded(j.Anchor + p.Position))
        throw new InvalidOperationException("Arena world/zone became unavailable");
      ZDO z = Existing(j, p);
      if (z != null) {
        j.Existing[p.Index] = z.m_uid;
        if (sw.ElapsedMilliseconds >= 2) {
          yield return null;
          sw.Restart();
        }
        continue;
      }
      // The first pass cached every part Id or threw, so this lookup finds a prefab.
      GameObject prefab = j.Prefabs[p.Id];
      GameObject g = UnityEngine.Object.Instantiate(
          prefab, j.Anchor + p.Position, p.Rotation);
      // The Created entry joins j.New right after Instantiate, before the ZNetView check, so a
      // later throw still leaves the object recorded on the job.
      Created c = new Created { Object = g };
      j.New.Add(c);
      DisableSpawns(g);
      ZNetView v = g.GetComponent<ZNetView>();
      if (!v || !v.IsValid())
        throw new InvalidOperationException(
            "Native ZNetView failed for Hel part " + p.Index);
      ZDO d = v.GetZDO();
      c.Id = d.m_uid;
      // Each new ZDO is made persistent and tagged with realm, version, part index and the job
      // token; a personal ZDO aborts the build.
      d.Persistent = true;
      d.Set(RegionTag, j.Realm);
      d.Set(VersionTag, Version);
      d.Set(PartTag, p.Index);
      d.Set(TransactionTag, j.Token);
      if (Personal(d))
        throw new InvalidOperationException(
            "New Hel geometry unexpectedly personal: " + p.Index);
      c.Wear = g.GetComponent<WearNTear>();
      // WearNTear is switched off during the build and its prior enabled state is kept, to be
      // restored only after the whole set is verified.
      if (c.Wear) { c.WearEnabled = c.Wear.enabled; c.Wear.enabled = false; }
      // Scale is written to the ZDO and applied locally with initial-scale sync on, so the stored
      // scale matches the instance.
      v.m_syncInitialScale = true;
      d.Set(ZDOVars.s_scaleHash, p.Scale);
      v.SetLocalScale(p.Scale);
      j.Note(d);
      j.Existing[p.Index] = d.m_uid;
      if (sw.ElapsedMilliseconds >= 2) {
        yield return null;
        sw.Restart();
      }
    }
    // Approval, protection and zone loading are all checked again, because creating parts took
    // several frames.
    if (!SameWorld(j) || !j.Clear(j.Realm, j.WorkFootprint) || Protected(j) ||
        !Loaded(j))
      throw new InvalidOperationException(
          "Arena validation changed before commit");
    // Every part index must resolve to a ZDO tagged for this realm and index, whose prefab hash
    // equals the stable hash of the expected Id.
    foreach (Part p in Read()) {
      ZDO z = ZDOMan.instance.GetZDO(j.Existing[p.Index]);
      if (!Tagged(z, j.Realm, p.Index) ||
          z.GetPrefab() != p.Id.GetStableHashCode())
        throw new InvalidOperationException(
            "Hel part missing before commit " + p.Index);
    }
    foreach (Created c in j.New)
      if (c.Wear) c.Wear.enabled = c.WearEnabled;
    // A fully tagged existing set is adopted as is, without a world save.
    if (j.New.Count == 0) {
      j.Committed = true;
      UnityEngine.Debug.Log(
          "HEL ARENA existing geometry verified: realm=" + j.Realm +
          " parts=" + ExpectedPartCount + "; no world save needed");
    } else {
      // Waits for any save already running, starts one, then waits for it; each wait has its own
      // 90 second limit, and the world must stay the same throughout.
      float saveDeadline = Time.unscaledTime + 90f;
      while (ZNet.instance.IsSaving()) {
        if (!SameWorld(j) || Time.unscaledTime > saveDeadline)
          throw new InvalidOperationException("Arena pre-save wait failed");
        yield return null;
      }
      ZNet.instance.Save(true, false, false);
      saveDeadline = Time.unscaledTime + 90f;
      while (ZNet.instance.IsSaving()) {
        if (!SameWorld(j) || Time.unscaledTime > saveDeadline)
          throw new InvalidOperationException("Arena save did not finish");
        yield return null;
      }
      if (!SameWorld(j))
        throw new InvalidOperationException("Arena world changed while saving");
      // Committed is set only after the save finishes in the same world.
      j.Committed = true;
      UnityEngine.Debug.Log(
          "HEL ARENA COMMITTED realm=" + j.Realm + " version=" + Version +
          " parts=" + ExpectedPartCount + " new=" + j.New.Count +
          "; genuine Death Mountain-Hel plus Valhalla outdoor court; native physics QA still required");
    }
  }

  /// Native scene access must occur on the ordinary Unity/server thread.
  /// Transform every relative native renderer/collider by the same candidate
  /// translation/rotation/scale; a round collider is enclosed conservatively
  /// with its world transform.
  public static IEnumerator MeasureBounds(Action<bool, Bounds> complete) {
    // Off the main thread the callback gets false with default bounds, and the coroutine ends
    // without yielding.
    if (!OnMainThread) {
      if (complete != null) complete(false, default(Bounds));
      yield break;
    }
    MeasureJob j = new MeasureJob();
    IEnumerator e = RealmHelArenaGeometry.Measure(j);
    // C# does not allow a yield inside a try that has a catch, so each MoveNext is wrapped alone;
    // an exception from Measure is logged and ends the loop instead of propagating.
    try {
      while (true) {
        bool more = false;
        object current = null;
        Exception error = null;
        try {
          more = e.MoveNext();
          if (more) current = e.Current;
        } catch (Exception ex) {
          error = ex;
        }
        if (error != null) {
          UnityEngine.Debug.LogError(
              "HEL FOOTPRINT refused: " + error.Message);
          break;
        }
        if (!more) break;
        yield return current;
      }
    } finally {
      IDisposable d = e as IDisposable;
      if (d != null) d.Dispose();
      if (complete != null) complete(j.Success, j.Bounds);
    }
  }

  private static IEnumerator Measure(MeasureJob job) {
      if (!OnMainThread || !ZNetScene.instance)
        throw new InvalidOperationException(
            "Hel bounds measurement requires native Unity main thread and scene");
      // A current cached measurement is reused without touching the scene.
      if (MeasurementCurrent()) {
        job.Bounds = measuredBounds;
        job.Success = true;
        yield break;
      }
      ZNetScene scene = ZNetScene.instance;
      Dictionary<string, GameObject> prefabs =
          new Dictionary<string, GameObject>(StringComparer.Ordinal);
      // Shapes are cached per prefab Id, so a prefab used by many parts is analysed once.
      Dictionary<string, List<Shape>> shapes =
          new Dictionary<string, List<Shape>>(StringComparer.Ordinal);
      Stopwatch sw = Stopwatch.StartNew();
      bool any = false;
      Bounds whole = default(Bounds);
      int count = 0;
      Dictionary<int, Bounds> partBounds = new Dictionary<int, Bounds>();
      foreach (Part p in Read()) {
        if (!OnMainThread || scene != ZNetScene.instance)
          throw new InvalidOperationException(
              "Scene changed during Hel footprint measurement");
        List<Shape> prefabShapes;
        if (!shapes.TryGetValue(p.Id, out prefabShapes)) {
          GameObject prefab = scene.GetPrefab(p.Id);
          if (!prefab || !prefab.GetComponent<ZNetView>())
            throw new InvalidOperationException(
                "Missing native footprint prefab " + p.Id);
          prefabs[p.Id] = prefab;
          prefabShapes = Shapes(prefab);
          shapes[p.Id] = prefabShapes;
        }
        // Each shape is placed by the part's TRS times the shape's own relative matrix.
        Matrix4x4 map = Matrix4x4.TRS(p.Position, p.Rotation, p.Scale);
        Bounds eachPart = default(Bounds);
        bool anyPart = false;
        foreach (Shape s in prefabShapes) {
          Matrix4x4 world = map * s.Relative;
          if (s.Sphere) {
            Vector3 center = world.MultiplyPoint3x4(s.Center);
            // Summing the squares of all nine linear entries gives a value at least as large as
            // the biggest axis scale, so the radius only grows; with uniform scale 2 the sum is
            // 12, and radius 1 becomes about 3.46 instead of 2.
            float axisScale = 0f;
            for (int column = 0; column < 3; column++)
              for (int row = 0; row < 3; row++)
                axisScale += world[row, column] * world[row, column];
            float radius = s.Radius * Mathf.Sqrt(axisScale);
            Vector3 extent = Vector3.one * radius;
            Enclose(ref eachPart, ref anyPart, center - extent);
            Enclose(ref eachPart, ref anyPart, center + extent);
          } else {
            // A box is bounded by transforming its eight corners, which stays exact under rotation
            // and scale.
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2)
              for (int z = -1; z <= 1; z += 2)
                Enclose(ref eachPart, ref anyPart, world.MultiplyPoint3x4(
                    s.Box.center + Vector3.Scale(s.Box.extents,
                        new Vector3(x, y, z))));
          }
          count++;
        }
        // A part whose prefab yields no shapes makes the whole measurement fail.
        if (!anyPart) throw new InvalidOperationException(
            "Empty native part footprint");
        // Dictionary.Add throws on a repeated part Index.
        partBounds.Add(p.Index, eachPart);
        Enclose(ref whole, ref any, eachPart.min);
        Enclose(ref whole, ref any, eachPart.max);
        if (sw.ElapsedMilliseconds >= 2) {
          yield return null;
          sw.Restart();
        }
      }
      // The footprint must be finite with positive width on x and z; height may be zero.
      if (!any || !Finite(whole) || whole.size.x <= 0f || whole.size.z <= 0f)
        throw new InvalidOperationException(
            "Empty/invalid native Hel footprint");
      // The shared cache is written only after a full successful pass, so a failed measurement
      // leaves the earlier cache as it was.
      measuredScene = scene;
      measuredPrefabs = prefabs;
      measuredParts = partBounds;
      measuredBounds = whole;
      measuredReady = true;
      job.Bounds = whole;
      job.Success = true;
      UnityEngine.Debug.Log("HEL FOOTPRINT MEASURED nativeParts=" +
          ExpectedPartCount + " prefabs=" + prefabs.Count +
          " shapes=" + count + " bounds=" + whole +
          "; includes scaled/rotated renderer and collider extents, " +
          "conservative round-collider envelopes; no terrain-thread calls");
  }
}
}
