/*
 * Tracks each forge camp's objectives on the server: the pillars, the seals and the altar boss.
 * Each camp has a State cached by its vr_outpost key and stored in the ConfigFile as a base64
 * ZPackage under ForgeObjectives. Boss activation deadlines are stored under BossActivation. Tick
 * drives the work: it loads the State, indexes pillars and seals from the camp's objects once a
 * player is near, retires the seals, and marks destroyed objectives in the Broken bitmask. It then
 * spawns or tracks the boss and publishes the stage. RealmForgeSeal keeps seal pieces at fixed
 * health and position. RealmForgeSkullLook turns a skull toward the nearest player and blinks its
 * eyes.
 */
namespace ValhallaRealms;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

internal static class RealmForgeObjectives
{
    /// <summary>
    /// The last world UID seen by Load. When it changes, both caches are cleared, so states from
    /// another world are never reused.
    /// </summary>
    private static long world;
    /// <summary>
    /// Cached State per camp key. An entry is replaced when a different core uid shows up under the
    /// same key.
    /// </summary>
    private static readonly Dictionary<int, State> states = new Dictionary<int, State>();
    /// <summary>
    /// Boss activation deadlines keyed by core id. They are filled by Load from the BossActivation
    /// section or by Activate. Within this class they are only cleared when the world changes.
    /// </summary>
    private static readonly Dictionary<ZDOID, long> activations =
        new Dictionary<ZDOID, long>();
    /// <summary>
    /// True when any stored deadline belongs to a cached core whose boss is not yet spawned or
    /// defeated and whose record is valid. A deadline for a core with no cached state does not
    /// count.
    /// </summary>
    internal static bool HasPendingActivation
    {
        get
        {
            foreach (KeyValuePair<ZDOID, long> activation in activations)
            {
                foreach (State state in states.Values)
                {
                    if (state.Core == activation.Key && !state.Spawned &&
                        !state.Defeated && !state.Invalid) return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Bit i of Initialized and Broken refers to objective i, whose socket is Target(i). Encode
    /// persists Core, Initialized, Broken, Targets, Boss, Spawned and Defeated. PillarParts,
    /// LastBossOwner, Indexed, Invalid and SealsRetired live only in memory and start over after a
    /// fresh Load.
    /// </summary>
    private sealed class State
    {
        internal ZDOID Core;
        internal ZDOID Boss;
        internal ZDOID[] Targets = new ZDOID[RealmForgeObjectivePolicy.Total];
        /// <summary>
        /// Each slot stays null until Index builds it, and Tick skips null slots. Before indexing,
        /// only the plinth in Targets can mark a pillar broken.
        /// </summary>
        internal List<ZDOID>[] PillarParts = new List<ZDOID>[RealmForgeObjectivePolicy.Pillars];
        /// <summary>
        /// A set bit means the objective has been resolved, either to a ZDO id or as missing. Tick
        /// checks health only for bits that are set here and not yet broken.
        /// </summary>
        internal int Initialized;
        internal int Broken;
        /// <summary>
        /// Peer uid that owned the boss when last seen. ConfirmMissingBoss accepts a report only
        /// from this uid, and never when it is 0.
        /// </summary>
        internal long LastBossOwner;
        internal bool Spawned;
        internal bool Defeated;
        internal bool Indexed;
        /// <summary>
        /// Set when the stored record fails to decode. Tick, Activate, StageCompleteForSummon and
        /// both confirm methods return early on it, so the undecodable record is never overwritten.
        /// It stays set until Reset or a world change drops the cached state.
        /// </summary>
        internal bool Invalid;
        /// <summary>
        /// Not persisted, so seal retirement runs again once after each fresh Load. The bits it
        /// sets are persisted, so a rerun changes nothing unless seals remain.
        /// </summary>
        internal bool SealsRetired;
    }

    /// <summary>
    /// A null ZDO, a ZDO that is not a camp core, or a forge version below 7 returns false.
    /// </summary>
    internal static bool IsForge(ZDO core)
    {
        return core != null && core.GetInt("vr_campcore", 0) == 1 &&
            core.GetInt("vr_forge_version", 0) >= 7;
    }

    /// <summary>
    /// Only the cached State is dropped; any activation deadline stays. The next Load rebuilds the
    /// state from the core and the config file.
    /// </summary>
    internal static void Reset(int key)
    {
        states.Remove(key);
    }

    /// <summary>
    /// Maps an objective index to a forge-local socket. Indices 0–3 sit at x = -11 and 4–7 at x =
    /// 11, with y = 1 and z taken from the depth table by index % 4; for example, 5 gives (11, 1,
    /// -11).
    /// </summary>
    internal static Vector3 Target(int index)
    {
        if (index < 8)
        {
            int v = index / 4 == 0 ? -1 : 1;
            float[] depth = { -25f, -11f, 3f, 17f };
            return new Vector3(v * 11f, 1f, depth[index % 4]);
        }
        // Indices 8–19 sit at x = ±17 (negative for 8–13), with y = 1.6 and the depth shifted by
        // -2.05. For example, 15 gives (17-8)/6 = 1, so x = 17, and depth[1] - 2.05 gives z =
        // -22.05.
        if (index < 20)
        {
            int v = (index - 8) / 6 == 0 ? -1 : 1;
            float[] depth = { -28f, -20f, -12f, -4f, 4f, 12f };
            return new Vector3(v * 17f, 1.6f,
                depth[(index - 8) % 6] - 2.05f);
        }
        // From index 20 on, z = -32. Indices 20 and 21 get side -1 and the rest +1; even indices
        // use |x| = 7 and odd ones 20. For example, 20 gives (-7, 1.6, -32) and 23 gives (20, 1.6,
        // -32).
        int side = (index - 20) / 2 == 0 ? -1 : 1;
        return new Vector3(side * (index % 2 == 0 ? 7f : 20f), 1.6f, -32f);
    }

    /// <summary>
    /// Turns a forge-local point into world space. RealmForgeTerrain.Local first adjusts the local
    /// point, which is then rotated by the stored yaw around Y and added to vr_forge_origin. If no
    /// origin is stored, the core's own position is used.
    /// </summary>
    internal static Vector3 Point(ZDO core, Vector3 local)
    {
        return core.GetVec3("vr_forge_origin", core.GetPosition()) +
            Quaternion.Euler(0f, core.GetFloat("vr_forge_yaw", 0f), 0f) *
            RealmForgeTerrain.Local(core, local);
    }

    /// <summary>
    /// Snaps the bench to local (0, 4.7, 23) and turns it to the forge yaw. Non-forge data is left
    /// alone.
    /// </summary>
    internal static void PlaceBench(Component component, ZDO data)
    {
        if (!IsForge(data)) return;
        Vector3 position = Point(data, new Vector3(0f, 4.7f, 23f));
        component.transform.position = position;
        component.transform.rotation = Quaternion.Euler(0f, data.GetFloat("vr_forge_yaw", 0f), 0f);
        ZNetView view = component.GetComponent<ZNetView>();
        // Only the owner writes the ZDO, and only when it has drifted more than 0.1 m (0.01
        // squared), so a bench already in place is not rewritten on each call.
        if (view && view.IsValid() && view.IsOwner() &&
            (data.GetPosition() - position).sqrMagnitude > 0.01f)
        {
            data.SetPosition(position);
            data.Set("vr_forge_bench_layout", 1);
        }
    }

    /// <summary>
    /// Returns the cached state when the key and core uid match. Otherwise it builds a new State
    /// from two sources: staged bits on the core, then the config record, which overrides them when
    /// its core id matches. It also loads any stored activation deadline.
    /// </summary>
    private static State Load(ZDO core, ConfigFile file)
    {
        long current = ZNet.instance.GetWorldUID();
        if (world != current)
        {
            world = current;
            states.Clear();
            activations.Clear();
        }
        int key = core.GetInt("vr_outpost", 0);
        State state;
        // A cached state for the same key but another core uid is discarded, so a regenerated core
        // starts fresh.
        if (states.TryGetValue(key, out state) && state.Core == core.m_uid) return state;
        state = new State { Core = core.m_uid };
        // -1 means nothing is staged. A value with any bit outside All is ignored. For example,
        // staged 5 marks objectives 0 and 2 as both initialized and broken.
        int staged = core.GetInt("vr_forge_targets", -1);
        if (staged >= 0 && (staged & ~RealmForgeObjectivePolicy.All) == 0)
        {
            state.Broken = staged;
            state.Initialized = staged;
        }
        // Bind creates the entry with an empty default the first time, and an empty value skips
        // decoding.
        string encoded = file.Bind("ForgeObjectives", key.ToString(), "",
            "Pillars, seals and altar boss; authoritative camp generation").Value;
        if (encoded.Length > 0)
        {
            try
            {
                ZPackage package = new ZPackage(Convert.FromBase64String(encoded));
                ZDOID id = package.ReadZDOID();
                // A record written for another core uid is ignored, and the state keeps only the
                // staged bits.
                if (id == core.m_uid)
                {
                    state.Initialized = package.ReadInt();
                    state.Broken = package.ReadInt();
                    // The read order must match Encode exactly: id, Initialized, Broken, each of
                    // the Total targets, Boss, Spawned, Defeated.
                    for (int i = 0; i < state.Targets.Length; i++)
                        state.Targets[i] = package.ReadZDOID();
                    state.Boss = package.ReadZDOID();
                    state.Spawned = package.ReadBool();
                    state.Defeated = package.ReadBool();
                }
            }
            catch (Exception exception)
            {
                // The decode error makes the state Invalid instead of resetting it. Later calls
                // receive the cached invalid state, so no save replaces the stored record.
                state.Invalid = true;
                Debug.LogWarning("Forge objective record rejected; camp retained without resetting progress: " +
                    key + " " + exception.Message);
            }
        }
        // The key combines camp key and core uid, so a deadline for an old core under the same
        // camp key does not apply to a new one.
        long deadline = file.Bind("BossActivation", key + "_" + core.m_uid, 0L,
            "Server deadline for explicit boss activation").Value;
        if (deadline > 0L) activations[core.m_uid] = deadline;
        states[key] = state;
        return state;
    }

    /// <summary>
    /// Writes the fields in the order Load reads them, then base64-encodes the package for storage
    /// as a config string.
    /// </summary>
    private static string Encode(State state)
    {
        ZPackage package = new ZPackage();
        package.Write(state.Core);
        package.Write(state.Initialized);
        package.Write(state.Broken);
        foreach (ZDOID target in state.Targets) package.Write(target);
        package.Write(state.Boss);
        package.Write(state.Spawned);
        package.Write(state.Defeated);
        return Convert.ToBase64String(package.GetArray());
    }

    /// <summary>
    /// Writes one camp's record and saves the file through RealmAtomicConfig.
    /// </summary>
    private static void Save(int key, State state, ConfigFile file)
    {
        bool auto = file.SaveOnConfigSet;
        // Automatic saving is switched off while the value is set, so the file is written only
        // once, through RealmAtomicConfig.Save. The finally block restores the caller's setting.
        file.SaveOnConfigSet = false;
        ConfigEntry<string> entry = file.Bind("ForgeObjectives", key.ToString(), "", "");
        string old = entry.Value;
        try
        {
            entry.Value = Encode(state);
            RealmAtomicConfig.Save(file);
        }
        catch
        {
            entry.Value = old;
            states.Remove(key);
            throw;
        }
        finally
        {
            file.SaveOnConfigSet = auto;
        }
    }

    /// <summary>
    /// Server-only. The state must be valid, and RealmForgeActivationPolicy.CanActivate decides
    /// from objective completion, spawn, defeat and the current deadline whether a new deadline may
    /// be set.
    /// </summary>
    internal static void Activate(ZDO core, ConfigFile file)
    {
        if (!IsForge(core) || file == null || !ZNet.instance.IsServer()) return;
        State state = Load(core, file);
        long deadline;
        activations.TryGetValue(core.m_uid, out deadline);
        if (state.Invalid ||
            !RealmForgeActivationPolicy.CanActivate(
                RealmForgeObjectivePolicy.ObjectivesComplete(state.Broken),
                state.Spawned, state.Defeated, deadline)) return;
        // The deadline is persisted before it enters the activations map. If the save fails, the
        // entry is restored and memory never runs ahead of the file.
        ConfigEntry<long> entry = file.Bind("BossActivation",
            core.GetInt("vr_outpost", 0) + "_" + core.m_uid, 0L, "");
        long old = entry.Value;
        // The new deadline comes from RealmForgeActivationPolicy.Deadline applied to the current
        // network time in ticks.
        long start = RealmForgeActivationPolicy.Deadline(ZNet.instance.GetTime().Ticks);
        try
        {
            entry.Value = start;
            RealmAtomicConfig.Save(file);
        }
        catch
        {
            entry.Value = old;
            throw;
        }
        activations[core.m_uid] = start;
        Debug.Log("Forge boss activated: camp=" + core.GetInt("vr_outpost", 0) +
            " delay=5 seconds; repeated interactions do not restart timer");
    }

    /// <summary>
    /// True when any connected peer's reference position, or the host's own local player, is within
    /// 220 m of the forge origin.
    /// </summary>
    private static bool Near(ZDO core)
    {
        Vector3 center = core.GetVec3("vr_forge_origin", core.GetPosition());
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            Vector3 offset = peer.m_refPos - center;
            if (offset.sqrMagnitude < 220f * 220f) return true;
        }
        return Player.m_localPlayer != null &&
            (Player.m_localPlayer.transform.position - center).sqrMagnitude < 220f * 220f;
    }

    /// <summary>
    /// Copies the index result into a new list, so callers iterate a snapshot even when they
    /// destroy or add camp objects during the loop.
    /// </summary>
    private static List<ZDO> CampObjects(int key)
    {
        return new List<ZDO>(RealmCampObjectIndex.ForCamp(key));
    }

    /// <summary>
    /// Resolves the camp's objects into the State. It adopts an existing boss and tagged seals,
    /// finds pillar plinths by position, then binds five stacked blocks per pillar. It saves when
    /// anything changed.
    /// </summary>
    private static void Index(ZDO core, State state, ConfigFile file)
    {
        int key = core.GetInt("vr_outpost", 0);
        List<ZDO> objects = CampObjects(key);
        bool changed = false;
        int cores = 0;
        foreach (ZDO data in objects)
            if (data.GetInt("vr_campcore", 0) == 1) cores++;
        foreach (ZDO data in objects)
        {
            // A boss is adopted if it names this key and this core. A boss without a core link is
            // also adopted if the camp has exactly one core and the boss carries this outpost key,
            // kind 6 and no creator.
            if (data.GetInt("vr_forge_boss_for", 0) == key &&
                (data.GetZDOID("vr_forge_boss_core") == core.m_uid || cores == 1 &&
                data.GetInt("vr_outpost", 0) == key && data.GetInt("vr_kind", 0) == 6 &&
                data.GetLong("creator", 0L) == 0L))
            {
                state.Boss = data.m_uid;
                state.LastBossOwner = data.GetOwner();
                state.Spawned = true;
                changed = true;
            }
            // The stored target value is index + 1, so an untagged object gives -1. Only seal
            // indices (8 and up) that name this core are adopted here; pillars are matched by
            // position below.
            int target = data.GetInt("vr_forge_target", 0) - 1;
            if (target >= 8 && target < state.Targets.Length &&
                data.GetZDOID("vr_forge_target_core") == core.m_uid)
            {
                state.Targets[target] = data.m_uid;
                state.Initialized |= 1 << target;
                changed = true;
            }
        }
        int prefab = "blackmarble_2x2x2".GetStableHashCode();
        for (int i = 0; i < RealmForgeObjectivePolicy.Pillars; i++)
        {
            // Pillars already resolved by staged or persisted bits keep their stored target.
            if ((state.Initialized & (1 << i)) != 0) continue;
            Vector3 expected = Point(core, Target(i));
            ZDO found = null;
            foreach (ZDO data in objects)
            {
                // Only 2x2x2 black marble with no creator can match, so pieces placed by players
                // never count.
                if (data.GetPrefab() != prefab || data.GetLong("creator", 0L) != 0L) continue;
                Vector3 offset = data.GetPosition() - expected;
                // A match must lie within 0.4 m of the expected socket. When no plinth is found,
                // the pillar is recorded with ZDOID.None and marked broken.
                if (offset.sqrMagnitude < 0.4f * 0.4f)
                {
                    found = data;
                    break;
                }
            }
            state.Targets[i] = found == null ? ZDOID.None : found.m_uid;
            state.Initialized |= 1 << i;
            if (found == null) state.Broken |= 1 << i;
            changed = true;
        }
        // Bind exactly bottom-to-top pieces. A partial pillar or missing
        // required marble counts as broken rather than accepting a loose pile.
        for (int i = 0; i < RealmForgeObjectivePolicy.Pillars; i++)
        {
            // Parts are rebuilt on every index for all pillars, including ones resolved earlier,
            // because PillarParts is not persisted.
            state.PillarParts[i] = new List<ZDOID>();
            Vector3 plinth = Target(i);
            for (int level = 1; level <= 5; level++)
            {
                // Levels 1–5 sit at y = 2, 4, 6, 8 and 10 above the plinth's x and z. Any missing
                // level marks the whole pillar broken.
                Vector3 expected = Point(core, new Vector3(
                    plinth.x, level * 2f, plinth.z));
                ZDO found = null;
                foreach (ZDO data in objects)
                {
                    if (data.GetPrefab() == prefab && data.GetLong("creator", 0L) == 0L &&
                        (data.GetPosition() - expected).sqrMagnitude < 0.4f * 0.4f)
                    {
                        found = data;
                        break;
                    }
                }
                if (found != null) state.PillarParts[i].Add(found.m_uid);
                else
                {
                    state.Broken |= 1 << i;
                    changed = true;
                }
            }
        }
        state.Indexed = true;
        // Indexed is set even when nothing is saved, so Tick indexes only once per loaded state.
        if (changed) Save(key, state, file);
    }

    /// <summary>
    /// Removes the 1x1 marble seals once and counts their objectives as done, so only pillars
    /// remain required.
    /// </summary>
    private static void RetireSeals(ZDO core, State state, ConfigFile file)
    {
        if (state.SealsRetired) return;
        int key = core.GetInt("vr_outpost", 0);
        int removed = 0;
        int cores = 0;
        foreach (ZDO data in CampObjects(key))
            if (IsForge(data)) cores++;
        // With zero or several forge cores in the camp, it returns without setting SealsRetired,
        // so Tick tries again on the next call.
        if (cores != 1) return;
        int prefab = "blackmarble_1x1".GetStableHashCode();
        foreach (ZDO data in CampObjects(key))
        {
            int target = data.GetInt("vr_forge_target", 0);
            // Only creator-less 1x1 marble of kind 0 whose stored target is 9–24 (seal indices
            // 8–23) qualifies.
            if (target < 9 || target > 24 || data.GetLong("creator", 0L) != 0L ||
                data.GetInt("vr_kind", 0) != 0 || data.GetPrefab() != prefab) continue;
            // A seal tagged for another core is kept while that core is still a forge. A seal
            // whose core no longer resolves to a forge is destroyed with the rest.
            if (data.GetZDOID("vr_forge_target_core") != core.m_uid)
            {
                ZDO owner = ZDOMan.instance.GetZDO(
                    data.GetZDOID("vr_forge_target_core"));
                if (IsForge(owner)) continue;
            }
            RealmBlueprints.DestroyServer(data);
            removed++;
        }
        // Preserve pillar outcomes after the visible seals are removed.
        int brokenBefore = state.Broken;
        // RetiredSeals bits become both initialized and broken, and the seal target ids are
        // cleared, so Tick stops checking seals. Pillar bits are untouched.
        state.Initialized |= RealmForgeObjectivePolicy.RetiredSeals;
        state.Broken |= RealmForgeObjectivePolicy.RetiredSeals;
        for (int i = 8; i < state.Targets.Length; i++) state.Targets[i] = ZDOID.None;
        if (state.Broken != brokenBefore || removed > 0) Save(key, state, file);
        // The flag is set only after Save returns. If Save throws, the state is dropped from the
        // cache and retirement is retried after the next Load.
        state.SealsRetired = true;
        Debug.Log("Camp seals retired: camp=" + key + " removed=" + removed +
            "; pillar progress and boss state preserved, only pillars required");
    }

    /// <summary>
    /// Adopts a living altar boss if one exists. Otherwise it creates a troll ZDO at the altar,
    /// owned by the nearest player within 220 m.
    /// </summary>
    private static void SpawnBoss(ZDO core, State state, ConfigFile file)
    {
        int key = core.GetInt("vr_outpost", 0);
        // IsAltarBoss only checks for a nonzero vr_forge_boss_for, so any living altar boss among
        // the camp objects is adopted.
        foreach (ZDO found in CampObjects(key))
        {
            if (IsAltarBoss(found) && found.GetInt("vr_dead", 0) == 0 &&
                found.GetFloat(ZDOVars.s_health, 1f) > 0f)
            {
                state.Boss = found.m_uid;
                state.LastBossOwner = found.GetOwner();
                state.Spawned = true;
                Save(key, state, file);
                return;
            }
        }
        // Troll_Summoned is preferred and Troll is the fallback. The prefab must carry both
        // Character and ZNetView before a ZDO is created.
        GameObject prefab = ZNetScene.instance.GetPrefab("Troll_Summoned") ??
            ZNetScene.instance.GetPrefab("Troll");
        if (prefab == null || !prefab.GetComponent<Character>() ||
            !prefab.GetComponent<ZNetView>())
        {
            Debug.LogError("Forge boss native prefab unavailable");
            return;
        }
        Vector3 position = Point(core, new Vector3(0f, 0.8f, -13f));
        long owner = 0;
        // best starts at 220 squared, so a peer farther than 220 m can raise the player count but
        // can never become owner.
        float best = 220f * 220f;
        int players = 0;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            float distance = (peer.m_refPos - position).sqrMagnitude;
            // Players within 540 m scale the difficulty, but only the nearest player within 220 m
            // can own the boss. With no such player nothing spawns and the next tick retries.
            if (distance < 540f * 540f) players++;
            if (distance < best)
            {
                owner = peer.m_uid;
                best = distance;
            }
        }
        // The host has no peer entry for itself, so its local player is measured the same way.
        float local = Player.m_localPlayer ? (Player.m_localPlayer.transform.position - position).sqrMagnitude : float.MaxValue;
        if (local < 540f * 540f) players++;
        // best is not updated here because this is the last comparison. The host wins only when it
        // is closer than every peer.
        if (local < best) owner = ZNet.GetUID();
        // With no owner in range, nothing is created. The state stays unspawned, so a later Tick
        // tries again.
        if (owner == 0) return;
        ZDO data = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        data.SetPrefab(prefab.name.GetStableHashCode());
        data.Persistent = true;
        data.SetRotation(Quaternion.Euler(0f, core.GetFloat("vr_forge_yaw", 0f) + 180f, 0f));
        // m_type is read by reflection from the prefab's ZNetView, so the new ZDO gets the same
        // object type as the prefab.
        var typeField = AccessTools.Field(typeof(ZNetView), "m_type");
        data.SetType((ZDO.ObjectType)typeField.GetValue(prefab.GetComponent<ZNetView>()));
        data.Set("vr_outpost", key);
        data.Set("vr_region", core.GetInt("vr_region", 1));
        data.Set("vr_forge_boss_for", key);
        data.Set("vr_forge_boss_core", core.m_uid);
        data.Set("vr_kind", 6);
        data.Set("vr_event_boss", 1);
        data.Set("vr_name", "Custode dell'Ossario");
        data.Set("vr_scale", 0.85f);
        data.Set("vr_camp_boss", 1);
        // Difficulty tier 6 with at least 1 player, even if nobody is within 540 m.
        RealmDifficulty.Apply(data, 6, Math.Max(1, players));
        // vr_maxhp is read back after Apply, with 1 as the default, and used for both maximum and
        // current health.
        float health = data.GetFloat("vr_maxhp", 1f);
        data.Set(ZDOVars.s_maxHealth, health);
        data.Set(ZDOVars.s_health, health);
        data.SetOwner(owner);
        RealmCampObjectIndex.Add(data);
        state.Boss = data.m_uid;
        state.LastBossOwner = owner;
        state.Spawned = true;
        Save(key, state, file);
        // The state is saved before the ZDO is force-sent to its owner.
        ZDOMan.instance.ForceSendZDO(owner, data.m_uid);
        Debug.Log("Forge altar boss created: camp=" + key + " id=" + state.Boss +
            " native network actor; one boss per generation");
    }

    /// <summary>
    /// Runs one server update for a forge camp. It returns false when the core is not a forge,
    /// there is no file, this is not the server, the object index is not ready, or the state is
    /// invalid. Otherwise it returns RealmForgeObjectivePolicy.Capture for the updated state.
    /// </summary>
    internal static bool Tick(ZDO core, int guards, ConfigFile file)
    {
        if (!IsForge(core) || file == null || !ZNet.instance.IsServer() ||
            !RealmCampObjectIndex.Ready) return false;
        State state = Load(core, file);
        if (state.Invalid) return false;
        int key = core.GetInt("vr_outpost", 0);
        bool near = Near(core);
        // Indexing and seal retirement wait until a player is near the forge origin.
        if (!state.Indexed && near) Index(core, state, file);
        if (state.Indexed && near) RetireSeals(core, state, file);
        int broken = state.Broken;
        // A resolved, unbroken objective becomes broken when its ZDO is no longer found or its
        // health is 0 or below.
        for (int i = 0; i < state.Targets.Length; i++)
        {
            if ((state.Initialized & (1 << i)) == 0 || (state.Broken & (1 << i)) != 0)
                continue;
            ZDO data = ZDOMan.instance.GetZDO(state.Targets[i]);
            if (data == null || data.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                state.Broken |= 1 << i;
        }
        // A pillar also breaks when any of its bound upper blocks is missing or dead. Pillars with
        // no parts yet are skipped.
        for (int pillar = 0; pillar < RealmForgeObjectivePolicy.Pillars; pillar++)
        {
            if (state.PillarParts[pillar] == null || (state.Broken & (1 << pillar)) != 0)
                continue;
            foreach (ZDOID id in state.PillarParts[pillar])
            {
                ZDO data = ZDOMan.instance.GetZDO(id);
                if (data == null || data.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    state.Broken |= 1 << pillar;
                    break;
                }
            }
        }
        // Saves only when this tick changed the Broken mask.
        if (state.Broken != broken) Save(key, state, file);
        long deadline;
        activations.TryGetValue(core.m_uid, out deadline);
        // The boss spawns only with a player near and RealmForgeActivationPolicy.Ready for the
        // deadline. RealmForgeObjectivePolicy.SpawnBoss must also allow it given guards and
        // progress.
        if (near && RealmForgeActivationPolicy.Ready(ZNet.instance.GetTime().Ticks,
                deadline) &&
            RealmForgeObjectivePolicy.SpawnBoss(guards, state.Broken,
                state.Spawned, state.Defeated))
            SpawnBoss(core, state, file);
        if (state.Spawned && !state.Defeated)
        {
            ZDO boss = ZDOMan.instance.GetZDO(state.Boss);
            if (boss != null)
            {
                // A living boss of this camp whose ZDO has lost its prefab hash gets the troll
                // prefab again and is force-sent to every peer.
                if (near && boss.GetPrefab() == 0 &&
                    boss.GetInt("vr_forge_boss_for", 0) == key &&
                    boss.GetFloat(ZDOVars.s_health, 1f) > 0f)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab("Troll_Summoned") ??
                        ZNetScene.instance.GetPrefab("Troll");
                    if (prefab != null)
                    {
                        boss.SetPrefab(prefab.name.GetStableHashCode());
                        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                            ZDOMan.instance.ForceSendZDO(peer.m_uid, boss.m_uid);
                        Debug.Log("Forge altar actor prefab recovered: " + boss.m_uid);
                    }
                }
                state.LastBossOwner = boss.GetOwner();
                // The boss counts as defeated once it has the vr_dead flag or its health is 0 or
                // below.
                if (boss.GetInt("vr_dead", 0) == 1 ||
                    boss.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    state.Defeated = true;
                    Save(key, state, file);
                }
            }
        }
        // Stage codes: 2 defeated, 1 boss present, 3 activation pending, 0 otherwise. Status turns
        // the same codes into text.
        if (RealmCampObjectives.Instance)
            RealmCampObjectives.Instance.PublishForge(core, state.Broken,
                state.Defeated ? 2 :
                    state.Spawned ? 1 :
                    deadline > 0L ? 3 : 0, 0);
        return RealmForgeObjectivePolicy.Capture(guards, state.Broken,
            state.Spawned, state.Defeated);
    }

    /// <summary>
    /// Marks every objective as initialized and broken, then only sets the config value. The caller
    /// must have SaveOnConfigSet off and do the save itself.
    /// </summary>
    internal static bool StageCompleteForSummon(ZDO core, ConfigFile file)
    {
        if (!IsForge(core) || file == null || !ZNet.instance.IsServer()) return false;
        if (file.SaveOnConfigSet)
            throw new InvalidOperationException("Forge staging requires an outer metadata transaction");
        State state = Load(core, file);
        // A defeated or invalid state is left untouched and returns false.
        if (state.Invalid || state.Defeated) return false;
        state.Initialized = RealmForgeObjectivePolicy.All;
        state.Broken = RealmForgeObjectivePolicy.All;
        // Stage only; the caller's outer metadata transaction saves the file.
        file.Bind("ForgeObjectives", core.GetInt("vr_outpost", 0).ToString(), "", "")
            .Value = Encode(state);
        return true;
    }

    /// <summary>
    /// Any nonzero vr_forge_boss_for marks an altar boss, whatever its camp.
    /// </summary>
    internal static bool IsAltarBoss(ZDO data)
    {
        return data != null && data.GetInt("vr_forge_boss_for", 0) != 0;
    }

    /// <summary>
    /// Marks the boss defeated when its last recorded owner reports it missing. It uses only the
    /// cached state and never Load, so a camp with no cached state is ignored.
    /// </summary>
    internal static void ConfirmMissingBoss(long sender, ZDOID id, int key, ConfigFile file)
    {
        State state;
        if (file == null || !states.TryGetValue(key, out state) ||
            state.Boss != id || !state.Spawned ||
            state.LastBossOwner != sender || state.LastBossOwner == 0L ||
            state.Invalid) return;
        state.Defeated = true;
        Save(key, state, file);
    }

    /// <summary>
    /// Marks the boss defeated from its ZDO. The core comes from vr_forge_boss_core.
    /// </summary>
    internal static void ConfirmBossDeath(ZDO data, ConfigFile file)
    {
        if (!IsAltarBoss(data) || file == null) return;
        int key = data.GetInt("vr_forge_boss_for", 0);
        ZDO core = ZDOMan.instance.GetZDO(data.GetZDOID("vr_forge_boss_core"));
        // If that link does not name a forge of the same key, the cached core is used. This
        // happens only when the boss has the legacy tags: matching outpost, kind 6 and no creator.
        if (!IsForge(core) || core.GetInt("vr_outpost", 0) != key)
        {
            State cached;
            if (!states.TryGetValue(key, out cached) || data.GetInt("vr_outpost", 0) != key ||
                data.GetInt("vr_kind", 0) != 6 || data.GetLong("creator", 0L) != 0L) return;
            core = ZDOMan.instance.GetZDO(cached.Core);
        }
        if (!IsForge(core) || core.GetInt("vr_outpost", 0) != key) return;
        State state = Load(core, file);
        // Only the boss recorded for this state counts. A stray altar boss with another id changes
        // nothing.
        if (state.Invalid || !state.Spawned || state.Boss != data.m_uid) return;
        state.Defeated = true;
        Save(key, state, file);
    }

    /// <summary>
    /// Builds the display line from two values on the core ZDO: the broken mask and the boss stage
    /// code.
    /// </summary>
    internal static string Status(ZDO core)
    {
        int broken = core.GetInt("vr_forge_targets", 0);
        int stage = core.GetInt("vr_forge_boss_stage", 0);
        // Remaining counts the pillars still standing, from the broken mask, over the Pillars
        // objectives.
        int remaining = RealmForgeObjectivePolicy.Remaining(broken, 0, RealmForgeObjectivePolicy.Pillars);
        // The checks run in order: defeated, boss present, pillars left, activation pending,
        // prompt to activate. For example, stage 3 with 2 pillars left shows the pillar-protection
        // text, not the countdown.
        return "Pilastri: " + remaining + " | " +
            (stage == 2 ? "Boss sconfitto" :
            stage == 1 ? "Sconfiggi il Custode nella corte" :
            remaining > 0 ? "Boss protetto dai pilastri" :
            stage == 3 ? "Evocazione avviata: attesa 5 secondi" :
            "Attiva boss");
    }
}

/// <summary>
/// Attached to WearNTear pieces whose ZDO is a seal. It holds their health at 180, gives them a
/// solid box collider, and pins them to their socket.
/// </summary>
public sealed class RealmForgeSeal : MonoBehaviour
{
    private WearNTear wear;
    private ZNetView view;
    private float next;

    /// <summary>
    /// A seal has a nonzero outpost, a stored target of 9–24 and a linked core id.
    /// </summary>
    private static bool IsSeal(ZDO data)
    {
        return data != null && data.GetInt("vr_outpost", 0) != 0 &&
            data.GetInt("vr_forge_target", 0) >= 9 &&
            data.GetInt("vr_forge_target", 0) <= 24 &&
            data.GetZDOID("vr_forge_target_core") != ZDOID.None;
    }

    /// <summary>
    /// Adds the component at most once, and only to valid networked seals.
    /// </summary>
    internal static void Ensure(WearNTear target)
    {
        if (!target) return;
        ZNetView view = target.GetComponent<ZNetView>();
        if (view && view.IsValid() && IsSeal(view.GetZDO()) &&
            !target.GetComponent<RealmForgeSeal>())
            target.gameObject.AddComponent<RealmForgeSeal>();
    }

    private void Awake()
    {
        wear = GetComponent<WearNTear>();
        view = GetComponent<ZNetView>();
        Refresh();
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    private static class Loaded
    {
        static void Postfix(WearNTear __instance) { Ensure(__instance); }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    private static class Wear
    {
        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes on UpdateWear, so the seal
        /// settings are applied last.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(WearNTear __instance)
        {
            Ensure(__instance);
            RealmForgeSeal seal = __instance.GetComponent<RealmForgeSeal>();
            if (seal) seal.Refresh();
        }
    }

    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    private static class Damage
    {
        static void Prefix(WearNTear __instance)
        {
            Ensure(__instance);
            RealmForgeSeal seal = __instance.GetComponent<RealmForgeSeal>();
            if (seal) seal.Refresh();
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    private static class Destroyed
    {
        /// <summary>
        /// Only the owner writes zero health before the piece is destroyed. That is the value Tick
        /// reads to treat an objective as broken.
        /// </summary>
        static void Prefix(WearNTear __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner() && IsSeal(view.GetZDO()))
                view.GetZDO().Set(ZDOVars.s_health, 0f);
        }
    }

    private void LateUpdate()
    {
        // Refreshes at most every 0.5 s of unscaled time, so pausing or time scaling does not stop
        // it.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.5f;
        Refresh();
    }

    private void Refresh()
    {
        if (!wear || !view || !view.IsValid() || !IsSeal(view.GetZDO())) return;
        ZDO data = view.GetZDO();
        // Health, wear flags, support and damage modifiers are forced back to fixed values on
        // every refresh, undoing changes made elsewhere.
        wear.m_health = 180f;
        wear.m_noRoofWear = false;
        wear.m_noSupportWear = false;
        wear.m_supports = false;
        wear.m_damages.m_blunt = wear.m_damages.m_slash = wear.m_damages.m_pierce =
            HitData.DamageModifier.Normal;
        BoxCollider collider = GetComponent<BoxCollider>();
        // The collider is reused if present, or added, then set to a solid 0.95 × 0.95 × 0.65 box.
        if (!collider) collider = gameObject.AddComponent<BoxCollider>();
        collider.enabled = true;
        collider.isTrigger = false;
        collider.center = Vector3.zero;
        collider.size = new Vector3(0.95f, 0.95f, 0.65f);
        ZDO core = ZDOMan.instance.GetZDO(data.GetZDOID("vr_forge_target_core"));
        // Without a forge core of the same outpost, the seal is not pinned.
        if (!RealmForgeObjectives.IsForge(core) ||
            core.GetInt("vr_outpost", 0) != data.GetInt("vr_outpost", 0)) return;
        // Keep the seal pinned to its socket position.
        Vector3 point = RealmForgeObjectives.Point(core,
            RealmForgeObjectives.Target(data.GetInt("vr_forge_target", 0) - 1));
        transform.position = point;
        // The transform is pinned every refresh. The ZDO position is rewritten only by the owner,
        // and only after more than 0.1 m of drift.
        if (view.IsOwner() && (data.GetPosition() - point).sqrMagnitude > 0.01f)
            data.SetPosition(point);
    }
}

/// <summary>
/// Turns a skull toward the nearest living player within 40 m, easing back to its resting pose when
/// no one is there, and blinks two green eye spheres.
/// </summary>
public sealed class RealmForgeSkullLook : MonoBehaviour
{
    private readonly Renderer[] eyes = new Renderer[2];
    private Quaternion resting;
    private Transform target;
    private float nextSearch;

    /// <summary>
    /// Records the resting local rotation and creates two small eye spheres at x ±0.075 that share
    /// the given material and cast no shadows.
    /// </summary>
    internal void Initialize(Material material)
    {
        resting = transform.localRotation;
        for (int i = 0; i < 2; i++)
        {
            GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            eye.name = "Occhio verde intermittente";
            eye.transform.SetParent(transform, false);
            eye.transform.localPosition = new Vector3(
                i == 0 ? -0.075f : 0.075f, 0.125f, 0.075f);
            eye.transform.localScale = Vector3.one * 0.035f;
            Collider collider = eye.GetComponent<Collider>();
            if (collider)
            {
                // The collider is disabled before Destroy because Unity delays destruction to the
                // end of the frame.
                collider.enabled = false;
                Destroy(collider);
            }
            Renderer renderer = eye.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            eyes[i] = renderer;
        }
    }

    private void LateUpdate()
    {
        if (Time.unscaledTime >= nextSearch)
        {
            // The player search runs every 0.25 s and clears the target first, so a player who
            // leaves the 40 m range is dropped.
            nextSearch = Time.unscaledTime + 0.25f;
            target = null;
            float best = 40f * 40f;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                Player player = candidate as Player;
                if (!player || player.IsDead()) continue;
                float distance = (player.transform.position -
                    transform.position).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    target = player.transform;
                }
            }
        }
        // With no target, the skull eases toward its resting rotation, taken relative to the
        // parent when there is one.
        Quaternion desired = transform.parent
            ? transform.parent.rotation * resting
            : resting;
        if (target)
        {
            Vector3 direction = target.position + Vector3.up * 1.5f -
                transform.position;
            if (direction.sqrMagnitude > 0.01f)
                desired = Quaternion.LookRotation(-direction.normalized, Vector3.up);
        }
        // The blend factor 1 - exp(-4·dt) makes the easing independent of frame rate. At dt =
        // 0.016 it is about 0.062 per frame.
        transform.rotation = Quaternion.Slerp(transform.rotation, desired,
            1f - Mathf.Exp(-4f * Time.unscaledDeltaTime));
        // The eyes show for 1.6 s of every 2.2 s cycle and stay dark for the other 0.6 s.
        bool visible = Mathf.Repeat(Time.unscaledTime, 2.2f) < 1.6f;
        foreach (Renderer renderer in eyes) if (renderer) renderer.enabled = visible;
    }
}
