// Combat, armour, potions, respawn and death: the plug-in started as BepInEx does, the player's input through the game.
using UnityEngine;
using ValhallaExample;
using Xunit;

namespace ValhallaRealms.Tests {
public class CombatTests : WorldTest {
  /// <summary>Dry land in realm 2, Regno del Gelo.</summary>
  static readonly Vector3 Frost = new Vector3(0f, 63f, 12900f);

  /// <summary>A creature object as another machine (owner) or this one creates it, carrying the realm's replicated flags.</summary>
  static Character Arrive(string prefab, Vector3 at, int kind, int region, long owner = 0L, string name = "Predone di prova") {
    ZDO z = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
    if (owner != 0L) z.SetOwner(owner);
    z.Set("vr_kind", kind); z.Set("vr_region", region); z.Set("vr_name", name);
    Host.Run(0.1f);
    return ZNetScene.instance.FindInstance(z).GetComponent<Character>();
  }
  static ItemDrop.ItemData Give(string prefab, bool equip = true) {
    ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
    Me.GetInventory().AddItem(item);
    if (equip) Me.EquipItem(item);
    return item;
  }
  /// <summary>A hit on the local player (no attacker: a fall or a hazard), or from the given attacker.</summary>
  static void Hit(float damage, Character from = null) {
    var hit = new HitData { m_point = Me.transform.position };
    hit.m_damage.m_damage = damage;
    if (from) hit.SetAttacker(from);
    Me.Damage(hit);
  }
  /// <summary>Starts with the login film switched off in its config, so that the player's controls are taken at once.</summary>
  void Begin(Vector3? at = null) { Setting("ValhallaIntro.cfg", "Cinematic", "OnLogin", "false"); Start(at); }
  /// <summary>Holds the bow drawn for the given game time; returns the arrows that flew, by their launch time.</summary>
  System.Collections.Generic.List<float> Shoot(float seconds) {
    var seen = new System.Collections.Generic.HashSet<Projectile>(); var times = new System.Collections.Generic.List<float>();
    Me.SetControls(Vector3.zero, false, true, false);
    for (float t = 0f; t < seconds; t += 0.05f) { Run(0.05f); foreach (Projectile p in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)) if (seen.Add(p)) times.Add(t); }
    Me.SetControls(Vector3.zero, false, false, false);
    return times;
  }
  static float Get(Character c, string key) => c.GetComponent<ZNetView>().GetZDO().GetFloat(key, 0f);
  static Player Alive => Player.m_localPlayer && !Player.m_localPlayer.IsDead() ? Player.m_localPlayer : null;
  bool Respawned(float seconds) { for (float t = 0; t < seconds && !Alive; t += 0.5f) Run(0.5f); return Alive; }

  [Fact]
  public void RealmFlagsOfAnyCreatureGiveItsNameFactionSizeHealthAndAura() {
    Start(Frost);
    // A boss that another machine owns and a ship's crewman of this one: only the replicated flags are here.
    Character boss = Arrive("Draugr", Frost + new Vector3(20f, 0f, 0f), 2, 2, 4242L, "Custode del Gelo");
    ZDO b = boss.GetComponent<ZNetView>().GetZDO();
    b.Set("vr_maxhp", 9000f); b.Set("vr_stature", 1.5f);
    Character crew = Arrive("Draugr", Frost + new Vector3(-20f, 0f, 0f), 4, 2, 0L, "Marinaio alleato");
    crew.GetComponent<ZNetView>().GetZDO().Set("vr_shipcrew", new ZDOID(4242L, 7u));
    Character plain = Arrive("Draugr", Frost + new Vector3(0f, 0f, 20f), 0, 0);
    Assert.Null(boss.GetComponent<RealmCreature>());
    Run(1.2f);
    Assert.NotNull(boss.GetComponent<RealmCreature>());
    Assert.Equal("Custode del Gelo", boss.m_name);
    Assert.Equal(Character.Faction.Undead, boss.m_faction);
    Assert.Equal(1.5f, boss.transform.localScale.y, 3);
    Assert.Equal(9000f, boss.m_health);
    Assert.NotNull(boss.transform.Find("Aura del regno")?.GetComponent<Light>());
    Assert.NotNull(crew.GetComponent<RealmCrew>());
    Assert.Equal(Character.Faction.Players, crew.m_faction);
    Assert.NotNull(crew.GetComponent<RealmFollower>());
    Assert.Null(plain.GetComponent<RealmCreature>());
    Assert.Equal("Draugr", plain.m_name);
  }

  [Fact]
  public void OwnedRealmCreatureRollsHealthDamageAndStatureByKindAndRealm() {
    Start(Frost);
    Character raider = Arrive("Draugr", Frost + new Vector3(20f, 0f, 0f), 1, 2);
    Character ash = Arrive("Draugr", Frost + new Vector3(-20f, 0f, 0f), 5, 4);
    Run(1.2f);
    float hp = Get(raider, "vr_maxhp"), floor = Get(raider, "vr_damagefloor");
    // Kind 1 for one player: 600 x (1.05..1.25) health, 70 x (1.02..1.18) damage floor, cap 1.3 x floor.
    Assert.InRange(hp, 630f, 750f);
    Assert.InRange(floor, 71.4f, 82.6f);
    Assert.Equal(floor * 1.3f, Get(raider, "vr_damagecap"), 2);
    Assert.Equal(1f, Get(raider, "vr_power"));
    Assert.True(Get(raider, "vr_stature") > 0f);
    Assert.Equal(2, raider.GetComponent<ZNetView>().GetZDO().GetInt("vr_balance"));
    Assert.Equal(hp, raider.GetMaxHealth());
    Assert.Equal(hp, raider.GetHealth());
    // A mini-boss of the ash realm: 600 x (2..2.5) x 0.8 health, 70 x 1.2 x (1.02..1.18) x 0.7 damage, both tripled as for
    // every realm boss, and balance revision 3.
    Assert.InRange(Get(ash, "vr_maxhp"), 2880f, 3600f);
    Assert.InRange(Get(ash, "vr_damagefloor"), 179.7f, 208.3f);
    Assert.Equal(3f, Get(ash, "vr_power"));
    Assert.Equal(3, ash.GetComponent<ZNetView>().GetZDO().GetInt("vr_balance"));
    // Hits take the element of the attacker's realm: the swamp realm (7) poisons, the frost realm (2) does not.
    Hit(1f, raider);
    Assert.False(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
    Hit(1f, Arrive("Draugr", Frost + new Vector3(0f, 0f, 20f), 1, 7));
    Assert.True(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
  }

  [Fact]
  public void RealmFoeHitsNothingDuringRecoveryThenAtMostThirtyPercent() {
    Begin(Frost);
    Assert.True(Await("Valhalla login/respawn recovery applied", 10));
    Give("Club");
    Character foe = Arrive("Draugr", Me.transform.position + new Vector3(0f, 0f, 1.2f), 1, 2);
    Run(2.5f);
    Assert.Equal(25f, Me.GetHealth());
    // The player strikes the realm foe: recovery ends, and its next blow is capped at 30 % of 25.
    Me.SetLookDir(Vector3.forward); Me.SetControls(Vector3.zero, true, false, false);
    Assert.True(Await("Valhalla recovery ended: player engaged a hostile target.", 1));
    Assert.True(Await("-> 7.5", 4f));
    Assert.Equal(17.5f, Me.GetHealth(), 3);
  }

  [Fact]
  public void BossBlowsTakeFortyFivePercentAndSixtyPercentPerWindow() {
    Begin(Frost);
    Assert.True(Await("Valhalla login/respawn recovery applied", 10));
    // Deer carry no weapon: only the hits below reach the player.
    Arrive("Deer", Me.transform.position + new Vector3(0f, 0f, 1.2f), 1, 2);
    Character boss = Arrive("Deer", Me.transform.position + new Vector3(0f, 0f, 20f), 2, 2);
    Give("Club");
    Me.SetLookDir(Vector3.forward); Me.SetControls(Vector3.zero, true, false, false);
    Assert.True(Await("Valhalla recovery ended", 1));
    Hit(500f, boss); Hit(500f, boss); Hit(500f, boss);
    Assert.Equal(10f, Me.GetHealth(), 3);
    Assert.Contains("-> 11.25", Log);
    Assert.Contains("-> 3.75", Log);
    Assert.Contains("-> 0 max health=25", Log);
  }

  [Fact]
  public void DeathTakesATenthOfEachSkillAndNothingWearsOut() {
    Begin();
    ItemDrop.ItemData bow = Give("Bow"), chest = Give("ArmorIronChest");
    Skills skills = Me.GetSkills();
    skills.GetSkill(Skills.SkillType.Bows).m_level = 20f;
    skills.GetSkill(Skills.SkillType.Clubs).m_level = 0.05f;
    // A drawn shot and a blow taken leave the bow and the chest whole.
    Me.SetLookDir(Vector3.up); Me.SetControls(Vector3.zero, false, true, false);
    Run(1.3f);
    Me.SetControls(Vector3.zero, false, false, false);
    Hit(10f);
    Assert.Equal(bow.GetMaxDurability(), bow.m_durability);
    Assert.Equal(chest.GetMaxDurability(), chest.m_durability);
    Hit(1000f);
    Assert.True(Me.IsDead());
    Assert.Equal(19.9f, skills.GetSkillLevel(Skills.SkillType.Bows), 4);
    Assert.Equal(0f, skills.GetSkillLevel(Skills.SkillType.Clubs));
    Assert.Contains("[TopLeft] Morte: -0,1 punti per abilità.", Log);
  }

  [Fact]
  public void WornArmourSetsTheClassAndRaisesHealthStaminaAndEitr() {
    Start();
    Give("HelmetIron"); ItemDrop.ItemData chest = Give("ArmorIronChest"); Give("ArmorIronLegs");
    Run(1.1f);
    // Plate 385/150/100 less base and cape share, iron rank 0.45 x 0.85 at quality 1: +128.14 HP, +28.69 stamina, +28.69 eitr.
    Assert.Equal(153.14f, Me.GetMaxHealth(), 1);
    Assert.Equal(78.69f, Me.GetMaxStamina(), 1);
    Assert.Equal(28.69f, Me.GetMaxEitr(), 1);
    Type("vr_armor");
    Assert.Contains("Armatura 3/3; mantello False. Senza cibi: 153.1375 HP | 78.6875 stamina | 28.6875 eitr.", Log);
    string tip = ItemDrop.ItemData.GetTooltip(chest, 1, false, 0f);
    Assert.Contains("Valhalla - Plate", tip);
    Assert.Contains("Quota armatura di questo pezzo: 50%, scalata al 38%", tip);
    // Armour regen tops up food regen: 18 x 0.3825 every 10 s.
    Hit(50f);
    float before = Me.GetHealth();
    Run(10.2f);
    Assert.Equal(before + 6.885f, Me.GetHealth(), 2);
  }

  [Fact]
  public void ArcherSetWithCapeHealsToHalfWithEitr() {
    Start();
    ItemDrop.ItemData cape = Give("CapeLinen");
    Give("HelmetRoot"); Give("ArmorRootChest"); Give("ArmorRootLegs");
    Run(1.1f);
    // Root is the archer class (rank 0.35 x 0.85) and the linen cape adds 0.65 x 0.85 of 25 each: 108.7 health.
    Assert.Equal(108.73f, Me.GetMaxHealth(), 1);
    Assert.Equal(65.88f, Me.GetMaxEitr(), 1);
    Assert.Contains("Valhalla - Mantello universale", ItemDrop.ItemData.GetTooltip(cape, 1, false, 0f));
    // Below half health, eitr (filled by the eitr mead) heals up to half at 10 a second.
    Hit(70f);
    Run(2.5f);
    Assert.Equal(Me.GetMaxHealth() / 2f, Me.GetHealth(), 1);
    Assert.True(Me.GetEitr() < Me.GetMaxEitr() - 10f);
  }

  [Fact]
  public void ArcherBowLoosesAtFullDrawVolleysFirstAndEveryFifthShotAndKeepsItsArrows() {
    Begin();
    Give("HelmetRoot"); Give("ArmorRootChest"); Give("ArmorRootLegs"); Give("Bow");
    ItemDrop.ItemData arrows = Give("ArrowWood", false); arrows.m_stack = 10;
    Me.SetLookDir(new Vector3(0f, 1f, 1f));
    // Held without a release: each full draw looses by itself. Shots 1 and 5 are three-arrow volleys 0.1 s apart.
    var shots = Shoot(8.2f);
    Assert.Equal(9, shots.Count);
    Assert.True(shots[2] - shots[0] < 0.3f && shots[3] - shots[2] > 1f);
    Assert.True(shots[8] - shots[6] < 0.3f && shots[6] - shots[5] > 1f);
    Assert.Equal(10, arrows.m_stack);
    Assert.Contains(arrows, Me.GetInventory().GetAllItems());
  }

  [Fact] // a plate wearer short of stamina pays the rest of a club's swing from eitr
  public void PlateSwingPaysTheMissingStaminaFromEitr() {
    Begin();
    Give("HelmetIron"); Give("ArmorIronChest"); Give("ArmorIronLegs"); Give("Club");
    Run(1.1f);
    Me.UseStamina(Me.GetStamina() - 2f);
    float eitr = Me.GetEitr(), cost = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackStamina;
    Me.SetLookDir(Vector3.forward); Me.SetControls(Vector3.zero, true, false, false); Run(0.05f); Me.SetControls(Vector3.zero, false, false, false);
    Assert.True(cost > 2f);
    Assert.Equal(eitr - (cost - 2f), Me.GetEitr(), 1);
    Assert.DoesNotContain("$msg_staminarequired", Log);
  }

  [Fact]
  public void PlateBowmanShootsSingleArrowsFromAnEmptyQuiver() {
    Begin();
    Give("ArmorIronChest"); Give("Bow");
    Me.SetLookDir(new Vector3(0f, 1f, 1f));
    var shots = Shoot(3f);
    Assert.Equal(2, shots.Count);
    Assert.True(shots[1] - shots[0] > 1f);
  }

  [Fact]
  public void ArcherShotPaysEitrAndSplashesLightningOnFoesWithinFourMetres() {
    Begin();
    Give("HelmetRoot"); Give("ArmorRootChest"); Give("ArmorRootLegs"); Give("Bow");
    // Realm raiders on deer bodies: no weapon, so they stand still.
    Vector3 at = Me.transform.position;
    Character target = Arrive("Deer", at + new Vector3(0f, 0f, 10f), 1, 0), near = Arrive("Deer", at + new Vector3(2f, 0f, 10f), 1, 0), far = Arrive("Deer", at + new Vector3(7f, 0f, 10f), 1, 0);
    Run(1f);
    float eitr = Me.GetEitr();
    Me.SetLookDir(target.GetCenterPoint() - Me.GetEyePoint());
    Shoot(1.5f);
    // 22 bow + 22 arrow pierce: a quarter, 11, is added as lightning and dealt to the raider 2 m away, not to the one 7 m away.
    Assert.Contains("Valhalla class special: Archer cost=20 eitr extra=11 radius=4", Log);
    Assert.Equal(eitr - 20f, Me.GetEitr(), 0);
    Assert.Equal(near.GetMaxHealth() - 11f, near.GetHealth(), 2);
    Assert.Equal(far.GetMaxHealth(), far.GetHealth());
    Assert.True(target.GetHealth() <= target.GetMaxHealth() - 55f);
  }

  [Fact]
  public void LowHealthDrinksAMeadFromTheBagOrAFreeCopyAndBigHitsAResistanceMead() {
    Begin();
    ItemDrop.ItemData major = Give("MeadHealthMajor", false);
    Hit(14f);
    Run(0.5f);
    // 11 of 25 is under half: the lingering mead, not carried, is drunk as a free copy.
    Assert.Contains("Valhalla auto potion used: $item_meadhealthlingering source=virtual (no backpack insertion)", Log);
    Hit(7f);
    Run(0.5f);
    // 4 of 25 is under a fifth: the major mead comes out of the bag.
    Assert.Contains("Valhalla auto potion used: $item_meadhealthmajor source=backpack", Log);
    Assert.DoesNotContain(major, Me.GetInventory().GetAllItems());
    Assert.Equal(25f, Me.GetHealth());
    // A frost blow that leaves less than 30 %: the frost resistance mead.
    var frost = new HitData(); frost.m_damage.m_frost = 20f; Me.Damage(frost);
    Assert.Contains("Valhalla auto potion used: $item_meadfrostresist source=virtual", Log);
  }

  [Fact]
  public void MeadsOfOneKindShareNoCooldownAndEachRecoversInHalfItsTime() {
    Begin();
    ItemDrop.ItemData minor = Give("MeadHealthMinor", false), medium = Give("MeadHealthMedium", false), again = Give("MeadHealthMinor", false);
    Assert.True(Me.ConsumeItem(Me.GetInventory(), minor));
    Assert.True(Me.ConsumeItem(Me.GetInventory(), medium));
    Assert.False(Me.ConsumeItem(Me.GetInventory(), again));
    string tip = ItemDrop.ItemData.GetTooltip(again, 1, false, 0f);
    Assert.Contains("Valhalla: recupero -50%", tip);
    Assert.Contains("Riuso della stessa pozione dopo 60 secondi.", tip);
  }

  [Fact]
  public void HostDeathInRealmRespawnsOnSafeShoreOfThatRealm() {
    Begin(Frost);
    Assert.True(Await("Valhalla login/respawn recovery applied", 10));
    Hit(100); Hit(100); Run(1.6f); Hit(100); Hit(100);
    Assert.True(Me.IsDead());
    Assert.Contains("Valhalla respawn requested: same realm=2", Log);
    Assert.True(Respawned(25));
    Assert.Contains("Valhalla respawn anchor: Approdo sicuro nello stesso regno", Log);
    Assert.Contains("Valhalla safe regional respawn: Approdo sicuro nello stesso regno", Log);
    Assert.DoesNotContain("Regional respawn selection unavailable", Log);
    Vector3 at = Me.transform.position;
    Assert.Equal(2, RealmTerrain.Region(at.x, at.z));
    Assert.True(Vector3.Distance(at, Frost) < 50f, at.ToString());
    // After a respawn, realm foes deal nothing for 30 s.
    Assert.True(Await("Valhalla recovery: seconds=30", 3));
  }

  [Fact]
  public void RespawnChoiceFromAnotherPeerOutsideTheRealmOrForAnEarlierDeathIsIgnored() {
    Begin(Frost);
    Assert.True(Await("Valhalla login/respawn recovery applied", 10));
    Hit(100); Hit(100); Run(1.6f); Hit(100); Hit(100);
    Assert.True(Me.IsDead());
    void Choice(long sender, int token, Vector3 point, string name) {
      var p = new ZPackage(); p.Write("choice"); p.Write(token); p.Write(point); p.Write(name);
      ZRoutedRpc.instance.ReceiveFromPeer(sender, "Valhalla_Respawn_v1", p);
    }
    Choice(777L, 1, Frost + new Vector3(30f, 0f, 0f), "Trappola di un altro");
    Choice(ZNet.GetUID(), 1, new Vector3(100f, 40f, 100f), "Trappola fuori dal regno");
    Choice(ZNet.GetUID(), 0, Frost + new Vector3(30f, 0f, 0f), "Trappola di una morte prima");
    Run(0.5f);
    Assert.Contains("Valhalla respawn anchor: Approdo sicuro nello stesso regno", Log);
    Assert.DoesNotContain("Trappola", Log);
  }
}
}
