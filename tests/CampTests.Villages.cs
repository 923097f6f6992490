// Villages, their wear, citizens, portals and garrisons (the host's own requests for villages and
// garrisons, village pieces assembling), started as the plug-in starts them.
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValhallaRealms.Tests {
public partial class CampTests {
  static readonly Vector3 Village1 = new Vector3(13941f, 52f, 196f); // Borgo degli Esuli, realm 1

  [Fact] // village and garrison requests of the host, village pieces assembling
  public void VillageIsAssembledCommittedGarrisonedAndKeepsItsPortalsShut() {
    Start(Village1 + new Vector3(0f, 2f, -46f));
    WearNTear first = null;
    for (int i = 0; i < 1200 && !first; i++) { Run(0.05f); first = Tagged("vr_village", 1).Select(v => v.GetComponent<WearNTear>()).FirstOrDefault(w => w); }
    Assert.True(first, "no village piece placed");
    Assert.False(first.m_noSupportWear); // support wear stays on while the blueprint (key 100001) assembles
    Assert.True(Await("Valhalla village committed: Borgo degli Esuli objects=", 60));
    Assert.Contains("Valhalla BEST blueprint placed: Efficient Solo Base - Builder Seven objects=139 site=100001", Log);
    string file = "ValhallaVillages-" + World + ".cfg";
    Assert.Equal("true", Cfg(file, "Settlements", "Realm1"));
    Assert.Equal("true", Cfg(file, "Blueprint2", "Realm1"));
    var village = Tagged("vr_village", 1);
    Assert.Single(village.Select(v => v.GetZDO().GetInt("vr_vtoken", 0)).Distinct());
    Assert.Equal(1, village.Single(v => v.GetZDO().GetPrefab() == "piece_workbench".GetStableHashCode()).GetZDO().GetInt("vr_vcomplete", 0));
    Assert.Contains("Borgo degli Esuli", Pins);
    // Wear is re-protected on every wear update.
    first.m_noRoofWear = true; first.m_snowDamageImmune = false;
    Run(1.1f);
    Assert.False(first.m_noRoofWear); Assert.True(first.m_snowDamageImmune);
    // The first citizen talks and opens the allies menu.
    RealmCitizen citizen = Object.FindObjectsByType<RealmCitizen>(FindObjectsSortMode.None).Single(c => c.Name == "Eydis, cronista degli Esuli");
    Assert.Equal("Eydis, cronista degli Esuli\n[<color=yellow><b>$KEY_Use</b></color>] Parla", citizen.GetHoverText());
    Me.TeleportTo(citizen.transform.position + Vector3.right * 2f, Quaternion.identity, false); // walks up to talk
    Assert.False(citizen.Interact(Me, true, false));
    Assert.True(citizen.Interact(Me, false, false)); Run(0.05f);
    Assert.Contains("Alleato - Eydis, cronista degli Esuli", GUI.Drawn);
    // The village portal stays shut even with a player's portal of the same tag elsewhere.
    TeleportWorld shut = village.Select(v => v.GetComponent<TeleportWorld>()).Single(t => t);
    TeleportWorld own = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), Me.transform.position + Vector3.right * 40f, Quaternion.identity).GetComponent<TeleportWorld>();
    Run(0.05f);
    Assert.True(own.HaveTarget());
    Assert.False(shut.HaveTarget());
    Assert.Equal("Portale dell'accampamento disattivato", shut.GetHoverText());
    Me.transform.position = shut.transform.position + Vector3.forward; Run(0.3f); // walks into it
    Assert.Contains("[Center] Passaggio tra accampamenti disattivato. Raggiungi gli altri villaggi a piedi o in nave.", Log);
    Assert.False(Me.IsTeleporting()); Assert.True(Vector3.Distance(shut.transform.position, Me.transform.position) < 2f);
    // The ready village asks for its garrison; six Dverger guards hold the six slots.
    Assert.True(Await("Valhalla allied garrison committed: Borgo degli Esuli; 3 inside + 3 outside slots", 30));
    var garrison = Tagged("vr_garrison", 100001);
    Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, garrison.Select(v => v.GetZDO().GetInt("vr_guard_slot", -1)).OrderBy(s => s));
    Assert.All(garrison, v => Assert.Equal("Dverger".GetStableHashCode(), v.GetZDO().GetPrefab()));
    Assert.All(garrison, v => Assert.True(v.GetComponent<RealmGuardPatrol>()));
    Assert.Equal("true", Cfg("ValhallaGarrisons-" + World + ".cfg", "Ready", "100001"));
  }
}
}
