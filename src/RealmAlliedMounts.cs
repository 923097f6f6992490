/*
 * Coordinates spawning up to two saddled allied mounts at friendly settlements and outposts, and
 * shields such areas from damage and natural spawns. A nearby client calls Note, which sends a
 * "request" over one routed RPC. The server checks the distance, scans the existing mount ZDOs for
 * free slots and replies "grant" with a token and slot mask. The client places the mounts in Build
 * and answers "ack" with their ZDO ids, which the server checks against the grant. All three
 * commands pass through Packet, and every table is cleared when the world UID changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ValhallaRealms
{
    public sealed class RealmAlliedMounts : MonoBehaviour
    {
        private const string Rpc = "Valhalla_AlliedMounts_v1";
        /// <summary>
        /// Set in Awake and cleared only by the same component, so Note does nothing while no live
        /// instance exists.
        /// </summary>
        private static RealmAlliedMounts instance;
        private ZRoutedRpc rpc;
        /// <summary>
        /// Reset to 0 outside a world, so re-entering any world, even the same one, clears the
        /// tables in Update.
        /// </summary>
        private long world;
        private float next;
        /// <summary>
        /// On the server a Grant holds the requesting Peer, the Token and the expiry Until. On the
        /// client it is rebuilt from a "grant" packet. Mask bit n allows slot n, so 3 allows slots
        /// 0 and 1.
        /// </summary>
        private sealed class Grant { internal long Peer; internal int Kind, X, Z, Key, Token, Mask; internal Vector3 Point; internal float Until; }
        /// <summary>
        /// Server-side, at most one grant per site key. While it is unexpired, further requests for
        /// that site are ignored.
        /// </summary>
        private readonly Dictionary<int, Grant> grants = new Dictionary<int, Grant>();
        private readonly Dictionary<int, float> queried = new Dictionary<int, float>();
        /// <summary>
        /// Tokens this client has already acted on, so a repeated "grant" packet cannot spawn a
        /// second set.
        /// </summary>
        private readonly HashSet<int> used = new HashSet<int>();

        /// <summary>
        /// On a host this returns its own UID. On a client it is the server peer's UID, or 0 when
        /// there is none.
        /// </summary>
        private static long Server()
        {
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer(); return peer != null ? peer.m_uid : 0L;
        }
        private void Awake() { instance = this; }
        private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

        /// <summary>
        /// Kind 0 is a settlement numbered 1 to 8 whose key is 100000 + x, so x = 3 gives key
        /// 100003, and z is ignored. Kind 1 is a friendly outpost. Any other kind fails.
        /// </summary>
        private static bool Resolve(int kind, int x, int z,
            out int key, out int region, out Vector3 point)
        {
            key = region = 0; point = Vector3.zero;
            if (kind == 0)
            {
                if (x < 1 || x > 8 || !RealmSettlements.Ready(x))
                    return false;
                key = 100000 + x; region = x;
                point = RealmSettlements.Center(x);
                return true;
            }
            string biome;
            return kind == 1 && RealmOutposts.FriendlySite(x, z, out key, out region,
                out point, out biome);
        }
        /// <summary>
        /// Accepts only Asksvin or Lox ZDOs whose prefab also passes the riding check.
        /// </summary>
        private static bool AllowedPrefab(ZDO data)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
            return prefab && (prefab.name == "Asksvin" || prefab.name == "Lox") &&
                RealmAlliedMountPreparation.SupportsRiding(prefab);
        }
        /// <summary>
        /// Site tag stored on mount ZDOs. For kind 0 and x = 3 it is "0:100003".
        /// </summary>
        internal static string Address(int kind, int key)
        {
            return kind + ":" + key;
        }
        /// <summary>
        /// Client entry point. It sends at most one request per site key every 60 seconds of
        /// unscaled time.
        /// </summary>
        internal static void Note(int kind, int x, int z)
        {
            RealmAlliedMounts alliedMounts = instance;
            if (!alliedMounts || alliedMounts.rpc == null || !Player.m_localPlayer) return;
            int key, region; Vector3 point;
            if (!Resolve(kind, x, z, out key, out region, out point)) return;
            float until;
            if (alliedMounts.queried.TryGetValue(key, out until) &&
                Time.unscaledTime < until)
                return;
            // The cooldown starts before sending, so a lost reply still delays the next request by
            // 60 seconds.
            alliedMounts.queried[key] = Time.unscaledTime + 60f;
            ZPackage request = new ZPackage();
            request.Write("request");
            request.Write(kind); request.Write(x); request.Write(z);
            alliedMounts.rpc.InvokeRoutedRPC(Server(), Rpc, request);
        }
        private void Update()
        {
            if (!RealmContent.InWorld())
            {
                world = 0L;
                return;
            }
            // The handler is registered again whenever ZRoutedRpc.instance is replaced.
            if (rpc != ZRoutedRpc.instance)
            {
                rpc = ZRoutedRpc.instance;
                rpc.Register<ZPackage>(Rpc, Packet);
            }
            if (world != ZNet.instance.GetWorldUID())
            {
                world = ZNet.instance.GetWorldUID();
                grants.Clear(); queried.Clear(); used.Clear();
            }
            // Only the server purges expired grants, and only every 2 seconds. Keys are gathered
            // first because the dictionary cannot change during enumeration.
            if (!ZNet.instance.IsServer() || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 2f;
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, Grant> item in grants)
                if (Time.unscaledTime > item.Value.Until) expired.Add(item.Key);
            foreach (int key in expired) grants.Remove(key);
        }
        /// <summary>
        /// Single handler for "request", "grant" and "ack". Any read failure is logged as a warning
        /// and the packet is dropped.
        /// </summary>
        private void Packet(long sender, ZPackage p)
        {
            try
            {
                // Packets over 512 bytes are rejected before any field is read.
                if (!RealmContent.InWorld() || p == null || p.Size() > 512) return;
                // Accepted only from the server, or on the server from a peer that RealmContent
                // reports ready.
                if (sender != Server() &&
                    (!ZNet.instance.IsServer() || !RealmContent.PeerReady(sender)))
                    return;
                string command = p.ReadString();
                int kind = p.ReadInt(), x = p.ReadInt(), z = p.ReadInt();
                int key, region; Vector3 point;
                // Key and point are always recomputed locally from kind, x and z, so a packet
                // cannot name its own site position.
                if (!Resolve(kind, x, z, out key, out region, out point)) return;
                if (command == "grant")
                {
                    // A client acts on a grant only from the server and only while the local
                    // player is within 220 m of the site.
                    if (sender != Server() || !Player.m_localPlayer ||
                        Vector3.Distance(point,
                            Player.m_localPlayer.transform.position) > 220f)
                        return;
                    int token = p.ReadInt(), mask = p.ReadInt();
                    // The mask must be 1, 2 or 3. used.Add fails for a repeated token, which stops
                    // a second Build.
                    if (token <= 0 || mask <= 0 || mask > 3 || !used.Add(token)) return;
                    StartCoroutine(Build(new Grant
                    { Kind = kind, X = x, Z = z, Key = key, Point = point,
                      Token = token, Mask = mask }));
                    return;
                }
                // Requests and acks are handled only by the server, and only from ready senders.
                if (!ZNet.instance.IsServer() || !RealmContent.PeerReady(sender))
                    return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null && (sender != ZNet.GetUID() || !Player.m_localPlayer)) return;
                ZDO character = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                // Uses the sender's character position when its ZDO is known, else the peer's
                // reference position, or the local player's for the host, which has no peer entry.
                if (Vector3.Distance(character != null ? character.GetPosition() :
                    peer != null ? peer.m_refPos : Player.m_localPlayer.transform.position, point) > 220f)
                    return;
                if (command == "request")
                {
                    Grant existing;
                    // An unexpired grant for the site blocks new requests, including requests from
                    // other peers.
                    if (grants.TryGetValue(key, out existing) &&
                        Time.unscaledTime <= existing.Until)
                        return;
                    Grant grant = new Grant
                    {
                        Peer = sender, Kind = kind, X = x, Z = z, Key = key,
                        Point = point, Token = UnityEngine.Random.Range(1, int.MaxValue),
                        Until = Time.unscaledTime + 100f
                    };
                    // The grant is stored before the scan, so requests arriving during the
                    // coroutine are already blocked.
                    grants[key] = grant;
                    StartCoroutine(RecoverAndGrant(grant, world));
                    return;
                }
                // The ack must come from the grant's peer with the same token before Until. The
                // count must lie between 0 and MaximumPerSite.
                if (command == "ack")
                {
                    int token = p.ReadInt();
                    int count = p.ReadInt();
                    Grant grant;
                    if (!grants.TryGetValue(key, out grant) ||
                        grant.Peer != sender ||
                        grant.Token != token ||
                        Time.unscaledTime > grant.Until ||
                        count < 0 || count > RealmAlliedMountPreparation.MaximumPerSite)
                        return;
                    // Bits of the slots already seen in this ack. Two mounts claiming the same
                    // slot reject the whole ack.
                    int validMask = 0;
                    for (int i = 0; i < count; i++)
                    {
                        ZDO data = ZDOMan.instance.GetZDO(p.ReadZDOID());
                        int slot = data == null ? -1 : data.GetInt("vr_mount_slot", -1);
                        // Each id must be a tamed, saddled allied mount of an allowed prefab,
                        // tagged with this site and token. Its slot must be 0 or 1 and allowed by
                        // the grant mask, and it must stand within 125 m of the site.
                        if (data == null || !RealmAlliedMountPreparation.IsAlliedMount(data) ||
                            !data.GetBool("tamed", false) ||
                            !data.GetBool(ZDOVars.s_haveSaddleHash, false) ||
                            !AllowedPrefab(data) ||
                            data.GetString("vr_mount_site", "") !=
                                Address(kind, key) ||
                            data.GetInt("vr_mount_token", 0) != token ||
                            slot < 0 || slot > 1 ||
                            (validMask & (1 << slot)) != 0 ||
                            (grant.Mask & (1 << slot)) == 0 ||
                            Vector3.Distance(data.GetPosition(), grant.Point) > 125f)
                            return;
                        validMask |= 1 << slot;
                    }
                    // A valid ack, even with count 0, keeps the grant for 30 more seconds, which
                    // blocks new requests for that site until it expires.
                    grant.Until = Time.unscaledTime + 30f;
                    Debug.Log("Valhalla allied mounts acknowledged: site=" +
                        Address(kind, key) + " count=" + count +
                        "; durable ZDO slots prevent login duplicates");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Allied mount packet postponed: " + ex.Message);
            }
        }
        /// <summary>
        /// Server coroutine that walks every ZDO sector to find which slots at the site are already
        /// taken, then replies to the requester.
        /// </summary>
        private IEnumerator RecoverAndGrant(Grant g, long expected)
        {
            // Reads ZDOMan's private sector array through reflection. If it cannot be read, the
            // grant is dropped so that later requests are not blocked.
            List<ZDO>[] sectors = HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsBySector")
                .GetValue(ZDOMan.instance) as List<ZDO>[];
            if (sectors == null)
            {
                grants.Remove(g.Key);
                Debug.LogWarning("Mount registry unavailable; grant postponed"); yield break;
            }
            int mask = 0;
            string site = Address(g.Kind, g.Key);
            Stopwatch frame = Stopwatch.StartNew();
            foreach (List<ZDO> values in sectors)
            {
                if (values == null) continue;
                // Iterates a snapshot, because the list can change while the coroutine yields.
                foreach (ZDO z in values.ToArray())
                {
                    // Stops without replying if the player left the world or the world changed
                    // mid-scan.
                    if (!RealmContent.InWorld() || world != expected)
                        yield break;
                    if (RealmAlliedMountPreparation.IsAlliedMount(z) &&
                        z.GetString("vr_mount_site", "") == site)
                    {
                        int slot = z.GetInt("vr_mount_slot", -1);
                        if (slot >= 0 && slot < RealmAlliedMountPreparation.MaximumPerSite) mask |= 1 << slot;
                    }
                    // Yields after about 2 ms of work, spreading a large scan over frames.
                    if (frame.Elapsed.TotalMilliseconds >= 2)
                        { yield return null; frame.Restart(); }
                }
            }
            Grant current;
            int resolvedRegion, resolvedKey;
            Vector3 resolvedPoint;
            // After the scan, the grant must still be the same object, and the site must still
            // resolve to the same key with a point within 1 m.
            if (!grants.TryGetValue(g.Key, out current) || !ReferenceEquals(current, g) ||
                !Resolve(g.Kind, g.X, g.Z, out resolvedKey, out resolvedRegion,
                out resolvedPoint) ||
                resolvedKey != g.Key ||
                (resolvedPoint - g.Point).sqrMagnitude > 1f)
                yield break;
            // Only slots 0 and 1 can be granted. If slot 0 is taken, mask 1 gives 3 & ~1 = 2, so
            // only slot 1 is offered. If both are taken, the grant is removed and no reply is
            // sent.
            g.Mask = 3 & ~mask;
            if (g.Mask == 0) grants.Remove(g.Key);
            else
            {
                // The reply restarts the 100-second window that the client's ack must fall within.
                g.Until = Time.unscaledTime + 100f;
                ZPackage reply = new ZPackage();
                reply.Write("grant"); reply.Write(g.Kind); reply.Write(g.X);
                reply.Write(g.Z); reply.Write(g.Token); reply.Write(g.Mask);
                rpc.InvokeRoutedRPC(g.Peer, Rpc, reply);
            }
        }
        /// <summary>
        /// Checks that a spot can hold a mount and returns the standing position in feet.
        /// </summary>
        internal static bool ClearGround(Vector3 center, out Vector3 feet)
        {
            feet = Vector3.zero;
            if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(center))
                return false;
            float low = float.MaxValue, high = float.MinValue;
            // Samples a 3 × 3 grid spaced 3.5 m apart, a 7 m square. Every sample must be loaded
            // ground at height 32 or above.
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
            {
                Vector3 sample = center + new Vector3(x * 3.5f, 0f, z * 3.5f);
                float height;
                if (!ZoneSystem.instance.IsZoneLoaded(sample) ||
                    !ZoneSystem.instance.GetGroundHeight(sample, out height) ||
                    height < 32f) return false;
                low = Mathf.Min(low, height); high = Mathf.Max(high, height);
            }
            // The grid's heights must differ by no more than 1.2 m. The feet go 0.2 m above the
            // highest sample.
            if (high - low > 1.2f) return false;
            feet = new Vector3(center.x, high + .2f, center.z);
            int mask = LayerMask.GetMask(new[] {
                "piece", "static_solid", "Default", "Default_small", "character",
                "character_net", "character_ghost"
            });
            // Capsule of radius 3 with its end centres 3.2 m and 4.4 m up, so it tests the space
            // from 0.2 m to 7.4 m above the feet.
            if (Physics.CheckCapsule(feet + Vector3.up * 3.2f, feet + Vector3.up * 4.4f,
                3f, mask, QueryTriggerInteraction.Ignore)) return false;
            // No player may stand within 10 m, and the spot must lie inside an allied safe zone.
            foreach (Player player in Player.GetAllPlayers())
                if (player && Vector3.Distance(player.transform.position, feet) < 10f)
                    return false;
            return RealmAlliedSafeZones.Contains(feet);
        }
        /// <summary>
        /// Client coroutine that spawns one mount for each granted slot, then always acks with the
        /// ids it created, possibly none.
        /// </summary>
        private IEnumerator Build(Grant g)
        {
            List<ZDOID> ids = new List<ZDOID>();
            // Asksvin is used if it supports riding, otherwise Lox. If neither does, no slot is
            // filled.
            GameObject prefab = ZNetScene.instance.GetPrefab("Asksvin");
            if (!RealmAlliedMountPreparation.SupportsRiding(prefab))
                prefab = ZNetScene.instance.GetPrefab("Lox");
            bool rideable = RealmAlliedMountPreparation.SupportsRiding(prefab);
            for (int slot = 0; rideable && slot < RealmAlliedMountPreparation.MaximumPerSite; slot++)
            {
                if ((g.Mask & (1 << slot)) == 0) continue;
                Vector3 placed = Vector3.zero;
                bool found = false;
                for (int i = 0; i < 64; i++)
                {
                    // 64 candidates form four rings of 16 points spaced 22.5 degrees apart, with
                    // radii 40, 58, 76 and 94 m. For example, i = 17 lies at 22.5 degrees on the
                    // 58 m ring.
                    float f = i % 16 * Mathf.PI / 8f;
                    Vector3 sample = g.Point + new Vector3(Mathf.Sin(f) * (40 + i / 16 * 18), 0f,
                        Mathf.Cos(f) * (40 + i / 16 * 18));
                    if (ClearGround(sample, out placed))
                    {
                        found = true;
                        // A candidate is refused within 12 m of a mount already placed in this
                        // run.
                        foreach (ZDOID taken in ids)
                        {
                            GameObject other = ZNetScene.instance.FindInstance(taken);
                            if (other && Vector3.Distance(other.transform.position,
                                placed) < 12f) { found = false; break; }
                        }
                        if (found) break;
                    }
                    // Yields after every 8 candidates to spread the ground checks over frames.
                    if (i % 8 == 7) yield return null;
                }
                if (!found) continue;
                int currentRegion, currentKey;
                Vector3 resolvedPoint;
                // If the site no longer resolves to the same key and point, placement stops. The
                // mounts placed so far are still acked.
                if (!Resolve(g.Kind, g.X, g.Z, out currentKey, out currentRegion,
                    out resolvedPoint) || currentKey != g.Key ||
                    (resolvedPoint - g.Point).sqrMagnitude > 1f)
                    break;
                GameObject placedObject = Instantiate(prefab, placed, Quaternion.identity);
                Character character = placedObject.GetComponent<Character>();
                ZNetView view = placedObject.GetComponent<ZNetView>();
                bool prepared = false;
                try
                {
                    prepared = RealmAlliedMountPreparation.PrepareFresh(character,
                        Address(g.Kind, g.Key), slot, true);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("Mount native preparation failed: " + ex.Message);
                }
                // A failed preparation destroys the object if this client owns it, and the loop
                // moves on to the next slot.
                if (!prepared)
                {
                    if (view && view.IsValid() && view.IsOwner())
                        ZNetScene.instance.Destroy(placedObject);
                    continue;
                }
                ZDO data = view.GetZDO();
                // Tagging the token lets the server's ack check tie the mount to this grant.
                data.Set("vr_mount_token", g.Token);
                data.Set("vr_region", currentRegion);
                ids.Add(data.m_uid);
                Debug.Log("Valhalla allied mount placed: site=" + Address(g.Kind, g.Key) +
                    " slot=" + slot + " prefab=" + prefab.name + " at=" + placed);
                yield return null;
            }
            ZPackage p = new ZPackage();
            p.Write("ack"); p.Write(g.Kind); p.Write(g.X); p.Write(g.Z); p.Write(g.Token);
            p.Write(ids.Count);
            foreach (ZDOID id in ids) p.Write(id);
            rpc.InvokeRoutedRPC(Server(), Rpc, p);
        }
    }
    /// <summary>
    /// Alliance safe areas and the Harmony prefixes that enforce them.
    /// </summary>
    internal static class RealmAlliedSafeZones
    {
        internal static bool Contains(Vector3 point)
        {
            if (!RealmContent.InWorld() || !ZNet.instance || WorldGenerator.instance == null)
                return false;
            // Inside a ready settlement's region, a point is safe within 180 m horizontally and 80
            // m vertically of its centre. Otherwise the outpost test decides.
            int region = RealmTerrain.Region(point.x, point.z);
            if (region >= 1 && region <= RealmTerrain.Count && RealmSettlements.Ready(region))
            {
                Vector3 local = point - RealmSettlements.Center(region);
                if (Mathf.Abs(local.y) <= 80f &&
                    local.x*local.x + local.z*local.z <= 180f*180f) return true;
            }
            return RealmOutposts.AlliedSafe(point);
        }
        /// <summary>
        /// Protects players, allies and allied mounts, but only while they stand inside a safe
        /// area.
        /// </summary>
        private static bool Protected(Character c)
        {
            if (!c || !Contains(c.transform.position)) return false;
            ZNetView view = c.GetComponent<ZNetView>();
            return c is Player || RealmAllies.Allied(c) || (view != null && view.IsValid() &&
                RealmAlliedMountPreparation.IsAlliedMount(view.GetZDO()));
        }
        /// <summary>
        /// Returning false from these prefixes skips Character.Damage and ApplyDamage for protected
        /// characters.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
        private static class Hit
        {
            private static bool Prefix(Character __instance) { return !Protected(__instance); }
        }
        [HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Applied
        {
            private static bool Prefix(Character __instance) { return !Protected(__instance); }
        }
        [HarmonyLib.HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static class Buildings
        {
            /// <summary>
            /// Inside a safe area, structure damage is skipped and the method reports false.
            /// </summary>
            private static bool Prefix(WearNTear __instance, ref bool __result)
            {
                if (!Contains(__instance.transform.position)) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class NaturalSpawn
        {
            /// <summary>
            /// Blocks spawning of any prefab with a Character component when the spawn position,
            /// the second argument, lies inside a safe area.
            /// </summary>
            private static bool Prefix(SpawnSystem.SpawnData __0, Vector3 __1)
            {
                return !__0.m_prefab || !__0.m_prefab.GetComponent<Character>() ||
                    !Contains(__1);
            }
        }
    }
}
