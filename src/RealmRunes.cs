/*
 * Creates eight rune items by cloning the Ruby item and adds them to the item and network prefab
 * tables, keeps dropped runes from sinking below a fixed height, replaces sail force for ships
 * that carry no vr_ship flag, forces a timed thunderstorm, and computes an active/rest event
 * schedule. Register runs after ObjectDB and ZNetScene wake up, and again every two seconds from
 * Update. The rune templates are built once and kept in a static array, then written back into the
 * tables on every call. Drop calls Register before it spawns a rune, and storm state lives on the
 * single RealmSailing instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms;

public sealed class RealmRunes : MonoBehaviour
{
    /// <summary>
    /// Index is region minus one. The clones are kept across scene loads under the container.
    /// </summary>
    private static readonly GameObject[] templates = new GameObject[8];
    private static GameObject container;
    /// <summary>
    /// Holds the scene the log line was written for, so the message appears once per ZNetScene
    /// instance.
    /// </summary>
    private static ZNetScene logged;
    private float next;

    private void Update()
    {
        // Polls on unscaled time every two seconds, so runes are put back if the tables are
        // rebuilt.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 2f;
        Register();
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class NetworkRegistry
    {
        private static void Postfix() => Register();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ItemRegistry
    {
        private static void Postfix() => Register();
    }

    internal static void Register()
    {
        // Both singletons are needed because lookup tables from each are filled below.
        if (!ObjectDB.instance || !ZNetScene.instance) return;
        var source = ObjectDB.instance.GetItemPrefab("Ruby");
        if (!source) return;
        if (!container)
        {
            container = new GameObject("Valhalla rune templates");
            // The parent is inactive, so the clones stay hidden in the world, and
            // DontDestroyOnLoad keeps them alive.
            container.SetActive(false);
            DontDestroyOnLoad(container);
        }
        // These private lookups are read by reflection. Assigning by key overwrites old entries,
        // so repeated calls add no duplicates.
        Dictionary<int, GameObject> byHash = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ObjectDB), "m_itemByHash").GetValue(ObjectDB.instance);
        Dictionary<ItemDrop.ItemData.SharedData, GameObject> byData = (Dictionary<ItemDrop.ItemData.SharedData, GameObject>)AccessTools.Field(typeof(ObjectDB), "m_itemByData").GetValue(ObjectDB.instance);
        Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
        for (int i = 0; i < 8; i++)
        {
            if (!templates[i])
            {
                GameObject created = Instantiate(source, container.transform, false);
                created.name = "ValhallaRune" + (i + 1);
                created.SetActive(true);
                var item = created.GetComponent<ItemDrop>();
                // A shallow copy of the shared data lets the name and description change without
                // altering the Ruby's shared data.
                item.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item.m_itemData.m_shared, null);
                item.m_itemData.m_shared.m_name = "Runa — " + RealmTerrain.Names[i];
                item.m_itemData.m_shared.m_description = "Sigillo del custode di " + RealmTerrain.Names[i] + ". Una delle Otto Rune del Mare Spezzato.";
                item.m_itemData.m_shared.m_maxStackSize = 1;
                item.m_itemData.m_shared.m_weight = 0.1f;
                // The drop prefab points at the clone itself, so a dropped item turns back into
                // the rune and not the Ruby.
                item.m_itemData.m_dropPrefab = created;
                templates[i] = created;
            }
            GameObject rune = templates[i];
            // Hashing the name (for example "ValhallaRune3") gives the key used in both byHash and
            // named, so it must follow the name.
            int hash = rune.name.GetStableHashCode();
            if (!ObjectDB.instance.m_items.Contains(rune)) ObjectDB.instance.m_items.Add(rune);
            byHash[hash] = rune;
            byData[rune.GetComponent<ItemDrop>().m_itemData.m_shared] = rune;
            named[hash] = rune;
            if (!ZNetScene.instance.m_prefabs.Contains(rune)) ZNetScene.instance.m_prefabs.Add(rune);
        }
        if (logged != ZNetScene.instance)
        {
            logged = ZNetScene.instance;
            Debug.Log("Valhalla rune registry: 8 item prefabs registered.");
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class FloatingPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            // StartsWith also matches spawned copies, which Unity names with a "(Clone)" suffix.
            if (__instance.name.StartsWith("ValhallaRune") && !__instance.GetComponent<RealmRuneFloat>())
                __instance.gameObject.AddComponent<RealmRuneFloat>();
        }
    }

    public static void Drop(int region, Vector3 point)
    {
        // Regions 1 to 8 map to templates[0] to templates[7].
        if (region < 1 || region > 8) return;
        Register();
        GameObject rune = templates[region - 1];
        if (!rune)
        {
            Debug.LogError("Valhalla rune prefab unavailable: " + region);
            return;
        }
        ItemDrop.ItemData item = rune.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = rune;
        // Lifts the drop point one unit, with 31 as the floor. For example, y=10 becomes 31 and
        // y=40 becomes 41.
        point.y = Mathf.Max(31f, point.y + 1f);
        ItemDrop.DropItem(item, 1, point, Quaternion.identity);
    }
}

public sealed class RealmRuneFloat : MonoBehaviour
{
    private void FixedUpdate()
    {
        ZNetView nview = GetComponent<ZNetView>();
        Rigidbody body = GetComponent<Rigidbody>();
        // Only the owner moves the body. Below 30.4 it is snapped to 30.4.
        if (!nview || !nview.IsValid() || !nview.IsOwner() || !body || transform.position.y >= 30.4f) return;
        Vector3 p = transform.position;
        p.y = 30.4f;
        body.position = p;
        Vector3 v = body.linearVelocity;
        // A downward speed such as -3 becomes 0, while an upward speed is kept.
        v.y = Mathf.Max(0f, v.y);
        body.linearVelocity = v;
    }
}

public sealed class RealmSailing : MonoBehaviour
{
    private static readonly FieldInfo Force = AccessTools.Field(typeof(Ship), "m_sailForceFactor");
    private static readonly FieldInfo Sail = AccessTools.Field(typeof(Ship), "m_sailForce");
    private static readonly FieldInfo Environment = AccessTools.Field(typeof(EnvMan), "m_forceEnv");
    private static RealmSailing instance;
    private float until;
    private string previous;

    private void Awake() => instance = this;

    [HarmonyPatch(typeof(Ship), "GetSailForce")]
    private static class ForcePatch
    {
        private static bool Prefix(Ship __instance, float __0, ref Vector3 __result)
        {
            if (!Friendly(__instance)) return true;
            // The force is the forward direction times the force factor times the input clamped to
            // 0..1, and zero when the input is 0 or less. Wind angle is ignored because AnglePatch
            // returns 1. The result is also stored in m_sailForce.
            __result = __instance.transform.forward * (__0 > 0f ? (float)Force.GetValue(__instance) * Mathf.Clamp01(__0) : 0f);
            if (RealmNavalRewards.Boosted(__instance)) __result *= 1.44f;
            Sail.SetValue(__instance, __result);
            return false;
        }
    }

    [HarmonyPatch(typeof(Ship), "GetWindAngleFactor")]
    private static class AnglePatch
    {
        private static void Postfix(Ship __instance, ref float __result)
        {
            if (Friendly(__instance)) __result = 1f;
        }
    }

    public static void Storm(float duration = 150f)
    {
        if (!instance || !EnvMan.instance) return;
        // The environment is saved only when no storm is running, so extending a storm keeps the
        // original one.
        if (instance.until <= 0f) instance.previous = (string)Environment.GetValue(EnvMan.instance);
        instance.until = Time.unscaledTime + duration;
        EnvMan.instance.SetForceEnvironment("ThunderStorm");
    }

    private void Update()
    {
        if (until <= 0f) return;
        // Restores when the player leaves the world or the timer runs out.
        if (!RealmContent.InWorld() || Time.unscaledTime >= until) Restore();
    }

    public static void EndStorm()
    {
        if (instance && instance.until > 0f) instance.Restore();
    }

    private void Restore()
    {
        // A null previous value is passed as an empty string.
        if (EnvMan.instance) EnvMan.instance.SetForceEnvironment(previous ?? "");
        until = 0f;
    }

    private void OnDestroy()
    {
        if (until > 0f) Restore();
    }

    private static bool Friendly(Ship ship)
    {
        if (!RealmContent.InWorld() || !ship) return false;
        ZNetView view = ship.GetComponent<ZNetView>();
        // A missing vr_ship value reads as 0, so only ships whose vr_ship value is nonzero are
        // left out.
        return view && view.IsValid() && view.GetZDO().GetInt("vr_ship", 0) == 0;
    }
}

public static class RealmSchedule
{
    public const double Prepare = 180.0;
    public const double Active = 30 * 60.0;
    public const double Rest = 20 * 60.0;
    public const double Interval = 10 * 60.0;

    /// <summary>
    /// One cycle is 3000 s, and its first 1800 s are active. For example, an elapsed time of 3100
    /// gives an offset of 100, which is active.
    /// </summary>
    public static bool IsActive(double now, double origin) => now >= origin && (now - origin) % (Active + Rest) < Active;

    /// <summary>
    /// Returns the next 600 s gate inside the active window, or else the start of the next cycle.
    /// Offset 500 gives origin+600. Offset 1250 gives a gate of 1800, which is not below 1800, so
    /// the result is origin+3000.
    /// </summary>
    public static double Next(double now, double origin)
    {
        if (now < origin) return origin;
        double cycle = Math.Floor((now - origin) / (Active + Rest));
        double offset = now - origin - cycle * (Active + Rest);
        if (offset >= Active) return origin + (cycle + 1) * (Active + Rest);
        double gate = (Math.Floor(offset / Interval) + 1) * Interval;
        return gate < Active ? origin + cycle * (Active + Rest) + gate : origin + (cycle + 1) * (Active + Rest);
    }

    public static double Remaining(double now, double origin)
    {
        if (now < origin) return origin - now;
        double offset = (now - origin) % (Active + Rest);
        // In the active part this is the time left until it ends, and in the rest part the time
        // until the next cycle. For example, offset 500 gives 1300 and offset 2000 gives 1000.
        return offset < Active ? Active - offset : Active + Rest - offset;
    }
}
