/*
 * Maintains boss and camp state for a BepInEx/Harmony game mod, mostly through the networked ZDO
 * data objects. Qualifying bosses get their health, damage limits and power tripled once, marked
 * by a ZDO flag. Native bosses that were tripled deal triple damage. The build HUD gets extra
 * requirement rows when a piece needs more slots than it has. On the server, the sector lists are
 * scanned in slices of a few milliseconds per frame to index camp objects by outpost key. Each
 * time that scan restarts or finishes, the placement audit and the Hel arena and world-boss actor
 * indexes are notified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValhallaRealms;

public static class RealmBossHudPolicy
{
    /// <summary>
    /// True only for creatures that are neither players nor tamed, have a region from 1 through
    /// RealmTerrain.Count, and have kind 2 or 6 or any boss flag; a kind 6 creature in region 0
    /// gives false.
    /// </summary>
    public static bool CustomBoss(int kind, int region, bool eventBoss, bool forgeBoss,
        bool worldBoss, bool player, bool tamed)
    {
        return !player && !tamed && region >= 1 && region <= RealmTerrain.Count &&
            (kind is 2 or 6 || eventBoss || forgeBoss || worldBoss);
    }
}

internal static class RealmBossStrength
{
    /// <summary>
    /// Flag key that makes the tripling happen at most once per ZDO; Reset clears it so a later
    /// call can triple the values again.
    /// </summary>
    private const string Applied = "vr_all_boss_strength_3";

    /// <summary>
    /// Kind 4, friendly creatures and tamed creatures never qualify; kind 5 qualifies here, unlike
    /// RealmBossHudPolicy.CustomBoss.
    /// </summary>
    internal static bool Custom(ZDO data) => data is not null && data.GetInt("vr_kind") != 4 &&
        data.GetInt("vr_friendly") <= 0 && !data.GetBool("tamed") &&
        (data.GetInt("vr_kind") is 2 or 5 or 6 || data.GetInt("vr_event_boss") == 1 ||
            data.GetInt("vr_worldboss_role") == 1 || RealmForgeObjectives.IsAltarBoss(data));

    internal static void ApplyCustom(ZDO data)
    {
        if (!Custom(data) || data.GetInt(Applied) == 1) return;
        float old = data.GetFloat("vr_maxhp");
        // With no stored max health nothing is written and the flag stays 0, so callers check the
        // flag afterwards.
        if (old <= 0) return;
        data.Set("vr_maxhp", old * 3);
        data.Set("vr_damagefloor", data.GetFloat("vr_damagefloor") * 3);
        // An unset cap defaults to MaxValue/3, and the Min keeps the product finite; a cap of 500
        // becomes 1500.
        data.Set("vr_damagecap", Mathf.Min(float.MaxValue / 3f, data.GetFloat("vr_damagecap", float.MaxValue / 3f)) * 3);
        // An unset power counts as 1 and becomes 3.
        data.Set("vr_power", data.GetFloat("vr_power", 1f) * 3);
        data.Set(Applied, 1);
    }

    internal static void Reset(ZDO data) => data.Set(Applied, 0);

    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    private static class Existing
    {
        /// <summary>
        /// Runs before every fixed update but writes only on the owning client; the ZDO flag then
        /// makes later calls return early.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (!RealmContent.InWorld() || __instance == null || __instance is Player || __instance.IsDead() || __instance.IsTamed()) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return; // owner apply + ZDO replication keep both sides
            ZDO data = view.GetZDO();
            // Skips creatures that are already tripled, that are neither native bosses nor custom,
            // or that are kind 4 or friendly.
            if (data.GetInt(Applied) == 1 || (!__instance.m_boss && !Custom(data)) ||
                data.GetInt("vr_kind") == 4 || data.GetInt("vr_friendly") > 0) return;
            float oldMax = __instance.GetMaxHealth();
            // Keeps the health ratio, so 400 of 1000 gives 0.4 and 1200 of 3000 after tripling;
            // Max(1) avoids dividing by zero.
            float fraction = Mathf.Clamp01(__instance.GetHealth() / Mathf.Max(1f, oldMax));
            if (Custom(data))
            {
                ApplyCustom(data);
                // ApplyCustom can decline when no max health is stored; nothing changes then, and
                // the check repeats on the next update.
                if (data.GetInt(Applied) != 1) return;
            }
            else
            {
                // Native bosses have no stored profile, so their current max health is tripled
                // directly.
                data.Set("vr_maxhp", oldMax * 3);
                data.Set(Applied, 1);
            }
            float max = data.GetFloat("vr_maxhp", oldMax * 3);
            __instance.SetMaxHealth(max);
            __instance.SetHealth(fraction * max);
            Debug.Log("Boss strength x3 applied once: " + __instance.GetHoverName() + " id=" + data.m_uid + " maxHealth=" + max + "; health fraction preserved");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class NativeDamage
    {
        /// <summary>
        /// Scales the hit before the target processes it, based on the attacker's ZDO.
        /// </summary>
        private static void Prefix(HitData __0)
        {
            if (__0 == null || !RealmContent.InWorld()) return;
            Character attacker = __0.GetAttacker();
            if (attacker == null || attacker is Player || attacker.IsTamed() || !attacker.m_boss) return;
            ZNetView view = attacker.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO data = view.GetZDO();
            // Only native bosses already marked as tripled qualify; custom bosses get their damage
            // from the tripled ZDO values instead.
            if (!Custom(data) && data.GetInt(Applied) == 1 && data.GetInt("vr_friendly") == 0)
                __0.m_damage.Modify(3f); // native boss damage x3; custom critters get ZDO profile instead
        }
    }
}

internal static class RealmBuildHud
{
    // Station plus materials; cap prevents an accidental UI allocation storm.
    internal static int RequiredSlots(int resources, bool station) => resources + (station ? 1 : 0);

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    private static class RequirementCapacity
    {
        /// <summary>
        /// Returning false skips the vanilla SetupPieceInfo entirely, which happens only on the
        /// refusal branch.
        /// </summary>
        private static bool Prefix(Hud __instance, Piece __0)
        {
            if (!RealmContent.InWorld() || __instance == null || __0 == null || __0.m_resources == null) return true;
            int neededDiagnostic = RequiredSlots(__0.m_resources.Length, __0.m_craftingStation != null);
            GameObject[] rows = __instance.m_requirementItems;
            if (rows == null || neededDiagnostic <= rows.Length) return true; // native population path
            // Needing more than 64 slots, or having no usable template row, refuses the layout.
            if (neededDiagnostic > 64 || rows.Length == 0 || rows[rows.Length - 1] == null)
            {
                Debug.LogWarning("Valhalla build HUD refused invalid requirement layout: slots=" + neededDiagnostic);
                return false;
            }

            GameObject template = rows[rows.Length - 1];
            Transform parent = template.transform.parent;
            GameObject[] expanded = new GameObject[neededDiagnostic];
            Array.Copy(rows, expanded, rows.Length);
            // New rows continue the spacing between the last two rows; if those rows sit on top of
            // each other, the fallback step is the slot width plus 4, or 64 without a
            // RectTransform.
            Vector3 step = rows.Length > 1 ? template.transform.localPosition - rows[rows.Length - 2].transform.localPosition : Vector3.zero;
            if (step.sqrMagnitude < .01f)
            {
                RectTransform slot = template.GetComponent<RectTransform>();
                step = Vector3.right * (slot ? slot.rect.width : 60f) + Vector3.right * 4f;
            }
            // A layout group positions its own children, so manual positions are set only without
            // one.
            bool grid = parent && parent.GetComponent<UnityEngine.UI.LayoutGroup>();
            for (int i = rows.Length; i < neededDiagnostic; i++)
            {
                GameObject copy = UnityEngine.Object.Instantiate(template, parent, false);
                copy.name = "Valhalla requirement slot " + i;
                // With 3 existing rows and 5 needed, row 3 is placed one step past the template
                // and row 4 two steps past it.
                if (!grid) copy.transform.localPosition = template.transform.localPosition + step * (i - rows.Length + 1);
                expanded[i] = copy;
            }
            // The larger array stays on the Hud, so pieces with fewer requirements later take the
            // native path.
            __instance.m_requirementItems = expanded;
            Debug.Log("Valhalla build HUD capacity expanded: " + rows.Length + " -> " + neededDiagnostic + " for " + __0.name + "; native requirements and station preserved.");
            return true; // vanilla loop now has exact slots and vanilla recipe data
        }
    }
}

internal static class RealmCampCorePrefab
{
    internal const string NewPrefab = "blackforge";
    /// <summary>
    /// Matches by stable hash of either prefab name.
    /// </summary>
    internal static bool Supported(ZDO data) => data is not null &&
        (data.GetPrefab() == NewPrefab.GetStableHashCode() || data.GetPrefab() == "piece_workbench".GetStableHashCode());
}

internal static class RealmCampObjectIndex
{
    /// <summary>
    /// Outpost key to member ids; entries are only added during a scan, so lookups recheck the key.
    /// </summary>
    private static readonly Dictionary<int, HashSet<ZDOID>> byCamp = new();
    private static readonly HashSet<ZDOID> coreIds = new();
    private static ZDOMan manager;
    private static long world;
    /// <summary>
    /// Sector array being scanned, with the cursor (sector, offset) and the last seen list version.
    /// </summary>
    private static List<ZDO>[] sectors;
    private static int sector, offset, version;
    private static bool ready;
    private static float beginAt;
    private static readonly FieldInfo sectorsField = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
    /// <summary>
    /// Reads List's private change counter to notice edits mid-scan; if it is unavailable, Count
    /// serves instead.
    /// </summary>
    private static readonly FieldInfo versionField = typeof(List<ZDO>).GetField("_version", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static ZDOID[] CoreSnapshot()
    {
        // Returns a copy so callers can iterate while the set keeps growing.
        if (!Ready) return Array.Empty<ZDOID>();
        ZDOID[] result = new ZDOID[coreIds.Count];
        coreIds.CopyTo(result);
        return result;
    }

    /// <summary>
    /// Ready only for the same world and ZDO manager that the scan ran against.
    /// </summary>
    internal static bool Ready => ready && ZNet.instance && world == ZNet.instance.GetWorldUID() && manager == ZDOMan.instance;

    internal static void Add(ZDO data)
    {
        // The placement audit sees every entry, including null; the other indexes see only
        // non-null ones.
        RealmPlacementAudit.Observe(data);
        if (data == null) return;
        RealmHelArenaIndex.Observed(data);
        RealmWorldBossActorIndex.Observed(data);
        if (data.GetInt("vr_campcore") == 1) coreIds.Add(data.m_uid);
        int key = data.GetInt("vr_outpost");
        // Key 0 means the object belongs to no outpost.
        if (key == 0) return;
        if (!byCamp.TryGetValue(key, out HashSet<ZDOID> ids)) byCamp.Add(key, ids = new HashSet<ZDOID>());
        ids.Add(data.m_uid);
    }

    internal static void Invalidate()
    {
        byCamp.Clear(); coreIds.Clear(); sectors = null; version = offset = sector = 0; ready = false;
        // Restarts the scan after a 3 second delay and tells the dependent indexes to reset.
        beginAt = Time.realtimeSinceStartup + 3f;
        RealmPlacementAudit.BeginScan(world, manager);
        RealmHelArenaIndex.Reset(world, manager);
        RealmWorldBossActorIndex.Reset(world, manager);
    }

    private static bool BoundServer => ZNet.instance && ZNet.instance.IsServer() && manager != null &&
        manager == ZDOMan.instance && world == ZNet.instance.GetWorldUID();

    // Reuse a decoded native ZDO as a performance shortcut, but never trust IDs
    // retained from another client/session: only the current authoritative server
    // records camp membership, and even then leave the slice budget and completion
    // barrier intact behind the reset/incremental checks.
    private static void ObserveNative(ZDO data) { if (BoundServer && data != null) Add(data); }

    /// <summary>
    /// Received ZDOs and later writes of the outpost or core keys feed the index, but only on the
    /// bound server.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize), new Type[] { typeof(ZPackage) })] private static class ReceivedPatch { private static void Postfix(ZDO __instance) => ObserveNative(__instance); }
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new Type[] { typeof(int), typeof(int), typeof(bool) })] private static class CampMetadataPatch
    {
        private static void Postfix(ZDO __instance, int __0)
        {
            if (__0 == StringExtensionMethods.GetStableHashCode("vr_outpost") ||
                __0 == StringExtensionMethods.GetStableHashCode("vr_campcore")) ObserveNative(__instance);
        }
    }

    internal static IEnumerable<ZDO> ForCamp(int key)
    {
        // Filters out ids whose ZDO is gone or whose outpost key has changed since it was indexed.
        if (!Ready || !byCamp.TryGetValue(key, out HashSet<ZDOID> ids)) yield break;
        foreach (ZDOID id in ids)
        {
            ZDO data = ZDOMan.instance.GetZDO(id);
            if (data != null && data.GetInt("vr_outpost") == key) yield return data;
        }
    }

    // One bounded pass per frame across sectors, O(N). ZDO has no public sector API,
    // so read its private cache once instead of querying every camp on every frame.
    private static int lastFrame = -1;
    internal static void Step()
    {
        // Off the server everything is cleared, and the dependent indexes are reset with world 0
        // and a null manager.
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) { manager = null; world = 0; sectors = null; version = offset = sector = 0; ready = false; byCamp.Clear(); coreIds.Clear(); RealmPlacementAudit.BeginScan(0, null); RealmHelArenaIndex.Reset(0, null); RealmWorldBossActorIndex.Reset(0, null); return; }
        // Several patches may call Step in one frame; only the first call does work.
        if (lastFrame == Time.frameCount) return; // shared across repeated patch calls
        lastFrame = Time.frameCount;
        long currentWorld = ZNet.instance.GetWorldUID();
        // A new world or manager restarts indexing from scratch after the 3 second delay.
        if (manager != ZDOMan.instance || world != currentWorld) { manager = ZDOMan.instance; world = currentWorld; byCamp.Clear(); coreIds.Clear(); sectors = null; version = offset = sector = 0; ready = false; beginAt = Time.realtimeSinceStartup + 3f; RealmPlacementAudit.BeginScan(world, manager); RealmHelArenaIndex.Reset(world, manager); RealmWorldBossActorIndex.Reset(world, manager); }
        if (Time.realtimeSinceStartup < beginAt) return;
        // If the private sector field is missing or not a List<ZDO> array, the index stays empty
        // and not ready.
        if (sectorsField.GetValue(manager) is not List<ZDO>[] snapshot) { byCamp.Clear(); coreIds.Clear(); sectors = null; version = offset = sector = 0; ready = false; RealmPlacementAudit.BeginScan(world, manager); RealmHelArenaIndex.Reset(world, manager); RealmWorldBossActorIndex.Reset(world, manager); return; } // fail closed until the native layout is understood
        // A replaced sector array invalidates the cursor, so the scan starts over.
        if (sectors != snapshot) { sectors = snapshot; version = offset = sector = 0; byCamp.Clear(); coreIds.Clear(); ready = false; RealmPlacementAudit.BeginScan(world, manager); RealmHelArenaIndex.Reset(world, manager); RealmWorldBossActorIndex.Reset(world, manager); }
        if (ready) return;

        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // At most about 2 ms of scanning per frame; the cursor carries the remaining work to later
        // frames.
        while (sector < sectors.Length && stopwatch.Elapsed.TotalMilliseconds < 2)
        {
            List<ZDO> list = sectors[sector];
            if (list == null) { sector++; offset = 0; continue; }
            int currentVersion = versionField == null ? list.Count : (int)versionField.GetValue(list);
            // A list edited during a paused scan is rescanned from its start; re-adding ids is
            // harmless because the sets ignore duplicates.
            if (offset > 0 && version != currentVersion) offset = 0;
            version = currentVersion;
            while (offset < list.Count && stopwatch.Elapsed.TotalMilliseconds < 2) { Add(list[offset]); offset++; }
            if (offset >= list.Count) { sector++; offset = 0; }
        }
        // The scan is complete only after every sector has been walked, and the dependent indexes
        // are told for this world and manager.
        if (sector >= sectors.Length) { ready = true; RealmPlacementAudit.CompletedScan(world, manager); RealmHelArenaIndex.Completed(world, manager); RealmWorldBossActorIndex.Completed(world, manager); Debug.Log("Camp objective index ready: " + byCamp.Count + " camps; shared world-sector scan budget 2ms/frame, no unloaded creature presumed dead."); }
    }
}
