// The poison sea of realm 1: the layout, the hazard, the poisoned water and the map.
using System.IO;
using System.Linq;
using NecronnirPoison;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValhallaRealms.Tests {
public class PoisonSeaTests : WorldTest {
  /// <summary>
  /// Name of the status effect that Poisoned looks for; the check matches by name only, so any
  /// effect carrying this name counts as the poison.
  /// </summary>
  const string Poison = "VR_RenegadeWaterPoison";
  /// <summary>
  /// Dry point of realm 1 where most tests start; NearBasin also measures its distances from here.
  /// </summary>
  static readonly Vector3 Town = new Vector3(13941, 60, 196);
  /// <summary>
  /// True when any active status effect on the character has the Poison name.
  /// </summary>
  static bool Poisoned(Character c) => c.GetSEMan().GetStatusEffects().Any(s => s.name == Poison);
  /// <summary>Waits for the layout, then stands the player by the basin nearest to the town.</summary>
  Basin NearBasin() {
    // The layout is built after start and is null until the log line appears (the rebuild test
    // asserts this), so the wait must come before reading RealmPoisonSea.Layout.
    Assert.True(Await("Necronnir poison sea: layout", 60));
    // Ranks basins by squared horizontal distance, which needs no square root because the order is
    // the same; a basin 10 east and 10 north of the town scores 100 + 100 = 200. First throws if
    // the layout has no basins.
    Basin basin = RealmPoisonSea.Layout.Basins.OrderBy(b => (b.X - Town.x) * (b.X - Town.x) + (b.Z - Town.z) * (b.Z - Town.z)).First();
    // Drops the player 80 high over the basin centre, then runs 0.3 s so the game updates around
    // the new position before the caller checks anything.
    Me.transform.position = new Vector3(basin.X, 80, basin.Z); Run(0.3f);
    return basin;
  }
  /// <summary>
  /// Takes the height last, after x and z, and returns the spawned object's Character component.
  /// </summary>
  Character Spawn(string prefab, float x, float z, float y) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, y, z), Quaternion.identity).GetComponent<Character>();

  [Fact]
  public void WadingPlayerIsPoisonedAndTheWaterTurnsGreen() {
    Start(Town);
    Run(0.5f);
    Assert.False(Poisoned(Me));                                            // dry land of realm 1
    Me.transform.position = new Vector3(12200, 30, 0); Run(1.1f);          // realm 1's harbour
    Assert.True(Poisoned(Me));
    Assert.Contains("Necronnir continuous poison ocean: native water renderers=", Log);
    // First throws unless some water volume covers the player's harbour position; the material
    // name shows the poison material is the one in use.
    Material water = WaterVolume.Instances.First(w => w.Covers(Me.transform.position)).m_waterSurface.sharedMaterial;
    Assert.Equal("Necronnir native poison ocean (private)", water.name);
  }

  [Fact]
  public void MonstersInAPoisonBasinArePoisoned() {
    Start(Town);
    // Control creature on dry land 6 east of the town, which must stay unpoisoned.
    Character dry = Spawn("Draugr", Town.x + 6, Town.z, 52);
    Run(0.6f);
    Assert.False(Poisoned(dry));
    Basin basin = NearBasin();
    Assert.True(ZoneSystem.instance.GetGroundHeight(new Vector3(basin.X, 0f, basin.Z), out float ground)); // the terrain is the layout ground
    // The third argument to Assert.Equal is a precision of 3 decimal places, so the terrain height
    // must match the layout's ground for this basin.
    Assert.Equal(RealmPoisonSea.Layout.Ground(basin.X, basin.Z, RealmPoisonSea.BaseHeight(basin.X, basin.Z)), ground, 3);
    // Spawned on the basin floor at the ground height just read, so it stands in the poisoned
    // water.
    Character wet = Spawn("Draugr", basin.X, basin.Z, ground);
    Run(0.55f);
    Assert.True(Poisoned(wet));
    // Inside a basin, VisibleSurface returns the basin's surface height and sets below to true;
    // outside one, the town check shows it returns float.MinValue.
    Assert.Equal(basin.Surface, RealmPoisonSea.VisibleSurface(basin.X, basin.Z, out bool below));
    Assert.True(below);
    Assert.Equal(float.MinValue, RealmPoisonSea.VisibleSurface(Town.x, Town.z, out _));
    // Finds the water volume whose NecronnirLiquid belongs to this basin; v && skips destroyed
    // Unity objects, ?. skips volumes without the component, and SingleOrDefault throws if two
    // volumes claim the basin.
    WaterVolume Liquid() => WaterVolume.Instances.SingleOrDefault(v => v && v.GetComponent<NecronnirLiquid>()?.Basin == basin);
    // The liquid volume may appear a little after the basin loads, so this polls every 0.1 s for
    // up to 2 s.
    for (int i = 0; i < 20 && !Liquid(); i++) Run(0.1f);
    WaterVolume liquid = Liquid();
    Assert.Equal(basin.Surface, liquid.GetWaterSurface(new Vector3(basin.X, 0f, basin.Z)), 3);
  }

  [Fact] // a zone loaded before the layout exists is built again on the basin's ground
  public void LoadedZonesAreRebuiltOnTheBasinGround() {
    // A fixed planner seed makes the layout repeatable, so the hard-coded point below is a basin
    // centre every run.
    Setting("ValhallaCampRotation--750880413.cfg", "Planner", "RandomSeed", "424242");
    var at = new Vector3(11412, 80, 168);                                 // a basin's centre in this planner's layout
    Start(at);
    // A null layout right after start proves the zone around the point loaded before the layout
    // existed.
    Assert.Null(RealmPoisonSea.Layout);
    Assert.True(Await("Necronnir poison sea: layout", 60));
    Assert.NotNull(RealmPoisonSea.Layout.At(at.x, at.z));
    Assert.True(ZoneSystem.instance.GetGroundHeight(at, out float ground));
    Assert.Equal(RealmPoisonSea.Layout.Ground(at.x, at.z, RealmPoisonSea.BaseHeight(at.x, at.z)), ground, 3);
    // The ground lies more than 6 below the base height, so the zone was rebuilt into the basin
    // and not left at its first height.
    Assert.True(ground < RealmPoisonSea.BaseHeight(at.x, at.z) - 6f);
  }

  [Fact]
  public void RenegadeRanksOfRealmOneHitWithPoisonAndWearAGreenAura() {
    Start(Town);
    Type("devcommands");
    Type("vr_previewraid 0");                                              // Custode dei Rinnegati, rank 1
    // Single throws unless exactly one character carries forge rank 1.
    Character rank = Character.GetAllCharacters().Single(c => c.GetComponent<ZNetView>().GetZDO()?.GetInt("vr_forge_rank") == 1);
    Character plain = Spawn("Draugr", Town.x + 4, Town.z, 52);              // no rank: no poison, no aura
    Run(0.6f);
    Assert.True(rank.transform.Find("Aura verde veleno - solo visuale").gameObject.activeSelf);
    Assert.Null(plain.transform.Find("Aura verde veleno - solo visuale"));
    // A 1-slash hit from the player, which the next line's comment explains.
    var strike = new HitData(); strike.m_damage.m_slash = 1; strike.SetAttacker(Me);
    rank.Damage(strike);                                                   // engaging it ends the arrival protection
    // Same slash and blunt as the ranked hit below, but from the unranked Draugr, so no poison
    // must follow.
    var normal = new HitData(); normal.m_damage.m_slash = 3; normal.m_damage.m_blunt = 1; normal.SetAttacker(plain);
    Me.Damage(normal);
    Assert.Null(Me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison));
    var hit = new HitData(); hit.m_damage.m_slash = 3; hit.m_damage.m_blunt = 1; hit.m_damage.m_fire = 2; hit.SetAttacker(rank);
    Me.Damage(hit);                                                        // 40 % becomes poison, the rest keeps slash 3 : blunt 1
    Assert.NotNull(Me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison));
    // Whatever share became poison, slash and blunt keep their 3 : 1 ratio, and the fire part ends
    // at zero.
    Assert.Equal(3f, hit.m_damage.m_slash / hit.m_damage.m_blunt, 3);
    Assert.Equal(0f, hit.m_damage.m_fire);
  }

  [Fact]
  public void PoisonWaterIsPaintedOnTheMap() {
    Start(Town);
    Assert.True(Await("Necronnir poison map overlay: ", 60));
    string line = Log.Split('\n').First(l => l.Contains("Necronnir poison map overlay: "));
    // Reads the integer after "overlay: " up to the next space in the first matching log line;
    // int.Parse throws if anything else is there.
    int painted = int.Parse(line.Split("overlay: ")[1].Split(' ')[0]);
    Minimap map = Minimap.instance;
    // Counts texture pixels exactly equal to either RGB triple (&& binds tighter than ||, so each
    // triple is matched as a whole); equality with the logged count means no other pixel on the
    // map uses these values.
    Assert.Equal(painted, map.m_mapTexture.GetPixels32().Count(c => c.r == 28 && c.g == 157 && c.b == 12 || c.r == 66 && c.g == 205 && c.b == 18));
    Assert.True(painted > 0);
    // Both the small and the large minimap image get the overlay as their first child.
    foreach (RawImage image in new[] { map.m_mapImageSmall, map.m_mapImageLarge })
      Assert.Equal("Rinnegati poison water", image.transform.GetChild(0).name);
  }

  [Fact]
  public void PoisonBasinsAreAHazardForSpawnsAndRespawns() {
    // A corrupt layout file is written before start, so loading must reject it and build a new
    // layout; the last assertion checks that the new layout overwrote it.
    File.WriteAllText(Path.Combine(Config, "ValhallaPoisonSea--750880413.txt"), "not a layout");
    Start(Town);
    Basin basin = NearBasin();
    Assert.Contains("Necronnir poison sea layout rejected", Log);
    Assert.Contains("Necronnir poison sea: layout built; basins=", Log);
    Assert.True(RealmPoisonSea.Hazard(basin.X, basin.Z));
    // Lava reports 1.0 inside a basin and 0.0 in the town, so basins count as a hazard there too.
    Assert.Equal(1.0, RealmTerrain.Lava(basin.X, basin.Z, 92839021, 1));
    Assert.False(RealmPoisonSea.Hazard(Town.x, Town.z));
    Assert.Equal(0.0, RealmTerrain.Lava(Town.x, Town.z, 92839021, 1));
    SpawnSystem spawner = Heightmap.FindHeightmap(Me.transform.position).GetComponent<SpawnSystem>();
    var draugr = new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Draugr") };
    int before = Character.GetAllCharacters().Count;
    // A spawn at the basin surface must add no character; the character count before and after is
    // the only evidence.
    spawner.Spawn(draugr, new Vector3(basin.X, basin.Surface, basin.Z), false);
    Assert.Equal(before, Character.GetAllCharacters().Count);
    spawner.Spawn(draugr, new Vector3(basin.X + 24, 60, basin.Z + 24), false); // between the basins
    Assert.Equal(before + 1, Character.GetAllCharacters().Count);
    Me.transform.position = new Vector3(basin.X, 80, basin.Z); Run(0.1f);
    Me.OnDeath();                                                          // dies in the basin
    // 20 s of game time to die and respawn.
    Run(20);
    Assert.Contains("Valhalla safe regional respawn:", Log);
    Assert.False(RealmPoisonSea.Hazard(Me.transform.position.x, Me.transform.position.z));
    // The respawn point stays in region 1 and, as the line above shows, outside any basin.
    Assert.Equal(1, RealmTerrain.Region(Me.transform.position.x, Me.transform.position.z));
    Assert.True(File.ReadAllText(Path.Combine(Config, "ValhallaPoisonSea--750880413.txt")).Length > 100); // the new layout is saved
  }
}
}
