// Quests and journal: the rune journal, zone banner, handshake, progress, kill credit, runes, claims, camp credit,
// inventory rune panel, quest camp plan and campaign text, each started the way the plug-in is.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using ValhallaExample;
using Xunit;

namespace ValhallaRealms.Tests {
public class QuestTests : WorldTest {
  const string Rpc = "Valhalla_Content_v5", Quests = "ValhallaQuests--750880413.cfg";

  /// <summary>A point 300 m east of realm r's centre.</summary>
  static Vector3 In(int r) => new Vector3((float)RealmTerrain.CenterX(r) + 300f, 0f, (float)RealmTerrain.CenterZ(r));
  /// <summary>Starts the world and waits for the host's own first "sync" (3 s), after which its requests count.</summary>
  void StartReady(Vector3? at = null) { Start(at); Assert.True(Await("EVENT SCHEDULE", 6)); }
  /// <summary>The 54 counters stored for a character in the quest file.</summary>
  int[] Stored(long id = 1001) {
    string line = File.ReadAllLines(Path.Combine(Config, Quests)).First(l => l.StartsWith(id + " = "));
    return line.Substring(line.IndexOf('=') + 1).Split(',').Select(v => int.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
  }
  /// <summary>Writes a character's counters (index → value) and camp claims for chapters before Start.</summary>
  void Progress(long id, Dictionary<int, int> values, params int[] campChapters) {
    var q = new int[54]; foreach (var v in values) q[v.Key] = v.Value;
    Setting(Quests, "Characters", id.ToString(), string.Join(",", q));
    foreach (int r in campChapters) for (int c = 1; c <= 5; c++) Setting(Quests, "CampClaims", id + "_" + r + "_" + c, "true");
  }
  static Dictionary<int, int> Complete(params int[] chapters) {
    var d = new Dictionary<int, int>(); foreach (int r in chapters) { d[r - 1] = 10; d[RealmProgress.Mini(r)] = 2; } return d;
  }
  /// <summary>Spawns a creature tagged as the plug-in tags its own, then kills it.</summary>
  static ZDO Kill(string prefab, Vector3 at, int kind, int region, string flag = null) {
    GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
    ZDO zdo = go.GetComponent<ZNetView>().GetZDO(); zdo.Set("vr_kind", kind); zdo.Set("vr_region", region); if (flag != null) zdo.Set(flag, 1);
    var hit = new HitData(); hit.m_damage.m_blunt = 1e9f; go.GetComponent<Character>().Damage(hit);
    Host.Run(0.1f);
    return zdo;
  }
  List<string> Journal() { Input.Press(KeyCode.F7); Run(0.1f); var seen = GUI.Drawn.ToList(); Input.Press(KeyCode.F7); Run(0.1f); return seen; }
  static int Dropped(string name) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(i => i && i.name.StartsWith(name + "(")).Sum(i => i.m_itemData.m_stack);
  static ZNetPeer Peer(long uid, long player) { var peer = new ZNetPeer(uid, "peer" + uid) { m_playerID = player }; ZNet.instance.m_peers.Add(peer); return peer; }
  static void FromPeer(long uid, string kind, int value, bool audio = true) {
    var p = new ZPackage(); p.Write(kind); p.Write(value); if (kind == "sync") p.Write(audio);
    ZRoutedRpc.instance.ReceiveFromPeer(uid, Rpc, p);
  }
  /// <summary>The content packets sent to a remote peer, each read past its kind.</summary>
  static List<(string kind, ZPackage rest)> Packets(long uid) => ZRoutedRpc.instance.m_sentToPeers.Where(d => d.m_targetPeerID == uid && d.m_methodName == Rpc)
    .Select(d => { ZPackage p = new ZPackage(d.m_parameters.GetArray()).ReadPackage(); return (p.ReadString(), p); }).ToList();
  static List<string> SentTo(long uid) => Packets(uid).Select(p => p.kind).ToList();

  // F7, vr_quests, the map opening and a villager's "Diario del regno" show the journal; game input is held while it is open.
  [Fact]
  public void JournalOpensWithF7TheConsoleAndTheMapAndHoldsGameInput() {
    StartReady();
    Input.Press(KeyCode.F7); Run(0.1f);
    Assert.True(Minimap.IsOpen());
    Assert.Contains("Le Otto Rune - Il Giudizio di Odino", GUI.Drawn);
    Assert.Contains("3. Mare degli Abissi - Divoratore degli Abissi", GUI.Drawn);
    Assert.Contains(RealmCampaign.Stories[2], GUI.Drawn);
    Assert.Equal(8, GUI.Drawn.Count(t => t == "Accampamenti distrutti: 0/5"));
    Assert.True(Cursor.visible); Assert.Equal(CursorLockMode.None, Cursor.lockState);
    Vector3 facing = Me.transform.forward;
    Me.SetControls(Vector3.zero, false, false, false, new Vector2(60f, 0f)); Run(0.1f);
    Assert.Equal(facing, Me.transform.forward);
    Input.Press(KeyCode.F7); Run(0.1f);
    Assert.False(Minimap.IsOpen());
    Assert.DoesNotContain("Le Otto Rune - Il Giudizio di Odino", GUI.Drawn);
    Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    Me.SetControls(Vector3.zero, false, false, false, new Vector2(60f, 0f)); Run(0.1f);
    Assert.NotEqual(facing, Me.transform.forward);
    Type("vr_quests");
    Assert.Contains("Le Otto Rune - Il Giudizio di Odino", GUI.Drawn);
    Type("vr_quests");
    Minimap.instance.SetMapMode(Minimap.MapMode.Large); Run(0.1f);
    Assert.Contains("Le Otto Rune - Il Giudizio di Odino", GUI.Drawn);
    Minimap.instance.SetMapMode(Minimap.MapMode.Small); Run(0.1f);
    // A villager's menu opens its realm's chapter: the map shows the realm's town and the chapter's story is told.
    GameObject villager = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Dverger"), Me.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity);
    villager.GetComponent<ZNetView>().GetZDO().Set("vr_kind", 4); villager.GetComponent<ZNetView>().GetZDO().Set("vr_region", 5);
    var citizen = villager.AddComponent<RealmCitizen>(); citizen.Region = 5; citizen.Name = "Sigrun";
    citizen.Interact(Me, false, false); Run(0.1f);
    GUI.Press("Diario del regno"); Run(0.1f); Run(0.1f);
    Assert.True(Minimap.IsOpen());
    Assert.Contains("Le Otto Rune - Il Giudizio di Odino", GUI.Drawn);
    Assert.Contains("[Center] Gli alberi ricordano il nome del traditore.", Log);
  }

  // Entering a realm or a sea shows its banner, at most one every 4 s; a zone crossed meanwhile is not shown later.
  [Fact]
  public void ZoneBannerNamesTheRealmOrSeaAtMostEveryFourSeconds() {
    Start(In(3));
    Run(0.5f);
    Assert.Contains("[Biome] Mare degli Abissi", Log);
    Me.transform.position = In(2) + Vector3.up * 60f; Run(1f);
    Assert.DoesNotContain("[Biome] Regno del Gelo", Log);
    Run(4f);
    Assert.DoesNotContain("[Biome] Regno del Gelo", Log);
    Me.transform.position = new Vector3(16100f, 40f, 0f); Run(0.5f);
    Assert.Contains("[Biome] Mare dei Rinnegati", Log);
  }

  // With the four companion mods the host syncs with 975 and is ready; a peer on another protocol above 900 gets
  // the upgrade notice once and is dropped after 300 s; 975 makes a peer ready and sends it the login recovery.
  [Fact]
  public void HandshakeReadiesProtocol975AndDropsOtherVersionsAfterFiveMinutes() {
    StartReady();
    var old = Peer(5001, 2001); var current = Peer(5002, 2002); Peer(5003, 2003);
    FromPeer(5001, "sync", 974); FromPeer(5002, "sync", 975); FromPeer(5003, "sync", 500); Run(0.1f);
    FromPeer(5001, "sync", 974); Run(0.1f);
    Assert.Equal(new[] { "notice" }, SentTo(5001));
    Assert.Equal(new[] { "login_recovery", "state", "breather", "queue_state_v1", "conquests_count" }, SentTo(5002).Take(5));
    Assert.Empty(SentTo(5003));
    float frame = Host.Options.Frame; Host.Options.Frame = 1f; try { Run(301f); } finally { Host.Options.Frame = frame; }
    Assert.DoesNotContain(old, ZNet.instance.m_peers);
    Assert.Contains(current, ZNet.instance.m_peers);
    Assert.Contains("ZNet: disconnected peer 5001", Log);
    Assert.Contains(Packets(5001), p => p.kind == "notice" && p.rest.ReadString().StartsWith("Aggiornamento richiesto"));
  }

  // Second input: without one companion mod the host itself sends 920 and gets the upgrade notice, not readiness.
  [Fact]
  public void HostWithoutACompanionModIsNotReady() {
    Start();
    Chainloader.PluginInfos.Remove("balrond.astafaraios.BalrondShipyard");
    Run(4f);
    Assert.Contains("[Center] Richiesta Valhalla Realms0.9.75 con Dvergr Pieces + Patch", Log);
    Assert.DoesNotContain("EVENT SCHEDULE", Log);
  }

  // Stored counters are loaded per character (the old 18-value layout migrated) and synced to a ready peer.
  [Fact]
  public void ProgressIsLoadedPerCharacterAndSyncedToReadyPeers() {
    Setting(Quests, "Characters", "2002", "4,0,0,0,0,0,0,0,1,0,0,0,0,0,0,0,7,257");
    StartReady();
    Peer(5002, 2002); FromPeer(5002, "sync", 975); Run(0.1f);
    ZPackage p = Packets(5002).Last(x => x.kind == "state").rest;
    var q = Enumerable.Range(0, 54).Select(_ => p.ReadInt()).ToArray();
    Assert.Equal(4, q[0]); Assert.Equal(1, q[RealmProgress.Boss(1)]); Assert.Equal(7, q[RealmProgress.Ships]); Assert.Equal(1 | RealmProgress.Epilogue, q[RealmProgress.Flags]);
  }

  // A realm enemy killed within 540 m counts for its realm, is marked dead and is saved; kinds 5 count as event
  // bosses; a kill 600 m away or outside any realm index counts for nobody.
  [Fact]
  public void KillsNearThePlayerCountForTheRealmAndAreSaved() {
    StartReady(In(3));
    Vector3 near = Me.transform.position + new Vector3(6f, 0f, 0f);
    ZDO enemy = Kill("Draugr", near, 1, 3);
    Assert.Equal(1, enemy.GetInt("vr_dead"));
    Kill("Draugr", near, 5, 3);
    Kill("Draugr", Me.transform.position + new Vector3(600f, 0f, 0f), 1, 3);
    Kill("Draugr", near, 1, 20);
    int[] q = Stored();
    Assert.Equal(1, q[2]); Assert.Equal(1, q[RealmProgress.Mini(3)]); Assert.Equal(2, q.Sum());
    var journal = Journal();
    Assert.Contains("Nemici del regno: 1/10   Boss degli eventi: 1/2", journal);
    Assert.Contains("Encounter defeated region=3 kind=1", Log);
  }

  // Ships, raid boss: a sunk hostile ship counts and drops 60 coins and a ruby; a raid boss adds 5 minutes of rest.
  [Fact]
  public void SunkShipsCountAndRaidBossesAddRest() {
    StartReady(In(3));
    GameObject ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("VikingShip"), Me.transform.position + new Vector3(30f, 0f, 0f), Quaternion.identity);
    ZDO hull = ship.GetComponent<ZNetView>().GetZDO(); hull.Set("vr_ship", 1); hull.Set("vr_region", 3);
    Run(0.1f);
    var hit = new HitData(); hit.m_damage.m_blunt = 1e9f; ship.GetComponent<WearNTear>().Damage(hit); Run(0.1f);
    Assert.Equal(1, Stored()[RealmProgress.Ships]);
    Assert.Equal(60, Dropped("Coins")); Assert.Equal(1, Dropped("Ruby"));
    Kill("Draugr", Me.transform.position + new Vector3(6f, 0f, 0f), 6, 3, "vr_eventnpc");
    Assert.Contains("[Center] Boss del raid sconfitto: +5 minuti di pausa prima del prossimo raid.", Log);
  }

  // A realm boss (kind 2, realm 1..8) drops that realm's rune once, floating at 31 m; bosses beyond 8 drop none.
  [Fact]
  public void RealmBossDropsItsRuneOnce() {
    StartReady(In(3));
    ZDO boss = Kill("Draugr", Me.transform.position + new Vector3(8f, 0f, 0f), 2, 3);
    Assert.Equal(1, boss.GetInt("vr_runedrop"));
    Assert.Equal(1, Dropped("ValhallaRune3"));
    Assert.True(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).First(i => i.name.StartsWith("ValhallaRune3")).transform.position.y >= 30.4f);
    ZDO far = Kill("Draugr", Me.transform.position + new Vector3(8f, 0f, 0f), 2, 12);
    Assert.Equal(0, far.GetInt("vr_runedrop"));
    Assert.Equal(1, UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(i => i.name.StartsWith("ValhallaRune")));
    Assert.Equal(1, Stored()[RealmProgress.Boss(3)]);
  }

  // Eight rune items cloned from the ruby are registered (once logged), restored when lost, and float up to 30.4 m.
  [Fact]
  public void RuneItemsAreRegisteredRestoredAndFloat() {
    Start();
    for (int r = 1; r <= 8; r++) Assert.NotNull(ZNetScene.instance.GetPrefab("ValhallaRune" + r));
    ItemDrop rune = ObjectDB.instance.GetItemPrefab("ValhallaRune8").GetComponent<ItemDrop>();
    Assert.Equal("Runa — Deserto di Ossidiana", rune.m_itemData.m_shared.m_name);
    Assert.Equal(1, rune.m_itemData.m_shared.m_maxStackSize);
    Assert.NotEqual(rune.m_itemData.m_shared.m_name, ObjectDB.instance.GetItemPrefab("Ruby").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    Assert.Single(Log.Split('\n'), l => l.Contains("Valhalla rune registry: 8 item prefabs registered."));
    ObjectDB.instance.m_items.Remove(rune.gameObject); ZNetScene.instance.m_prefabs.Remove(rune.gameObject);
    Run(2.5f);
    Assert.Contains(rune.gameObject, ObjectDB.instance.m_items); Assert.Contains(rune.gameObject, ZNetScene.instance.m_prefabs);
    GameObject dropped = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("ValhallaRune2"), new Vector3(-13200f, 20f, 0f), Quaternion.identity);
    Run(0.2f);
    Assert.True(dropped.transform.position.y >= 30.4f);
  }

  // A completed chapter's button claims it once: the rune bit, the reward at the feet, the notice; the epilogue
  // button appears only with all eight chapters complete and pays the final bundle.
  [Fact]
  public void CompletedChapterIsClaimedOnceFromTheJournal() {
    Progress(1001, Complete(3), 3);
    StartReady();
    var journal = Journal();
    Assert.Single(journal, t => t == "Riscuoti la ricompensa del capitolo");
    Assert.DoesNotContain("Epilogo: riunisci le Otto Rune", journal);
    GUI.Press("Riscuoti la ricompensa del capitolo");
    journal = Journal();
    Assert.Contains("[Center] Runa ottenuta: Mare degli Abissi. Ricompense ai tuoi piedi.", Log);
    Assert.Equal(4, Stored()[RealmProgress.Flags]);
    Assert.Equal(220, Dropped("Coins")); Assert.Equal(2, Dropped("Ruby")); Assert.Equal(3, Dropped("AmberPearl"));
    Assert.Contains("Ricompensa del capitolo riscossa.", journal);
    Assert.DoesNotContain("Riscuoti la ricompensa del capitolo", journal);
    InventoryGui.instance.Show(); Run(0.1f);
    int row = GUI.Drawn.IndexOf("Mare degli Abissi");
    Assert.Equal("OK", GUI.Drawn[row + 1]); Assert.Equal("—", GUI.Drawn[GUI.Drawn.IndexOf("Regno del Gelo") + 1]);
  }

  [Fact]
  public void EpilogueNeedsEveryChapterAndPaysTheFinalBundle() {
    Progress(1001, Complete(1, 2, 3, 4, 5, 6, 7, 8), 1, 2, 3, 4, 5, 6, 7, 8);
    StartReady();
    Input.Press(KeyCode.F7); Run(0.1f);
    Assert.Equal(8, GUI.Drawn.Count(t => t == "Riscuoti la ricompensa del capitolo"));
    GUI.Press("Epilogo: riunisci le Otto Rune"); Run(0.1f); Run(0.1f);
    Assert.Contains("[Center] Le Otto Rune sono riunite. Il Mare Spezzato e di nuovo aperto.", Log);
    Assert.Equal(RealmProgress.Epilogue, Stored()[RealmProgress.Flags]);
    Assert.Equal(1000, Dropped("Coins")); Assert.Equal(20, Dropped("Ruby")); Assert.Equal(10, Dropped("SurtlingCore"));
    Assert.Contains("Epilogo completato. Le rotte di Valhalla sono nuovamente aperte.", GUI.Drawn);
    Assert.DoesNotContain("Epilogo: riunisci le Otto Rune", GUI.Drawn);
  }

  // Rules: a claim from a peer that is not ready gets the update notice; an incomplete or repeated claim pays nothing.
  [Fact]
  public void ClaimsFromUnreadyPeersOrIncompleteChaptersPayNothing() {
    Setting(Quests, "Characters", "2002", string.Join(",", new int[54]));
    StartReady();
    Peer(5002, 2002);
    FromPeer(5002, "claim", 3); Run(0.1f);
    Assert.Equal(new[] { "notice" }, SentTo(5002));
    FromPeer(5002, "sync", 975); Run(0.1f);
    int sent = SentTo(5002).Count;
    FromPeer(5002, "claim", 3); FromPeer(5002, "claim", 0); FromPeer(5002, "claim", 19); Run(0.1f);
    Assert.Equal(sent, SentTo(5002).Count);
    Assert.Equal(0, Stored(2002)[RealmProgress.Flags]);
  }
  // A conquered quest camp credits the character once when the player comes near it: the claim entry is
  // written to the quest file, read back through RealmPersistedConfig after a restart, and never paid twice.
  [Fact]
  public void ConqueredCampIsCreditedOnceAndReadBackAfterARestart() {
    Setting("ValhallaCampRotation--750880413.cfg", "Planner", "RandomSeed", "424242");
    Start();
    Assert.True(Await("quest camp plan: region=3", 40));
    Run(2.5f);
    Type("vr_camps 3");
    string line = Log.Split('\n').First(l => l.StartsWith("Accampamento di Mare degli Abissi 2 |"));
    string[] words = line.Split(' '); int at = Array.IndexOf(words, "goto");
    var camp = new Vector3(float.Parse(words[at + 1], CultureInfo.InvariantCulture), 0f, float.Parse(words[at + 2], CultureInfo.InvariantCulture));
    string key = line.Substring(line.IndexOf("generation=") + 11).Trim();
    Host.Stop();
    Setting("ValhallaOutposts--750880413.cfg", "Captured", key, "true");
    Setting("ValhallaOutposts--750880413.cfg", "Sites", "-90003_1", "true");
    Setting("ValhallaOutposts--750880413.cfg", "CampGeneration", "-90003_1", key);
    for (int pass = 1; pass <= 2; pass++) {
      if (pass == 2) Host.Stop();
      Start(camp + new Vector3(20f, 0f, 0f));
      if (pass == 2) { Run(3.5f); Assert.Contains("Accampamenti distrutti: 1/5", Journal()); }
      for (int i = 0; i < 60 && Log.Split("quest camp plan: region=3").Length < pass + 2; i++) Run(0.5f);
      string quests = Path.Combine(Config, Quests), credit = "1001_3_" + key + " = true";
      for (int i = 0; i < 60 && !(File.Exists(quests) && File.ReadAllText(quests).Contains(credit)); i++) Run(0.5f);
      Run(0.5f);
      Assert.Contains(credit, File.ReadAllText(quests));
      Assert.Equal(1, Stored()[RealmProgress.Camps(3)]);
      Assert.Equal(220, Dropped("Coins"));                                 // after the restart: the first reward, kept in the world save, and no second
    }
  }

  // With the inventory open the "Le Otto Rune" box is drawn clear of the inventory panels, moving when the
  // container panel opens, shrinking to 240 x 152 where only that fits, and not drawn where nothing fits.
  [Fact]
  public void InventoryRunePanelStaysClearOfTheInventoryPanels() {
    Start();
    InventoryGui gui = InventoryGui.instance;
    Run(0.1f);
    Assert.False(GUI.Boxes.ContainsKey("Le Otto Rune"));
    gui.Show(); Run(0.1f);
    Rect alone = GUI.Boxes["Le Otto Rune"];
    Assert.Equal((360f, 268f), (alone.width, alone.height));
    Assert.Equal(8, GUI.Drawn.Count(t => t == "—"));
    Assert.Equal("Isole dei Rinnegati", GUI.Drawn[GUI.Drawn.IndexOf("Le Otto Rune") + 1]);
    Clear(alone, gui.m_player, gui.m_crafting, gui.m_info);
    gui.Show(new GameObject("chest").AddComponent<Container>()); Run(0.1f);
    Rect beside = GUI.Boxes["Le Otto Rune"];
    Assert.NotEqual(alone, beside);
    Clear(beside, gui.m_player, gui.m_container, gui.m_crafting, gui.m_info);
    gui.m_info.localPosition = new Vector3(960f, 440f, 0f); gui.m_info.sizeDelta = new Vector2(1920f, 880f); Run(0.1f);
    Rect corner = GUI.Boxes["Le Otto Rune"];
    Assert.Equal((240f, 152f), (corner.width, corner.height));
    Clear(corner, gui.m_player, gui.m_container, gui.m_crafting, gui.m_info);
    gui.m_info.localPosition = new Vector3(960f, 540f, 0f); gui.m_info.sizeDelta = new Vector2(1920f, 1080f); Run(0.1f);
    Assert.False(GUI.Boxes.ContainsKey("Le Otto Rune"));
    gui.Hide(); Run(0.1f);
    Assert.DoesNotContain("Le Otto Rune", GUI.Drawn);
  }
  static float Dist(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
  /// <summary>The box lies on the screen and overlaps none of the panels (their screen rectangles, y from the top).</summary>
  static void Clear(Rect box, params RectTransform[] panels) {
    Assert.True(box.xMin >= 0 && box.yMin >= 0 && box.xMax <= Screen.width && box.yMax <= Screen.height, "off screen: " + box);
    foreach (RectTransform panel in panels) {
      var corners = new Vector3[4]; panel.GetWorldCorners(corners);
      var r = new Rect(corners[0].x, Screen.height - corners[2].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
      Assert.False(box.xMin < r.xMax && r.xMin < box.xMax && box.yMin < r.yMax && r.yMin < box.yMax, panel.name + " " + r + " under " + box);
    }
  }

  // Once a planner seed exists five camp sites are planned per realm, at least 420 m apart, inside the realm and
  // away from its town; a realm number out of range lists nothing.
  [Fact]
  public void QuestCampPlanGivesFiveSeparatedSitesPerRealm() {
    Setting("ValhallaCampRotation--750880413.cfg", "Planner", "RandomSeed", "424242");
    Start();
    Assert.True(Await("quest camp plan: region=8", 60));
    for (int r = 1; r <= 8; r++) Assert.Contains("quest camp plan: region=" + r + " sites=5 seed=92839021; randomized server planner=424242", Log);
    int before = Log.Length;
    Type("vr_camps 6");
    var sites = Log.Substring(before).Split('\n').Where(l => l.StartsWith("Accampamento di Altopiano di Cristallo")).Select(l => {
      string[] w = l.Split(' '); int g = Array.IndexOf(w, "goto");
      return new Vector2(float.Parse(w[g + 1], CultureInfo.InvariantCulture), float.Parse(w[g + 2], CultureInfo.InvariantCulture)); }).ToList();
    Assert.Equal(5, sites.Count);
    var centre = new Vector2((float)RealmTerrain.CenterX(6), (float)RealmTerrain.CenterZ(6));
    var town = new Vector2((float)RealmTerrain.TownX(6), (float)RealmTerrain.TownZ(6));
    foreach (Vector2 a in sites) {
      Assert.True(Dist(a, centre) <= 4700f * 0.82f + 1f && Dist(a, town) >= 380f - 1f, a.ToString());
      foreach (Vector2 b in sites) if (a != b) Assert.True(Dist(a, b) >= 420f - 1f);
    }
    before = Log.Length;
    Type("vr_camps 9"); Type("vr_camps 0"); Type("vr_camps nove");
    Assert.DoesNotContain("Accampamento", Log.Substring(before));
  }

  // The journal tells each chapter's story and reads counters saved in the old 18-value layout (kills, bosses,
  // ships; flag bit 8 becomes the epilogue).
  [Fact]
  public void JournalTellsTheCampaignAndReadsTheOldProgressLayout() {
    Setting(Quests, "Characters", "1001", "10,3,0,0,0,0,0,0,1,0,0,0,0,0,0,0,7,257");
    StartReady();
    var journal = Journal();
    foreach (string story in RealmCampaign.Stories) Assert.Contains(story, journal);
    Assert.Contains("Nemici del regno: 10/10   Boss degli eventi: 0/2", journal);
    Assert.Contains("Nemici del regno: 3/10   Boss degli eventi: 0/2", journal);
    Assert.Contains("Navi nemiche affondate: 7", journal);
    Assert.Single(journal, t => t == "Ricompensa del capitolo riscossa.");
    Assert.Contains("Epilogo completato. Le rotte di Valhalla sono nuovamente aperte.", journal);
  }
}
}
