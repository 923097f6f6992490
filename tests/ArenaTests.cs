// World-boss arenas: the Hel arena of realms 2..8 and the region-1 ground arena with its skull, the summons, the boss
// fight and the death proof.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValhallaRealms.Tests {
public class ArenaTests : BossWorldTest {
  // Realm 4's second arena proposal (RealmHelArenaProposals); realm 4 has nine campaign camps, realm 2 only four.
  static readonly Vector3 HelAnchor = new Vector3(-64f, 0f, -13184f);

  [Fact] // Hel arena; the inside probe ignores bodies and ForArena walks a copy
  public void HelArenaBuiltValidatedAndSummonedWithTheHostInside() {
    ClaimCamps(4);
    Approve(); Setting("ValhallaHelValidation.cfg", "Validation", "Enabled", "true");
    // The host waits just north of the footprint; the game's host loads three zones around it.
    Vector3 waiting = HelAnchor + new Vector3(0f, 60f, 66f);
    Start(waiting); ZoneSystem.instance.m_activeArea = 3;
    Assert.True(Await("Camp placement templates measured", 20));
    Assert.True(Await("Hel native measurements recorded; no arena or boss spawned.", 10));
    Assert.Contains("HEL FOOTPRINT MEASURED nativeParts=2713", Log);
    Assert.Contains("boss=4 prefab=Troll", Cfg("Valhalla-hel-native-measurements.txt"));
    JoinRemote(waiting); // the build needs a ready peer within 180 m; the host is no peer of its own
    Assert.True(Await("HEL ARENA COMMITTED realm=4 version=1 parts=2713 new=2713", 90));
    Assert.True(File.Exists(Path.Combine(Config, "ValhallaHelCatalog-" + World + ".bin")));
    var parts = Zdos("blackmarble_floor").Concat(Zdos("blackmarble_2x2x2")).Concat(Zdos("blackmarble_stair"))
      .Where(z => z.GetInt("vr_worldboss_arena_region") == 4).ToList();
    Assert.Equal(2713, parts.Count);

    // Arena parts ignore hits.
    WearNTear floor = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
      .First(w => w.GetComponent<ZNetView>().GetZDO().GetInt("vr_worldboss_arena_region") == 4);
    Hit(floor, 100000f); Run(0.1f);
    Assert.True(floor && floor.GetComponent<ZNetView>().IsValid());

    // Once validated, the arena is pinned for the realm whose camps are all taken.
    Assert.True(Until(() => Minimap.instance.m_pins.Any(p => p.m_name == "Boss finale: Hrafn, Custode delle Braci — Arena"), 30));
    Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == "Boss finale: Hrafn, Custode delle Braci — Arena");
    // The host stands on the arena floor at the pin and summons from the journal; its own body is no obstacle.
    Teleport(pin.m_pos); Run(0.5f);
    Assert.Contains(JournalRows(), r => r.StartsWith("Boss finale: Hrafn, Custode delle Braci — Stato: Evocabile"));
    GUI.Press("Evoca il boss finale nella sua arena"); Run(1f);
    Character boss = Characters(z => z.GetInt("vr_worldboss_role") == 1).Single();
    ZDO data = boss.GetComponent<ZNetView>().GetZDO();
    Assert.Equal((4, 2, "Troll"), (data.GetInt("vr_worldboss_region"), data.GetInt("vr_kind"), boss.name.Replace("(Clone)", "")));
    Assert.Contains(JournalRows(), r => r.StartsWith("Boss finale: Hrafn, Custode delle Braci — Stato: Già attivo"));
    Assert.Contains("Realm finale appearance: region=4", Log);

    // The tether leaves a boss inside the arena where it is, though the host stands in its body.
    Vector3 inside = boss.transform.position + new Vector3(-4f, 0f, 3f);
    boss.transform.position = inside; data.SetPosition(inside); Teleport(inside);
    Run(2.5f);
    Assert.True(Vector3.Distance(boss.transform.position, inside) < 0.5f, "tethered to " + boss.transform.position);

    // A second boss: its death is held, proven and credited to realm 4's ledger.
    for (int i = 0; i < 20 && boss && boss.GetHealth() > 0f; i++) { Hit(boss, 1e7f); Run(1.6f); }
    Assert.True(Until(() => !boss, 4));
    Assert.Contains("Boss finale: Hrafn, Custode delle Braci — Stato: Bloccato — Kill: 1", JournalRows());

    // Parts loaded again (the host leaves and comes back) get their stored scale back.
    ZDO wide = parts.First(z => z.GetVec3(ZDOVars.s_scaleHash, Vector3.one) == new Vector3(50f, 2f, 50f));
    Teleport(HelAnchor + new Vector3(600f, 80f, 0f)); Run(0.5f);
    Assert.Null(ZNetScene.instance.FindInstance(wide.m_uid));
    Teleport(inside); Run(0.5f);
    Assert.Equal(new Vector3(50f, 2f, 50f), ZNetScene.instance.FindInstance(wide.m_uid).transform.localScale);

    // A stray object filed under row A is re-tagged to row P, whose part was removed. Walking the realm's
    // index prunes it into a new row; the walk goes on over a copy and still finds every remaining part.
    ZDO a = parts[0], p = parts[1];
    ZDOMan.instance.DestroyZDO(p);
    ZDO stray = ZDOMan.instance.CreateNewZDO(a.GetPosition(), a.GetPrefab());
    stray.Set("vr_worldboss_arena_region", 4); stray.Set("vr_worldboss_arena_version", 1); stray.Set("vr_worldboss_arena_part", a.GetInt("vr_worldboss_arena_part"));
    RealmHelArenaIndex.NotePart(stray);
    stray.Set("vr_worldboss_arena_part", p.GetInt("vr_worldboss_arena_part"));
    Assert.Equal(2712, RealmHelArenaIndex.ForArena(4).Count());
  }

  [Fact] // Branches: the validation switch is off by default; a peer that has not synced is not "ready". As the
  // example runs it, a dedicated server keeps the arena's zones loaded around a ready player and builds there.
  public void HelArenaWaitsForItsSwitchAndAReadyPeerThenADedicatedServerBuildsIt() {
    Approve();
    Vector3 waiting = HelAnchor + new Vector3(0f, 60f, 66f);
    Start(waiting);
    Run(10f);
    Assert.Contains("Enabled = false", Cfg("ValhallaHelValidation.cfg"));
    Assert.DoesNotContain("HEL FOOTPRINT", Log);
    Assert.False(File.Exists(Path.Combine(Config, "Valhalla-hel-native-measurements.txt")));
    ValhallaExample.Host.Stop();

    File.WriteAllText(Path.Combine(Config, "ValhallaHelValidation.cfg"), "[Validation]\nEnabled = true\n");
    ValhallaExample.Host.Start(new ValhallaExample.HostOptions { ConfigPath = Config, Position = waiting, Dedicated = true });
    Assert.True(Until(() => Log.Split("Camp placement templates measured").Length == 3, 20)); // measured again, with nobody on
    ZNet.instance.m_peers.Add(new ZNetPeer(Remote, "remote-host") { m_playerID = 77, m_refPos = waiting });
    Run(16f);
    Assert.Contains("Hel native measurements recorded; no arena or boss spawned.", Log);
    Assert.DoesNotContain("HEL ARENA", Log);
    Assert.DoesNotContain(Zdos("blackmarble_floor"), z => z.GetInt("vr_worldboss_arena_region") > 0);
    ValhallaExample.Host.Join(2, waiting);
    Assert.True(Await("Dedicated final arena constructed: realm=4 proposal=10 anchor=(-64.00, 50.14, -13184.00) nativeReady=True", 90));
    Assert.True(File.Exists(Path.Combine(Config, "ValhallaHelCatalog-" + World + ".bin")));
  }

  [Fact] // Branches: selection alone builds nothing; a switch value that is not a Boolean turns both off
  public void GroundArenaSelectionAloneBuildsNothingAndSwitchesAreChecked() {
    Approve(); GroundDeployment(false);
    Start(new Vector3(13500f, 90f, 0f));
    Assert.True(Await("Ground Necronnir ring selected", 20));
    Run(1f);
    Assert.Contains("stage=SELECTED_REVIEW_ONLY", Cfg("Valhalla-groundarena-deployment-report.txt"));
    Assert.Contains("Selected = true", Cfg("ValhallaGroundArena-" + World + ".cfg"));
    // The host edits the file while the world runs, with a value that is no Boolean.
    File.WriteAllText(Path.Combine(Config, "ValhallaGroundArenaDeployment.cfg"), "[Deployment]\nSelectCandidate = true\nBuildCandidate = yes\n");
    Assert.True(Await("stage=CONTROLS_REJECTED; SelectCandidate=False; BuildCandidate=False", 6));
    Assert.Contains("reason=Duplicate or invalid deployment Boolean: BuildCandidate", Log);
    Assert.DoesNotContain(Zdos("giant_skull"), z => z.GetInt("vr_groundarena") == 1);
  }

  /// <summary>The region-1 arena's deployment switches.</summary>
  void GroundDeployment(bool build) {
    Setting("ValhallaGroundArenaDeployment.cfg", "Deployment", "SelectCandidate", "true");
    Setting("ValhallaGroundArenaDeployment.cfg", "Deployment", "BuildCandidate", build ? "true" : "false");
  }

  static int Minions(ZDO boss, string prefab) => Characters(z => z.GetZDOID("vr_soul_parent") == boss.m_uid).Count(c => c.name == prefab);

  [Fact] // the ground arena and its summon skull
  public void GroundArenaBuiltItsSkullSummonsTheLichWhoseDeathIsHeldUntilProven() {
    ClaimCamps(1);
    Approve(); GroundDeployment(true);
    Start(new Vector3(13500f, 90f, 0f));
    Assert.True(Await("Ground Necronnir ring committed: six blueprints, parts=36", 30));
    Assert.Equal(36, Zdos("blackmarble_2x2x2").Concat(Zdos("giant_skull")).Count(z => z.GetInt("vr_groundarena") == 1));
    Assert.Contains("Complete = true", Cfg("ValhallaGroundArena-" + World + ".cfg"));
    Assert.Contains("persistentParts=36 expected=36", Cfg("Valhalla-groundarena-deployment-report.txt"));

    // "Evoca" on a skull works within 10 m of it only.
    ZDO skull = Zdos("giant_skull").First(z => z.GetInt("vr_groundarena") == 1);
    Vector3 inward = -RealmGroundFinalLayout.Offset((skull.GetInt("vr_groundarena_part") - 1) / 6).normalized;
    Teleport(skull.GetPosition() + inward * 20f + Vector3.up * 3f); Run(0.5f);
    RealmGroundSkull skullObject = ZNetScene.instance.FindInstance(skull.m_uid).GetComponent<RealmGroundSkull>();
    Assert.Equal("Teschio di Necronnir\n[<color=yellow><b>$KEY_Use</b></color>] Evoca", skullObject.GetHoverText());
    Assert.True(skullObject.Interact(Me, false, false)); Run(3.2f);
    Assert.Empty(Characters(z => z.GetInt("vr_worldboss_role") == 1));
    Teleport(skull.GetPosition() + inward * 5f + Vector3.up * 3f);
    Assert.True(skullObject.Interact(Me, false, false)); Run(1f);
    Character lich = Characters(z => z.GetInt("vr_worldboss_role") == 1).Single();
    ZDO data = lich.GetComponent<ZNetView>().GetZDO();
    Assert.Equal(("VR_NecronnirLich(Clone)", 1, 2), (lich.name, data.GetInt("vr_worldboss_region"), data.GetInt("vr_kind")));
    // A custom boss is a boss for the HUD, its strength tripled once, with its region's look.
    Assert.True(lich.IsBoss());
    Assert.Equal(1, data.GetInt("vr_all_boss_strength_3"));
    float max = lich.GetMaxHealth();
    Assert.Equal(data.GetFloat("vr_maxhp"), max);
    Assert.Contains("Realm finale appearance: region=1", Log);
    // A second custom boss (the admin's lich preview) stacks its boss panel below the first.
    Type("devcommands"); Type("vr_previewlich"); Run(0.5f);
    var panels = ((System.Collections.IDictionary)HarmonyLib.Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue()).Values.Cast<EnemyHud.HudData>()
      .Where(h => h.m_gui.name == "BossHud").Select(h => ((RectTransform)h.m_gui.transform).anchoredPosition.y).OrderByDescending(y => y).ToList();
    Assert.Equal(2, panels.Count);
    Assert.True(panels[0] - panels[1] >= 54f);
    Assert.Equal(max, lich.GetMaxHealth()); // tripled once only

    // The world's damage-taken rate is lowered so the host lives through the fight.
    Game.m_localDamgeTakenRate = 0.01f;
    try {
      // A blow that takes the lich to 60 % (and ends the host's login protection) calls two forge legionaries (skeletons).
      Hit(lich, max * 0.45f);
      Assert.True(Until(() => Minions(data, "Skeleton(Clone)") == 2, 4));

      // 10 s after its summon the lich marks the host's spot with its ritual ring, then bursts there.
      float health = Me.GetHealth();
      Assert.True(Until(() => data.GetLong("vr_lich_cast_until") > 0, 15));
      Assert.Equal(Me.transform.position, data.GetVec3("vr_lich_cast_point", Vector3.zero));
      Run(3f);
      Assert.Equal(0L, data.GetLong("vr_lich_cast_until")); // resolved, not interrupted
      Assert.DoesNotContain("ritual interrupted", Log);
      Assert.True(Me.GetHealth() < health);
      // At 25 % two chained souls (wraiths) join; the admin's preview lich casts nothing.
      Hit(lich, lich.GetHealth() - max * 0.2f);
      Assert.True(Until(() => Minions(data, "Wraith(Clone)") == 2, 4), "health " + lich.GetHealth() / max);
      Assert.Equal(0L, Characters(z => z.GetInt("vr_forge_preview") == 1).Single().GetComponent<ZNetView>().GetZDO().GetLong("vr_lich_cast_until"));

      // The lethal blow leaves the body in place, dead, until the server acknowledges the death proof;
      // then the kill is credited and realm 1's chapter starts over for everyone.
      for (int i = 0; i < 5 && lich.GetHealth() > 0f; i++) { if (i > 0) Run(1.6f); Hit(lich, max); }
      Run(0.1f);
      Assert.True(lich && lich.GetHealth() <= 0f);
      Assert.True(File.Exists(Path.Combine(Config, "ValhallaWorldBossOutbox-" + World + ".bin")));
      Assert.True(Until(() => !lich, 4));
      Assert.Contains("Boss finale: Necronnir, il Lich della Forgia delle Anime — Stato: Bloccato — Kill: 1", JournalRows());
      Assert.Equal("Accampamenti e Custodi sconfitti: 0/5", GUI.Drawn[GUI.Drawn.IndexOf(JournalRows()[0]) + 1]);
      Assert.True(File.Exists(Path.Combine(Config, "ValhallaWorldBossVerifiedDeaths-" + World + ".bin")));
      Assert.DoesNotContain("_1_", string.Concat(Cfg("ValhallaQuests-" + World + ".cfg").Split('\n').Where(l => l.EndsWith("= true"))));
    } finally { Game.m_localDamgeTakenRate = 1f; }
  }
}
}
