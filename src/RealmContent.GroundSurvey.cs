/*
 * Finds and builds a persistent ground arena on the dry mainland of region 1, running as a
 * time-sliced coroutine. GroundSurveyCandidates produces a seeded, repeatable list of points in
 * rings around the region centre. GroundPrepare indexes existing arena parts and protected
 * objects, tests candidates against a chain of distance, dryness, footprint and audit filters, and
 * then builds or revalidates the layout. The candidate enumerator and GroundPrepare share the
 * gfDryReason field, so each candidate is judged before the enumerator resumes and decides whether
 * to search the lattice around that point. Selection, retirement and build state persist through
 * the gf* flags and GroundSave, so a later run resumes at the first unfinished stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using System.Linq;
using Debug = UnityEngine.Debug;

namespace ValhallaRealms
{
    // Deterministic dry-mainland Necronnir rings.
    public sealed partial class RealmContent : MonoBehaviour
    {
        /// <summary>
        /// Lazily yields candidate points for the arena centre. The order depends only on the world
        /// value and the world seed, so a rerun on the same world visits the same points in the
        /// same order.
        /// </summary>
        private IEnumerable<Vector3> GroundSurveyCandidates()
        {
            // Holds centimetre-rounded x:z keys so that no point is yielded twice, whether it
            // comes from a ring or from a lattice offset.
            HashSet<string> seenKeys = new HashSet<string>();
            float ox = (float)RealmTerrain.CenterX(1), oz = (float)RealmTerrain.CenterZ(1);
            // Mixing both halves of the 64-bit world value with the world seed and a fixed
            // constant keeps the shuffle deterministic per world.
            System.Random rng = new System.Random(unchecked((int)(world ^ (world >> 32)) ^
                WorldGenerator.instance.m_world.m_seed ^ 0x4E454352));
            // Eleven rings (0 to 10) and 48 angular slots are shuffled in place with a
            // Fisher-Yates pass, so the search does not favour the inner rings or one compass
            // direction.
            int[] rings = new int[11]; int[] angles = new int[48];
            for (int i = 0; i < rings.Length; i++) rings[i] = i;
            for (int i = 0; i < angles.Length; i++) angles[i] = i;
            for (int i = rings.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1); int t = rings[i]; rings[i] = rings[j]; rings[j] = t;
            }
            for (int i = angles.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1); int t = angles[i]; angles[i] = angles[j]; angles[j] = t;
            }
            // A single random rotation is shared by every slot, so the 48 directions stay evenly
            // spaced at 7.5 degrees apart.
            float seedAngle = (float)(rng.NextDouble() * Math.PI * 2d);
            foreach (int ring in rings)
                foreach (int slot in angles)
                {
                    // Example: slot 12 gives 12·π/24 = π/2, a quarter turn past seedAngle, and
                    // ring 3 gives a radius of 480, so the point lies 480 units from the centre at
                    // that heading.
                    float angle = slot * Mathf.PI / 24f + seedAngle;
                    // Ring 0 has a radius of 0, so all 48 of its slots land on the centre point,
                    // and the key check passes only the first of them.
                    float radius = ring * 160f;
                    Vector3 candidate = new Vector3(
                        ox + Mathf.Sin(angle) * radius, 0f,
                        oz + Mathf.Cos(angle) * radius);
                    string canonical = Mathf.RoundToInt(candidate.x * 100f) + ":" +
                        Mathf.RoundToInt(candidate.z * 100f);
                    // Rounding to hundredths absorbs float noise, so nearly identical positions
                    // count as duplicates.
                    if (!seenKeys.Add(canonical)) continue;
                    // The field is cleared before yielding. The iterator resumes only after the
                    // caller has handled this point, so whatever gfDryReason holds at that moment
                    // describes this candidate.
                    gfDryReason = ""; yield return candidate;
                    // The lattice is searched only when the point left no reason, or when it
                    // failed with one of the two range reasons. Any other dry failure abandons the
                    // neighbourhood.
                    if (gfDryReason != "" && gfDryReason != "court-range" &&
                        gfDryReason != "module-range") continue;

                    // The radius constraint is exact; the coordinate lattice
                    // is deliberately deterministic rather than random.
                    for (int ex = -64; ex <= 64; ex += 32)
                        for (int ez = -64; ez <= 64; ez += 32)
                        {
                            // Offsets of -64 to 64 in steps of 32 form a 5×5 grid, and skipping
                            // the centre leaves up to 24 alternates around the candidate.
                            if (ex == 0 && ez == 0) continue;
                            Vector3 alternate = candidate + new Vector3(ex, 0f, ez);
                            // 2,560,000 is 1600 squared, so alternates farther out than ring 10's
                            // radius are dropped.
                            if (new Vector2(alternate.x - ox,
                                    alternate.z - oz).sqrMagnitude > 2560000f) continue;
                            canonical = Mathf.RoundToInt(alternate.x * 100f) + ":" +
                                Mathf.RoundToInt(alternate.z * 100f);
                            if (!seenKeys.Add(canonical)) continue;
                            gfDryReason = ""; yield return alternate;
                        }
                }
        }

        /// <summary>
        /// Selects, rechecks, retires and builds the arena in stages. expected is the world value
        /// captured by the caller, and the run stops quietly if the world or the ZDO manager
        /// changes while it is suspended.
        /// </summary>
        private IEnumerator GroundPrepare(long expected)
        {
            GroundInvalidate();
            // The stopwatch sets a budget of about 2 ms per frame. Each loop yields and restarts
            // it once the budget is spent.
            ZDOMan manager = ZDOMan.instance; Stopwatch untilYield = Stopwatch.StartNew();
            try
            {
                // A saved selection whose values are not finite raises an exception instead of
                // building at an invalid position.
                if (gfSelected && !GroundConfigFinite())
                    throw new InvalidOperationException("Non-finite saved arena configuration");
                // With nothing built and both selection and building disallowed, there is no work
                // to do.
                if (!gfBuilt && !gfSelectAllowed && !gfBuildAllowed) yield break;

                List<Vector3> protectedPoints = new List<Vector3>();
                // gfParts is rebuilt from scratch on each run, mapping each persistent slot index
                // to the ZDO that currently holds it.
                gfIndexCaptured = true; gfParts.Clear();
                foreach (ZDO obj in GroundObjects())
                {
                    if (world != expected || manager != ZDOMan.instance)
                        yield break;
                    if (obj.GetInt("vr_groundarena", 0) == 1)
                    {
                        int index = obj.GetInt("vr_groundarena_part", 0);
                        // Slot indices must be positive and unique. A zero, a negative value or a
                        // repeated index aborts the run rather than letting two objects claim one
                        // slot.
                        if (index <= 0 || gfParts.ContainsKey(index))
                            throw new InvalidOperationException(
                                "Ground arena duplicate/invalid persistent slot " + index);
                        gfParts.Add(index, obj.m_uid);
                    }
                    if (GroundProtected(obj))
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(obj.GetPrefab());
                        // Protected objects are recorded as obstacles only when their prefab
                        // cannot be found or has no Character component, so protected creatures
                        // are left out.
                        if (!prefab || !prefab.GetComponent<Character>())
                            protectedPoints.Add(obj.GetPosition());
                    }
                    if (untilYield.ElapsedMilliseconds >= 2L) { yield return null; untilYield.Restart(); }
                }

                if (!gfSelected)
                {
                    if (!gfSelectAllowed)
                    {
                        GroundDeploymentReport("SELECTION_DISABLED", false, "No selected candidate");
                        yield break;
                    }
                    // These counters exist only for the NO_FIT report and tally how many
                    // candidates each filter rejected.
                    bool selected = false;
                    int attempted = 0, failedDry = 0;
                    int skipped175 = 0, skipped270 = 0, skipped350 = 0;
                    int failedFootprint = 0, failedDryFootprint = 0, failedAudit = 0;
                    string nearestFailure = ""; float nearest = float.MaxValue;
                    Dictionary<string, int> dryFailures = new Dictionary<string, int>();
                    // The rotation sites for region 1 are fetched once, before the loop, and
                    // reused for every candidate.
                    List<RealmOutposts.RotationSite> rotation =
                        RealmOutposts.CampaignRotationSites(1);
                    // The filters run from cheapest to most expensive, and each candidate is
                    // counted under the first filter that rejects it.
                    foreach (Vector3 raw in GroundSurveyCandidates())
                    {
                        if (selected) break;
                        Vector3 p = raw;
                        float radius = new Vector2(p.x - RealmTerrain.CenterX(1),
                            p.z - RealmTerrain.CenterZ(1)).magnitude;
                        attempted++;
                        if (!GroundDry(p, out float[] dryHeights))
                        {
                            failedDry++;
                            // Dry failures are also grouped by reason, and the failure closest to
                            // the centre is kept with its sample details for diagnosis.
                            dryFailures.TryGetValue(gfDryReason, out int count);
                            dryFailures[gfDryReason] = count + 1;
                            if (radius < nearest)
                            {
                                nearest = radius;
                                nearestFailure = "candidate=" + p + " sample=" + gfDryPoint +
                                    " height=" + gfDryHeight + " candidateRadius=" + radius +
                                    " sampleRadius=" + new Vector2(
                                        gfDryPoint.x - p.x,
                                        gfDryPoint.z - p.z).magnitude +
                                    " range=" + gfDryRange + " reason=" + gfDryReason;
                            }
                            // The budget is checked only on this branch and on the final loop exit
                            // path, so skip branches continue without yielding.
                            if (untilYield.ElapsedMilliseconds >= 2L) { yield return null; untilYield.Restart(); }
                            continue;
                        }
                        bool nearProperty = false;
                        foreach (Vector3 pt in protectedPoints)
                            if (new Vector2(p.x - pt.x, p.z - pt.z).sqrMagnitude <
                                175f * 175f) { nearProperty = true; break; }
                        // The required clearances are 175 units from any protected point, 270 from
                        // any rotation site and 350 from the settlement centre, all measured on
                        // the horizontal plane.
                        if (nearProperty) { skipped175++; continue; }
                        bool nearCamp = false;
                        foreach (RealmOutposts.RotationSite site in rotation)
                            if (new Vector2(p.x - site.Point.x,
                                p.z - site.Point.z).sqrMagnitude < 270f * 270f)
                            { nearCamp = true; break; }
                        if (nearCamp) { skipped270++; continue; }
                        if (new Vector2(p.x - RealmSettlements.Center(1).x,
                            p.z - RealmSettlements.Center(1).z).sqrMagnitude < 350f * 350f)
                        { skipped350++; continue; }
                        // The height is taken only after the point survives the cheap filters,
                        // because the footprint is built at the terrain height.
                        p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
                        Bounds footprint = RealmGroundFinalLayout.NativeFootprint(p, dryHeights);
                        // The 24-unit margin means protected points just outside the native
                        // footprint still reject the candidate.
                        footprint.Expand(24f);
                        bool footprintContainsProperty = false;
                        foreach (Vector3 pt in protectedPoints)
                            if (footprint.Contains(pt)) { footprintContainsProperty = true; break; }
                        if (footprintContainsProperty) { failedFootprint++; continue; }
                        if (!GroundDryFootprint(footprint)) { failedDryFootprint++; continue; }
                        if (!RealmPlacementAudit.ArenaAdditionClear(world, 1, footprint, p))
                        { failedAudit++; continue; }
                        // The spawn point is set 0.25 units above the centre. The choice is saved
                        // and sent before the build stage, so a later run skips selection.
                        gfCenter = p; gfSpawn = p + Vector3.up * .25f;
                        gfHeights = dryHeights;
                        gfSelected = true; gfBuilt = false; GroundSave();
                        GroundSend(0L); selected = true;
                        Debug.Log("Ground Necronnir ring selected: " + gfCenter +
                                  " six original skull blueprints; dry mainland only");
                    }
                    if (!selected)
                    {
                        StringBuilder report = new StringBuilder();
                        report.Append("No dry, unoccupied mainland fit; no protections skipped. attempted=" + attempted +
                            " dryGroundCircle=" + failedDry +
                            " personal175=" + skipped175 +
                            " camp270=" + skipped270 +
                            " settlement350=" + skipped350 +
                            " nativeFootprintPersonal=" + failedFootprint +
                            " dryFootprint=" + failedDryFootprint +
                            " audit=" + failedAudit +
                            " nearestFailure=[" + nearestFailure + "]");
                        foreach (KeyValuePair<string, int> pair in dryFailures)
                            report.Append(" dry." + pair.Key + "=" + pair.Value);
                        GroundDeploymentReport("NO_FIT", false, report.ToString());
                        Debug.LogWarning("Ground final arena: no dry, unoccupied mainland fit found; no ocean fallback");
                        yield break;
                    }
                }

                // A selection saved on an earlier run is rechecked against the current dryness and
                // audit before anything is built at it.
                if (!gfBuilt)
                {
                    Bounds footprint = RealmGroundFinalLayout.NativeFootprint(gfCenter, gfHeights);
                    footprint.Expand(24f);
                    if (!GroundDryFootprint(footprint) ||
                        !RealmPlacementAudit.ArenaAdditionClear(
                            world, 1, footprint, gfCenter))
                    {
                        GroundDeploymentReport("SELECTION_RECHECK_FAILED", false,
                            RealmPlacementAudit.ArenaFailure);
                        yield break;
                    }
                }

                // The candidate is always reported at this point. Building goes on only if
                // deployment is allowed, or if the arena already exists and only needs validating.
                gfCandidateReported = true;
                GroundDeploymentReport("SELECTED_REVIEW_ONLY", true, null);
                if (!GroundDeploymentMayBuild() && !gfBuilt) yield break;

                if (!gfRetired)
                {
                    // Review-only retirement deliberately does not touch the
                    // legacy world-boss progress. A world-boss tenant may live
                    // elsewhere in the ring, but it cannot be replaced or retired
                    // until the controller proves it permanently dead.
                    if (wbProofStore == null || !wbProofStore.Recover() || wb[0].Pending != "" ||
                        wb[0].Active != "" || wb[0].Actor != ZDOID.None) yield break;
                    foreach (ZDO obj in GroundObjects())
                    {
                        // Any region-1 world-boss object for this world that is not verified at
                        // zero health blocks retirement until a later run.
                        if (obj.GetInt("vr_worldboss_role", 0) == 1 &&
                            obj.GetInt("vr_worldboss_region", 0) == 1 &&
                            obj.GetLong("vr_worldboss_world", 0L) == world &&
                            !WBVerifiedZeroHealth(obj))
                            yield break;
                        if (untilYield.ElapsedMilliseconds >= 2L)
                        { yield return null; untilYield.Restart(); }
                    }
                    gfRetired = true; GroundSave();
                    Debug.Log("Ground arena selected without deleting legacy geometry or modifying world-boss progress");
                }

                // An arena that is already built is only validated.
                if (gfBuilt) yield return GroundValidateComplete(expected);
                else
                {
                    // Every object in this list is required.
                    foreach (RealmGroundFinalLayout.Part part in RealmGroundFinalLayout.Source())
                        if (!ZNetScene.instance.GetPrefab(part.Id))
                            throw new InvalidOperationException(
                                "Missing authored arena prefab " + part.Id);
                    // owned counts slots that are satisfied, whether reused or newly created. The
                    // total must reach six times the authored source count.
                    int owned = 0;
                    foreach (RealmGroundFinalLayout.Part part in RealmGroundFinalLayout.Parts(
                        gfCenter, gfHeights))
                    {
                        // Permission is checked before every part, so turning building off stops
                        // creation at once while keeping the parts already placed.
                        if (!GroundDeploymentMayBuild())
                        {
                            GroundDeploymentReport("BUILD_PAUSED", false,
                                "BuildCandidate is false; no additional objects created");
                            yield break;
                        }
                        if (world != expected || manager != ZDOMan.instance) yield break;
                        ZDO current = gfParts.TryGetValue(part.Index, out ZDOID id) ?
                            ZDOMan.instance.GetZDO(id) : null;
                        if (current != null)
                        {
                            // An existing slot must match the authored part. A mismatch aborts
                            // instead of overwriting an object that may belong to something else.
                            if (!GroundPartMatches(current, part))
                                throw new InvalidOperationException(
                                    "Arena slot conflicts " + part.Index);
                            owned++;
                            continue;
                        }
                        // The audit runs again whenever owned is a multiple of 8, including 0, so
                        // it always runs before the first part is created. This recheck uses the
                        // unexpanded footprint.
                        if (owned % 8 == 0 &&
                            !RealmPlacementAudit.ArenaAdditionClear(
                                world, 1, RealmGroundFinalLayout.NativeFootprint(
                                gfCenter, gfHeights), gfCenter))
                            throw new InvalidOperationException(
                                "Live protected footprint entered arena construction");
                        // Any protected point within 12 units of a part position aborts the build.
                        foreach (Vector3 pt in protectedPoints)
                            if (Vector3.Distance(pt, part.Position) < 12f)
                                throw new InvalidOperationException(
                                    "Personal property entered arena footprint");
                        GameObject obj = UnityEngine.Object.Instantiate(
                            ZNetScene.instance.GetPrefab(part.Id),
                            part.Position, part.Rotation);
                        ZNetView view = obj.GetComponent<ZNetView>();
                        // The new object must have a valid network view that this peer owns.
                        // Otherwise its ZDO could not be tagged and made persistent.
                        if (!view || !view.IsValid() || !view.IsOwner())
                            throw new InvalidOperationException("Arena native ownership failed");
                        ZDO pzdo = view.GetZDO(); pzdo.Persistent = true;
                        pzdo.Set("vr_groundarena", 1);
                        pzdo.Set("vr_groundarena_part", part.Index);
                        pzdo.Set("vr_groundarena_version", 1);
                        pzdo.Set("vr_groundarena_world", world);
                        // The scale is written to the ZDO and also applied to the view, with
                        // initial-scale sync enabled, so other peers see it.
                        pzdo.Set(ZDOVars.s_scaleHash, part.Scale);
                        view.m_syncInitialScale = true; view.SetLocalScale(part.Scale);
                        gfParts[part.Index] = pzdo.m_uid;
                        RealmPlacementAudit.Observe(pzdo);
                        RealmGroundSkull.Ensure(view);
                        // The arena's creature spawners are disabled, including inactive ones.
                        foreach (CreatureSpawner spawner in
                            obj.GetComponentsInChildren<CreatureSpawner>(true))
                            spawner.enabled = false;
                        owned++;
                        GroundDeploymentProgress();
                        // The run yields after every 8th counted part or once the time budget is
                        // spent.
                        if (owned % 8 == 0 ||
                            untilYield.ElapsedMilliseconds >= 2L)
                        { yield return null; untilYield.Restart(); }
                    }
                    // A shortfall throws before gfBuilt is set, so the next run resumes by reusing
                    // the slots already recorded.
                    if (owned != 6 * RealmGroundFinalLayout.Source().Count)
                        throw new InvalidOperationException("Ground arena incomplete " + owned);
                    gfBuilt = true; GroundSave();
                    yield return GroundValidateComplete(expected);
                    // A world save is forced after validation, so the committed arena is persisted
                    // before it is announced with GroundSend.
                    ZNet.instance.Save(true, false, false); GroundSend(0L);
                    Debug.Log("Ground Necronnir ring committed: six blueprints, parts=" + owned +
                              " entrance=" + RealmGroundFinalLayout.Entrance(gfCenter));
                }
            }
            finally
            {
                // The working flag is cleared however the coroutine ends, whether it finishes,
                // breaks early or throws.
                gfWorking = false;
            }
        }
    }
}
