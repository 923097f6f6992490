// Camps, outposts, captures, rotation, renewal and the placement audit (camp objectives,
// blueprints and native camps, the host's own outpost requests), started as the plug-in starts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValhallaRealms.Tests {
public partial class CampTests : WorldTest {
  const long World = -750880413;
  const string Outposts = "Valhalla_Outposts_v3", Villages = "Valhalla_Villages_v2", Rotation = "Valhalla_CampRotation_v2";
  const long Remote = 4242;
  // Sites of this world: an allied camp (grid 0,1), a hostile meadow camp (grid 0,0, theme 1 outside realm 1) and a native ocean platform.
  static readonly Vector3 Allied = new Vector3(574f, 75.76f, 1733f), Hostile = new Vector3(671f, 84.92f, 587f);
  const int AlliedKey = 250401974, HostileKey = 1554791871;

  int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;
  static List<ZNetView> Tagged(string key, int value) => UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
    .Where(v => v && v.IsValid() && v.GetZDO().GetInt(key, 0) == value).ToList();
  static List<string> Pins => Minimap.instance.m_pins.Select(p => p.m_name).ToList();
  /// <summary>The value of section/key in a .cfg the plug-in wrote, or null.</summary>
  string Cfg(string file, string section, string key) {
    string path = Path.Combine(Config, file), current = null;
    if (!File.Exists(path)) return null;
    foreach (string raw in File.ReadAllLines(path)) {
      string line = raw.Trim();
      if (line.StartsWith("[")) current = line.Trim('[', ']');
      else if (current == section && line.StartsWith(key + " =")) return line.Substring(key.Length + 2).Trim();
    }
    return null;
  }
  static void Hit(Component target, float blunt) {
    var hit = new HitData(); hit.m_damage.m_blunt = blunt; hit.SetAttacker(Me);
    if (target is Character c) c.Damage(hit); else ((WearNTear)target).Damage(hit);
  }
  static ZPackage Pkg(params object[] args) {
    var p = new ZPackage();
    foreach (object a in args) switch (a) { case string s: p.Write(s); break; case int i: p.Write(i); break; case long l: p.Write(l); break; case bool b: p.Write(b); break; }
    return p;
  }
  static void FromPeer(string rpc, params object[] args) => ZRoutedRpc.instance.ReceiveFromPeer(Remote, rpc, Pkg(args));
  static List<ZPackage> SentToPeer(string rpc, string kind) => ZRoutedRpc.instance.m_sentToPeers
    .Where(d => d.m_targetPeerID == Remote && d.m_methodName == rpc)
    .Select(d => new ZPackage(d.m_parameters.GetArray()).ReadPackage()).Where(p => p.ReadString() == kind).ToList();
  /// <summary>A remote player with the full mod set (sync 975) whose character stands at the given point.</summary>
  static ZDO JoinRemote(Vector3 at) {
    var peer = new ZNetPeer(Remote, "remote-host") { m_playerID = 77, m_refPos = at };
    ZDO character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
    peer.m_characterID = character.m_uid;
    ZNet.instance.m_peers.Add(peer);
    FromPeer("Valhalla_Content_v5", "sync", 975, true); ValhallaExample.Host.Run(0.5f);
    return character;
  }
  /// <summary>The placement audit's input as its reader demands: the exclusion inventory, its status and the approval of its hash.</summary>
  void Approve(string csv) {
    File.WriteAllText(Path.Combine(Config, "Valhalla-terrain-exclusions.csv"), csv);
    File.WriteAllText(Path.Combine(Config, "Valhalla-terrain-exclusions.csv.status"), "COMPLETE\nworld=" + World + "\nseed=92839021\n");
    string sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(csv)));
    Setting("ValhallaPlacementApproval.cfg", "Approval", "Approved", "true");
    Setting("ValhallaPlacementApproval.cfg", "Approval", "World", World.ToString());
    Setting("ValhallaPlacementApproval.cfg", "Approval", "InventorySha256", sha);
  }

  [Fact] // allied camp, the host's own camp request
  public void AlliedCampIsPinnedGrantedBuiltAndCommittedForTheHost() {
    Start(Allied + new Vector3(0f, 5f, -13f));
    Assert.True(Await("Valhalla outpost committed: Skuggir Yggdrasils allied=True objects=", 60));
    Assert.Contains("Alleati: Skuggir Yggdrasils", Pins);
    Assert.Contains("Ostili: Accampamento ostile - Meadows - Ragnarök (feat. Gealdýr)", Pins); // a hostile native camp 700 m away
    Assert.Contains("BEST BLUEPRINT CATALOG: 50 prefabs; missing=0", Log);
    Assert.Contains("Valhalla BEST blueprint placed: Efficient Solo Base - Builder Seven objects=139 site=" + AlliedKey, Log);
    var camp = Tagged("vr_outpost", AlliedKey);
    Assert.True(camp.Count >= 142, "parts " + camp.Count);
    Assert.Single(camp.Select(v => v.GetZDO().GetInt("vr_otoken", 0)).Distinct().Where(t => t != 0));
    Assert.All(camp, v => Assert.Equal(1, v.GetZDO().GetInt("vr_region", 0)));
    var scouts = camp.Where(v => v.GetComponent<Character>()).ToList();
    Assert.Equal(3, scouts.Count);
    Assert.All(scouts, v => Assert.Equal(4, v.GetZDO().GetInt("vr_kind", 0)));
    Assert.Empty(camp.Where(v => v.GetZDO().GetInt("vr_campcore", 0) == 1)); // allied camps have no command core
    Assert.All(camp.Select(v => v.GetComponent<WearNTear>()).Where(w => w), w => Assert.True(w.m_snowDamageImmune && !w.m_noRoofWear)); // protected camp pieces
    string file = "ValhallaOutposts-" + World + ".cfg";
    Assert.Equal("true", Cfg(file, "Sites", "0_1"));
    Assert.Equal("true", Cfg(file, "BestBlueprint2", "0_1"));
    Assert.Equal(AlliedKey.ToString(), Cfg(file, "CampGeneration", "0_1"));
    // The world save keeps the camp: after a restart its pieces and tags are there again, and it is not rebuilt.
    ValhallaExample.Host.Stop(); Start(Allied + new Vector3(0f, 5f, -13f)); Run(3f);
    var again = Tagged("vr_outpost", AlliedKey);
    Assert.Equal(camp.Count, again.Count);
    Assert.Equal(3, again.Count(v => v.GetComponent<Character>() && v.GetZDO().GetInt("vr_kind", 0) == 4));
    Assert.Equal(1, Count("Valhalla outpost committed: Skuggir Yggdrasils"));
  }

  [Fact] // Hostile camp: guards counted down, core unlocked, break captures, core re-attached;
  // the host counts in the party (with four peers beside it, five players get 8 guards) and shares the capture
  public void HostileCampCountsItsGuardsDownAndBreakingTheUnlockedCoreCapturesIt() {
    Start(Hostile + new Vector3(5f, 8f, 5f));
    for (long uid = 1; uid <= 4; uid++) ZNet.instance.m_peers.Add(new ZNetPeer(Remote + uid, "peer" + uid) { m_refPos = Me.transform.position });
    Assert.True(Await("Camp objective registered: camp=" + HostileKey + " core=", 60));
    Assert.Contains("Camp objective index ready: ", Log);
    Assert.Contains("Valhalla BEST blueprint placed: Mini Castle by Builder Twelve - Builder One objects=", Log);
    Assert.Contains("Valhalla outpost committed: Fortezza Jotunheim allied=False", Log);
    ZNetView core = Tagged("vr_outpost", HostileKey).Single(v => v.GetZDO().GetInt("vr_campcore", 0) == 1);
    Assert.Equal("blackforge".GetStableHashCode(), core.GetZDO().GetPrefab());
    Assert.Equal(8, core.GetZDO().GetInt("vr_guards_remaining", -1));
    Assert.Equal(0, core.GetZDO().GetInt("vr_core_unlocked", 0));
    Assert.NotEmpty(Cfg("ValhallaCampObjectives-" + World + ".cfg", "Camps", HostileKey.ToString()));
    Run(2.1f);
    Assert.Equal("Nucleo del comando - difensori rimasti: 8", core.GetComponent<CraftingStation>().m_name);
    var guards = Tagged("vr_outpost", HostileKey).Select(v => v.GetComponent<Character>()).Where(c => c).ToList();
    Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1, 5 }, guards.Select(c => c.GetComponent<ZNetView>().GetZDO().GetInt("vr_kind", 0)).OrderBy(k => k));
    for (int i = 0; i < guards.Count; i++) {
      Hit(guards[i], 1e7f); Run(0.1f);
      Assert.Contains("Camp guard defeated: camp=" + HostileKey + " remaining=" + (7 - i), Log);
    }
    Assert.Contains("remaining=0; command core unlocked", Log);
    Assert.Equal(0, core.GetZDO().GetInt("vr_guards_remaining", -1));
    Assert.Equal(1, core.GetZDO().GetInt("vr_core_unlocked", 0));
    Run(2.1f);
    Assert.Equal("Nucleo del comando - DISTRUGGI con un arma", core.GetComponent<CraftingStation>().m_name);
    Me.TeleportTo(core.transform.position + Vector3.right * 4f, Quaternion.identity, false); Run(0.1f);
    Hit(core.GetComponent<WearNTear>(), 1000f);
    Assert.True(Await("Valhalla camp objective destroyed: Fortezza Jotunheim; command core destroyed after garrison", 4));
    Assert.Equal("true", Cfg("ValhallaOutposts-" + World + ".cfg", "Captured", HostileKey.ToString()));
    Assert.True(Await("[Biome] Accampamento conquistato", 1)); // the host breaking it is told and rewarded like a peer
    Assert.Equal(140, UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(i => i.name.StartsWith("Coins(")).Sum(i => i.m_itemData.m_stack));
    Assert.Equal(1, Count("Valhalla outpost committed: Fortezza Jotunheim")); // built once: a meadow camp outside realm 1 is not rebuilt for want of a forge
    // Leaving and coming back loads the core again; the objective server gives it its RealmCampCore within 2 s.
    Vector3 back = Me.transform.position;
    Me.TeleportTo(back + new Vector3(800f, 0f, 0f), Quaternion.identity, true); Run(3f);
    Assert.False(core);
    Me.TeleportTo(back, Quaternion.identity, true);
    ZNetView again = null;
    for (int i = 0; i < 100 && !again; i++) { Run(0.1f); again = Tagged("vr_outpost", HostileKey).SingleOrDefault(v => v.GetZDO().GetInt("vr_campcore", 0) == 1); }
    Assert.True(again);
    Run(2.05f);
    Assert.True(again.GetComponent<RealmCampCore>());
    Assert.DoesNotContain("Ostili: Fortezza Jotunheim", Pins); // a captured camp is no longer marked
  }

  [Fact] // Ocean branch: a native ocean camp is built as a platform through the same grant and ack
  public void NativeOceanCampIsBuiltAsAPlatform() {
    Start(new Vector3(191f, 36f, 2832f));
    Assert.True(Await("Valhalla outpost committed: Piattaforma alleato - Ocean - Rúnar á Berki allied=True objects=108", 60));
    Assert.Contains("Valhalla native platform placed: objects=105 at (191.00, 34.00, 2847.00)", Log);
    var platform = Tagged("vr_nativecamp", 1);
    Assert.Equal(108, platform.Count);
    Assert.All(platform, v => Assert.Equal(1, v.GetZDO().GetInt("vr_platform", 0)));
    var scouts = platform.Where(v => v.GetComponent<Character>()).ToList();
    Assert.Equal(3, scouts.Count);
    Assert.All(scouts, v => Assert.InRange((new Vector2(v.transform.position.x, v.transform.position.z) - new Vector2(191f, 2847f)).magnitude, 3.9f, 5.7f));
    Assert.Equal("true", Cfg("ValhallaOutposts-" + World + ".cfg", "Sites", "-100000_4"));
  }

  [Fact] // Rules: a ready peer near the site gets one grant; distance, an open permit, a wrong token and the cooldown after an empty ack refuse
  public void RemoteRequestsAreGrantedOnceNearTheSiteAndAnEmptyAckHoldsTheCamp() {
    Start();
    ZDO remote = JoinRemote(Allied + new Vector3(0f, 0f, -20f));
    FromPeer(Outposts, "request", 0, 2); Run(0.1f);   // Skuggir Yggdrasils 0,2 lies 520 m away
    FromPeer(Outposts, "request", -90001, 0); Run(0.1f); // no site at that address
    Assert.Empty(SentToPeer(Outposts, "grant"));
    FromPeer(Outposts, "request", 0, 1); Run(0.1f);
    FromPeer(Outposts, "request", 0, 1); Run(0.1f);
    ZPackage grant = Assert.Single(SentToPeer(Outposts, "grant"));
    Assert.Equal(0, grant.ReadInt()); Assert.Equal(1, grant.ReadInt());
    int token = grant.ReadInt();
    Assert.Equal(1, grant.ReadInt()); Assert.False(grant.ReadBool()); // party 1, not built yet
    FromPeer(Outposts, "ack", 0, 1, token + 1, 0, false); Run(0.1f); // another token: the permit stays open
    FromPeer(Outposts, "request", 0, 1); Run(0.1f);
    Assert.Single(SentToPeer(Outposts, "grant"));
    FromPeer(Outposts, "ack", 0, 1, token, 0, false); Run(0.1f); // the build failed: the camp rests 60 s
    FromPeer(Outposts, "request", 0, 1); Run(0.1f);
    Assert.Single(SentToPeer(Outposts, "grant"));
    Run(61f);
    FromPeer(Outposts, "request", 0, 1); Run(0.1f);
    Assert.Equal(2, SentToPeer(Outposts, "grant").Count);
    // Villages answer within 500 m of the town only, and only for realms that exist.
    FromPeer(Villages, "request", 1); FromPeer(Villages, "request", 25); Run(0.1f);
    Assert.Empty(SentToPeer(Villages, "grant"));
    remote.SetPosition(Village1 + new Vector3(0f, 0f, 300f));
    FromPeer(Villages, "request", 1); Run(0.1f);
    ZPackage village = Assert.Single(SentToPeer(Villages, "grant"));
    Assert.Equal(1, village.ReadInt()); Assert.NotEqual(0, village.ReadInt()); Assert.False(village.ReadBool());
    Assert.DoesNotContain("Valhalla outposts: ", Log); Assert.DoesNotContain("Valhalla settlements: System", Log);
  }

  [Fact] // the journal keeps the planner seed and the quest sites, and answers a client's sync with its state
  public void RotationJournalKeepsThePlannerAndAnswersAClient() {
    Setting("ValhallaCampRotation-" + World + ".cfg", "Planner", "RandomSeed", "424242");
    Start();
    Assert.True(Await("Authoritative quest locations persisted and synchronized: 5 slots", 60));
    Assert.Contains("randomized server planner=424242", Log);
    string file = "ValhallaCampRotation-" + World + ".cfg";
    Assert.Equal("424242", Cfg(file, "Planner", "RandomSeed"));
    Assert.NotEmpty(Cfg(file, "Sites", "o_-90002_0"));
    Assert.Equal("true", Cfg(file, "QuestMode", "RandomIslandCamps042"));
    JoinRemote(Me.transform.position + Vector3.right * 30f);
    FromPeer(Rotation, "sync", World + 1); Run(0.1f); // a sync for another world is not answered
    Assert.Empty(SentToPeer(Rotation, "state"));
    FromPeer(Rotation, "sync", World); Run(0.1f);
    ZPackage state = Assert.Single(SentToPeer(Rotation, "state"));
    Assert.Equal(World, state.ReadLong());
    state.ReadLong(); state.ReadLong(); state.ReadLong(); Assert.False(state.ReadBool()); state.ReadSingle(); // boot, sequence, cycle; no fury
    Assert.Equal(424242, state.ReadInt());
    Assert.True(state.ReadInt() >= 5);
  }

  [Fact] // the requested player's login brings Odin's Fury, and realm 1's village moves at least 350 m within its realm
  public void OdinsFuryForTheRequestedPlayerRelocatesTheFirstVillage() {
    Approve("x,z,radius,reason,prefab\n5000,5000,50,protected\n");
    Setting("ValhallaCampRotation-" + World + ".cfg", "Odin", "RequestedPlayerName", "Viking");
    Start();
    Assert.True(Await("Valhalla Odin wrath: ", 60));
    Assert.Contains("[Biome] LA FURIA DI ODINO", Log);
    Assert.Contains("Odin renewal journal queued 1 ally/enemy camps", Log);
    string file = "ValhallaCampRotation-" + World + ".cfg";
    Assert.Equal("1", Cfg(file, "Odin", "Cycle"));
    Assert.Equal("true", Cfg(file, "Odin", "NextLogin_20261107_Consumed"));
    // The lightning's judgment waits 3 s of wall-clock time, however fast game time runs here.
    var clock = System.Diagnostics.Stopwatch.StartNew();
    while (!Log.Contains("Odin camp generation renewed: v_1_0 old=100001 new=100001") && clock.Elapsed.TotalSeconds < 30) Run(0.5f);
    Assert.Contains("Odin camp generation renewed: v_1_0 old=100001 new=100001", Log);
    Vector3 now = RealmSettlements.Center(1);
    Assert.True(Vector3.Distance(new Vector3(13941f, 0f, 196f), new Vector3(now.x, 0f, now.z)) >= 350f);
    Assert.Equal(1, RealmTerrain.Region(now.x, now.z));
    Assert.Equal("false", Cfg(file, "Odin", "QueueNeeded"));
  }

  [Fact] // the audit measures the blueprints and answers once the approved inventory and the index are ready
  public void PlacementAuditAnswersFromTheApprovedInventory() {
    Approve("x,z,radius,reason,prefab\n3000,-5000,50,protected\n3300,-5000,50,natural-geometry\n");
    Start();
    Assert.True(Await("Camp placement templates measured: radius=", 30));
    Assert.Contains("Placement current native protection: 0 historical circles", Log);
    var clear = RealmCampRotation.PlacementClear;
    var free = new Bounds(new Vector3(3000f, 50f, -4500f), new Vector3(40f, 2f, 40f));
    if (!Log.Contains("Camp objective index ready")) Assert.False(clear(World, 0, free, false, false)); // the camp index is not ready yet
    Assert.True(Await("Camp objective index ready", 60));
    Assert.True(clear(World, 0, free, false, false));
    Assert.True(clear(World, 0, new Bounds(new Vector3(3300f, 50f, -5000f), new Vector3(40f, 2f, 40f)), false, false)); // natural geometry never blocks
    Assert.False(clear(World, 0, new Bounds(new Vector3(3000f, 50f, -4900f), new Vector3(40f, 2f, 40f)), false, false)); // the protected circle
    Assert.False(clear(World, 0, new Bounds(Village1 + new Vector3(150f, 0f, 0f), new Vector3(40f, 2f, 40f)), false, false)); // a settlement's reservation
    Assert.True(clear(World, 1, new Bounds(new Vector3(13000f, 50f, -1500f), new Vector3(40f, 2f, 40f)), false, false)); // realm 1 camps use the Soul Forge radius
    Assert.False(clear(World + 1, 0, free, false, false));
    Assert.False(clear(World, 20, free, false, false)); // no realm 20
  }

  [Fact] // refused until the plans are ready, then preview and apply with a verified backup; a second apply is refused, an unknown mode ignored
  public void LegacyCampRenewalPreviewsAndAppliesAfterAVerifiedBackup() {
    Start();
    Type("vr_replace_camps bogus");
    Type("vr_replace_camps"); // the eight realms' quest plans are not ready yet
    Assert.True(Await("Camp renewal refused: five randomized sites per realm or Necronnir prefab catalogue not ready.", 1));
    Assert.True(Await("Valhalla quest camp plan: region=8", 200));
    Assert.DoesNotContain("Valhalla camp renewal", Log);
    Type("vr_replace_camps");
    Assert.True(Await("Valhalla camp renewal PREVIEW: cohorts=0 removableObjects=0 protectedCohorts=0 occupiedDeferred=0", 2));
    Type("vr_replace_camps apply");
    Assert.True(Await("Valhalla camp renewal COMPLETE: removed=0", 5));
    Match backup = Regex.Match(Log, @"Valhalla camp renewal BACKUP VERIFIED: files=(\d+) bytes=\d+ sha256=[0-9A-F]{64} path=(\S+\.zip)");
    Assert.True(backup.Success);
    Assert.True(int.Parse(backup.Groups[1].Value) >= 3); // the world's .db and .fwl and the plug-in's own files
    Assert.True(File.Exists(backup.Groups[2].Value));
    Assert.Contains(Path.Combine("BepInEx", "backups", "random-camps-" + World), backup.Groups[2].Value);
    Assert.Equal("true", Cfg("ValhallaCampRenewal-" + World + ".cfg", "Migration", "RandomCamps7Complete"));
    Type("vr_replace_camps apply"); Run(0.2f);
    Assert.Contains("Valhalla camp renewal: migration already completed.", Log);
  }
}
}
