/*
 * Runs recruitable NPC allies over one routed RPC, with the server deciding every order. A
 * client's menu sends a "command", and the server checks it and stores a pending Order. The server
 * then sends "apply" to whichever peer owns the NPC's ZDO; that peer writes the ally fields and
 * answers "applied". A once-per-second server loop in Update confirms, resends or times out each
 * pending order and replies with text. A player's death is reported to the server, stamped as a
 * per-player epoch, saved per world and sent to clients, which frees that player's land recruits.
 * Harmony prefixes stop damage, targeting and projectile hits between friendly pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace ValhallaRealms;

/// <summary>
/// A single instance is expected; Awake sets Instance, and the static Harmony patches reach the
/// live state through it.
/// </summary>
public sealed class RealmAllies : MonoBehaviour
{
    /// <summary>
    /// Every message on this RPC begins with a kind string that Packet branches on, so sender and
    /// receiver must agree on both the name and each kind's field order.
    /// </summary>
    private const string Rpc = "Valhalla_Allies_v1";
    public static RealmAllies Instance;
    /// <summary>
    /// A server-side order that is waiting to be confirmed by the peer that owns the NPC's ZDO.
    /// </summary>
    private sealed class Order
    {
        /// <summary>
        /// Owner is the player ID to assign, and 0 releases the NPC. Requester is the peer that
        /// gets the text replies and takes ownership of an unowned ZDO in Dispatch.
        /// </summary>
        public long Owner;
        public long Requester;
        public Vector3 Home;
        public Vector3 Target;
        public string Goal = "";
        /// <summary>
        /// Mode as the code uses it: 1 recruit or follow, 2 wait, 3 return to camp, 5 explore.
        /// Command 4 never becomes a Mode; it turns into mode 3 with owner 0.
        /// </summary>
        public int Mode;
        /// <summary>
        /// The owning peer writes the fields only when Revision is above the ZDO's
        /// vr_ally_revision. An equal revision is acknowledged but changes nothing.
        /// </summary>
        public int Revision;
        /// <summary>
        /// A random nonzero value that "applied" echoes back, so an acknowledgement for an older
        /// order on the same NPC can't confirm a newer one.
        /// </summary>
        public int Token;
        /// <summary>
        /// Deadline and LeaseUntil are absolute ZNet seconds. An owner receiving "apply" after
        /// Deadline ignores it, and the server loop reports failure.
        /// </summary>
        public double Deadline;
        public double LeaseUntil;
        /// <summary>
        /// The owner's death epoch when the order was made; recruit counting compares it with the
        /// owner's current epoch.
        /// </summary>
        public long OwnerEpoch;
        /// <summary>
        /// Set only by a matching "applied" from the ZDO's current owner, and only on the server.
        /// </summary>
        public bool Acknowledged;
    }

    /// <summary>
    /// Reflection on ZDOMan's object table lets the server scan every ZDO it knows of, loaded or
    /// not.
    /// </summary>
    private static readonly FieldInfo Objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    private ZRoutedRpc registered;
    /// <summary>
    /// Holds at most one order per NPC; a new command for an NPC that is listed here is refused.
    /// </summary>
    private readonly Dictionary<ZDOID, Order> pending = new Dictionary<ZDOID, Order>();
    /// <summary>
    /// Latest death stamp per player ID, in ZNet time ticks. The server loads it from config;
    /// clients merge broadcasts and keep the larger value.
    /// </summary>
    private readonly Dictionary<long, long> deathEpochs = new Dictionary<long, long>();
    /// <summary>
    /// The last character ZDO reported dead per player, so repeated reports of one death release
    /// only once.
    /// </summary>
    private readonly Dictionary<long, ZDOID> lastDeaths = new Dictionary<long, ZDOID>();
    /// <summary>
    /// The time of each sender's last accepted command, used for the 0.5 second throttle.
    /// </summary>
    private readonly Dictionary<long, float> throttle = new Dictionary<long, float>();
    private ConfigEntry<int> limit, leaseMinutes;
    private ConfigFile allyConfig;
    /// <summary>
    /// The world UID that the epoch tables were loaded for; 0 forces a reload on the next frame in
    /// a world.
    /// </summary>
    private long epochWorld;
    private float nextEpochSync;
    private Character selected;
    private float nextOrders;
    private string feedback = "";
    /// <summary>
    /// The config values are clamped where they are used, so out-of-range entries can't reach the
    /// order logic.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        ConfigFile file = allyConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "ValhallaAllies.cfg"), true);
        limit = file.Bind("Recruitment", "MaxPerPlayer", 4,
            "Persistent land recruits per player, 1..12. Ship crews keep their naval role.");
        leaseMinutes = file.Bind("Recruitment", "LeaseMinutes", 30,
            "Land recruitment expires after this many minutes, 5..240; death frees the slot immediately. Ship crews are excluded.");
    }
    /// <summary>
    /// Returns the server's UID, or 0 when a client has no server peer; callers take 0 to mean not
    /// connected.
    /// </summary>
    private static long Server()
    {
        if (ZNet.instance.IsServer()) return ZNet.GetUID();
        ZNetPeer peer = ZNet.instance.GetServerPeer(); return peer == null ? 0 : peer.m_uid;
    }
    /// <summary>
    /// Any character whose ZDO has vr_kind 4 counts as allied, whether or not a player owns it.
    /// </summary>
    public static bool Allied(Character c)
    {
        ZNetView v = c ? c.GetComponent<ZNetView>() : null;
        return v && v.IsValid() && v.GetZDO().GetInt("vr_kind") == 4;
    }
    /// <summary>
    /// A missing character on either side gives false, so damage and targeting keep their normal
    /// behaviour.
    /// </summary>
    private static bool Protected(Character a, Character b)
    {
        return RealmContent.InWorld() && a && b && RealmAllyPolicy.FriendlyPair(a is Player, Allied(a), b is Player, Allied(b));
    }
    private void Update()
    {
        // Leaving the world drops the menu and pending orders, and zeroes epochWorld so the next
        // world reloads its epochs.
        if (!RealmContent.InWorld())
        {
            selected = null; pending.Clear(); epochWorld = 0; return;
        }
        if (epochWorld != ZNet.instance.GetWorldUID())
        {
            // Setting nextEpochSync to 0 makes a client ask for the new world's epochs on the next
            // frame.
            epochWorld = ZNet.instance.GetWorldUID(); deathEpochs.Clear(); lastDeaths.Clear(); nextEpochSync = 0;
            if (ZNet.instance.IsServer())
            {
                // There is one section per world UID, so a death in one world never releases
                // recruits in another.
                string section = "OwnerDeaths_" + epochWorld;
                // The entries stored in the file are listed, bound or not, as a copy, because Bind
                // can add entries while looping.
                foreach (ConfigDefinition key in RealmPersistedConfig.Definitions(allyConfig, section))
                {
                    long player;
                    if (key.Section == section && long.TryParse(key.Key, out player))
                        deathEpochs[player] = allyConfig.Bind(section, key.Key, 0L, "").Value;
                }
            }
        }
        // Registers again whenever ZRoutedRpc.instance changes, such as in a new session. Until
        // then registered stays null and the send paths skip.
        if (registered != ZRoutedRpc.instance && ZRoutedRpc.instance != null)
        {
            registered = ZRoutedRpc.instance; registered.Register<ZPackage>(Rpc, Packet);
        }
        // Clients poll for epochs every 30 seconds, which also fills in any broadcast they missed.
        if (!ZNet.instance.IsServer() && registered != null && Server() != 0 && Time.unscaledTime >= nextEpochSync)
        {
            nextEpochSync = Time.unscaledTime + 30f;
            ZPackage request = new ZPackage(); request.Write("epochs_request"); registered.InvokeRoutedRPC(Server(), Rpc, request);
        }
        // Finished orders go into done and are removed after the loop, because removing entries
        // while enumerating a Dictionary throws.
        if (ZNet.instance.IsServer() && Time.unscaledTime >= nextOrders)
        {
            nextOrders = Time.unscaledTime + 1f;
            List<ZDOID> done = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Order> item in pending)
            {
                ZDO data = ZDOMan.instance.GetZDO(item.Key); Order order = item.Value;
                if (data == null || data.GetInt("vr_dead") != 0)
                {
                    Reply(order.Requester, "L'alleato non e piu disponibile."); done.Add(item.Key); continue;
                }
                // The order is done only when the ack has arrived and the ZDO itself shows the
                // owner and revision. The ZDO syncs apart from the RPC, so the ack can come first.
                if (order.Acknowledged && data.GetLong("vr_ally_owner") == order.Owner &&
                    data.GetInt("vr_ally_revision") >= order.Revision)
                {
                    Reply(order.Requester, order.Mode == 1 ? "Alleato reclutato: ti segue." :
                        order.Mode == 2 ? "Alleato in attesa." :
                        order.Mode == 5 ? "Esplora: " + order.Goal :
                        order.Owner == 0 ? "Alleato congedato: ritorna al campo." : "Alleato in ritorno al campo.");
                    Debug.Log("Valhalla ally order confirmed: npc=" + item.Key + " order=" + order.Mode + " owner=" + order.Owner);
                    done.Add(item.Key);
                }
                else if (ZNet.instance.GetTimeSeconds() > order.Deadline)
                {
                    Reply(order.Requester, "Ordine non confermato: riprova vicino all'alleato."); done.Add(item.Key);
                }
                else Dispatch(data, order);
            }
            foreach (ZDOID id in done) pending.Remove(id);
        }
        // The menu closes when there is no local player, the ally dies, it is more than 10 m away,
        // or Escape is pressed.
        if (selected && (!Player.m_localPlayer || selected.IsDead() ||
            Vector3.Distance(selected.transform.position, Player.m_localPlayer.transform.position) > 10f || Input.GetKeyDown(KeyCode.Escape)))
            selected = null;
    }
    /// <summary>
    /// Returns true only when a death epoch is known for the owner and RecruitEpochValid rejects
    /// the assigned epoch against it. With no recorded death it returns false.
    /// </summary>
    internal static bool Released(long owner, long assigned)
    {
        long current;
        return Instance && Instance.deathEpochs.TryGetValue(owner, out current) &&
            !RealmEventSync.RecruitEpochValid(assigned, current);
    }
    /// <summary>
    /// Returns 0 for players with no recorded death.
    /// </summary>
    private long Epoch(long player)
    {
        long value; return deathEpochs.TryGetValue(player, out value) ? value : 0;
    }
    /// <summary>
    /// Writes kind, count, then ID and epoch pairs; the receiver drops the whole packet if the
    /// count is outside 0..1024.
    /// </summary>
    private void SendEpochs(long peer)
    {
        ZPackage p = new ZPackage(); p.Write("epochs"); p.Write(deathEpochs.Count);
        foreach (KeyValuePair<long, long> item in deathEpochs) { p.Write(item.Key); p.Write(item.Value); }
        registered.InvokeRoutedRPC(peer, Rpc, p);
    }
    /// <summary>
    /// Runs on the server and ignores a second report for the same character. It stamps and saves
    /// the epoch, then queues a release for each land recruit of that player, ship crew excluded.
    /// </summary>
    private void ReleaseOwner(long peer, long player, ZDOID character)
    {
        ZDOID last; if (lastDeaths.TryGetValue(player, out last) && last == character) return;
        lastDeaths[player] = character; long epoch = ZNet.instance.GetTime().Ticks; deathEpochs[player] = epoch;
        allyConfig.Bind("OwnerDeaths_" + epochWorld, player.ToString(), 0L,
            "Land recruitment reset when its owner dies; no crew or other players affected.").Value = epoch; allyConfig.Save();
        Dictionary<ZDOID, ZDO> all = (Dictionary<ZDOID, ZDO>)Objects.GetValue(ZDOMan.instance); List<ZDO> victims = new List<ZDO>();
        foreach (ZDO data in all.Values)
        {
            // A pending order's Owner overrides the ZDO value, so a recruitment still in flight is
            // released too.
            long owner = pending.TryGetValue(data.m_uid, out Order pendingOrder) ? pendingOrder.Owner : data.GetLong("vr_ally_owner");
            if (owner == player && data.GetInt("vr_kind") == 4 && data.GetZDOID("vr_shipcrew") == ZDOID.None) victims.Add(data);
        }
        foreach (ZDO data in victims)
        {
            // Revision +2 stays above an order at +1 that may be in flight. For example, stored 7
            // with a pending recruit at 8 gives the release 9, so the owner still applies it after
            // 8. This order replaces any pending entry for the NPC.
            Order order = new Order { Owner = 0, Requester = peer, Home = data.GetVec3("vr_ally_home", data.GetPosition()),
                Mode = 3, Revision = data.GetInt("vr_ally_revision") + 2, Token = UnityEngine.Random.Range(1, int.MaxValue),
                Deadline = ZNet.instance.GetTimeSeconds() + 60, LeaseUntil = 0, OwnerEpoch = epoch };
            pending[data.m_uid] = order; Dispatch(data, order);
        }
        // Every connected peer gets the new table at once. A host with a local player isn't among
        // its peers, so it sends to itself.
        foreach (ZNetPeer peerConnection in ZNet.instance.GetPeers()) SendEpochs(peerConnection.m_uid);
        if (Player.m_localPlayer && ZNet.instance.IsServer()) SendEpochs(ZNet.GetUID());
        Debug.Log("Valhalla owner death: released " + victims.Count + " land recruits for player=" + player + "; other owners and crews preserved.");
    }
    /// <summary>
    /// Runs on the dying player's own machine and reports only when it owns that player's ZDO. It
    /// sends the character ZDOID and player ID for the server to check.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")] private static class OwnerDeath
    {
        private static void Prefix(Player __instance)
        {
            if (!RealmAllies.Instance || RealmAllies.Instance.registered == null || __instance != Player.m_localPlayer || !RealmContent.InWorld()) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ZPackage p = new ZPackage(); p.Write("player_death"); p.Write(view.GetZDO().m_uid); p.Write(__instance.GetPlayerID());
            RealmAllies.Instance.registered.InvokeRoutedRPC(RealmAllies.Server(), Rpc, p);
        }
    }
    /// <summary>
    /// Runs on the peer that owns a dying land recruit. vr_dead makes the server loop drop its
    /// pending order, and clearing owner, lease and order frees the slot.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")] private static class RecruitDeath
    {
        private static void Prefix(Character __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ZDO data = view.GetZDO();
            if (data.GetInt("vr_kind") != 4 || data.GetZDOID("vr_shipcrew") != ZDOID.None) return;
            data.Set("vr_dead", 1);
            data.Set("vr_ally_owner", 0L); data.Set("vr_ally_until", 0L); data.Set("vr_ally_order", 0);
            Debug.Log("Valhalla recruit died; recruitment slot released.");
        }
    }
    /// <summary>
    /// A Harmony prefix that returns false skips the original, so protected pairs take no damage
    /// through Damage or ApplyDamage.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")] private static class SafeDamage
    {
        private static bool Prefix(Character __instance, HitData __0) { return !Protected(__0.GetAttacker(), __instance); }
    }
    [HarmonyPatch(typeof(Character), "ApplyDamage")] private static class SafeAppliedDamage
    {
        private static bool Prefix(Character __instance, HitData __0) { return !Protected(__0.GetAttacker(), __instance); }
    }
    /// <summary>
    /// Forces IsEnemy to false for protected pairs so AI won't choose them as targets.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))] private static class Friends
    {
        private static bool Prefix(Character __0, Character __1, ref bool __result)
        {
            if (!Protected(__0, __1)) return true;
            __result = false; return false;
        }
    }
    private static readonly FieldInfo ProjectileOwner = AccessTools.Field(typeof(Projectile), "m_owner");
    /// <summary>
    /// Reads the projectile's owner by reflection and finds the target Character from the hit
    /// component's parents. Targets that are not characters keep the original check.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "IsValidTarget")] private static class SafeProjectile
    {
        private static bool Prefix(Projectile __instance, IDestructible __0, ref bool __result)
        {
            Component c = __0 as Component;
            Character target = c ? c.GetComponentInParent<Character>() : null;
            if (!Protected(ProjectileOwner.GetValue(__instance) as Character, target)) return true;
            __result = false; return false;
        }
    }
    /// <summary>
    /// Opens the menu only for allied characters and clears any earlier feedback.
    /// </summary>
    internal static void Open(Character c)
    {
        if (Instance && c && Allied(c)) { Instance.selected = c; Instance.feedback = ""; }
    }
    /// <summary>
    /// A receiver shows the text only when it comes from the server.
    /// </summary>
    private void Reply(long peer, string text)
    {
        ZPackage p = new ZPackage(); p.Write("reply"); p.Write(text); registered.InvokeRoutedRPC(peer, Rpc, p);
    }
    /// <summary>
    /// Only the ZDO owner may write its data, so "apply" goes to that peer. An unowned ZDO is first
    /// given to the requester. The field order must match the reads in Packet's "apply" branch.
    /// </summary>
    private void Dispatch(ZDO data, Order order)
    {
        long holder = data.GetOwner();
        if (holder == 0) { data.SetOwner(order.Requester); holder = order.Requester; }
        ZPackage p = new ZPackage(); p.Write("apply"); p.Write(data.m_uid); p.Write(order.Token);
        p.Write(order.Owner); p.Write(order.Mode); p.Write(order.Home);
        p.Write(order.Revision); p.Write(order.Deadline); p.Write(order.Target);
        p.Write(order.Goal); p.Write(order.LeaseUntil); p.Write(order.OwnerEpoch);
        registered.InvokeRoutedRPC(holder, Rpc, p);
    }
    /// <summary>
    /// A truncated or malformed packet throws while reading; the catch logs it and drops that
    /// message. The kind is read before the in-world check.
    /// </summary>
    private void Packet(long sender, ZPackage p)
    {
        try
        {
            string kind = p.ReadString(); if (!RealmContent.InWorld()) return;
            if (kind == "epochs")
            {
                // Only the server's table is accepted, and each entry keeps the larger epoch so an
                // older snapshot can't undo a death.
                if (sender != Server()) return;
                int total = p.ReadInt(); if (total < 0 || total > 1024) return;
                for (int i = 0; i < total; i++)
                {
                    long id = p.ReadLong(), epoch = p.ReadLong();
                    if (epoch > Epoch(id)) deathEpochs[id] = epoch;
                }
                return;
            }
            if (kind == "epochs_request")
            {
                // Only a sender that is a connected peer gets the table.
                if (ZNet.instance.IsServer() && ZNet.instance.GetPeer(sender) != null) SendEpochs(sender);
                return;
            }
            if (kind == "player_death")
            {
                if (!ZNet.instance.IsServer()) return;
                // The report is accepted only when the sender's peer has that character ZDO and
                // player ID, or when the host reports its own player, so a sender can release only
                // its own recruits.
                ZDOID id = p.ReadZDOID(); long owner = p.ReadLong();
                ZNetPeer claimed = ZNet.instance.GetPeer(sender);
                ZDO zdo = claimed == null ? null : ZDOMan.instance.GetZDO(claimed.m_characterID);
                long actual = zdo == null ? (claimed == null ? 0 : claimed.m_playerID) : zdo.GetLong("playerID", claimed.m_playerID);
                // The host has no peer entry for itself, so its own report is checked against the
                // local player.
                bool host = sender == ZNet.GetUID() && Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == owner;
                if (id != ZDOID.None && owner != 0 && (host || (claimed != null && claimed.m_characterID == id && actual == owner))) ReleaseOwner(sender, owner, id);
                return;
            }
            if (kind == "reply")
            {
                if (sender == Server()) { feedback = p.ReadString(); if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, feedback); }
                return;
            }
            // Handled on the NPC's owner, and only for packets from the server.
            if (kind == "apply")
            {
                if (sender != Server()) return;
                ZDOID id = p.ReadZDOID(); int token = p.ReadInt(); long owner = p.ReadLong(); int mode = p.ReadInt();
                Vector3 home = p.ReadVector3(); int revision = p.ReadInt(); double deadline = p.ReadDouble();
                Vector3 target = p.ReadVector3(); string goal = p.ReadString(); double until = p.ReadDouble(); long epoch = p.ReadLong();
                GameObject go = ZNetScene.instance.FindInstance(id);
                ZNetView view = go ? go.GetComponent<ZNetView>() : null;
                // Only the current ZDO owner writes, and an order whose deadline has passed is
                // ignored without an ack.
                if (!view || !view.IsValid() || !view.IsOwner() || ZNet.instance.GetTimeSeconds() > deadline) return;
                // Rejects non-recruits, ship crew, modes other than 1, 2, 3 and 5, and older
                // revisions. An equal revision falls through to the ack, so a resent order that
                // was already applied still gets confirmed.
                ZDO data = view.GetZDO(); if (data.GetInt("vr_kind") != 4 || data.GetZDOID("vr_shipcrew") != ZDOID.None ||
                    mode < 1 || mode > 5 || mode == 4 || revision < data.GetInt("vr_ally_revision")) return;
                if (revision > data.GetInt("vr_ally_revision"))
                { data.Set("vr_ally_home", home); data.Set("vr_ally_target", target); data.Set("vr_ally_goal", goal);
                  data.Set("vr_ally_owner", owner); data.Set("vr_ally_order", mode); data.Set("vr_ally_revision", revision);
                  // The lease is stored as a long of seconds ×1E+07 and is 0 when released. For
                  // example, 3600.25 becomes 36002500000, and readers divide by 1E+07.
                  data.Set("vr_ally_until", (long)(((owner == 0 ? 0 : until))*1E+07)); data.Set("vr_ally_epoch", epoch); }
                ZPackage reply = new ZPackage(); reply.Write("applied"); reply.Write(id); reply.Write(token);
                registered.InvokeRoutedRPC(Server(), Rpc, reply);
            }
            else if (kind == "applied")
            {
                if (!ZNet.instance.IsServer()) return;
                ZDOID id = p.ReadZDOID(); int token = p.ReadInt(); Order order; ZDO data = ZDOMan.instance.GetZDO(id);
                // An ack counts only if its token matches the pending order and the sender owns
                // the ZDO right now.
                if (pending.TryGetValue(id, out order) && order.Token == token && data != null && data.GetOwner() == sender) order.Acknowledged = true;
            }
            else if (kind == "command")
            {
                // The throttle drops a command that arrives under 0.5 s after the sender's
                // previous accepted one.
                if (!ZNet.instance.IsServer() || !RealmContent.PeerReady(sender)) return;
                ZDOID id = p.ReadZDOID(); int order = p.ReadInt();
                float last; if (throttle.TryGetValue(sender, out last) && Time.unscaledTime - last < .5f) return;
                throttle[sender] = Time.unscaledTime;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                ZDO avatar = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                // The requester's identity and position come from its character ZDO on the server,
                // not from the packet. The host has no peer entry, so the local player fills them
                // in.
                long me = avatar == null ? 0 : avatar.GetLong("playerID"); Vector3 position = avatar == null ? Vector3.zero : avatar.GetPosition();
                if (peer == null && Player.m_localPlayer && ZNet.GetUID() == sender)
                {
                    me = Player.m_localPlayer.GetPlayerID();
                    position = Player.m_localPlayer.transform.position;
                }
                ZDO npc = ZDOMan.instance.GetZDO(id); if (npc == null || npc.GetInt("vr_dead") != 0) return;
                if (pending.ContainsKey(id)) { Reply(sender, "Attendi la conferma dell'ordine precedente."); return; }
                long assigned = npc.GetLong("vr_ally_owner"); int own = 0;
                // Counts the player's live recruits only for a fresh recruitment. Pending values
                // override the ZDO's, and recruits with a stale epoch don't count.
                if (assigned == 0 && order == 1)
                {
                    Dictionary<ZDOID, ZDO> all = (Dictionary<ZDOID, ZDO>)Objects.GetValue(ZDOMan.instance);
                    foreach (ZDO data in all.Values)
                    {
                        long owner = pending.TryGetValue(data.m_uid, out Order pendingOrder) ? pendingOrder.Owner : data.GetLong("vr_ally_owner");
                        long epoch = pendingOrder == null ? data.GetLong("vr_ally_epoch") : pendingOrder.OwnerEpoch;
                        double expiry = pendingOrder == null ? data.GetLong("vr_ally_until") / 1E+07 : pendingOrder.LeaseUntil;
                        if (RealmEventSync.CountsRecruit(owner, me, data.GetInt("vr_kind") == 4,
                            data.GetZDOID("vr_shipcrew") != ZDOID.None, data.GetInt("vr_dead") != 0, data.GetFloat("health", 1f),
                            ZNet.instance.GetTimeSeconds(), expiry) && RealmEventSync.RecruitEpochValid(epoch, Epoch(me)))
                            own++;
                    }
                }
                // The limit is clamped to 1..12. On refusal, the reply picks the first matching
                // reason: not logged in, ship crew, over 8 m, owned by another player, otherwise
                // the limit.
                if (!RealmAllyPolicy.MayCommand(me, assigned, npc.GetInt("vr_kind") == 4,
                    npc.GetZDOID("vr_shipcrew") != ZDOID.None, Vector3.Distance(position, npc.GetPosition()), order, own, Mathf.Clamp(limit.Value, 1, 12)))
                {
                    Reply(sender, me == 0 ? "Attendi il completamento del login." :
                        npc.GetZDOID("vr_shipcrew") != ZDOID.None ? "Questo e un marinaio: resta a bordo." :
                        Vector3.Distance(position, npc.GetPosition()) > 8 ? "Avvicinati entro 8 metri all'alleato." :
                        assigned != 0 && assigned != me ? "Questo alleato appartiene a un altro giocatore." :
                        "Limite raggiunto: " + own + " reclute vive su " + Mathf.Clamp(limit.Value, 1, 12) + ". Congedane una o attendi la scadenza del reclutamento.");
                    return;
                }
                // An unowned NPC accepts only order 1.
                if (assigned == 0 && order != 1) { Reply(sender, "Recluta prima questo alleato."); return; }
                Vector3 target = Vector3.zero; string goal = "";
                // Tries outposts first when camps are needed, then an exploration goal, then
                // outposts anyway. If all three fail, it replies and creates no order.
                if (order == 5)
                {
                    int region = RealmTerrain.Region(position.x, position.z);
                    if (!RealmContent.Instance || !RealmContent.Instance.NeedsCamps(me, region) ||
                        !RealmOutposts.Explore(position, region, out target, out goal, me))
                    {
                        if (!RealmContent.Instance || !RealmContent.Instance.ExplorationGoal(me, region, position, out target, out goal))
                        {
                            if (!RealmOutposts.Explore(position, region, out target, out goal, me))
                            { Reply(sender, "Nessun accampamento ostile o obiettivo attivo raggiungibile via terra in questo regno. Avvicinati alla zona da esplorare."); return; }
                        }
                    }
                }
                // Dismiss (4) becomes owner 0 with mode 3. A fresh recruit takes its current spot
                // as home, and the deadline is 20 s. Every order renews the lease; for example, 30
                // minutes gives now + 1800 s.
                Order next = new Order { Owner = order == 4 ? 0 : me, Requester = sender, Target = target, Goal = goal, Home = assigned == 0 ? npc.GetPosition() : npc.GetVec3("vr_ally_home", npc.GetPosition()),
                    Mode = order == 4 ? 3 : order, Revision = npc.GetInt("vr_ally_revision") + 1,
                    Token = UnityEngine.Random.Range(1, int.MaxValue), Deadline = ZNet.instance.GetTimeSeconds() + 20,
                    LeaseUntil = ZNet.instance.GetTimeSeconds() + Mathf.Clamp(leaseMinutes.Value, 5, 240) * 60, OwnerEpoch = Epoch(me) };
                pending[id] = next;
                Dispatch(npc, next);
                Debug.Log("Valhalla ally command: npc=" + id + " order=" + order + " owner=" + me);
            }
        }
        catch (Exception error) { Debug.LogWarning("Valhalla allies: " + error.Message); }
    }
    /// <summary>
    /// Closes the menu right after sending; the result comes back as the server's reply.
    /// </summary>
    private void Send(int order)
    {
        if (!selected || registered == null) return;
        ZNetView view = selected.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
        ZPackage p = new ZPackage(); p.Write("command"); p.Write(view.GetZDO().m_uid); p.Write(order);
        registered.InvokeRoutedRPC(Server(), Rpc, p); selected = null;
    }
    /// <summary>
    /// Reads the owner from the ZDO every frame, so the buttons follow ownership changes as soon as
    /// they sync.
    /// </summary>
    private void OnGUI()
    {
        if (!selected || !Player.m_localPlayer || !RealmContent.InWorld()) return;
        Rect r = new Rect(Screen.width / 2 - 210, Screen.height / 2 - 220, 420, 440);
        GUI.Box(r, "Alleato - " + selected.m_name);
        GUILayout.BeginArea(new Rect(r.x + 20, r.y + 40, 380, 380));
        ZNetView view = selected.GetComponent<ZNetView>();
        long owner = view && view.IsValid() ? view.GetZDO().GetLong("vr_ally_owner") : 0;
        bool mine = owner == Player.m_localPlayer.GetPlayerID();
        GUILayout.Label(owner == 0 ? "Disponibile per il reclutamento" : mine ? "La tua recluta" : "Reclutato da un altro giocatore");
        if (mine)
        {
            // Remaining lease is the stored value / 1E+07 minus now, rounded up to minutes; 61 s
            // shows 2.
            double seconds = view.GetZDO().GetLong("vr_ally_until") / 1E+07 - ZNet.instance.GetTimeSeconds();
            if (seconds > 0) GUILayout.Label("Reclutamento: " + Math.Ceiling(seconds / 60) + " minuti rimanenti");
        }
        if (owner == 0 || mine)
            if (GUILayout.Button(owner == 0 ? "Recluta e seguimi" : "Seguimi", GUILayout.Height(38))) Send(1);
        if (mine)
        {
            if (GUILayout.Button("Aspetta qui", GUILayout.Height(38))) Send(2);
            if (GUILayout.Button("Torna al campo", GUILayout.Height(38))) Send(3);
            if (GUILayout.Button("Esplora", GUILayout.Height(38))) Send(5);
            if (GUILayout.Button("Congeda", GUILayout.Height(38))) Send(4);
        }
        // A region of 0 closes the menu without opening anything.
        if (GUILayout.Button("Diario del regno", GUILayout.Height(38)))
        {
            int region = view ? view.GetZDO().GetInt("vr_region") : 0; selected = null;
            if (region > 0 && RealmContent.Instance) RealmContent.Instance.OpenChapter(region);
        }
        if (GUILayout.Button("Chiudi", GUILayout.Height(32))) selected = null;
        GUILayout.Label("Nessun fuoco amico tra giocatori e alleati. Le reclute seguono via terra; non vengono teletrasportate sui varchi navali.");
        GUILayout.EndArea();
    }
    /// <summary>
    /// While the menu is open, player input is suppressed and the camera leaves the cursor unlocked
    /// and visible.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    private static class MenuInput { private static void Postfix(ref bool __result) { if (Instance && Instance.selected) __result = false; } }
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    private static class MenuCursor
    {
        private static void Postfix()
        { if (Instance && Instance.selected) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }
    }
}
