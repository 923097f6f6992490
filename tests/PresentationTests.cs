// Music, presentation, atmosphere, intro, guidance, diagnostics, landscape maintenance and the build HUD, including
// the host's landmarks and snow reports.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValhallaExample;
using Xunit;

namespace ValhallaRealms.Tests {
public class PresentationTests : WorldTest {
  const long World = -750880413;
  static readonly Vector3 Town1 = new Vector3(13941, 60, 196), Harbour3 = new Vector3(-12200, 30, 0);
  string Music => Path.Combine(Config, "ValhallaMusic");
  string Cfg(string file) => File.ReadAllText(Path.Combine(Config, file));
  void Quiet() => Setting("ValhallaIntro.cfg", "Cinematic", "OnLogin", "false");
  /// <summary>A local audio file as the player puts it in the music folder: a PCM WAV of 1-byte samples at 1 Hz, so n bytes last n seconds.</summary>
  void Song(string name, int seconds, string folder = null) {
    folder ??= Music; Directory.CreateDirectory(folder);
    var b = new byte[44 + seconds];
    void Tag(int at, string t) { for (int i = 0; i < 4; i++) b[at + i] = (byte)t[i]; }
    void Int(int at, int v) => BitConverter.GetBytes(v).CopyTo(b, at);
    Tag(0, "RIFF"); Int(4, 36 + seconds); Tag(8, "WAVE"); Tag(12, "fmt "); Int(16, 16); b[20] = 1; b[22] = 1; Int(24, 1); Int(28, 1); b[32] = 1; b[34] = 8;
    Tag(36, "data"); Int(40, seconds);
    File.WriteAllBytes(Path.Combine(folder, name), b);
  }
  static AudioSource Playing => Host.Plugin.GetComponents<AudioSource>().SingleOrDefault(s => s.isPlaying);
  static void Move(Vector3 p) { Me.transform.position = p; Host.Run(0.2f); }
  static ZDO Place(string prefab, Vector3 at) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
  int Lines(string text) => Log.Split('\n').Count(l => l.Contains(text));

  [Fact]
  public void LocalSoundtrackPlaysTheZoneFileAndMutesTheGame() {
    Quiet(); Song("zone_01.wav", 8);
    Start();                                                             // the spawn: meadows of the original world, theme 1
    Assert.True(Await("Valhalla local music loaded: zone_01.wav", 5));
    Assert.True(Await("Valhalla music started: zona:Meadows#1 from=0 until=8", 5));
    Assert.Equal("zone_01", Playing.clip.name);
    Assert.True(MusicMan.instance.m_musicSource.mute);                   // vanilla muted
    Assert.False(MusicMan.instance.StartMusic("morning"));               // and no native song starts in the world
    Assert.True(Await("Valhalla music completed: zona:Meadows#1", 9));
    Assert.Null(Playing);
    Assert.True(MusicMan.instance.m_musicSource.mute);                   // the game's own songs stay silent in the world
  }

  [Fact] // Second input and rules: another folder, a realm's own zone file, the switch re-read every 5 s
  public void SoundtrackFromAnotherFolderFollowsTheRealmOnceSwitchedOn() {
    string folder = Path.Combine(Config, "..", "Songs");
    Quiet(); Song("zone_03.wav", 30, folder);
    Setting("ValhallaMusic.cfg", "Music", "Folder", folder);
    Setting("ValhallaMusic.cfg", "Music", "Enabled", "false");
    Start(Harbour3);
    Run(5f);
    Assert.DoesNotContain("Valhalla music started", Log);
    Assert.True(MusicMan.instance.StartMusic("morning")); Run(0.5f);     // switched off, the game's own songs play
    Assert.False(MusicMan.instance.m_musicSource.mute);
    string file = Path.Combine(Config, "ValhallaMusic.cfg");
    File.WriteAllText(file, File.ReadAllText(file).Replace("Enabled = false", "Enabled = true")); // the player switches it on
    Assert.True(Await("Valhalla music started: zona:Mare degli Abissi#1 from=0 until=30", 10));
    Assert.Equal("zone_03", Playing.clip.name);
    Assert.True(MusicMan.instance.m_musicSource.mute);
  }

  [Fact] // the F9 panel; the albums found locally go out with the sync, so a raid plays its slice of the album
  public void MusicPanelAndEventMusicFromTheLocalAlbums() {
    Quiet(); foreach (string album in new[] { "vikings", "ragnarok", "darkpower" }) Song(album + ".wav", 3600);
    Start();
    Assert.True(Await("EVENT SCHEDULE", 10));
    Input.Press(KeyCode.F9); Run(0.1f);
    Assert.Contains("Musica locale — nessuna pubblicità", GUI.Drawn);
    Assert.Contains("Cartella: " + Music, GUI.Drawn);
    Assert.Equal(CursorLockMode.None, Cursor.lockState);
    GUI.Press("Chiudi (F9)"); Run(0.1f);
    Assert.DoesNotContain("Musica locale — nessuna pubblicità", GUI.Drawn);
    Type("vr_music_event 42");                                           // "Intro (Munarvágr)": darkpower from 2441 s
    Assert.True(Await("nativeAudio=False", 3));
    Assert.True(Await("Valhalla music started: evento:", 3));
    Assert.Equal("darkpower", Playing.clip.name);
    Assert.InRange(Playing.time, 2441f, 2444f);                          // in step with the raid clock
  }

  [Fact] // Custode selector: the nearest living forge boss within 220 m plays its battle track
  public void ForgeBossNearbyPlaysItsBattleTrack() {
    Quiet(); Song("battle_05.wav", 200);
    Start();
    ZDO boss = Place("Troll", Me.transform.position + new Vector3(30, 0, 0));
    boss.Set("vr_kind", 2); boss.Set("vr_camp_boss", 1); boss.Set("vr_forge_boss_for", 5); // a forge altar's boss, track 5
    Assert.True(Await("Valhalla music started: custode:" + boss.m_uid, 5));
    Assert.Contains("Valhalla event priority: music selected for custode:" + boss.m_uid, Log);
    Assert.Equal("battle_05", Playing.clip.name);
    Move(Me.transform.position + new Vector3(-300, 0, 0));               // out of range: its music is cut
    Run(0.5f);
    Assert.Null(Playing);
  }

  [Fact]
  public void JoinThemeGreetsTheConfiguredAccount() {
    Quiet(); Song("pegasus.wav", 100);
    Setting("ValhallaJoinTheme.cfg", "Pelbedor", "SteamID", "76561198000000042");
    Setting("ValhallaJoinTheme.cfg", "Pelbedor", "Track", "pegasus.wav");
    Start();
    Join(5001, "76561198000000007", 975);                                // another account: no theme
    Join(5002, "76561198000000042", 920);                                // the account, but its client lacks the full mod set
    Run(1.5f);
    Assert.DoesNotContain("Valhalla Pelbedor entrance", Log);
    Sync(5002, 975);                                                     // ready now
    Assert.True(Await("Valhalla Pelbedor entrance: authenticated account matched", 2));
    Assert.Contains(ZRoutedRpc.instance.m_sentToPeers, d => d.m_targetPeerID == 5002 && d.m_methodName == "Valhalla_JoinTheme_v1");
    Assert.True(Await("Valhalla Pelbedor theme started; remaining=", 2));
    Assert.Equal("pegasus", Playing.clip.name);
    Assert.True(Await("Valhalla Pelbedor theme ended after 80s", 80));
    Assert.Equal(1, Lines("Valhalla Pelbedor entrance"));
  }
  /// <summary>A remote player connects and its client sends "sync" with its protocol (975 = the full mod set).</summary>
  static void Join(long uid, string account, int protocol) {
    var peer = new ZNetPeer(uid, account) { m_playerID = uid };
    peer.m_characterID = ZDOMan.instance.CreateNewZDO(Me.transform.position, "Player".GetStableHashCode()).m_uid;
    ZNet.instance.m_peers.Add(peer);
    Sync(uid, protocol);
  }
  static void Sync(long uid, int protocol) {
    var sync = new ZPackage(); sync.Write("sync"); sync.Write(protocol); sync.Write(false);
    ZRoutedRpc.instance.ReceiveFromPeer(uid, "Valhalla_Content_v5", sync);
  }

  [Fact]
  public void LoginCinematicOrbitsOnceForThisCharacterAndWorld() {
    Start();
    Assert.True(Await("Valhalla login cinematic started", 10));
    Camera camera = Camera.main;
    Vector3 focus = Me.transform.position + Vector3.up * 1.5f;
    Run(0.1f);
    Assert.Contains("VALHALLA REALMS", GUI.Drawn);
    Assert.Contains("ESC - Salta introduzione", GUI.Drawn);
    Assert.Equal(48f, camera.fieldOfView);
    Assert.InRange(Vector3.Distance(camera.transform.position, focus), 12f, 25f);
    Run(31f);
    Assert.Contains("LA ROTTA DEI CORVI", GUI.Drawn);
    Assert.True(Await("Valhalla login cinematic ended; skipped=False", 5));
    Assert.NotEqual(48f, camera.fieldOfView);
    Assert.Contains(World + "_1001 = true", Cfg("ValhallaIntro.cfg"));
    Start();                                                             // the same character in the same world: not again
    Run(8f);
    Assert.Equal(1, Lines("Valhalla login cinematic started"));
  }

  [Fact] // Rule: for another character the cinematic is due, but a hostile within 35 m cancels it for good (still marked viewed)
  public void LoginCinematicIsCancelledByAHostileNearby() {
    Host.Start(new HostOptions { ConfigPath = Config, PlayerId = 1002 });
    Place("Draugr", Me.transform.position + new Vector3(20, 0, 0)).Set("vr_kind", 1);
    Run(8f);
    Assert.DoesNotContain("Valhalla login cinematic started", Log);
    Assert.Contains(World + "_1002 = true", Cfg("ValhallaIntro.cfg"));
  }

  [Fact]
  public void HuginTellsEachRealmOnce() {
    Quiet(); Start();
    Run(3.1f);
    Assert.DoesNotContain(Raven.m_tempTexts, t => t.m_key.StartsWith("valhalla_chapter_"));   // the original world
    Move(Harbour3); Run(3f);
    Raven.RavenText text = Assert.Single(Raven.m_tempTexts, t => t.m_key == "valhalla_chapter_" + World + "_3");
    Assert.Equal(("Mare degli Abissi", "Hugin - Mare degli Abissi"), (text.m_topic, text.m_label));
    Assert.StartsWith("Le isole sono rifugi", text.m_text);
    Move(new Vector3(468, 90, 22208)); Run(3f);                          // the sanctuary, realm 19: the realm left is dropped
    Assert.Equal(new[] { "valhalla_chapter_" + World + "_19" }, Raven.m_tempTexts.Select(t => t.m_key));
    Assert.StartsWith("Hai raggiunto il Santuario degli Einherjar.", Raven.m_tempTexts[0].m_text);
    Me.SetSeenTutorial("valhalla_chapter_" + World + "_3");              // the player has read it
    Move(Harbour3); Run(3f);
    Assert.Empty(Raven.m_tempTexts);
  }

  static Color Block(Renderer r, int index = -1) { var b = new MaterialPropertyBlock(); r.GetPropertyBlock(b, index); return b.GetColor("_Color"); }
  static void Near(Color expected, Color actual) { Assert.Equal(expected.r, actual.r, 3); Assert.Equal(expected.g, actual.g, 3); Assert.Equal(expected.b, actual.b, 3); }

  [Fact] // the realm's water palette and its enemies' tint
  public void RealmWaterAndEnemiesTakeTheRealmsColours() {
    Quiet(); Start(Harbour3);
    Run(2.1f);
    Renderer water = WaterVolume.Instances.First(w => w.Covers(Me.transform.position)).m_waterSurface;
    Near(new Color(0.849f, 0.870f, 0.910f), Block(water));              // white 18 % of the way to realm 3's deep blue
    ZDO data = Place("Draugr", Me.transform.position + new Vector3(10, 0, 0));
    data.Set("vr_region", 3); data.Set("vr_kind", 1);                    // a realm-3 warrior
    Run(1.1f);
    Renderer body = ZNetScene.instance.FindInstance(data).GetComponentInChildren<Renderer>();
    Color violet = new Color(.36f, .26f, .68f), ranked = Color.Lerp(violet * .78f, violet, data.GetFloat("vr_rankroll"));
    Near(Color.Lerp(Color.white, ranked, .48f), Block(body, 0));         // 48 % of the way to realm 3's violet, 78-100 % by rank
    Move(new Vector3(-5000, 30, 0)); Run(2.1f);                          // the original world's water keeps its look
    Assert.Equal(new Color(0, 0, 0, 0), Block(water));
  }

  [Fact] // Second input: Odin's wrath brings a local storm of bolts for 900 s; the water palette switched off
  public void OdinsWrathStormAndNoWaterPalette() {
    Setting("ValhallaCampRotation-" + World + ".cfg", "Odin", "RequestedPlayerName", "Viking"); // his login brings the wrath
    Setting("ValhallaVisuals.cfg", "Presentation", "RegionalOcean", "false");
    Quiet(); Start(Harbour3);
    Assert.True(Await("Valhalla Odin wrath: ", 15));
    Assert.True(RealmOdinWrathVisuals.IsRunning);
    Assert.InRange(RealmOdinWrathVisuals.Remaining, 880f, 900f);
    var bolts = new System.Collections.Generic.HashSet<RealmOdinWrathBolt>();
    for (int i = 0; i < 40; i++) { bolts.UnionWith(UnityEngine.Object.FindObjectsByType<RealmOdinWrathBolt>(FindObjectsSortMode.None)); Run(0.25f); }
    Assert.InRange(bolts.Count, 2, 3);                                   // one at once, then one every 4 to 8 s
    Renderer water = WaterVolume.Instances.First(w => w.Covers(Me.transform.position)).m_waterSurface;
    Assert.Equal(new Color(0, 0, 0, 0), Block(water));
  }

  [Fact] // the host within 175 m of a ready town gets its landmarks
  public void HostNearAReadyTownGetsItsLandmarks() {
    Quiet(); Start(Town1);
    Assert.True(Await("Valhalla cinematic atmosphere committed: realm=1 pieces=8", 30));
    Assert.Contains("Realm1 = true", Cfg("ValhallaAtmosphere-" + World + ".cfg"));
    var parts = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.GetZDO().GetInt("vr_atmos") == 1).ToList();
    Assert.Equal(8, parts.Count);
    Assert.Equal(6, parts.Count(v => v.name == "piece_hoodedlantern(Clone)"));
    Assert.Single(parts.Select(v => v.GetZDO().GetInt("vr_atoken")).Distinct());
    Assert.Equal(1, parts.Count(v => v.GetZDO().GetInt("vr_acomplete") == 1));
  }

  [Fact] // the host in a region-2 blizzard reports it, the server keeps it, the ground whitens
  public void BlizzardAroundTheHostIsKeptAndWhitensTheGround() {
    Quiet(); Start(new Vector3(441, 100, 13696));                        // realm 2's town
    Mesh ground = Heightmap.FindHeightmap(Me.transform.position).GetComponent<MeshFilter>().sharedMesh;
    Color32[] bare = ground.colors32;
    EnvMan.instance.SetForceEnvironment("SnowStorm");
    Run(2.2f);
    string file = Cfg("ValhallaSnow-" + World + ".cfg");
    Assert.Matches(@"LastStorm = 21\d\d\.", file);                    // world seconds of the report
    Assert.Contains("MeltDays = 2.5", file);
    EnvMan.instance.SetForceEnvironment("Clear");
    Run(2.1f);
    Assert.InRange(RealmSnow.Instance.Cover, 0.06f, 0.07f);               // two steps of 1/30 towards full cover
    Assert.Equal(RealmSnow.Instance.Cover, EnvMan.instance.GetSnowBuildup()); // roofs hold at least the ground's snow
    Assert.True(ground.colors32.Zip(bare, (now, was) => now.b > was.b).Any(whiter => whiter)); // tinted towards the snow colour
  }

  [Fact]
  public void RealmOneIsThemedGreenAtEveningWithItsOwnNatives() {
    Quiet(); Start(Town1);
    Run(3.1f);
    TreeBase tree = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).First(t => RealmTerrain.Region(t.transform.position.x, t.transform.position.z) == 1);
    Near(new Color(0.5302f, 0.5998f, 0.5708f), Block(tree.GetComponentInChildren<Renderer>(), 0)); // 58 % towards the void green
    Vector3 at = Me.transform.position + new Vector3(40, 0, 0);
    SpawnSystem spawner = Heightmap.FindHeightmap(at).GetComponent<SpawnSystem>();
    int before = Character.GetAllCharacters().Count;
    spawner.Spawn(new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Boar") }, at, false);
    Assert.Equal(before, Character.GetAllCharacters().Count);            // no animals here
    spawner.Spawn(new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Greydwarf") }, at, false);
    Character native = Assert.Single(Character.GetAllCharacters().Skip(before));
    ZDO data = native.GetComponent<ZNetView>().GetZDO();
    Assert.Contains(native.name.Replace("(Clone)", ""), new[] { "Draugr", "Draugr_Ranged", "Skeleton", "Wraith" });
    Assert.Equal((1, 1, 1), (data.GetInt("vr_region"), data.GetInt("vr_kind"), data.GetInt("vr_native_spawn")));
    Assert.EndsWith(" della Legione del Vuoto", data.GetString("vr_name"));
    Assert.Equal(Character.Faction.Undead, native.m_faction);
    float day = EnvMan.instance.GetDayFraction();
    Assert.True(day >= 0.55f || day <= 0.14f, "evening " + day);
  }

  [Fact] // the film picker in the main menu, the console button in the world, the 30 s performance line
  public void DiagnosticsMenuPickerConsoleButtonAndPerformance() {
    Host.Start(new HostOptions { ConfigPath = Config, MainMenu = true });  // diagnostics off: the game's startup film, no picker
    Assert.Contains("Cinematic playing: $cinematic_intro", Log);
    Assert.DoesNotContain("Anteprime cinematics (locale)", GUI.Drawn);
    Setting("ValhallaDiagnostics.cfg", "Preview", "CinemaMenu", "true");
    Host.Start(new HostOptions { ConfigPath = Config, MainMenu = true });
    Assert.Equal(1, Lines("Cinematic playing"));                         // the startup film is skipped
    GUI.Press("Anteprime cinematics (locale)"); Run(0.1f);
    Assert.Contains("Filmati nativi: nessuno sblocco permanente", GUI.Drawn);
    Assert.Contains("$cinematic_ending", GUI.Drawn);
    GUI.Press("$cinematic_ending"); Run(0.1f);
    Assert.Contains("Valhalla cinematic preview: $cinematic_ending; unlock state unchanged.", Log);
    Assert.DoesNotContain("Anteprime cinematics (locale)", GUI.Drawn);  // hidden while the film plays
    Quiet(); Start();
    Run(0.1f);
    Assert.False(Console.instance.m_chatWindow.gameObject.activeSelf);
    GUI.Press("Apri console locale (prova)"); Run(0.1f);
    Assert.True(Console.instance.m_chatWindow.gameObject.activeSelf);
    Assert.True(Await("Valhalla client performance: avgFPS=20.0 worstFrameMs=50.0 samples=", 31)); // frames of 0.05 s
  }

  // Realm 1: the plan cuts 7 m and 5.9 m; the slope lies 30 m from every poison basin centre (radius at most 20), on dry ground.
  static readonly Vector3 Channel = new Vector3(13664, 0, -892), Slope = new Vector3(13836, 0, -1110);
  static ZDO Tree(Vector3 at) => ZDOMan.instance.CreateNewZDO(new Vector3(at.x, (float)RealmTerrain.Height(at.x, at.z, 92839021, 1), at.z), "SwampTree2".GetStableHashCode());
  void Maintenance(bool apply) {
    string file = Path.Combine(Config, "ValhallaLandscapeMaintenance.cfg");
    File.WriteAllText(file, "[Maintenance]\nRequested = true\nApply = " + (apply ? "true" : "false") + "\n");
  }

  [Fact] // on an empty server, natural scenery follows the terrain plan
  public void LandscapeMaintenanceMovesSceneryOnAnEmptyServer() {
    Host.Start(new HostOptions { ConfigPath = Config, Position = Slope, Dedicated = true });
    ZDO drowned = Tree(Channel), sliding = Tree(Slope);
    var peer = new ZNetPeer(5001, "peer"); ZNet.instance.m_peers.Add(peer);
    Maintenance(apply: true);
    Run(3.5f);
    Assert.DoesNotContain("LANDSCAPE MAINTENANCE", Log);                 // a player is connected
    ZNet.instance.Disconnect(peer);
    Assert.True(Await("LANDSCAPE MAINTENANCE COMPLETE", 4));
    string report = Cfg("Valhalla-landscape-maintenance-report.txt");
    Assert.Contains("mode=APPLY", report);
    Assert.Matches(@"natural_moved=[1-9]\d*\nnatural_removed_from_channels=1\nother_changed_footprints=0", report);
    Assert.Null(ZDOMan.instance.GetZDO(drowned.m_uid));
    Assert.Equal(WorldGenerator.instance.GetHeight(Slope.x, Slope.z), sliding.GetPosition().y, 1);
    Assert.Equal("20D801A3BA3FA0E7A518CEC046F5B46ADD99978A65C604D5E327B9B138233E27", sliding.GetString("vr_landscape_plan")); // the plan's id
    Assert.Contains("Requested = false", Cfg("ValhallaLandscapeMaintenance.cfg"));
  }

  [Fact] // Second input and rules: a player's piece in a changed footprint refuses the change; read-only reports only
  public void LandscapeMaintenanceRefusesOverPlayerPiecesAndReportsReadOnly() {
    Host.Start(new HostOptions { ConfigPath = Config, Position = Slope, Dedicated = true });
    ZDO sliding = Tree(Slope), hut = Place("Wood", Slope + new Vector3(8, 40, 0));
    hut.Set("creator", 1001L);
    Vector3 before = sliding.GetPosition();
    Maintenance(apply: true);
    Assert.True(Await("LANDSCAPE MAINTENANCE REFUSED: changed protected footprints=1; no scenery modified.", 4));
    Maintenance(apply: false);
    Assert.True(Await("LANDSCAPE MAINTENANCE COMPLETE", 4));
    Assert.Contains("mode=READ_ONLY", Cfg("Valhalla-landscape-maintenance-report.txt"));
    Assert.Matches(@"natural_moved=[1-9]\d*\nnatural_removed_from_channels=0\nother_changed_footprints=1", Cfg("Valhalla-landscape-maintenance-report.txt"));
    Assert.Equal(before, sliding.GetPosition());
  }

  [Fact]
  public void BuildHudGrowsRowsForLongRecipes() {
    Quiet(); Start();
    Hud hud = Hud.instance;
    Piece Recipe(int resources) {
      var piece = new GameObject("dvergr_hall").AddComponent<Piece>();
      piece.m_resources = Enumerable.Range(0, resources).Select(_ => new Piece.Requirement()).ToArray();
      piece.m_craftingStation = new GameObject("forge").AddComponent<CraftingStation>();
      return piece;
    }
    hud.SetupPieceInfo(Recipe(8));                                        // the player selects a piece with 8 materials and a station
    Assert.Contains("Valhalla build HUD capacity expanded: 6 -> 9 for dvergr_hall", Log);
    Assert.Equal(9, hud.m_requirementItems.Length);
    Assert.All(hud.m_requirementItems, row => Assert.True(row.activeSelf));
    Assert.Equal(new[] { 420f, 490f, 560f }, hud.m_requirementItems.Skip(6).Select(row => row.transform.localPosition.x));
    Piece huge = Recipe(64);
    hud.SetupPieceInfo(huge);                                             // 65 rows: refused, the panel is left as it was
    Assert.Contains("Valhalla build HUD refused invalid requirement layout: slots=65", Log);
    Assert.Equal(9, hud.m_requirementItems.Length);
    Assert.NotSame(huge, hud.m_shownPiece);
  }
}
}
