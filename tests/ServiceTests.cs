// Services other components call: terrain and content queries, durable config writes, the arena
// catalogue, the track catalogue with its playlist, and the picks and names of raids and natives.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValhallaExample;
using Xunit;

namespace ValhallaRealms.Tests {
public class ServiceTests : WorldTest {
  const long World = -750880413;
  const int Seed = 92839021;
  string Cfg(string file) => File.ReadAllText(Path.Combine(Config, file));

  [Fact]
  public void TerrainQueriesPlaceRealmsSeasAndTheirGround() {
    Assert.Equal(new[] { 0, 0, 1, 2, 3, 4, 5, 19 }, new[] { (0, 0), (10999, 0), (13500, 0), (0, 13500), (-13500, 0), (0, -13500), (11500, 11500), (0, 22000) }
      .Select(p => RealmTerrain.Region(p.Item1, p.Item2)));
    Assert.Equal(0, RealmTerrain.Region(28000, 0));                     // realm 9 is retired: open sea now
    Assert.Equal(9, RealmTopology.FormerRegion(28000, 0));
    Assert.True(RealmTopology.Retired(9) && !RealmTopology.Active(9) && RealmTopology.Active(19) && !RealmTopology.Active(0) && !RealmTopology.Active(20));
    Assert.Equal(0, RealmTerrain.Region(double.NaN, 0));
    Assert.Equal(0, RealmTerrain.Region(0, double.PositiveInfinity));
    Assert.True(RealmTerrain.ExteriorSea(11500, 5000));
    Assert.False(RealmTerrain.ExteriorSea(5000, 0) || RealmTerrain.ExteriorSea(13500, 0) || RealmTerrain.ExteriorSea(40000, 0));
    Assert.Equal(5, RealmTerrain.SeaRegion(11500, 5000));                // the nearest rim: realm 5's, 1800 m away
    Assert.Equal(1, RealmTerrain.SeaRegion(13500, 0));                   // inside realm 1
    Assert.Equal((13500.0, 22000.0, 28000.0), (RealmTerrain.CenterX(1), RealmTerrain.CenterZ(19), RealmTerrain.CenterX(9)));
    Assert.Equal(19, RealmTerrain.Names.Length);
    Assert.Equal("Mare degli Abissi", RealmTerrain.Names[2]);
    Assert.Equal(52.0, RealmTerrain.Height(RealmTerrain.TownX(1), RealmTerrain.TownZ(1), Seed, 1), 6); // the town pad
    Assert.Equal(0.0, RealmTerrain.Height(12200, 0, Seed, 1), 6);        // the harbour basin, 1300 m towards the old world
    Assert.Equal(-35.0, RealmTerrain.Height(16050, 0, Seed, 1), 6);      // beyond the rim the realm sinks to the sea floor
    Assert.Equal(0.0, RealmTerrain.Lava(441, 13696, Seed, 2));            // only realms 4, 8 and 16 burn
  }

  [Fact]
  public void ContentQueriesKnowTheWorldAndItsAreas() {
    Host.Start(new HostOptions { ConfigPath = Config, MainMenu = true });
    Assert.False(RealmContent.InWorld());
    Start();
    Assert.True(RealmContent.InWorld());
    Assert.Equal("Isole dei Rinnegati", RealmContent.Area(new Vector3(13500, 0, 0)));
    Assert.Equal("Acque Runiche", RealmContent.Area(new Vector3(11500, 0, 5000)));  // realm 5's sea
    Assert.Null(RealmContent.Area(new Vector3(100, 0, 100)));            // the original world
    Assert.Null(RealmContent.Area(new Vector3(32600, 0, 0)));            // past the map's edge
    WorldGenerator.instance.m_world.m_name = "Other";                    // another world is left alone
    try { Assert.False(RealmContent.InWorld()); } finally { WorldGenerator.instance.m_world.m_name = Host.WorldName; }
  }

  [Fact] // a camp rotation save through RealmAtomicConfig: sorted text, unbound keys kept, no comments, no temp file
  public void DurableConfigWritesAreSortedAndKeepUnknownKeys() {
    string name = "ValhallaCampRotation-" + World + ".cfg";
    File.WriteAllText(Path.Combine(Config, name), "# written by hand\n[Zeta]\nUnbound = 7\n");
    Start();
    Assert.True(Await("Authoritative quest locations persisted and synchronized", 10));
    string text = Cfg(name);
    Assert.Contains("[Zeta]\nUnbound = 7\n", text.Replace("\r", ""));
    Assert.DoesNotContain("#", text);
    var sections = text.Split('\n').Where(l => l.StartsWith("[")).ToList();
    Assert.Equal(sections.OrderBy(s => s, StringComparer.Ordinal), sections);
    Assert.Empty(Directory.GetFiles(Config, "*.atomic-pending"));
  }

  [Fact] // entries stored in a file are listed before they are bound, per section, as a copy
  public void PersistedDefinitionsListUnboundEntries() {
    string path = Path.Combine(Config, "defs.cfg");
    File.WriteAllText(path, "[Sites]\na = 1\nb = 2\n[Ready]\nc = true\n; note = 3\n");
    var file = new ConfigFile(path, false);
    Assert.Empty(file.Keys);
    Assert.Equal(new[] { "a", "b" }, RealmPersistedConfig.Definitions(file, "Sites").Select(d => d.Key).OrderBy(k => k));
    Assert.Equal(3, RealmPersistedConfig.Definitions(file).Count());
    foreach (ConfigDefinition d in RealmPersistedConfig.Definitions(file)) file.Bind(d.Section, d.Key, "", "");  // binding while listing
    Assert.Equal("2", file.Bind("Sites", "b", "", "").Value);
    Assert.Empty(RealmPersistedConfig.Definitions(file, "Missing"));
  }

  [Fact] // realm 1 answers from the ground arena, the other realms from the Hel backend; nothing is ready on a new world
  public void ArenaCatalogueAnswersForEachRealm() {
    Start();
    Assert.False(WorldBossArenaCatalog.Ready(World, 1) || WorldBossArenaCatalog.Ready(World, 4) || WorldBossArenaCatalog.Ready(World + 1, 4));
    Assert.Null(WorldBossArenaCatalog.MapPoint(World, 1));
    Assert.Null(WorldBossArenaCatalog.MapPoint(World, 4));
    Assert.Equal(Vector3.zero, WorldBossArenaCatalog.SpawnPoint(World, 1));   // the ground arena's unset spawn
    Assert.True(float.IsNaN(WorldBossArenaCatalog.SpawnPoint(World, 4).x));  // the Hel backend's "no point"
    Assert.False(WorldBossArenaCatalog.Contains(World, 4, Me.transform.position));
    Assert.Equal(ZDOID.None, WorldBossArenaCatalog.Spawn(World, 4, "not-a-token"));
    WorldBossResolution unknown = WorldBossArenaCatalog.Resolve(World, 4, Guid.NewGuid().ToString("N"));
    Assert.False(unknown.ProvenAbsent || unknown.VerifiedDead);
    Assert.Equal(ZDOID.None, unknown.Actor);
    Assert.False(WorldBossArenaCatalog.Renew(World, 4, 0));              // cycles start at 1
  }

  [Fact] // titles, lengths and albums of the catalogue
  public void TrackCatalogueGivesTitlesLengthsAndAlbums() {
    Assert.Equal(90, RealmLore.Battles.Length);                          // 48 battles, 38 village songs, 4 album titles
    Assert.Equal(RealmLore.Battles.Length, RealmLore.BattleStarts.Length);
    Assert.Equal(new[] { 195f, 250f, 303.4082f, 202f, 170f, 180f, 240f },
      new[] { 5, 15, 47, 48, 85, 88, 89 }.Select(RealmLore.Duration));
    Assert.Equal(new[] { "vikings", "ragnarok", "darkpower", "yggdrasil", "winter", "pegasus" },
      new[] { 15, 16, 31, 48, 86, 89 }.Select(RealmLore.AudioAlbum));
    Assert.Equal(30, RealmLore.OutpostTrack(14u));
    Assert.Throws<IndexOutOfRangeException>(() => RealmLore.Duration(-1));
  }

  [Fact] // Playlist and raid families: a played title is not offered again this round; a raid's warriors come from one
          // family of its region's band
  public void PlayedTitlesAreKeptAndRaidsDrawFromTheRegionsFamilies() {
    Setting("ValhallaIntro.cfg", "Cinematic", "OnLogin", "false");
    Setting("ValhallaQuests-" + World + ".cfg", "MusicRotation", "PlayedCatalogue", "IVAR'S REVENGE");
    Start();                                                             // the meadows of the original world: theme 1
    Assert.True(Await("EVENT SCHEDULE", 10));
    Assert.Contains("RAID VARIETY: families=26 uniqueEventNames=82", Log); // titles equal but for case and accents are one
    Type("vr_music_event 31");                                           // the second "Ivar's Revenge"
    Assert.True(Await("Nome evento gia usato o prenotato", 2));
    Type("vr_music_event 42");
    Assert.True(Await("Encounter spawn acknowledged", 5));
    string played = Cfg("ValhallaQuests-" + World + ".cfg");
    Assert.Contains("IVAR'S REVENGE", played);
    Assert.Contains("INTRO (MUNARVAGR)", played);
    var warriors = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.GetZDO())
      .Where(z => z.GetInt("vr_eventnpc") == 1 && z.GetInt("vr_kind") == 1).Select(z => z.GetString("vr_name")).ToList();
    Assert.NotEmpty(warriors);
    string family = Assert.Single(warriors.Distinct());
    Assert.Contains(family, new[] { "Legione della Forgia", "Ossario Errante", "Legione dei Sepolti", "Miasmi della Palude", "delle Braci",
      "Legione Carbonizzata", "Arcieri del Sepolcro", "Corte delle Anime", "Alchimisti del Miasma", "Frecce della Forgia" }.Select(f => "Guerriero " + f));
    Start();                                                             // after a restart both titles are still played
    Run(3.5f);                                                           // the host's first sync
    Type("vr_music_event 42");
    Run(0.5f);
    Assert.Equal(2, Log.Split('\n').Count(l => l.Contains("Nome evento gia usato o prenotato")));
  }

  [Fact] // the per-target burst limit
  public void HitBudgetCapsBurstsPerTarget() {
    var budget = new RealmHitBudget();
    Assert.Equal(new[] { 300f, 300f, 0f }, new[] { 0.0, 0.5, 1.0 }.Select(t => budget.Admit(500, 1000, false, t))); // 30 % a hit, 60 % a window
    Assert.Equal(300f, budget.Admit(500, 1000, false, 1.5));             // a new 1.5 s window
    var boss = new RealmHitBudget();
    Assert.Equal(new[] { 450f, 150f }, new[] { 0.0, 0.1 }.Select(t => boss.Admit(1000, 1000, true, t)));
    Assert.Equal(0f, boss.Admit(-5, 1000, true, 5));                      // nothing to admit
    Assert.Equal(0f, boss.Admit(50, 0, true, 5));
  }
}
}
