// Raids and events, renegade ranks included: started the way the plug-in starts them, with game time passing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using ValhallaExample;
using Xunit;

namespace ValhallaRealms.Tests {
public class RaidTests : WorldTest {
  static readonly Vector3 Isle = new Vector3(13500, 40, 0); // realm 1, Isole dei Rinnegati
  /// <summary>
  /// Every packet in both directions uses this one RPC; the first string in each package names its
  /// kind.
  /// </summary>
  const string Rpc = "Valhalla_Content_v5";
  /// <summary>
  /// Peer id of the simulated remote player; FromPeer sends as it and SentToPeer filters by it.
  /// </summary>
  const long Remote = 4242;

  /// <summary>Starts in realm 1 with the login cinematic switched off (it hides the event timer) and waits for the first ready sync.</summary>
  void Ready() { Setting("ValhallaIntro.cfg", "Cinematic", "OnLogin", "false"); Start(Isle); Assert.True(Await("EVENT SCHEDULE", 10)); Run(0.5f); }
  /// <summary>
  /// Sets the frame step that Run advances by: the tests use 3 s to cross long waits, then 0.5 s
  /// before events whose timing they check.
  /// </summary>
  static void Frame(float seconds) => Host.Options.Frame = seconds;
  /// <summary>
  /// Every string drawn by GUI joined into one, so a regex can match any on-screen text.
  /// </summary>
  static string Hud => string.Join(" | ", GUI.Drawn);
  /// <summary>
  /// Counts literal occurrences in the log; Regex.Escape keeps brackets and dots literal.
  /// </summary>
  int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;
  /// <summary>
  /// Non-player characters with a present and valid ZNetView, paired with their ZDO; c &amp;&amp;
  /// skips destroyed objects.
  /// </summary>
  static List<(Character c, ZDO z)> Realm() => Character.GetAllCharacters()
    .Where(c => c && !(c is Player) && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid())
    .Select(c => (c, c.GetComponent<ZNetView>().GetZDO())).ToList();
  static ZPackage Pkg(object[] args) {
    var p = new ZPackage();
    // Writes the arguments in order, by runtime type; values of any other type are not written.
    foreach (object a in args) switch (a) { case string s: p.Write(s); break; case int i: p.Write(i); break; case bool b: p.Write(b); break; case ZDOID id: p.Write(id); break; }
    return p;
  }
  /// <summary>A packet from the server (this host) to its own client.</summary>
  static void ToMe(params object[] args) => ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), Rpc, Pkg(args));
  /// <summary>A packet from a remote player's client.</summary>
  static void FromPeer(params object[] args) => ZRoutedRpc.instance.ReceiveFromPeer(Remote, Rpc, Pkg(args));
  /// <summary>
  /// Each recorded send holds a nested package whose first string is the kind; ReadString consumes
  /// it, so the returned packages start at the first payload field, which is why callers call
  /// ReadInt on them directly.
  /// </summary>
  static List<ZPackage> SentToPeer(string kind) => ZRoutedRpc.instance.m_sentToPeers
    .Where(d => d.m_targetPeerID == Remote && d.m_methodName == Rpc)
    .Select(d => new ZPackage(d.m_parameters.GetArray()).ReadPackage()).Where(p => p.ReadString() == kind).ToList();
  /// <summary>A remote admin player connected with the full mod set (sync 975), its character 30 m east of the host.</summary>
  static ZDO JoinRemote() {
    // The remote character's ZDO is registered 30 m east of the host, and the peer is added to the
    // admin list before it sends its sync.
    var peer = new ZNetPeer(Remote, "remote-host") { m_playerID = 77, m_refPos = Me.transform.position + Vector3.right * 30f };
    ZDO character = ZDOMan.instance.CreateNewZDO(peer.m_refPos, "Player".GetStableHashCode());
    character.Set("playerID", 77L); character.Set("health", 100f); peer.m_characterID = character.m_uid;
    ZNet.instance.m_peers.Add(peer); ZNet.instance.m_adminList.Add("remote-host");
    // One second of host time lets the sync packet be handled before the caller sends more.
    FromPeer("sync", 975, true); Host.Run(1f);
    return character;
  }
  static void Hit(Character target, Character attacker, float blunt = 0f, float pure = 0f) {
    // Blunt goes to m_blunt and the pure amount to m_damage; the rank test uses pure damage to set
    // the boss's health.
    var hit = new HitData(); hit.m_damage.m_blunt = blunt; hit.m_damage.m_damage = pure; hit.SetAttacker(attacker); target.Damage(hit);
  }
  static bool Aura(Character c) => c.GetComponent<RealmPoisonAura>() && c.transform.Find("Aura verde veleno - solo visuale") is Transform haze && haze.gameObject.activeSelf;
  /// <summary>Share of a blunt hit by the attacker that the game's damage call turns into poison (read on the player in god mode, whom it leaves unhurt).</summary>
  static float PoisonShare(Character attacker) {
    // God mode is forced on so the probe leaves the player unhurt, and the previous state is put
    // back afterwards.
    bool god = Me.InGodMode(); Me.SetGodMode(true);
    var hit = new HitData(); hit.m_damage.m_blunt = 10f; hit.SetAttacker(attacker); Me.Damage(hit);
    Me.SetGodMode(god);
    // The hit is changed in place by Damage; some blunt must remain, so at most part of it became
    // poison.
    Assert.True(hit.m_damage.m_blunt > 0f);
    // Poison over the hit's total damage: if 4 of 10 becomes poison, 4 / 10 = 0.4, the range the
    // rank and lich tests expect.
    return hit.m_damage.m_poison / hit.GetTotalDamage();
  }

  [Fact]
  public void ScheduleOpensEventWindowsAfterPreparation() {
    // With no preparation offset the cycle is 3000 s: active 0..1799, resting 1800..2999, active
    // again from 3000; negative times are not active.
    Assert.True(RealmSchedule.IsActive(0, 0) && RealmSchedule.IsActive(1799, 0) && RealmSchedule.IsActive(3000, 0));
    Assert.False(RealmSchedule.IsActive(1800, 0) || RealmSchedule.IsActive(2999, 0) || RealmSchedule.IsActive(-1, 0));
    // At 720 the next 600 s gate is 1200; at 1500 the 1800 gate lies outside the active window, so
    // the answer is the next cycle at 3000.
    Assert.Equal(1200d, RealmSchedule.Next(720, 0));   // gates every 10 minutes inside the active 30
    Assert.Equal(3000d, RealmSchedule.Next(1500, 0));  // the 30-minute gate is not inside: next cycle
    Assert.Equal(3000d, RealmSchedule.Next(2000, 0));
    // A preparation of 180 pushes everything back: at 5 the first gate is 180 and 175 s remain;
    // without it, 3000 − 2400 = 600 and 1800 − 100 = 1700 remain.
    Assert.Equal(180d, RealmSchedule.Next(5, 180));
    Assert.Equal(600d, RealmSchedule.Remaining(2400, 0));
    Assert.Equal(1700d, RealmSchedule.Remaining(100, 0));
    Assert.Equal(175d, RealmSchedule.Remaining(5, 180));
    Ready();
    Assert.Contains("EVENT SCHEDULE: prepare=180 active=1800 rest=1200 interval=600; first session at", Log);
    // About half a second after Ready the 180 s preparation countdown reads 2:5x.
    Assert.Matches(@"Preparazione   2:5\d", Hud);
  }

  [Fact]
  public void ScheduledRaidStartsWhenTheSessionOpens() {
    Ready(); Me.SetGodMode(true);
    float ready = Time.unscaledTime;
    // 165 s in 3 s frames stays inside the preparation, so no permit may exist yet.
    Frame(3f); Run(165f);
    Assert.DoesNotContain("Encounter permit", Log);
    Frame(0.5f);
    Assert.True(Await("Valhalla raid started: valhalla_raid_", 30));
    // The raid must start no earlier than 175 s after Ready returned.
    Assert.True(Time.unscaledTime - ready >= 175f);
    Assert.Matches($@"Encounter permit peer={ZNet.GetUID()} region=1 boss=False party=1", Log);
    // The session's first raid counts as 1 with milestone 0.
    Assert.True(Await("Raid session progression: count=1 milestone=0", 2));
    Assert.Contains("Finestra eventi", Hud);
  }

  [Fact]
  public void AdminEventDispatchesQueuesAndExpiresPermits() {
    Start(Isle);
    Type("vr_event");                          // before the first sync the player is not ready: refused
    Assert.True(Await("EVENT SCHEDULE", 10));
    Assert.DoesNotContain("Encounter permit", Log);
    Type("vr_event 5");                        // a realm the player is not in
    Run(0.5f);
    Assert.Contains("Raggiungi prima il regno richiesto.", Log);
    Type("vr_music_event 999");                // no such track: nothing is sent
    JoinRemote();
    int states = SentToPeer("queue_state_v1").Count;
    Run(5f);
    // Counted over 5 s; the range allows for timing around the edges.
    Assert.InRange(SentToPeer("queue_state_v1").Count - states, 4, 7);   // the queue state goes out about once a second
    // The remote asks for an event and gets the permit; exactly one encounter packet goes to it.
    FromPeer("event", 0); Run(1f);
    Assert.Contains($"Encounter permit peer={Remote} region=1 boss=False party=1", Log);
    Assert.Single(SentToPeer("encounter"));
    Type("vr_event"); Run(0.5f);               // the remote's permit holds the raid lock: queued
    Assert.Matches(@"\[Center\] Incursione in coda: \S", Log);
    Type("vr_event"); Run(0.5f);               // a second automatic request near the same origin is dropped
    // Two local requests, yet only one is queued.
    Assert.Equal(1, Count("Raid queued"));
    Me.SetGodMode(true); Frame(0.5f);
    // The remote never acknowledges its encounter, so its permit must time out; god mode keeps the
    // player alive while waiting.
    Assert.True(Await($"Encounter permit expired without spawn confirmation peer={Remote}", 50));
    Frame(3f); Run(100f); Frame(0.5f);         // the queued raid is pumped once the lock is free and the session open
    // Checked before waiting, so the local permit shows up only in the wait that follows.
    Assert.DoesNotContain($"Encounter permit peer={ZNet.GetUID()}", Log);
    Assert.True(Await($"Encounter permit peer={ZNet.GetUID()} region=1", 45));
    Assert.True(Await("Valhalla raid started", 5));
  }

  [Fact] // config switch
  public void OriginalWorldRaidsCanBeSwitchedOff() {
    // Raids outside the realms are switched off, and the player starts at a point outside realm 1,
    // so vr_event yields neither a permit nor a queue.
    Setting("ValhallaEvents.cfg", "Events", "OriginalWorld", "false");
    Start(new Vector3(500f, 40f, 500f));
    Assert.True(Await("EVENT SCHEDULE", 10));
    Assert.Contains("Original-world raids=False", Log);
    Type("vr_event"); Run(1f);
    Assert.DoesNotContain("Encounter permit", Log);
    Assert.DoesNotContain("Raid queued", Log);
  }

  [Fact]
  public void EncounterSpawnsRaidersAroundThePlayer() {
    Ready();
    // Time at the request; every raider's vr_life_until must lie after it.
    long now = ZNet.instance.GetTime().Ticks;
    Type("vr_event");
    Assert.True(Await($"Encounter spawn acknowledged peer={ZNet.GetUID()} success=True", 10));
    Assert.Contains("[Center] Evento: i guardiani di Isole dei Rinnegati sono in movimento.", Log);
    // Each logged spawn position is parsed with the invariant culture and must lie 40 to 101 m
    // horizontally from the start point.
    foreach (Match m in Regex.Matches(Log, @"Content\] Spawn (.+) at \((\S+), \S+, (\S+)\)")) {
      float d = new Vector2(float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - Isle.x, float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) - Isle.z).magnitude;
      Assert.InRange(d, 40f, 101f);
    }
    // vr_eventnpc 1 together with vr_kind 1 picks out the plain raiders.
    var raiders = Realm().Where(r => r.z.GetInt("vr_eventnpc") == 1 && r.z.GetInt("vr_kind") == 1).ToList();
    Assert.True(raiders.Count >= 2);
    Assert.Equal(0f, PoisonShare(raiders[0].c));       // a plain raider deals no poison
    foreach (var (c, z) in raiders) {
      Assert.Equal(1, z.GetInt("vr_region"));
      Assert.StartsWith("Guerriero ", z.GetString("vr_name"));
      Assert.True(z.GetLong("vr_life_until") > now);
      Assert.False(c.GetComponent<RealmPoisonAura>());  // plain raiders are not poisonous
    }
  }

  [Fact]
  public void RaidRankPacketSendsTheMilestoneBosses() {
    Ready();
    // The second argument is the stage; packets with stage 4 and 0 must show no milestone message.
    ToMe("raid_rank", 7, 4, 1, 88); ToMe("raid_rank", 8, 0, 1, 88);  // stages outside 1..3 are ignored
    Run(1f);
    Assert.DoesNotContain("incursione:", Log);
    ToMe("raid_rank", 1, 1, 1, 88); Run(1f);
    Assert.Contains("[Center] Seconda incursione: arriva un boss!", Log);
    ToMe("raid_rank", 1, 1, 1, 88); Run(1f);   // the same token again
    Assert.Equal(1, Count("Seconda incursione"));
    // vr_kind 6 marks milestone bosses: stage 1 adds one without vr_event_boss, and stage 2 adds a
    // second that is the only event boss.
    var minis = Realm().Where(r => r.z.GetInt("vr_kind") == 6).ToList();
    Assert.Single(minis); Assert.Equal(0, minis[0].z.GetInt("vr_event_boss"));
    ToMe("raid_rank", 2, 2, 1, 88); Run(1f);
    Assert.Contains("[Center] Terza incursione: arriva il boss dell'orda!", Log);
    Assert.Equal(2, Realm().Count(r => r.z.GetInt("vr_kind") == 6));
    Assert.Single(Realm(), r => r.z.GetInt("vr_event_boss") == 1);
  }

  [Fact] // Odin's rest moves the session origin, and the next session counts its raids from one again
  public void RaidMilestonesCountAgainInTheSessionAfterOdinsRest() {
    Ready(); Me.SetGodMode(true);
    for (long cycle = 1; cycle <= 2; cycle++) {
      // BeginOdinRest is reached by reflection, with the cycle number and 1f; each cycle then
      // waits up to 20 s for its session's progression log.
      AccessTools.Method(typeof(RealmContent), "BeginOdinRest").Invoke(RealmContent.Instance, new object[] { cycle, 1f });
      for (int i = 0; i < 40 && Count("Raid session progression: count=") < cycle; i++) Run(0.5f); // the session's scheduled raid opens it
      // count=1 is logged once per session, so the second session started counting from one again.
      Assert.Equal((int)cycle, Count("Raid session progression: count=1 milestone=0"));
    }
    Assert.DoesNotContain("Seconda incursione", Log);
  }

  /// <summary>
  /// Rank code to prefab, name and reinforcement prefab; only codes 11 to 13 call reinforcements,
  /// and the test treats them as the boss ranks.
  /// </summary>
  static readonly Dictionary<int, (string prefab, string name, string reinforcement)> Ranks = new() {
    [1] = ("Draugr_Elite", "Custode", null), [2] = ("Draugr", "Incisore", null), [3] = ("Wraith", "Anima", null), [4] = ("Skeleton_Poison", "Ossario", null),
    [11] = ("Draugr_Elite", "Sepolcriere", "Draugr"), [12] = ("Wraith", "Voce", "Skeleton"), [13] = ("Abomination", "Colosso", "Blob") };

  [Fact] // ranks, split and aura
  public void RegionOneMilestoneBossesCarryRanksPoisonAndReinforcements() {
    Ready(); Me.SetGodMode(true);
    (Character c, ZDO z) boss = default;
    for (int token = 1; token <= 9 && !boss.c; token++) {  // nine draws hold at least five of one bag of seven ranks
      ToMe("raid_rank", token, 1, 1, 88); Run(1.5f);
      foreach (var r in Realm().Where(r => r.z.GetInt("vr_kind") == 6)) {
        int code = r.z.GetInt("vr_forge_rank");
        Assert.True(Ranks.ContainsKey(code), "rank " + code);
        // Spawned instances carry the prefab name with "(Clone)".
        Assert.Equal(Ranks[code].prefab + "(Clone)", r.c.name);
        Assert.Equal(Ranks[code].name + " dei Rinnegati", r.z.GetString("vr_name"));
        Assert.True(Aura(r.c));
        // Lesser ranks are destroyed so the next draw lists only new bosses; the first boss rank
        // found ends the loop.
        if (code >= 11) boss = r; else ZNetScene.instance.Destroy(r.c.gameObject);
      }
    }
    Assert.True(boss.c, "no boss rank in nine draws");
    Assert.InRange(PoisonShare(boss.c), 0.39f, 0.41f);
    var rank = Ranks[boss.z.GetInt("vr_forge_rank")];
    List<(Character c, ZDO z)> Called() => Realm().Where(r => r.z.GetZDOID("vr_rank_caller") == boss.z.m_uid).ToList();
    float max = boss.c.GetMaxHealth();
    // Pure damage equal to health minus 70 % of the maximum leaves it at 70 %: with 1000 of 1000,
    // 300 is dealt and 700 remains.
    Hit(boss.c, Me, pure: boss.c.GetHealth() - max * 0.7f); Run(1.5f);   // above 60 %: nobody is called
    Assert.Empty(Called());
    // Down to 50 %: the first phase calls two reinforcements of the rank's prefab, as plain kind-1
    // units.
    Hit(boss.c, Me, pure: boss.c.GetHealth() - max * 0.5f); Run(1.5f);
    Assert.Contains($"Renegade rank reinforcements: {rank.name} dei Rinnegati id={boss.z.m_uid} phase=1 called=2 prefab={rank.reinforcement}", Log);
    Assert.Equal(2, Called().Count);
    Assert.All(Called(), r => { Assert.Equal(rank.reinforcement + "(Clone)", r.c.name); Assert.Equal(1, r.z.GetInt("vr_kind")); });
    // Down to 20 % for the second phase, which calls two more.
    Hit(boss.c, Me, pure: boss.c.GetHealth() - max * 0.2f); Run(1.5f);
    Assert.Contains("phase=2 called=2", Log);
    Hit(boss.c, Me, pure: boss.c.GetHealth() - max * 0.1f); Run(1.5f);   // no third phase; at most four alive
    Assert.Equal(4, Called().Count);
    Assert.Equal(2, Count("Renegade rank reinforcements"));
    Assert.All(Called(), r => Assert.Equal($"Rinforzo - {rank.name} dei Rinnegati", r.z.GetString("vr_name")));  // kept past the realm's 3 s renaming pass
  }

  [Fact] // lich, boss encounter
  public void GuardianLichPoisonsWithItsStrikesAndShowsItsAura() {
    Ready();
    Type("vr_boss");
    // vr_boss wakes the realm's guardian, announced by this centre message.
    Assert.True(Await("[Center] Il custode si desta: Necronnir, il Lich della Forgia delle Anime", 10));
    Run(1f);
    var (lich, z) = Realm().Single(r => r.z.GetInt("vr_kind") == 2);
    // The guardian is identified by its prefab hash, and it belongs to region 1.
    Assert.Equal("VR_NecronnirLich".GetStableHashCode(), z.GetPrefab());
    Assert.Equal(1, z.GetInt("vr_region"));
    Assert.Equal(0L, z.GetLong("vr_life_until"));   // the guardian is not a disposable encounter
    Assert.True(Aura(lich));
    Assert.InRange(PoisonShare(lich), 0.39f, 0.41f);
    Frame(0.25f);
    // With 0.25 s frames this waits up to 40 s for a real strike from the lich to poison the
    // player.
    for (int i = 0; i < 160 && !Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison); i++) Run(0.25f);
    Assert.True(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison), "the lich's strikes poison the player");
  }

  [Fact]
  public void RaidSyncsJoinersAndHandsSpawnAuthorityOn() {
    Ready();
    ZDO remote = JoinRemote();
    // The remote asks for the track 42 raid; the single encounter packet sent to it carries the
    // event token first.
    FromPeer("music_event", 42); Run(1f);
    ZPackage encounter = SentToPeer("encounter").Single();
    int token = encounter.ReadInt();
    // The remote's success acknowledgement makes it the spawn leader; the host joins at once
    // without spawn authority.
    FromPeer("encounter_ack", token, true); Run(1.5f);
    Assert.Contains($"Raid immediate join synchronized peer={ZNet.GetUID()} event={token}", Log);
    Assert.Contains($"Valhalla event synchronized: id={token} track=42", Log);
    Assert.Contains("spawnAuthority=False", Log);
    ZPackage state = SentToPeer("raid_state_v2").Last();
    // The last raid state sent starts with the token, then 1.
    Assert.Equal(token, state.ReadInt()); Assert.Equal(1, state.ReadInt());
    int spawns = Count("Spawn ");
    // Marking the remote's character dead hands authority to the host, and the enemies already
    // spawned stay.
    remote.Set("dead", true); Run(1.5f);         // the leader dies: the next ready, living player leads
    Assert.Contains($"Raid spawn authority transferred peer={ZNet.GetUID()}; existing enemies retained.", Log);
    // After 31 s more spawns exist, but the raid is still running, so no stop packet yet.
    Frame(0.5f); Run(31f);
    Assert.True(Count("Spawn ") > spawns, "the new leader spawns the waves");
    Assert.Empty(SentToPeer("raid_stop_v2"));
    Run(14f);
    // 45 s in all passes the 44 s raid, so exactly one stop packet with the token goes out and the
    // raid is inactive.
    Assert.Equal(token, SentToPeer("raid_stop_v2").Single().ReadInt());
    Assert.False(RealmRaids.Active);
  }

  [Fact]
  public void ShortRaidForcesItsEventRunsWavesEndsAndItsUnitsRetreat() {
    Ready();
    Type("vr_music_event 42");
    Assert.True(Await("Valhalla raid started: valhalla_raid_42 party=1", 5));
    RandEventSystem events = RandEventSystem.instance;
    Assert.Equal("valhalla_raid_42", events.GetForcedEvent());
    // The forced event is widened to 540 and shortened to 44 s, the length this test's timings
    // follow.
    Assert.Equal(540f, events.GetCurrentRandomEvent().m_eventRange);
    Assert.Equal(44f, events.GetCurrentRandomEvent().m_duration);
    Run(0.5f);
    Assert.Matches(@"Incursione: Intro \(Munarvágr\)   0:4\d", Hud);
    int spawns = Count("Spawn ");
    Frame(0.5f); Run(31f);
    // Waves come every 30 s, so 31 s must log new spawns.
    Assert.True(Count("Spawn ") > spawns, "a wave every 30 s");
    var units = Realm().Where(r => r.z.GetInt("vr_eventnpc") == 1).ToList();
    Assert.NotEmpty(units);
    // 31 + 14 = 45 s, past the 44 s duration: the raid and the forced event end.
    Run(14f);
    Assert.False(RealmRaids.Active);
    Assert.Null(events.GetForcedEvent());
    // Counts down the 300 s rest, so it reads 4:5x just after the end.
    Assert.Matches(@"Pausa dopo evento   4:5\d", Hud);
    Run(2f);
    // Units still alive shortly after the end are flagged as retreating.
    Assert.All(units.Where(u => u.c), u => Assert.Equal(1, u.z.GetInt("vr_retreating")));
    Run(16.5f);
    // After another 16.5 s every unit is gone.
    Assert.All(units, u => Assert.False(u.c));     // removed 15 s after the raid's deadline
  }

  [Fact]
  public void OutpostAssaultCallsARaidDuringTheSession() {
    Ready(); Me.SetGodMode(true);
    // Builds a fake outpost unit beside the player, with outpost, region and kind set on its ZDO.
    ZDO Outpost(out Character npc) {
      var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), Me.transform.position + new Vector3(6f, 0f, 0f), Quaternion.identity);
      ZDO z = go.GetComponent<ZNetView>().GetZDO(); z.Set("vr_outpost", 3); z.Set("vr_region", 1); z.Set("vr_kind", 1);
      npc = go.GetComponent<Character>(); return z;
    }
    Outpost(out Character early);
    Hit(early, Me, blunt: 1f); Run(1f);                                  // before the session opens: refused
    Assert.DoesNotContain("Encounter permit", Log);
    ZNetScene.instance.Destroy(early.gameObject);
    Frame(3f); Run(165f); Frame(0.5f);
    Assert.True(Await("Valhalla raid started", 30));                    // the scheduled raid holds the lock
    ZDO outpost = Outpost(out Character guard);
    outpost.Set("vr_kind", 4); Hit(guard, Me, blunt: 1f); Run(1f);     // an allied outpost unit is no assault
    Assert.DoesNotContain("Raid queued", Log);
    outpost.Set("vr_kind", 1); Hit(guard, Me, blunt: 1f); Run(1f);
    Assert.Contains("Raid queued", Log);
    Assert.Matches(@"\[Center\] Incursione in coda: \S", Log);
  }

  [Fact]
  public void NativeEventsWidenAndYieldToRealmRaids() {
    Ready();
    RandEventSystem events = RandEventSystem.instance;
    // Native events are made to fire at once, every time, and to last 5 s each.
    events.m_eventIntervalMin = 0.05f; events.m_eventChance = 100f;
    foreach (RandomEvent e in events.m_events) e.m_duration = 5f;
    Run(4f);
    RandomEvent native = events.GetCurrentRandomEvent();
    Assert.NotNull(native);
    Assert.Equal(540f, native.m_eventRange);           // 96 x 3 = 288, raised to 540
    Assert.True(Await("The event is over", 10));       // its end gives every player 300 s of rest
    Run(5f);
    Assert.Null(events.GetCurrentRandomEvent());       // no new native event while resting
    Type("vr_event"); Run(0.5f);
    Assert.Matches(@"\[Center\] Incursione in coda: \S", Log);
    // The queued raid's title, read from the log, must later appear on the HUD.
    string title = Regex.Match(Log, @"Incursione in coda: (.+)").Groups[1].Value.Trim();
    // The session opens while the player rests, so no permit may be issued and the raid stays
    // queued.
    Frame(3f); Run(165f); Frame(0.5f); Run(5f);        // the session opens, the resting player is skipped
    Assert.DoesNotContain("Encounter permit", Log);
    Assert.Null(events.GetCurrentRandomEvent());
    Assert.Matches(@"Pausa dopo evento   \d:\d\d", Hud);
    Assert.Contains("In coda: " + title, Hud);
  }

  [Fact]
  public void OdinsFuryRestsTheRealmRaids() {
    Setting("ValhallaCampRotation--750880413.cfg", "Odin", "RequestedPlayerName", "Viking");
    Ready();
    Assert.True(Await("Valhalla Odin wrath", 15));
    Assert.Contains("[Biome] LA FURIA DI ODINO", Log);
    Run(1f);
    // The fury timer reads somewhere from 19:xx up to 20:00, next to the camp renewal notice.
    Assert.Matches(@"LA FURIA DI ODINO   (19:\d\d|20:00) \| Rinnovo degli accampamenti durante la pausa", Hud);
    Type("vr_event"); Type("vr_boss"); Run(1f);
    // During the fury neither vr_event nor vr_boss leads to a permit or a queue.
    Assert.DoesNotContain("Encounter permit", Log);
    Assert.DoesNotContain("Raid queued", Log);
  }

  [Fact]
  public void RaidEnemiesHuntThePlayerAndSpareEachOther() {
    Ready();
    Type("vr_event");
    Assert.True(Await("Encounter spawn acknowledged", 10));
    Run(2f);
    var raiders = Realm().Where(r => r.z.GetInt("vr_eventnpc") == 1).Select(r => r.c).ToList();
    Assert.True(raiders.Count >= 2);
    // MonsterAI keeps its target in a private field, read here by reflection; every raider must
    // target the player and must not attack player objects.
    var target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    foreach (Character c in raiders) {
      var ai = c.GetComponent<MonsterAI>();
      Assert.Same(Me, target.GetValue(ai));
      Assert.False(ai.m_attackPlayerObjects);
    }
    Character a = raiders[0], b = raiders[1];
    // Raiders are not enemies to each other, so a 20 blunt hit from one raider leaves another
    // unhurt.
    Assert.False(BaseAI.IsEnemy(a, b));
    Assert.True(BaseAI.IsEnemy(a, Me));
    float health = b.GetHealth();
    Hit(b, a, blunt: 20f);
    Assert.Equal(health, b.GetHealth());
    var outsider = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), Me.transform.position + new Vector3(0f, 0f, -30f), Quaternion.identity);
    Run(0.1f);
    // The same hit from a Troll outside the raid does harm the raider.
    Hit(b, outsider.GetComponent<Character>(), blunt: 20f);
    Assert.True(b.GetHealth() < health);
  }
}
}
