// The sea: fleets, raider ships and their crews, naval loot, ship labels, sea gates, sailing and sea
// monsters; the naval parts (a boosted ship sails x1.44, realm ships keep to their cruise speed, sea creatures to
// their limit). The player sails a Karve of their own; realm ships are loaded as the world keeps a fleet.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ValhallaRealms.Tests {
public class SeaTests : WorldTest {
  /// <summary>Open sea of realm 1 (sea region 1, sea floor at -60).</summary>
  static readonly Vector3 OpenSea = new Vector3(11800, 31.2f, 2000);

  /// <summary>Starts with the player on the deck of a Karve of their own, bow along heading; with login, until the host's
  /// client has synced with its server ("sync" 975) as after a login.</summary>
  Ship Board(Vector3 deck, Vector3 heading, bool login = false) {
    Start(deck);
    var boat = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), deck - Vector3.up * 1.7f, Quaternion.LookRotation(heading)).GetComponent<Ship>();
    Me.transform.position = deck;
    Run(0.2f);
    Assert.Equal(boat, Me.GetStandingOnShip());
    if (login) Assert.True(Await("Valhalla login rested", 5));
    return boat;
  }
  /// <summary>The sail the player sets at the helm.</summary>
  static void Sail(Ship ship, Ship.Speed speed) => typeof(Ship).GetField("m_speed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ship, speed);
  /// <summary>A realm ship of sea 1 as the world keeps one after a fleet spawned (RealmContent then adds its AI).</summary>
  static Ship RealmShip(string prefab, Vector3 offset, bool friendly = false, int tier = 1, double life = 600) {
    var ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), OpenSea - Vector3.up * 1.2f + offset, Quaternion.identity).GetComponent<Ship>();
    ZDO z = Data(ship);
    z.Set("vr_ship", 1); z.Set("vr_region", 1); z.Set("vr_party", 1); z.Set("vr_friendly", friendly ? 1 : 0); z.Set("vr_tier", tier);
    z.Set("vr_life_until", ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(life).Ticks);
    return ship;
  }
  static ZDO Data(Component c) => c.GetComponent<ZNetView>().GetZDO();
  static float Speed(Component c) { Vector3 v = c.GetComponent<Rigidbody>().linearVelocity; return new Vector2(v.x, v.z).magnitude; }
  static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
  static Character[] Crew(Ship ship) => Character.GetAllCharacters().Where(c => Data(c).GetZDOID("vr_shipcrew") == Data(ship).m_uid).ToArray();
  static HitData Hit(float damage, Character attacker = null) { var hit = new HitData(); hit.m_damage.m_blunt = damage; hit.SetAttacker(attacker); return hit; }
  static int Count(Ship ship, string item) => ship.GetComponentInChildren<Container>().GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

  [Fact]
  public void SeaRaidBringsAFleet() {
    Board(OpenSea, Vector3.forward, login: true);
    // Each raid wave at sea brings a fleet, a sea predator or a leviathan by chance, every 30 s while the raid lasts; the
    // second request waits in the queue for the first raid to end.
    Type("devcommands"); Type("vr_event"); Type("vr_event");
    Assert.True(Await("Valhalla fleet: ", 700));
    Run(1);
    var fleet = Ship.Instances.Cast<Ship>().Where(s => Data(s).GetInt("vr_ship") == 1).ToList();
    Assert.Equal(fleet.Count, Log.Split('\n').Count(l => l.Contains("Valhalla fleet: ")));
    Assert.InRange(fleet.Count, 2, 4);
    foreach (Ship ship in fleet) {
      ZDO z = Data(ship);
      Assert.Equal(1, z.GetInt("vr_region"));
      Assert.Contains(ship.name.Replace("(Clone)", ""), new[] { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" });
      Assert.True(z.GetLong("vr_life_until") > ZNet.instance.GetTime().Ticks);
      int tier = z.GetInt("vr_tier"), crew = tier == 3 ? 7 : tier == 1 ? 3 : tier == 0 ? 2 : 5;
      Assert.Equal(Enumerable.Range(0, crew), Crew(ship).Select(c => Data(c).GetInt("vr_crewslot")).OrderBy(s => s));
      Assert.All(Crew(ship), c => Assert.Contains(z.GetInt("vr_friendly") > 0 ? "Marinaio alleato - " : "Razziatore draugr - ", Data(c).GetString("vr_name")));
    }
    Assert.Contains("Evento: vele nemiche in Mare dei Rinnegati!", Log);
  }

  [Fact] // RealmNavalSpeed: a hostile ship chases at its cruise speed, an allied one escorts, a retiring one leaves
  public void RaiderChasesAtCruiseSpeedAllyEscortsAndRetiringShipLeaves() {
    Ship boat = Board(OpenSea, Vector3.forward);
    // The raider comes from downwind, where its half sail pulls along with its steering; it keeps to 5 m/s all the same.
    Ship raider = RealmShip("Karve", new Vector3(0, 0, -90), tier: 0), ally = RealmShip("Karve", new Vector3(0, 0, 90), friendly: true),
      leaving = RealmShip("Raft", new Vector3(70, 0, 0), tier: 0, life: -1);
    float fastest = 0f;
    for (int i = 0; i < 40; i++) { Run(0.25f); fastest = Mathf.Max(fastest, Speed(raider)); }
    Assert.True(Flat(raider.transform.position, boat.transform.position) < 75f);
    Assert.InRange(fastest, 3f, 5.01f);
    Assert.Equal(1001L, Data(raider).GetLong("vr_hunt_player"));
    Assert.Equal(1001L, Data(ally).GetLong("vr_escort_player"));
    Assert.True(Data(ally).GetLong("vr_life_until") > ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(1100).Ticks);
    Assert.True(Flat(leaving.transform.position, boat.transform.position) > 80f);
    Assert.InRange(Speed(leaving), 2f, 3.01f);
  }

  [Fact]
  public void CrewKeepsToItsDeckShootsPlayersAndSparesItsHull() {
    Board(OpenSea, Vector3.forward);
    Ship raider = RealmShip("VikingShip", new Vector3(0, 0, 70), tier: 2);
    Run(1);
    Character[] crew = Crew(raider);
    Assert.Equal(new[] { "Draugr_Elite", "Draugr_Ranged", "Draugr_Ranged", "Draugr_Ranged", "Draugr_Ranged" }, crew.OrderBy(c => Data(c).GetInt("vr_crewslot")).Select(c => c.name.Replace("(Clone)", "")));
    Assert.True(Await("Valhalla crew attack: Razziatore draugr - Arciere", 8));
    Assert.All(crew, c => {
      Assert.InRange(Flat(c.transform.position, raider.transform.position), 0.5f, 6f);
      Assert.InRange(c.transform.position.y - raider.transform.position.y, 1.9f, 2.4f);
    });
    var hull = raider.GetComponent<WearNTear>();
    hull.Damage(Hit(30, crew[1]));
    Assert.Equal(hull.m_health, Data(raider).GetFloat(ZDOVars.s_health, hull.m_health));
  }

  [Fact] // the x1.44 boost and RealmNavalRewards.Boosted
  public void SinkingARaiderFillsTheHoldAndTheHullSailsFaster() {
    Ship boat = Board(OpenSea, Vector3.back, login: true);
    Ship raider = RealmShip("Raft", new Vector3(0, 0, 25), tier: 0), other = RealmShip("Raft", new Vector3(25, 0, 0), tier: 0);
    Run(0.5f);
    var hull = raider.GetComponent<WearNTear>();
    hull.Damage(Hit(10, Me));
    Assert.Equal(Data(boat).m_uid, Data(raider).GetZDOID("vr_reward_boat"));
    hull.Damage(Hit(1000, Me));
    Assert.True(Await("Nave nemica affondata: monete e gemme aggiunte alla stiva.", 2));
    Assert.Equal(60, Count(boat, "Coins"));
    Assert.Equal(1, Count(boat, "Ruby"));
    Assert.Equal(1, Count(boat, "AmberPearl"));
    // A ship sunk without a player's hit from a boat leaves its loot in the water.
    Vector3 wreck = other.transform.position;
    other.GetComponent<WearNTear>().Damage(Hit(1000));
    Run(1);
    Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("Coins") && Flat(d.transform.position, wreck) < 5f);
    Assert.Equal(60, Count(boat, "Coins"));
    // Into the wind at full sail: the rewarded hull makes 1.44 x 9.9 m/s (see SailsPullFullyWhateverTheWind).
    Sail(boat, Ship.Speed.Full);
    Run(12);
    Assert.InRange(Speed(boat), 14.1f, 14.26f);
  }

  [Fact]
  public void RealmShipsCarryTheirLabels() {
    Board(OpenSea, Vector3.forward);
    Ship raider = RealmShip("VikingShip", new Vector3(0, 0, 80), tier: 2), ally = RealmShip("Karve", new Vector3(40, 0, 0), friendly: true);
    var plain = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Raft"), OpenSea + new Vector3(-30, -1.2f, 0), Quaternion.identity);
    Run(1.5f);
    TextMesh Label(Component c) => c.GetComponentInChildren<TextMesh>();
    Assert.Equal("Razziatori - Longship - Mare dei Rinnegati", Label(raider).text);
    Assert.Equal("Alleati - Karve - Mare dei Rinnegati", Label(ally).text);
    Assert.Equal("Alleati - Zattera", Label(plain.transform).text);
    Assert.False(Label(Me.GetStandingOnShip()).GetComponent<Renderer>().enabled);
    Assert.True(Label(raider).GetComponent<Renderer>().enabled);
  }

  [Fact]
  public void SeaGateCarriesTheShipToTheRealm() {
    Ship boat = Board(new Vector3(10340, 31.2f, 0), Vector3.right);
    Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Colonne: Verso Isole dei Rinnegati");
    Sail(boat, Ship.Speed.Full);
    Assert.True(Await("Varco: verifica dell'equipaggio...", 15));
    Assert.True(Await("Passaggio completato. Riprendi il timone per navigare.", 10));
    Assert.Contains("COMMIT ship=", Log);
    Assert.Equal(new Vector3(12340, 30, 0), boat.transform.position);
    Assert.Equal(boat, Me.GetStandingOnShip());
  }

  [Fact] // Rule: creatures near the ship stop the passage
  public void SeaGateRefusesAShipWithCreaturesAround() {
    Ship boat = Board(new Vector3(10370, 31.2f, 0), Vector3.right);
    UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Serpent"), new Vector3(10390, 30, 25), Quaternion.identity);
    Sail(boat, Ship.Speed.Full);
    Assert.True(Await("Allontanare animali o creature dalla nave.", 10));
    Run(2);
    Assert.DoesNotContain("Varco: verifica", Log);
    Assert.True(boat.transform.position.x < 10500f);
  }

  [Fact]
  public void SailsPullFullyWhateverTheWind() {
    Ship boat = Board(OpenSea, Vector3.back);
    // Into the wind the sail pulls as with the wind astern: 2.5 (half) or 5 (full) force units on the hull against the
    // water's drag of 0.5 per second make 5 and 10 m/s, 99 % of it in steps of 0.02 s (without the plug-in: 0.5 and 1).
    Sail(boat, Ship.Speed.Half);
    Run(12);
    Assert.InRange(Speed(boat), 4.9f, 4.951f);
    Sail(boat, Ship.Speed.Full);
    Run(12);
    Assert.InRange(Speed(boat), 9.85f, 9.901f);
  }

  [Fact] // RealmMarineSpeedLimit
  public void SeaPredatorHuntsTheShipAtItsLimit() {
    Setting("ValhallaDiagnostics.cfg", "Preview", "CinemaMenu", "true");
    Board(OpenSea, Vector3.forward);
    Type("devcommands");
    Type("vr_previewsea 2");
    Assert.Contains("Serve mare profondo e caricato davanti al personaggio, fuori dal mondo originale.", Log);
    Type("vr_previewsea 0");
    Assert.Contains("Predatore diagnostico: scade in tre minuti.", Log);
    Character serpent = Character.GetAllCharacters().Single(c => Data(c).GetInt("vr_marine") == 1);
    Assert.Equal("Anteprima marina - Serpent", Data(serpent).GetString("vr_name"));
    Run(1.5f);
    Assert.Equal(1001L, Data(serpent).GetLong("vr_hunt_player"));
    Vector3 from = serpent.transform.position;
    Run(2);
    Assert.InRange(Flat(serpent.transform.position, from) / 2f, 4.5f, 5.01f);
  }
}
}
