// Stand-in for the game's (Valheim's) network session: ZDOMan, ZNet, ZNetPeer (ISocket, ZSocket, ZRpc), ZRoutedRpc. A listen server in one process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The registry of every ZDO of the loaded world, by id and by zone sector.</summary>
public partial class ZDOMan {
  public static ZDOMan instance;
  const int c_sectorWidth = 1024; // zones of 64 m: covers ±32768 m
  public Action<ZDO> m_onZDODestroyed;
  readonly long m_sessionID;
  uint m_nextUid = 1;
  readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
  readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[c_sectorWidth * c_sectorWidth];

  public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
  public static implicit operator bool(ZDOMan man) => man is not null;
  public long GetSessionID() => m_sessionID;
  public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
  public ZDO CreateNewZDO(Vector3 position, int prefabHash) {
    var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_zdoMan = this };
    zdo.SetPrefab(prefabHash); zdo.SetOwner(m_sessionID); zdo.SetPosition(position);
    m_objectsByID[zdo.m_uid] = zdo;
    UpdateSector(zdo);
    return zdo;
  }
  /// <summary>Only the owner destroys a ZDO; it leaves both maps and the m_onZDODestroyed event fires.</summary>
  public void DestroyZDO(ZDO zdo) {
    if (zdo == null || zdo.m_zdoMan != this || !zdo.IsOwner()) return;
    m_objectsByID.Remove(zdo.m_uid);
    if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
    zdo.m_sector = -1; zdo.m_zdoMan = null;
    m_onZDODestroyed?.Invoke(zdo);
  }
  public void ForceSendZDO(long peerID, ZDOID id) { }
  /// <summary>Adds the ZDOs of the prefab from a slice of sectors per call; true once every sector is done.</summary>
  public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index) {
    int hash = prefab.GetStableHashCode();
    for (int end = Math.Min(index + 8192, m_objectsBySector.Length); index < end; index++) {
      List<ZDO> sector = m_objectsBySector[index];
      if (sector != null) foreach (ZDO z in sector) if (z.GetPrefab() == hash) zdos.Add(z);
    }
    return index >= m_objectsBySector.Length;
  }
  internal static int SectorIndex(Vector3 position) {
    Vector2s zone = ZoneSystem.GetZone(position);
    int x = Mathf.Clamp(zone.x + c_sectorWidth / 2, 0, c_sectorWidth - 1), y = Mathf.Clamp(zone.y + c_sectorWidth / 2, 0, c_sectorWidth - 1);
    return y * c_sectorWidth + x;
  }
  internal List<ZDO> SectorObjects(Vector2s zone) {
    if (Math.Abs(zone.x) >= c_sectorWidth / 2 || Math.Abs(zone.y) >= c_sectorWidth / 2) return null;
    return m_objectsBySector[(zone.y + c_sectorWidth / 2) * c_sectorWidth + zone.x + c_sectorWidth / 2];
  }
  const int c_saveVersion = 1;
  /// <summary>The world's .db: [int version][int count], then each ZDO's id and its Serialize data.</summary>
  internal static byte[] SaveData(ICollection<ZDO> zdos) {
    var pkg = new ZPackage(); pkg.Write(c_saveVersion); pkg.Write(zdos.Count);
    foreach (ZDO zdo in zdos) { var data = new ZPackage(); zdo.Serialize(data); pkg.Write(zdo.m_uid); pkg.Write(data); }
    return pkg.GetArray();
  }
  /// <summary>The persistent ZDOs (a player's character is not).</summary>
  internal byte[] GetSaveData() => SaveData(new List<ZDO>(m_objectsByID.Values).FindAll(zdo => zdo.Persistent));
  /// <summary>Loads a world's save: each ZDO keeps its id and data, and this session, the server, owns it.</summary>
  internal void Load(byte[] save) {
    var pkg = new ZPackage(save);
    if (save.Length < 8 || pkg.ReadInt() != c_saveVersion) return;
    for (int n = pkg.ReadInt(); n > 0; n--) {
      var zdo = new ZDO { m_uid = pkg.ReadZDOID(), m_zdoMan = this };
      m_objectsByID[zdo.m_uid] = zdo;
      zdo.Deserialize(pkg.ReadPackage());
      zdo.SetOwner(m_sessionID);
      if (zdo.m_uid.UserID == m_sessionID) m_nextUid = Math.Max(m_nextUid, zdo.m_uid.ID + 1);
    }
  }
  internal void UpdateSector(ZDO zdo) {
    if (zdo.m_zdoMan != this || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
    int sector = SectorIndex(zdo.GetPosition());
    if (sector == zdo.m_sector) return;
    if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
    (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
    zdo.m_sector = sector;
  }
}

public interface ISocket { string GetHostName(); }
public sealed class ZSocket : ISocket {
  readonly string m_hostName;
  public ZSocket(string hostName) { m_hostName = hostName ?? ""; }
  public string GetHostName() => m_hostName;
}
public class ZRpc {
  readonly ISocket m_socket;
  public ZRpc(ISocket socket) { m_socket = socket; }
  public ISocket GetSocket() => m_socket;
}

/// <summary>A connected remote player (the host's own uid has no peer). Tests add one to ZNet.instance.m_peers.</summary>
public partial class ZNetPeer {
  public long m_uid;
  public long m_playerID;
  public string m_playerName = "";
  public ZDOID m_characterID = ZDOID.None;
  public Vector3 m_refPos;
  public bool m_server;
  public ISocket m_socket;
  public ZRpc m_rpc;
  public ZNetPeer(long uid, string hostName) { m_uid = uid; m_socket = new ZSocket(hostName); m_rpc = new ZRpc(m_socket); }
}

/// <summary>
/// The session, as a listen server with the host's player. The host sets <see cref="m_world"/> (and optionally
/// <see cref="m_hostUID"/>) and adds the component; Awake creates the world's ZDOMan, loads the world's saved objects
/// into it, and creates ZRoutedRpc.
/// </summary>
public partial class ZNet : MonoBehaviour {
  public static ZNet instance;
  public static World m_world;
  public static long m_hostUID;          // uid for the next session; 0 draws one
  public bool m_isServer = true;
  public double m_netTime = 2100.0;      // world time in seconds; advances with the frames
  public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
  public readonly List<string> m_adminList = new List<string>();
  public int m_saveCount;
  Vector3 m_referencePosition;

  public static long GetUID() => ZDOMan.instance != null ? ZDOMan.instance.GetSessionID() : 0L;
  void Awake() {
    instance = this;
    long uid = m_hostUID != 0L ? m_hostUID : 1L + (new System.Random().NextInt64() & 0x7FFFFFFFFFFFL);
    new ZDOMan(uid);
    new ZRoutedRpc(m_isServer);
    if (m_world != null && m_isServer) ZDOMan.instance.Load(File.ReadAllBytes(m_world.GetRootPath() + ".db"));
  }
  void OnDestroy() {
    if (instance != this) return;
    instance = null; ZDOMan.instance = null; ZRoutedRpc.instance = null;
  }
  void Update() {
    m_netTime += Time.deltaTime;
    ZRoutedRpc.instance?.Dispatch();
  }
  public bool IsServer() => m_isServer;
  public bool m_dedicated;              // a dedicated server: no local player
  public bool IsDedicated() => m_dedicated;
  public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
  public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
  public double GetTimeSeconds() => m_netTime;
  public List<ZNetPeer> GetPeers() => m_peers;
  public ZNetPeer GetPeer(long uid) { foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p; return null; }
  public ZNetPeer GetServerPeer() { if (m_isServer) return null; foreach (ZNetPeer p in m_peers) if (p.m_server) return p; return null; }
  public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
  public List<string> GetAdminList() => m_adminList;
  public void Disconnect(ZNetPeer peer) {
    if (peer == null || !m_peers.Remove(peer)) return;
    Debug.Log("ZNet: disconnected peer " + peer.m_uid + " (" + peer.m_socket?.GetHostName() + ")");
  }
  /// <summary>Writes the world's objects to its .db (see ZDOMan.SaveData).</summary>
  public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) {
    if (m_world != null && ZDOMan.instance != null) File.WriteAllBytes(m_world.GetRootPath() + ".db", ZDOMan.instance.GetSaveData());
    m_saveCount++; Debug.Log("ZNet: world saved (" + m_saveCount + ")");
  }
  public bool IsSaving() => false;
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Shutdown(bool save = true) {
    Debug.Log("ZNet: shutdown");
    if (save) Save(true);
    m_peers.Clear();
  }
  public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
  /// <summary>The local player's position while there is one that is not teleporting, else the position last set.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public Vector3 GetReferencePosition() { Player p = Player.m_localPlayer; return p && !p.IsTeleporting() ? p.transform.position : m_referencePosition; }
}

/// <summary>
/// Routed RPCs. Calls addressed to this machine (its uid or Everybody) reach the local handler at once, calls from
/// remote peers (ReceiveFromPeer) at the next ZNet.Update; calls addressed to remote peers (and Everybody) are recorded in m_sentToPeers.
/// </summary>
public partial class ZRoutedRpc {
  public static ZRoutedRpc instance;
  public static long Everybody = 0L;
  public class RoutedRPCData {
    public long m_senderPeerID, m_targetPeerID;
    public string m_methodName;
    public ZPackage m_parameters; // the arguments, each written as by ZPackage.Write (a ZPackage as a byte array)
  }
  readonly bool m_server;
  readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
  readonly List<RoutedRPCData> m_pending = new List<RoutedRPCData>();
  public readonly List<RoutedRPCData> m_sentToPeers = new List<RoutedRPCData>();

  public ZRoutedRpc(bool server) { m_server = server; instance = this; }
  public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)ReadArg(args, typeof(T)));
  public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) {
    var data = new RoutedRPCData { m_senderPeerID = ZNet.GetUID(), m_targetPeerID = targetPeerID, m_methodName = methodName, m_parameters = Pack(parameters) };
    if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) Deliver(data);
    if (targetPeerID != ZNet.GetUID()) { m_sentToPeers.Add(data); if (m_sentToPeers.Count > 1000) m_sentToPeers.RemoveAt(0); }
  }
  public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
  /// <summary>Host/test hook: a call from a remote peer to this machine, delivered like any other.</summary>
  public void ReceiveFromPeer(long senderPeerID, string methodName, params object[] parameters) =>
    m_pending.Add(new RoutedRPCData { m_senderPeerID = senderPeerID, m_targetPeerID = ZNet.GetUID(), m_methodName = methodName, m_parameters = Pack(parameters) });

  internal void Dispatch() {
    if (m_pending.Count == 0) return;
    RoutedRPCData[] batch = m_pending.ToArray(); m_pending.Clear();
    foreach (RoutedRPCData data in batch) Deliver(data);
  }
  void Deliver(RoutedRPCData data) {
    if (!m_functions.TryGetValue(data.m_methodName, out var f)) return;
    try { f(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray())); }
    catch (Exception e) { Debug.LogError("RPC " + data.m_methodName + " failed: " + e); }
  }
  static ZPackage Pack(object[] parameters) {
    var pkg = new ZPackage();
    foreach (object o in parameters ?? new object[0]) {
      switch (o) {
        case ZPackage p: pkg.Write(p); break;
        case int i: pkg.Write(i); break;
        case uint u: pkg.Write(u); break;
        case long l: pkg.Write(l); break;
        case float f: pkg.Write(f); break;
        case double d: pkg.Write(d); break;
        case bool b: pkg.Write(b); break;
        case string s: pkg.Write(s); break;
        case Vector3 v: pkg.Write(v); break;
        case Quaternion q: pkg.Write(q); break;
        case ZDOID id: pkg.Write(id); break;
        case byte[] a: pkg.Write(a); break;
        default: throw new ArgumentException("Unsupported RPC argument type " + o?.GetType());
      }
    }
    pkg.SetPos(0);
    return pkg;
  }
  static object ReadArg(ZPackage pkg, Type t) {
    if (t == typeof(ZPackage)) return pkg.ReadPackage();
    if (t == typeof(int)) return pkg.ReadInt();
    if (t == typeof(uint)) return pkg.ReadUInt();
    if (t == typeof(long)) return pkg.ReadLong();
    if (t == typeof(float)) return pkg.ReadSingle();
    if (t == typeof(double)) return pkg.ReadDouble();
    if (t == typeof(bool)) return pkg.ReadBool();
    if (t == typeof(string)) return pkg.ReadString();
    if (t == typeof(Vector3)) return pkg.ReadVector3();
    if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
    if (t == typeof(ZDOID)) return pkg.ReadZDOID();
    if (t == typeof(byte[])) return pkg.ReadByteArray();
    throw new ArgumentException("Unsupported RPC parameter type " + t);
  }
}
