/*
 * Builds paired one-way sea gates between realm harbours in the "Valheim Valhalla" world, draws
 * them as pillars and map pins, and moves a ship with its whole crew when its owner sails through
 * one. Update finds a crossing, and Begin broadcasts a "prepare" packet. Each listed crew member
 * freezes ship and player, snapshots the cargo and acks to the leader. The leader then drives
 * "move", "finish", "return" or "abort" from Tick. Every step of a transit reads the single
 * pending field, which the Harmony prefixes also read to suspend ship and player physics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    /// <summary>
    /// Signed colonnade gates with two-phase custody and exact cargo checks.
    /// The native routed RPC carries this mod's v5 packet shape.
    /// </summary>
    public sealed class RealmGates : MonoBehaviour
    {
        /// <summary>
        /// A packet whose first int differs from Protocol is dropped at the top of OnPacket, so
        /// both values must change together with any change to the packet layout.
        /// </summary>
        private const string Rpc = "ValhallaRealms_Gate_v5";
        private const int Protocol = 5;
        /// <summary>
        /// Reflection handles to private game fields: the ship's crew list read in Begin, and the
        /// character's max-air altitude that Place overwrites with each placed height.
        /// </summary>
        private static readonly FieldInfo CrewField = AccessTools.Field(typeof(Ship), "m_players");
        private static readonly FieldInfo MaxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        /// <summary>
        /// Static so the Harmony prefixes can reach the live transit; OnDestroy clears it only
        /// while it still points at this component.
        /// </summary>
        private static RealmGates instance;

        /// <summary>
        /// One direction of a route: crossing the plane through Source facing Normal moves the ship
        /// to Destination. Visual and Pin are created lazily in UpdateVisuals, and Map records
        /// which minimap owns the pin.
        /// </summary>
        private sealed class Gate
        {
            public string Name;
            public Vector3 Source;
            public Vector3 Destination;
            public Vector3 Normal;
            public GameObject Visual;
            public Minimap.PinData Pin;
            public Minimap Map;
        }

        /// <summary>
        /// One transit in progress. Phase 1 waits for crew prepares, phase 2 holds at the
        /// destination, and phase 3 holds at the start while returning. Token plus ShipId tie
        /// incoming packets to this transit. Prepared and Loaded are filled only on the leader.
        /// </summary>
        private sealed class Pending
        {
            public int Token;
            public int Phase;
            public long Leader;
            public Ship Ship;
            public ZNetView View;
            public Rigidbody Boat;
            public Rigidbody PlayerBody;
            public bool BoatWasKinematic;
            public bool PlayerWasKinematic;
            public Vector3 From;
            public Vector3 To;
            public Vector3 PlayerFrom;
            public Vector3 Offset;
            public Quaternion Rotation;
            public Quaternion PlayerRotation;
            /// <summary>
            /// Reset at each phase change; every timeout in Tick is measured from it in unscaled
            /// time.
            /// </summary>
            public float Began;
            public bool Returning;
            public bool ReportedLoaded;
            public readonly HashSet<long> Members = new HashSet<long>();
            public readonly HashSet<long> Prepared = new HashSet<long>();
            public readonly HashSet<long> Loaded = new HashSet<long>();
            /// <summary>
            /// Each ship collider disabled during the transit, mapped to its earlier enabled state
            /// so Release can restore it.
            /// </summary>
            public readonly Dictionary<Collider, bool> Colliders = new Dictionary<Collider, bool>();
            /// <summary>
            /// Base64 cargo snapshot taken at prepare; the leader compares it against a fresh
            /// snapshot before finishing.
            /// </summary>
            public string Cargo;
            public string Id;
            public ZDOID ShipId;
        }

        private readonly List<Gate> gates = new List<Gate>();
        private readonly List<GameObject> visuals = new List<GameObject>();
        private ManualLogSource log;
        /// <summary>
        /// The routed RPC object the handler is registered on; when the game replaces that object,
        /// Update registers again.
        /// </summary>
        private ZRoutedRpc registered;
        /// <summary>
        /// UID of the world whose routes are built. Zero means none, which is why Reset sets it
        /// back to zero.
        /// </summary>
        private long world;
        /// <summary>
        /// Cooldown end time. Begin and Release both push it 20 seconds ahead.
        /// </summary>
        private float nextAttempt;
        /// <summary>
        /// The ship and its position from the previous frame. Together with the current position
        /// they form the segment that Crossed tests.
        /// </summary>
        private Ship lastShip;
        private Vector3 lastPos;
        private Pending pending;

        private void Awake()
        {
            instance = this;
            log = BepInEx.Logging.Logger.CreateLogSource("Valhalla Gates");
            new Terminal.ConsoleCommand("vr_gates", "List actual gate coordinates",
                delegate(Terminal.ConsoleEventArgs args)
                {
                    // An empty list means routes were never built, either because this is not the
                    // realm world or because no candidate was found.
                    if (gates.Count == 0)
                    {
                        args.Context.AddString("Varchi non ancora inizializzati o mondo non corrispondente.");
                        return;
                    }
                    foreach (Gate g in gates)
                        args.Context.AddString(g.Name + " " + g.Source.ToString("F0") + " -> " + g.Destination.ToString("F0"));
                });
        }

        private bool InWorld()
        {
            // Require the realm world and its menu flag to be assigned so
            // ordinary ZNet/main worlds never reach route construction.
            return ZNet.instance && WorldGenerator.instance != null
                && WorldGenerator.instance.m_world != null
                && !WorldGenerator.instance.m_world.m_menu
                && WorldGenerator.instance.m_world.m_name == "Valheim Valhalla";
        }

        private void Update()
        {
            try
            {
                if (!InWorld())
                {
                    if (world != 0L) Reset();
                    return;
                }

                // Runs before the world check so the prepare packet that starts a transit can
                // always be received.
                if (registered != ZRoutedRpc.instance && ZRoutedRpc.instance != null)
                {
                    registered = ZRoutedRpc.instance;
                    registered.Register<ZPackage>(Rpc, OnPacket);
                }

                long uid = ZNet.instance.GetWorldUID();
                // A different world UID discards the old gates and visuals and builds fresh
                // routes.
                if (uid != world) { Reset(); world = uid; BuildRoutes(); }
                if (!Player.m_localPlayer) return;

                UpdateVisuals();
                // During a transit, crossing detection is skipped and only Tick drives the state.
                if (pending != null) { Tick(); return; }

                Ship ship = Ship.GetLocalShip();
                if (!ship) { lastShip = null; return; }
                Vector3 now = ship.transform.position;
                if (ship != lastShip)
                {
                    // A loaded ship may have moved while object ownership
                    // belonged elsewhere. Rearm from this position instead
                    // of comparing it with the previous world.
                    lastShip = ship; lastPos = now; return;
                }

                ZNetView view = ship.GetComponent<ZNetView>();
                // Only the ship's network owner can start a transit, only after the cooldown, and
                // at most one gate per frame.
                if (Time.unscaledTime > nextAttempt && view && view.IsValid() && view.IsOwner())
                    foreach (Gate gate in gates)
                        if (Crossed(lastPos, now, gate))
                        { Begin(ship, gate); break; }
                // Updated even when nothing was crossed, so each frame tests only the segment
                // travelled since the previous frame.
                lastPos = now;
            }
            catch (Exception ex)
            {
                log.LogError(ex);
                // Any exception during a transit abandons it rather than leaving ship and player
                // frozen.
                if (pending != null) Abort("errore durante il passaggio");
            }
        }

        /// <summary>
        /// Releases any transit as a failure, then destroys the gate visuals and forgets routes and
        /// the world UID.
        /// </summary>
        private void Reset()
        {
            if (pending != null) Release(false);
            foreach (GameObject visual in visuals)
                if (visual) UnityEngine.Object.Destroy(visual);
            visuals.Clear(); gates.Clear(); lastShip = null; world = 0L;
        }

        private void BuildRoutes()
        {
            // Unit directions from the world origin toward the centres of realms 1 to 8.
            Vector3[] outward = new Vector3[8];
            for (int i = 0; i < 8; i++)
                outward[i] = new Vector3(RealmTerrain.CenterX(i + 1), 0f, RealmTerrain.CenterZ(i + 1)).normalized;

            string[] names = RealmTerrain.Names;
            for (int i = 0; i < 8; i++)
            {
                // Inspect the required square footprint, not one centre
                // point. A gate can be on a few dry cells while the ship
                // or loading target still projects into adjacent ground.
                Vector3 source = Vector3.zero;
                foreach (float distance in new[] { 10400f })
                {
                    if (source != Vector3.zero) break;
                    // Yaw offsets alternate sides with growing size, so the accepted spot is the
                    // one closest to straight outward. A candidate passes only if all nine points
                    // of a 3×3 grid spaced 65 units apart are at height 15 or lower.
                    foreach (float yaw in new[] { 0f, 5f, -5f, 10f, -10f, 15f, -15f, 20f, -20f, 25f, -25f, 30f, -30f, 35f, -35f, 40f, -40f, 45f, -45f })
                    {
                        // Turns the outward direction by yaw about the vertical axis and scales it
                        // to the search radius.
                        Vector3 raw = Quaternion.Euler(0f, yaw, 0f) * outward[i] * distance;
                        bool safe = true;
                        for (int x = -1; x <= 1 && safe; x++)
                            for (int z = -1; z <= 1; z++)
                            {
                                Vector3 p = raw + new Vector3(x * 65, 0f, z * 65);
                                if (WorldGenerator.instance.GetHeight(p) > 15f)
                                { safe = false; break; }
                            }
                        // The accepted point is lifted to a fixed height of 30 for the gate.
                        if (safe) { source = raw; source.y = 30f; break; }
                    }
                }
                // A realm with no passing candidate simply gets no gates.
                if (source == Vector3.zero)
                {
                    log.LogWarning("No safe source for " + names[i]);
                    continue;
                }
                // Points outward from the world origin through the source, so only sailing outward
                // crosses the outgoing gate.
                Vector3 normal = new Vector3(source.x, 0f, source.z).normalized;
                Vector3 harbour = new Vector3(RealmTerrain.CenterX(i + 1), 0f, RealmTerrain.CenterZ(i + 1));
                // The arrival point lies HarbourOffset units from the harbour centre, on the side
                // toward the world origin.
                Vector3 target = harbour - outward[i] * RealmTerrain.HarbourOffset(i + 1);
                target.y = 30f;
                // Each Destination is 140 units on the approach side of the paired gate. The
                // outgoing gate lands at target + outward×140, which has a dot product of −140
                // with the return gate's normal. Sailing onward therefore moves away from the
                // return gate instead of crossing it straight back.
                gates.Add(new Gate { Name = "Verso " + names[i], Source = source, Destination = target + outward[i] * 140f, Normal = normal });
                gates.Add(new Gate { Name = "Ritorno da " + names[i], Source = target, Destination = source - normal * 140f, Normal = -outward[i] });
                log.LogInfo("Gate " + names[i] + ": " + source.ToString("F1") + " <-> " + target.ToString("F1"));
            }

            // Signed gates beyond the eight original harbours, each leaving
            // from the nearest original realm towards the new harbour.
            for (int realm = 9; realm <= RealmTerrain.Count; realm++)
            {
                // Realms beyond eight get gates only when RealmTopology reports them active.
                if (!RealmTopology.Active(realm)) continue;
                Vector3 site = new Vector3(RealmTerrain.CenterX(realm), 0f, RealmTerrain.CenterZ(realm));
                Vector3 normal = site.normalized;
                int origin = 1;
                double distance = double.MaxValue;
                for (int oldRealm = 1; oldRealm <= 8; oldRealm++)
                {
                    double dx = RealmTerrain.CenterX(realm) - RealmTerrain.CenterX(oldRealm);
                    double dz = RealmTerrain.CenterZ(realm) - RealmTerrain.CenterZ(oldRealm);
                    // Squared distance is enough to find the nearest original realm, since only
                    // the order matters.
                    double d = dx * dx + dz * dz;
                    if (d < distance) { distance = d; origin = oldRealm; }
                }
                Vector3 o = new Vector3(RealmTerrain.CenterX(origin), 0f, RealmTerrain.CenterZ(origin));
                Vector3 harbour = new Vector3(RealmTerrain.CenterX(realm), 0f, RealmTerrain.CenterZ(realm));
                Vector3 heading = (harbour - o).normalized;
                // The outer gate leaves 200 units beyond the origin realm's radius, along the
                // heading toward the new harbour.
                Vector3 source = o + heading * (RealmTerrain.Radius(origin) + 200f);
                source.y = 30f;
                Vector3 target = harbour - normal * RealmTerrain.HarbourOffset(realm);
                target.y = 30f;
                bool safe = true;
                // Unlike the first loop there is no search. All four points (both gates and both
                // landing spots) must be at height 15 or lower, or the pair is skipped.
                foreach (Vector3 point in new Vector3[] { source, source - heading * 140f, target, target + normal * 140f })
                    if (WorldGenerator.instance.GetHeight(point) > 15f) safe = false;
                if (!safe) { log.LogWarning("Outer gate postponed: unsafe water for " + RealmTerrain.Names[realm - 1]); continue; }
                gates.Add(new Gate { Name = "Verso " + RealmTerrain.Names[realm - 1], Source = source, Destination = target + normal * 140f, Normal = heading });
                gates.Add(new Gate { Name = "Ritorno da " + RealmTerrain.Names[realm - 1], Source = target, Destination = source - heading * 140f, Normal = -normal });
                log.LogInfo("Outer gate " + RealmTerrain.Names[realm - 1] + ": " + source + " <-> " + target);
            }
        }

        /// <summary>
        /// Reports whether the segment from → to passed through the gate from its back side. Worked
        /// case: before = −3 and after = 1 give t = 0.75 for the crossing point. A step longer than
        /// 60 units, or less than 0.01 of progress along the normal, is rejected. The crossing
        /// point must lie within 20 units sideways of Source.
        /// </summary>
        private static bool Crossed(Vector3 from, Vector3 to, Gate gate)
        {
            float before = Vector3.Dot(from - gate.Source, gate.Normal);
            float after = Vector3.Dot(to - gate.Source, gate.Normal);
            if (before >= 0f || after < 0f || after - before < 0.01f || Vector3.Distance(from, to) > 60f)
                return false;
            Vector3 point = Vector3.Lerp(from, to, -before / (after - before)) - gate.Source;
            point.y = 0f;
            Vector3 across = Vector3.Cross(Vector3.up, gate.Normal);
            return Mathf.Abs(Vector3.Dot(point, across)) < 20f;
        }

        private void UpdateVisuals()
        {
            foreach (Gate gate in gates)
            {
                // The map pin is re-created after a minimap instance
                // transition.
                if (Minimap.instance && (gate.Pin == null || gate.Map != Minimap.instance))
                {
                    gate.Map = Minimap.instance;
                    gate.Pin = NativeRealmMap.AddMarker(gate.Map, gate.Source,
                        "Colonne: " + gate.Name);
                }

                // Pillars are built on first approach within 1500 units and afterwards only
                // toggled. They are added to visuals so Reset can destroy them.
                bool near = Vector3.Distance(Player.m_localPlayer.transform.position, gate.Source) < 1500f;
                if (near && !gate.Visual)
                {
                    gate.Visual = MakeGate(gate);
                    visuals.Add(gate.Visual);
                }
                if (gate.Visual)
                {
                    gate.Visual.SetActive(near);
                    TextMesh label = gate.Visual.GetComponentInChildren<TextMesh>();
                    Camera cam = Camera.main;
                    // Turns the label to face along the camera-to-label direction, so the TextMesh
                    // reads the right way round from the camera.
                    if (label && cam) label.transform.rotation = Quaternion.LookRotation(label.transform.position - cam.transform.position, Vector3.up);
                }
            }
        }

        /// <summary>
        /// The root sits at Source, with local +Z along Normal and the columns spread on local X.
        /// The stone_pillar prefab's material is used when ZNetScene exists; otherwise the
        /// primitives keep their default material.
        /// </summary>
        private GameObject MakeGate(Gate gate)
        {
            GameObject root = new GameObject("Colonne d'Ercole - " + gate.Name);
            root.transform.position = gate.Source;
            root.transform.rotation = Quaternion.LookRotation(gate.Normal);
            Material stone = null;
            GameObject pillar = ZNetScene.instance ? ZNetScene.instance.GetPrefab("stone_pillar") : null;
            if (pillar)
            {
                Renderer renderer = pillar.GetComponentInChildren<Renderer>();
                if (renderer) stone = renderer.sharedMaterial;
            }
            // Each of the two columns has a shaft, a capital, a base and a blue point light above
            // it.
            foreach (float side in new float[] { -28f, 28f })
            {
                Part(root, PrimitiveType.Cylinder, new Vector3(side, 5f, 0f), new Vector3(8f, 55f, 8f), stone);
                Part(root, PrimitiveType.Cube, new Vector3(side, 61f, 0f), new Vector3(12f, 3f, 12f), stone);
                Part(root, PrimitiveType.Cube, new Vector3(side, -1f, 0f), new Vector3(10f, 2f, 10f), stone);
                GameObject light = new GameObject("Luce del varco");
                light.transform.SetParent(root.transform, false);
                light.transform.localPosition = new Vector3(side, 64f, 0f);
                Light source = light.AddComponent<Light>();
                source.color = new Color(0.25f, 0.70f, 1.00f);
                source.range = 35f;
                source.intensity = 1.5f;
                source.shadows = LightShadows.None;
            }
            GameObject nameTag = new GameObject("Nome varco");
            nameTag.transform.SetParent(root.transform, false);
            nameTag.transform.localPosition = new Vector3(0f, 16f, 0f);
            TextMesh text = nameTag.AddComponent<TextMesh>();
            text.text = gate.Name;
            text.anchor = TextAnchor.MiddleCenter;
            text.characterSize = 0.22f;
            text.fontSize = 40;
            text.color = new Color(0.45f, 0.85f, 1.00f);
            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // The label renderer needs the font's own material, or the built-in font would not
            // draw.
            if (font) { text.font = font; nameTag.GetComponent<Renderer>().sharedMaterial = font.material; }
            return root;
        }

        /// <summary>
        /// Places a Unity primitive in the parent's local space. CreatePrimitive also gives it a
        /// collider.
        /// </summary>
        private static void Part(GameObject parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = pos;
            part.transform.localScale = scale;
            if (material) part.GetComponent<Renderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Serialises every child container's inventory into one package in component order. Two
        /// snapshots are equal only when the item data and order match.
        /// </summary>
        private string Cargo(Ship ship)
        {
            ZPackage package = new ZPackage();
            foreach (Container c in ship.GetComponentsInChildren<Container>()) c.GetInventory().Save(package);
            return Convert.ToBase64String(package.GetArray());
        }

        private void Begin(Ship ship, Gate gate)
        {
            // Set before any check, so a rejected attempt also waits 20 seconds before another
            // try.
            nextAttempt = Time.unscaledTime + 20f;
            if (!ship.IsPlayerInBoat(Player.m_localPlayer) || Player.m_localPlayer.IsTeleporting() || Player.m_localPlayer.IsDead()) return;
            string prefab = ship.gameObject.name.Replace("(Clone)", "").Trim();
            // Ship type is taken from the instance name with "(Clone)" removed; only the four
            // listed prefabs may use the gates.
            if (prefab != "Raft" && prefab != "Karve" && prefab != "VikingShip" && prefab != "VikingShip_Ashlands")
            { Message("Questa nave non e supportata dai varchi."); return; }
            // Any non-player character within 35 units of the ship blocks the crossing and stops
            // the ship.
            foreach (Character creature in FindObjectsByType<Character>(FindObjectsSortMode.None))
                if (!(creature is Player) && Vector3.Distance(creature.transform.position, ship.transform.position) < 35f)
                { Message("Allontanare animali o creature dalla nave."); ship.Stop(); return; }
            var crew = CrewField.GetValue(ship) as List<Player>;
            if (crew == null || crew.Count == 0) return;
            List<string> owners = new List<string>();
            foreach (Player player in crew)
            {
                // A dead or teleporting crew member cancels the attempt without a message.
                if (player.IsDead() || player.IsTeleporting()) return;
                // Members are identified by the network owner of each crew player, with duplicates
                // removed.
                string uid = player.GetOwner().ToString(CultureInfo.InvariantCulture);
                if (!owners.Contains(uid)) owners.Add(uid);
            }
            // Begin never sets pending itself. The leader joins the transit only when its own
            // OnPacket handles this prepare, which requires its UID in the list.
            if (!owners.Contains(ZNet.GetUID().ToString(CultureInfo.InvariantCulture))) return;
            ZPackage package = new ZPackage();
            package.Write(Protocol);
            package.Write("prepare");
            package.Write(ship.GetComponent<ZNetView>().GetZDO().m_uid);
            package.Write(UnityEngine.Random.Range(1, int.MaxValue));
            package.Write(ship.transform.position);
            package.Write(gate.Destination);
            package.Write(string.Join(";", owners.ToArray()));
            // Layout: protocol, kind, ship ZDOID, random token, ship position, gate destination
            // and the semicolon-joined owner UIDs. OnPacket reads the fields in this order.
            registered.InvokeRoutedRPC(0L, Rpc, package);
        }

        private void OnPacket(long sender, ZPackage p)
        {
            try
            {
                // The header read here matches Packet: protocol, kind, ship ZDOID and token.
                if (!InWorld() || !Player.m_localPlayer || p.ReadInt() != Protocol) return;
                string kind = p.ReadString(); ZDOID shipId = p.ReadZDOID(); int token = p.ReadInt();
                if (kind == "prepare")
                {
                    Vector3 from = p.ReadVector3(), to = p.ReadVector3();
                    string[] owners = p.ReadString().Split(';');
                    // A prepare is ignored while another transit is pending or when the local UID
                    // is not listed.
                    if (pending != null || Array.IndexOf(owners, ZNet.GetUID().ToString(CultureInfo.InvariantCulture)) < 0) return;
                    Ship ship = Ship.GetLocalShip();
                    if (!ship || !ship.IsPlayerInBoat(Player.m_localPlayer)) return;
                    ZNetView view = ship.GetComponent<ZNetView>();
                    // The local ship must be the same ZDO named in the packet, and the sender must
                    // own it.
                    if (!view || !view.IsValid() || view.GetZDO().m_uid != shipId || view.GetZDO().GetOwner() != sender) return;
                    bool matched = false;
                    foreach (Gate gate in gates)
                        if (Vector3.Distance(from, gate.Source) < 100f && Vector3.Distance(to, gate.Destination) < 2f) matched = true;
                    if (!matched) return;

                    Pending next = new Pending
                    {
                        Token = token, Phase = 1, Leader = sender, Ship = ship, View = view,
                        ShipId = shipId, Boat = ship.GetComponent<Rigidbody>(), PlayerBody = Player.m_localPlayer.GetComponent<Rigidbody>(),
                        From = from, To = to, PlayerFrom = Player.m_localPlayer.transform.position,
                        Rotation = ship.transform.rotation, PlayerRotation = Player.m_localPlayer.transform.rotation,
                        Began = Time.unscaledTime, Cargo = Cargo(ship), Id = shipId.ToString()
                    };
                    foreach (string raw in owners)
                    {
                        long uid;
                        // One UID that fails to parse drops the whole prepare, before anything is
                        // frozen.
                        if (!long.TryParse(raw, out uid)) return;
                        next.Members.Add(uid);
                    }
                    if (!next.Boat || !next.PlayerBody) return;
                    Player.m_localPlayer.StopDoodadControl();
                    Player.m_localPlayer.AttachStop();
                    ship.Stop();
                    // The offset is measured from the reported start position, so every peer keeps
                    // its place relative to the ship's recorded spot.
                    next.Offset = Player.m_localPlayer.transform.position - from;
                    next.BoatWasKinematic = next.Boat.isKinematic;
                    next.PlayerWasKinematic = next.PlayerBody.isKinematic;
                    next.Boat.linearVelocity = Vector3.zero;
                    next.Boat.angularVelocity = Vector3.zero;
                    next.PlayerBody.linearVelocity = Vector3.zero;
                    // Kinematic bodies ignore forces. The earlier flags are kept so Release can
                    // restore them.
                    next.Boat.isKinematic = true;
                    next.PlayerBody.isKinematic = true;
                    // The vessel is the whole conveyance: standing on the
                    // deck, mast or oars must travel with it, so its
                    // colliders are disabled while both bodies are held.
                    foreach (Collider collider in ship.GetComponentsInChildren<Collider>())
                    { next.Colliders[collider] = collider.enabled; collider.enabled = false; }
                    pending = next;
                    Ack(1);
                    Message("Varco: verifica dell'equipaggio...");
                    return;
                }

                // The remaining packet kinds must match the live transit's token and ship.
                if (pending == null || pending.Token != token || pending.ShipId != shipId) return;
                if (kind == "ack")
                {
                    // Only the leader counts acks, and only from listed members. Because the sets
                    // are HashSets, a repeated ack is harmless.
                    if (pending.Leader != ZNet.GetUID() || !pending.Members.Contains(sender)) return;
                    int stage = p.ReadInt();
                    if (stage == 1) pending.Prepared.Add(sender);
                    if (stage == 2) pending.Loaded.Add(sender);
                    return;
                }
                // Move, return, finish and abort are accepted only from the leader.
                if (sender != pending.Leader) return;
                if (kind == "move") { pending.Phase = 2; pending.Began = Time.unscaledTime; Place(pending.To); Message("Varco: caricamento della destinazione..."); }
                if (kind == "return") { pending.Phase = 3; pending.Returning = true; pending.Began = Time.unscaledTime; Place(pending.From); Message("Passaggio annullato: ritorno alla partenza."); }
                if (kind == "finish") Release(true);
                if (kind == "abort") Release(false);
            }
            catch (Exception ex) { log.LogError("Gate packet: " + ex); }
        }

        /// <summary>
        /// Builds a header for the current transit; pending must not be null.
        /// </summary>
        private ZPackage Packet(string kind)
        {
            ZPackage p = new ZPackage(); p.Write(Protocol); p.Write(kind); p.Write(pending.ShipId); p.Write(pending.Token); return p;
        }

        private void Ack(int stage)
        {
            if (pending == null) return;
            ZPackage p = Packet("ack"); p.Write(stage);
            // Acks go to the leader alone rather than to everyone.
            registered.InvokeRoutedRPC(pending.Leader, Rpc, p);
        }

        private void Broadcast(string kind)
        {
            registered.InvokeRoutedRPC(0L, Rpc, Packet(kind));
        }

        /// <summary>
        /// Runs every frame during a transit. Losing the ship, either body or the local player
        /// releases the transit as failed.
        /// </summary>
        private void Tick()
        {
            Pending p = pending;
            if (!p.Ship || !p.Boat || !p.PlayerBody || !Player.m_localPlayer)
            { Release(false); return; }
            bool leader = p.Leader == ZNet.GetUID();

            if (p.Phase == 1)
            {
                Place(p.From);
                // The leader's own stage-1 ack is counted as well, because its UID is always among
                // the members.
                if (leader && p.Prepared.Count == p.Members.Count) { Broadcast("move"); return; }
                // After 12 seconds without all prepares, the leader aborts for everyone; other
                // peers release only themselves.
                if (Time.unscaledTime - p.Began > 12f)
                {
                    if (leader) Broadcast("abort"); else Release(false);
                    Message("Equipaggio non pronto: tutti devono avere la stessa mod.");
                }
                return;
            }

            // Hold position while worldspace and the destination shore loads.
            Place(p.Returning ? p.From : p.To);
            // Arrival is assessed only after 3 seconds, once both the network area and the zone at
            // the destination are loaded.
            if (p.Phase == 2 && Time.unscaledTime - p.Began > 3f && ZNetScene.instance.IsAreaReady(p.To) && ZoneSystem.instance.IsZoneLoaded(p.To))
            {
                float ground;
                if (!ZoneSystem.instance.GetGroundHeight(p.To, out ground))
                { if (leader && Time.unscaledTime - p.Began > 55f) Abort("fondale non caricato"); return; }
                // Ground below 20 counts as navigable. For example, ground at 12 sends the stage-2
                // ack once, while ground at 25 makes the leader abort, which broadcasts "return"
                // because this is phase 2.
                bool safe = ground < 20f;
                if (safe)
                {
                    if (!p.ReportedLoaded) { p.ReportedLoaded = true; Ack(2); }
                    if (leader && p.Loaded.Count == p.Members.Count)
                    {
                        // The cargo is checked last, just before "finish", against the snapshot
                        // taken at prepare.
                        if (Cargo(p.Ship) != p.Cargo) { Abort("carico non corrispondente"); return; }
                        Broadcast("finish");
                        return;
                    }
                }
                else if (leader) { Abort("destinazione non navigabile"); return; }
            }
            // On return, after 5 seconds with the start area ready, the leader releases everyone
            // with "abort".
            if (p.Phase == 3 && Time.unscaledTime - p.Began > 5f && ZNetScene.instance.IsAreaReady(p.From))
            {
                if (leader) Broadcast("abort");
                return;
            }
            // The leader aborts at 55 seconds. Other peers wait until 65 seconds before returning
            // and releasing themselves, which leaves the leader's packet ten more seconds to
            // arrive.
            if (Time.unscaledTime - p.Began > 55f)
            {
                if (leader) Abort("tempo di caricamento scaduto");
                else if (Time.unscaledTime - p.Began > 65f)
                { Place(p.From); Release(false); }
            }
        }

        private void Place(Vector3 destination)
        {
            Pending p = pending;
            if (p == null) return;
            // Only the object owner writes the replicated vessel ZDO;
            // every peer places its own player.
            if (p.View.IsOwner())
            {
                p.Ship.transform.SetPositionAndRotation(destination, p.Rotation);
                p.Boat.position = destination;
                p.Boat.rotation = p.Rotation;
                p.View.GetZDO().SetPosition(destination);
                p.View.GetZDO().SetRotation(p.Rotation);
            }
            // Preserve the boarding offset.
            Vector3 playerPosition = p.Returning ? p.PlayerFrom : destination + p.Offset;
            Player player = Player.m_localPlayer;
            player.transform.SetPositionAndRotation(playerPosition, p.PlayerRotation);
            p.PlayerBody.position = playerPosition;
            p.PlayerBody.rotation = p.PlayerRotation;
            // The max-air altitude is set to the new height after each placement.
            MaxAir.SetValue(player, playerPosition.y);
            ZNetView playerView = player.GetComponent<ZNetView>();
            if (playerView && playerView.IsValid() && playerView.IsOwner())
                playerView.GetZDO().SetPosition(playerPosition);
            // Pushes the new transforms to the physics scene at once, so queries in the same frame
            // see the moved bodies.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// The leader broadcasts "abort" in phase 1 or when already returning; otherwise it
        /// broadcasts "return" so everyone first moves back to From. A non-leader returns and
        /// releases only itself.
        /// </summary>
        private void Abort(string why)
        {
            log.LogWarning("Gate abort: " + why);
            if (pending == null) return;
            if (pending.Leader == ZNet.GetUID())
            {
                if (pending.Phase == 1 || pending.Returning) Broadcast("abort"); else Broadcast("return");
                return;
            }
            pending.Returning = true; Place(pending.From); Release(false);
        }

        private void Release(bool success)
        {
            // Pending is cleared first, so nothing called from here sees a live transit.
            Pending p = pending; pending = null; if (p == null) return;
            if (!success && p.Ship && p.PlayerBody && Player.m_localPlayer)
            {
                // Place reads the pending field, so on failure it is restored just long enough to
                // move ship and player back to From.
                pending = p; p.Returning = true; Place(p.From); pending = null;
            }
            foreach (KeyValuePair<Collider, bool> pair in p.Colliders)
                if (pair.Key) pair.Key.enabled = pair.Value;
            // Velocities are zeroed only on bodies that become dynamic again.
            if (p.Boat) { p.Boat.isKinematic = p.BoatWasKinematic; if (!p.BoatWasKinematic) { p.Boat.linearVelocity = Vector3.zero; p.Boat.angularVelocity = Vector3.zero; } }
            if (p.PlayerBody) { p.PlayerBody.isKinematic = p.PlayerWasKinematic; if (!p.PlayerWasKinematic) p.PlayerBody.linearVelocity = Vector3.zero; }
            // Clearing lastShip makes Update rearm from the new position, so the jump itself is
            // never tested as a crossing.
            nextAttempt = Time.unscaledTime + 20f; lastShip = null;
            // Client-side transaction record: ship id, both endpoints,
            // crew count and outcome.
            log.LogInfo((success ? "COMMIT" : "ABORT") + " ship=" + p.Id + " from=" + p.From + " to=" + p.To + " crew=" + p.Members.Count);
            Message(success ? "Passaggio completato. Riprendi il timone per navigare." : "Passaggio annullato.");
        }

        private void Message(string value)
        {
            log.LogInfo(value);
            // Also shown in the centre of the screen whenever a local player exists.
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, value);
        }

        private void OnDestroy()
        {
            Reset();
            if (instance == this) instance = null;
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static class HoldShip
        {
            private static bool Prefix(Ship __instance)
            {
                // Returning false skips the original method, so the pending ship's fixed update is
                // suspended for the whole transit.
                return instance == null || instance.pending == null || instance.pending.Ship != __instance;
            }
        }

        [HarmonyPatch(typeof(Ship), "UpdateOwner")]
        private static class HoldOwner
        {
            private static bool Prefix(Ship __instance)
            {
                // Ownership updates are suspended for the pending ship, so ownership does not move
                // during the transit.
                return instance == null || instance.pending == null || instance.pending.Ship != __instance;
            }
        }

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class HoldPlayer
        {
            private static bool Prefix(Character __instance)
            {
                // The local player's character fixed update is skipped whenever any transit is
                // pending, whichever ship it involves.
                return instance == null || instance.pending == null || __instance != Player.m_localPlayer;
            }
        }
    }
}
