// World bosses, the forge altar boss and the finale (forge objective and altar
// summon; finale results reach the host, altar boss for a lone host), started as the plug-in starts them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValhallaRealms.Tests {
/// <summary>What the boss and arena tests share: the inputs the plug-in reads and a remote player.</summary>
public abstract class BossWorldTest : WorldTest {
  protected const long World = -750880413, Remote = 4242;
  protected static List<ZDO> Zdos(string prefab) { var list = new List<ZDO>(); int i = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref i)) { } return list; }
  protected static List<Character> Characters(Func<ZDO, bool> match) => Character.GetAllCharacters()
    .Where(c => c && c.GetComponent<ZNetView>().IsValid() && match(c.GetComponent<ZNetView>().GetZDO())).ToList();
  protected string Cfg(string file) { string path = Path.Combine(Config, file); return File.Exists(path) ? File.ReadAllText(path) : ""; }
  /// <summary>The placement audit's input as its reader demands: the exclusion inventory, its status and the approval of its hash.</summary>
  protected void Approve() {
    string csv = "x,z,radius,reason,prefab\n0,0,1,natural-geometry,none\n";
    File.WriteAllText(Path.Combine(Config, "Valhalla-terrain-exclusions.csv"), csv);
    File.WriteAllText(Path.Combine(Config, "Valhalla-terrain-exclusions.csv.status"), "COMPLETE\nworld=" + World + "\nseed=92839021\n");
    Setting("ValhallaPlacementApproval.cfg", "Approval", "Approved", "true");
    Setting("ValhallaPlacementApproval.cfg", "Approval", "World", World.ToString());
    Setting("ValhallaPlacementApproval.cfg", "Approval", "InventorySha256", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(csv))));
  }
  /// <summary>
  /// The quest file of a player (id 1001) who has taken this world's campaign camps of the regions: a first start reads
  /// the camp addresses the world generates, then the world is closed and the file written for the next start.
  /// </summary>
  protected void ClaimCamps(params int[] regions) {
    Start();
    var claims = new StringBuilder("[CampClaims]\n");
    foreach (int r in regions)
      foreach (object site in (IList)AccessTools.Method(typeof(RealmOutposts), "CampaignSites").Invoke(null, new object[] { r }))
        claims.Append("1001_" + r + "_" + Traverse.Create(site).Field("Key").GetValue() + " = true\n");
    ValhallaExample.Host.Stop();
    foreach (string f in Directory.GetFiles(Config)) File.Delete(f);
    string saves = Path.Combine(Config, "..", "..", "worlds_local"); if (Directory.Exists(saves)) Directory.Delete(saves, true);
    File.WriteAllText(Path.Combine(Config, "ValhallaQuests-" + World + ".cfg"), claims.ToString());
  }
  /// <summary>A remote player with the full mod set (sync 975) standing at the point.</summary>
  protected static ZNetPeer JoinRemote(Vector3 at) { ZNetPeer peer = ValhallaExample.Host.Join(Remote, at); ValhallaExample.Host.Run(0.2f); return peer; }
  protected static void Hit(Component target, float blunt) {
    var hit = new HitData(); hit.m_damage.m_blunt = blunt; hit.SetAttacker(Me);
    if (target is Character c) c.Damage(hit); else ((WearNTear)target).Damage(hit);
  }
  /// <summary>Lets game time pass until the condition holds, at most the given seconds.</summary>
  protected static bool Until(Func<bool> done, float seconds) { for (float t = 0; t < seconds && !done(); t += 0.25f) ValhallaExample.Host.Run(0.25f); return done(); }
  protected static void Teleport(Vector3 at) { Me.TeleportTo(at, Quaternion.identity, false); ValhallaExample.Host.Run(0.2f); }
  /// <summary>Opens the journal (F7) and returns its world-boss rows.</summary>
  protected static List<string> JournalRows() {
    if (!Minimap.IsOpen()) { Input.Press(KeyCode.F7); ValhallaExample.Host.Run(0.1f); }
    ValhallaExample.Host.Run(0.1f);
    return GUI.Drawn.Where(d => d.StartsWith("Boss finale:")).ToList();
  }
}

public class BossTests : BossWorldTest {
  static List<ZPackage> SentToRemote(string rpc, string kind) => ZRoutedRpc.instance.m_sentToPeers
    .Where(d => d.m_targetPeerID == Remote && d.m_methodName == rpc)
    .Select(d => new ZPackage(d.m_parameters.GetArray()).ReadPackage()).Where(p => p.ReadString() == kind).ToList();

  [Fact] // the ledger journal, the snapshots to ready players, the journal rows; a damaged journal fails closed
  public void WorldBossLedgerJournaledAndSentToReadyPlayers() {
    Start();
    Run(1f);
    string journal = Path.Combine(Config, "ValhallaWorldBoss-" + World + ".bin");
    Assert.True(File.Exists(journal));
    Assert.Equal(8, JournalRows().Count(r => r.EndsWith("— Stato: Bloccato — Kill: 0")));
    JoinRemote(Vector3.zero); Run(2.5f);
    ZPackage snapshot = SentToRemote("Valhalla_WorldBoss_v1", "snapshot").Last();
    Assert.Equal(World, snapshot.ReadLong()); snapshot.ReadLong();
    Assert.True(snapshot.ReadBool()); // healthy
    Assert.Equal("Bloccato", snapshot.ReadString());
    Assert.Equal(0L, snapshot.ReadLong());
    Assert.Equal("Accampamenti e Custodi sconfitti: 0/5", snapshot.ReadString());
    Assert.False(snapshot.ReadBool()); // no arena pin while blocked
    Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name.StartsWith("Boss finale:"));
    ValhallaExample.Host.Stop();

    // A journal that does not decode keeps the ledger closed: no kill counts are shown and nothing is written over it.
    File.WriteAllBytes(journal, new byte[] { 7, 7, 7 });
    Start();
    Run(1f);
    Assert.Contains("World boss load failed; fail closed", Log);
    Assert.Equal(8, JournalRows().Count(r => r.EndsWith("— Stato: Bloccato — Kill: non disponibili")));
    Assert.Equal(new byte[] { 7, 7, 7 }, File.ReadAllBytes(journal));
  }

  [Fact] // forge objective, altar summon; the altar boss spawns for a lone host
  public void ForgePillarsFallTheAltarSummonsTheCustodeForALoneHost() {
    // A region-1 hostile camp of this world on rough ground (Fortezza Altgeir): the host walks up to it and skips the intro.
    Start(new Vector3(12536f, 90f, -1235f)); Input.Press(KeyCode.Escape);
    Assert.True(Await("Camp objective registered: camp=", 90));
    Run(2.5f);
    ZNetView core = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Single(v => v && v.IsValid() && v.GetZDO().GetInt("vr_campcore") == 1);
    ZDO data = core.GetZDO(); int camp = data.GetInt("vr_outpost");
    Vector3 origin = data.GetVec3("vr_forge_origin", Vector3.zero); Quaternion yaw = Quaternion.Euler(0f, data.GetFloat("vr_forge_yaw"), 0f);
    string Label() => core.GetComponent<CraftingStation>().m_name;
    // The court's ground plan (rough ground: terrain heights, no paved base), the forge bench on it, the
    // decorations, lights and altar skull.
    Assert.Equal(1, data.GetInt("vr_forge_ground_layout"));
    Assert.True(data.GetFloat("vr_forge_ground_24") < 0f); // the gate sits 4.5 m lower
    Vector3 bench = origin + yaw * new Vector3(0f, 0f, 23f);
    Assert.True(new Vector2(core.transform.position.x - bench.x, core.transform.position.z - bench.z).magnitude < 0.1f);
    GameObject art = GameObject.Find("Necronnir - decorazioni senza collisioni");
    Assert.Equal(2, art.GetComponentsInChildren<Light>().Length);
    Assert.DoesNotContain(art.GetComponentsInChildren<LineRenderer>(), l => l.name == "Canale delle anime"); // paved courts only
    Assert.NotNull(art.GetComponentInChildren<RealmForgeAltar>());
    // Eight pillars guard the altar boss; the seals are retired.
    Assert.Equal((7, 0xFFFF00, 0), (data.GetInt("vr_forge_version"), data.GetInt("vr_forge_targets"), data.GetInt("vr_forge_boss_stage")));
    Assert.Equal("Pilastri: 8 | Boss protetto dai pilastri", Label());
    var marble = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
      .Where(w => w.name.StartsWith("blackmarble_2x2x2") && w.GetComponent<ZNetView>().GetZDO().GetInt("vr_outpost") == camp).ToList();
    foreach (float x in new[] { -11f, 11f })
      foreach (float z in new[] { -25f, -11f, 3f, 17f }) {
        Vector3 pillar = origin + yaw * new Vector3(x, 0f, z);
        foreach (WearNTear piece in marble.Where(w => new Vector2(w.transform.position.x - pillar.x, w.transform.position.z - pillar.z).magnitude < 0.5f)) Hit(piece, 1e6f);
        if (x < 0 && z < -20) Assert.True(Until(() => Label() == "Pilastri: 7 | Boss protetto dai pilastri", 5));
      }
    Assert.True(Until(() => Label() == "Pilastri: 0 | Attiva boss", 5));
    Run(0.6f); // the decorations are rebuilt, within half a second, for the last pillar that fell
    // "Attiva boss" on the altar skull answers within 5 m only and starts the 5 s summons.
    RealmForgeAltar altar = UnityEngine.Object.FindObjectsByType<RealmForgeAltar>(FindObjectsSortMode.None).Single();
    Assert.Equal("Altare della Forgia delle Anime\n[<color=yellow><b>$KEY_Use</b></color>] Attiva boss", altar.GetHoverText());
    Teleport(altar.transform.position + new Vector3(0f, 1f, 7f));
    Assert.False(altar.Interact(Me, false, false));
    Teleport(altar.transform.position + new Vector3(0f, 1f, 3f));
    Assert.True(altar.Interact(Me, false, false));
    Assert.True(Await("Forge boss activated: camp=" + camp + " delay=5 seconds", 1));
    Assert.True(Await("Forge altar boss created: camp=" + camp, 10));
    Character boss = Characters(z => z.GetInt("vr_forge_boss_for") == camp).Single();
    ZDO bossData = boss.GetComponent<ZNetView>().GetZDO();
    Assert.Equal(("Custode dell'Ossario", 6, ZNet.GetUID()), (bossData.GetString("vr_name"), bossData.GetInt("vr_kind"), bossData.GetOwner()));
    Assert.True(boss.IsBoss());
    Assert.True(Until(() => Label() == "Pilastri: 0 | Sconfiggi il Custode nella corte", 5));
    Assert.True(Until(() => !altar, 1)); // the altar skull shows while no boss was summoned
    // The Custode's swing hits those within 8 m, poison included.
    Teleport(boss.transform.position + new Vector3(0f, 1f, 3f)); Hit(boss, 1000f);
    Assert.True(Await("Custode native impact AoE: id=" + bossData.m_uid + " radius=8 targets=1", 15));
    Assert.NotNull(Me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison));
    // Its death is confirmed and the forge camp is captured.
    for (int i = 0; i < 30 && boss && !boss.IsDead(); i++) { Hit(boss, 1e6f); Run(1.6f); }
    Assert.True(Await("Valhalla camp objective destroyed: Fortezza Altgeir", 6));
    Assert.True(Until(() => Label() == "Pilastri: 0 | Boss sconfitto", 5));
  }

  static Vector3 Sanctuary() => (Vector3)AccessTools.Method(typeof(RealmSettlements), "Center").Invoke(null, new object[] { 19 });
  /// <summary>The quest file of player 1001 with the eight runes: ten enemies, five camps and two event bosses in every chapter.</summary>
  void EightRunes() {
    var state = new int[54]; for (int r = 1; r <= 8; r++) { state[r - 1] = 10; state[45 + r] = 2; }
    var text = new StringBuilder("[Characters]\n1001 = " + string.Join(",", state) + "\n[CampClaims]\n");
    for (int r = 1; r <= 8; r++) for (int c = 1; c <= 5; c++) text.Append("1001_" + r + "_" + c + " = true\n");
    File.WriteAllText(Path.Combine(Config, "ValhallaQuests-" + World + ".cfg"), text.ToString());
  }
  /// <summary>vr_finale at the sanctuary, then the menu's challenge button; returns the champion that appears.</summary>
  Character Challenge(int stage) {
    Type("vr_finale"); Run(0.2f);
    GUI.Press("Accetta il prossimo giudizio");
    Assert.True(Until(() => Characters(z => z.GetInt("vr_finale_stage") == stage).Count == 1, 2));
    return Characters(z => z.GetInt("vr_finale_stage") == stage).Single();
  }
  static void Kill(Character c) { for (int i = 0; i < 20 && c && !c.IsDead(); i++) { Hit(c, 1e6f); ValhallaExample.Host.Run(1.6f); } }

  [Fact] // the result of a judgment reaches the host at once
  public void FinaleChampionsChallengedDefeatedAndRewarded() {
    EightRunes();
    Start(Sanctuary() + new Vector3(6f, 40f, 6f));
    Run(3.5f);
    // The host's status poll fills the menu; the challenge spawns Eir at the arena.
    Type("vr_finale"); Run(0.2f);
    Assert.Contains("[Prossima] Eir, Ala delle Brine", GUI.Drawn);
    Character eir = Challenge(1);
    ZDO data = eir.GetComponent<ZNetView>().GetZDO();
    Assert.Equal(("FallenValkyrie(Clone)", "Eir, Ala delle Brine"), (eir.name, data.GetString("vr_name")));
    Assert.True(Vector3.Distance(eir.transform.position, Sanctuary() + new Vector3(0f, 0f, -85f)) < 4f);
    Run(3f); Type("vr_finale"); Run(0.2f); // the server's "state" says a champion lives: no second challenge offered
    Assert.Contains("[Prossima] Eir, Ala delle Brine", GUI.Drawn);
    Assert.DoesNotContain("Accetta il prossimo giudizio", GUI.Drawn);
    // Reinforcements at 65 %.
    Hit(eir, 0.45f * eir.GetMaxHealth());
    Assert.True(Until(() => Characters(z => z.GetString("vr_name") == "Einherjar del Giudizio").Count == 2, 3));
    // The judgment is saved and the host is told at once.
    Kill(eir);
    Assert.True(Await("Valchiria sconfitta: 1/3. Il prossimo giudizio attende al santuario.", 0.5f));
    Assert.Contains("Defeated = 1", Cfg("ValhallaFinale-" + World + ".cfg"));
    Assert.Contains("Valhalla FINAL JUDGMENT committed: defeated=1", Log);
    ValhallaExample.Host.Stop();

    // The fourth judgment: Odin, in his look, then the reward once per player.
    File.WriteAllText(Path.Combine(Config, "ValhallaFinale-" + World + ".cfg"), "[Judgment]\nDefeated = 3\n");
    Start(Sanctuary() + new Vector3(6f, 40f, 6f));
    Run(3.5f);
    Character odin = Challenge(4);
    Assert.Equal("Odino, Padre di Tutti", odin.GetComponent<ZNetView>().GetZDO().GetString("vr_name"));
    Run(0.5f);
    Assert.NotNull(odin.GetComponent<RealmFinaleLook>());
    Kill(odin);
    Assert.True(Await("Odino e stato sconfitto. Il giudizio di Valhalla e compiuto!", 0.5f));
    Type("vr_finale"); Run(0.2f);
    GUI.Press("Riscuoti la ricompensa finale"); Run(0.5f);
    Assert.Contains("Giudizio completato: ricompensa del Padre di Tutti.", Log);
    var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Vector3.Distance(d.transform.position, Me.transform.position) < 5f).ToList();
    foreach (var (item, count) in new[] { ("Coins", 2000), ("Ruby", 20), ("Crystal", 20) })
      Assert.Equal(count, drops.Where(d => d.name.StartsWith(item + "(")).Sum(d => d.m_itemData.m_stack));
    Assert.Contains("1001 = true", Cfg("ValhallaFinale-" + World + ".cfg"));
    GUI.Press("Riscuoti la ricompensa finale"); Run(0.5f);
    Assert.Contains("Ricompensa del giudizio gia riscossa.", Log);
  }

  [Fact] // Refusals: away from the sanctuary, without the eight runes; vr_finale outside Valhalla's land opens nothing
  public void FinaleChallengeRefusedAwayFromTheSanctuaryOrWithoutRunes() {
    Start(Sanctuary() + new Vector3(0f, 40f, 300f));
    Run(3.5f);
    Type("vr_finale"); Run(0.2f); GUI.Press("Accetta il prossimo giudizio"); Run(0.3f);
    Assert.Contains("Raggiungi il Santuario degli Einherjar.", Log);
    Teleport(Sanctuary() + new Vector3(6f, 40f, 6f)); Run(0.5f);
    Type("vr_finale"); Run(0.2f); GUI.Press("Accetta il prossimo giudizio"); Run(0.3f);
    Assert.Contains("Sconfiggi gli otto custodi e conquista le Otto Rune: puoi riscuotere le ricompense nel diario.", Log);
    Assert.Empty(Characters(z => z.GetInt("vr_finale_stage") > 0));
    Teleport(new Vector3(100f, 80f, 100f)); Run(0.5f);
    Type("vr_finale"); Run(0.2f);
    Assert.DoesNotContain("Il giudizio del Valhalla", GUI.Drawn);
  }
}
}
