// Stand-in for the game's building and world objects (Valheim): Container, Piece, WearNTear, Destructible, MineRock(5), TreeBase, Fireplace, CraftingStation, TeleportWorld, CreatureSpawner, SpawnArea.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

static class NetObject {
  internal static ZDO Zdo(Component c) { ZNetView v = c.GetComponentInParent<ZNetView>(); return v && v.IsValid() ? v.GetZDO() : null; }
  internal static bool Owned(Component c) { ZNetView v = c.GetComponentInParent<ZNetView>(); return v && v.IsValid() && v.IsOwner(); }
  /// <summary>Removes a networked object through ZNetScene (object and ZDO), or plainly without one.</summary>
  internal static void Remove(GameObject go) { if (ZNetScene.instance) ZNetScene.instance.Destroy(go); else Object.Destroy(go); }
}

/// <summary>A chest (or a ship's hold, using the ship's ZNetView): its inventory lives in the ZDO key "items" (a base64 package) and is saved on every change.</summary>
public partial class Container {
  public string m_name = "Chest";
  public int m_width = 3, m_height = 2;
  Inventory m_inventory;

  void Awake() {
    m_inventory = new Inventory(m_name, null, m_width, m_height);
    ZDO zdo = NetObject.Zdo(this);
    string data = zdo != null ? zdo.GetString("items", "") : "";
    if (data.Length > 0) m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
    m_inventory.m_onChanged += Save;
  }

  public Inventory GetInventory() => m_inventory;

  void Save() {
    ZDO zdo = NetObject.Zdo(this);
    if (zdo == null) return;
    var pkg = new ZPackage();
    m_inventory.Save(pkg);
    zdo.Set("items", Convert.ToBase64String(pkg.GetArray()));
  }
}

public partial class Piece {
  public string m_name = "";
  public Requirement[] m_resources = new Requirement[0];
  public CraftingStation m_craftingStation;

  [Serializable]
  public class Requirement {
    public ItemDrop m_resItem;
    public int m_amount = 1;
  }

  public long GetCreator() { ZDO zdo = NetObject.Zdo(this); return zdo != null ? zdo.GetLong(ZDOVars.s_creator, 0L) : 0L; }
}

/// <summary>A building piece's health (ZDO "health"), damage routed to the owner, and wear checked every second from Update.</summary>
public partial class WearNTear {
  public bool m_noRoofWear = true, m_noSupportWear = true, m_snowDamageImmune, m_ashDamageImmune, m_supports = true;
  public Heightmap.Biome m_requiredBiome = Heightmap.Biome.None;
  public float m_outsideRequiredBiomeDamage = 10f;
  public string m_requiredPersistentEvent = "";
  public float m_health = 100f;
  public HitData.DamageModifiers m_damages = new HitData.DamageModifiers();
  /// <summary>Called once when the piece is destroyed (a ship's hull calls Ship.OnDestroyed).</summary>
  [NonSerialized] public Action m_onDestroyed;
  float m_nextWear, m_roofCheckedAt = float.MinValue;
  bool m_haveRoof;
  Vector3 m_biomeAt;
  bool m_biomeKnown;
  Heightmap.Biome m_biome;

  [MethodImpl(MethodImplOptions.NoInlining)]
  void Awake() { m_nextWear = Time.time + 1f; }

  void Update() {
    if (Time.time < m_nextWear) return;
    m_nextWear = Time.time + 1f;
    UpdateWear();
  }

  /// <summary>Owner only: wear outside the required biome, in the Ashlands unless immune, and from rain on an uncovered piece (down to half health).</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateWear() {
    if (!NetObject.Owned(this)) return;
    Vector3 p = transform.position;
    if ((m_requiredBiome != Heightmap.Biome.None || !m_ashDamageImmune) && WorldGenerator.instance != null) {
      if (!m_biomeKnown || (p - m_biomeAt).sqrMagnitude > 1f) { m_biomeKnown = true; m_biomeAt = p; m_biome = WorldGenerator.instance.GetBiome(p); }
      Heightmap.Biome biome = m_biome;
      if (m_requiredBiome != Heightmap.Biome.None && (biome & m_requiredBiome) == 0 && m_outsideRequiredBiomeDamage > 0f) ApplyDamage(m_outsideRequiredBiomeDamage);
      if (!m_ashDamageImmune && biome == Heightmap.Biome.AshLands) ApplyDamage(m_health * 0.05f);
    }
    if (!this || m_noRoofWear || !EnvMan.instance) return;
    EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
    if (env == null || !env.m_isWet || GetHealth() <= m_health * 0.5f || HaveRoof()) return;
    ApplyDamage(m_health * 0.01f);
  }

  float GetHealth() { ZDO zdo = NetObject.Zdo(this); return zdo != null ? zdo.GetFloat(ZDOVars.s_health, m_health) : m_health; }

  /// <summary>Something above the piece (a ray up from its top), looked up at most every 30 s.</summary>
  bool HaveRoof() {
    if (Time.time < m_roofCheckedAt + 30f) return m_haveRoof;
    m_roofCheckedAt = Time.time;
    Vector3 p = transform.position;
    foreach (Collider c in GetComponentsInChildren<Collider>()) p.y = Mathf.Max(p.y, c.bounds.max.y);
    return m_haveRoof = Physics.Raycast(p + Vector3.up * 0.05f, Vector3.up, out RaycastHit _, 30f, LayerMask.GetMask("Default", "piece", "static_solid"));
  }

  public DestructibleType GetDestructibleType() => DestructibleType.Default;

  /// <summary>Routes the hit to the owner, as the game's RPC does.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Damage(HitData hit) {
    ZNetView view = GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return;
    RPC_Damage(ZNet.GetUID(), hit);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void RPC_Damage(long sender, HitData hit) {
    if (!NetObject.Owned(this) || GetHealth() <= 0f) return;
    hit.ApplyResistance(m_damages, out HitData.DamageModifier _);
    float damage = hit.m_damage.GetTotalDamage();
    if (damage > 0f) ApplyDamage(damage);
  }

  /// <summary>Lowers the ZDO health; at 0 the piece is destroyed. False when it was already broken.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool ApplyDamage(float damage) {
    ZDO zdo = NetObject.Zdo(this);
    if (zdo == null) return false;
    float health = zdo.GetFloat(ZDOVars.s_health, m_health);
    if (health <= 0f) return false;
    health -= damage;
    zdo.Set(ZDOVars.s_health, health);
    if (health <= 0f) Destroy();
    return true;
  }

  /// <summary>Owner only: calls m_onDestroyed, then removes the piece through ZNetScene.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Destroy(HitData hitData = null, bool blockDrop = false) {
    if (!NetObject.Owned(this)) return;
    NetObject.Zdo(this).Set(ZDOVars.s_health, 0f);
    Action callback = m_onDestroyed; m_onDestroyed = null;
    callback?.Invoke();
    NetObject.Remove(gameObject);
  }
}

/// <summary>A destructible world object (rocks, stumps): health in the ZDO, removed at 0.</summary>
public partial class Destructible {
  public float m_health = 10f;
  public DestructibleType GetDestructibleType() => DestructibleType.Default;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Damage(HitData hit) {
    if (!NetObject.Owned(this)) return;
    ZDO zdo = NetObject.Zdo(this);
    float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.GetTotalDamage();
    zdo.Set(ZDOVars.s_health, health);
    if (health <= 0f) NetObject.Remove(gameObject);
  }
}

public partial class TreeBase {
  ZNetView m_nview;
  [MethodImpl(MethodImplOptions.NoInlining)]
  void Awake() { m_nview = GetComponent<ZNetView>(); }
}

/// <summary>A fire: fuel in the ZDO (ZDOVars.s_fuel) burns down by one unit per m_secPerFuel seconds unless infinite; UpdateFireplace runs every second.</summary>
public partial class Fireplace {
  public bool m_infiniteFuel;
  public float m_maxFuel = 10f, m_startFuel = 3f, m_secPerFuel = 3f;
  float m_nextUpdate, m_lastBurn;

  void Awake() {
    m_lastBurn = Time.time;
    ZDO zdo = NetObject.Zdo(this);
    if (zdo != null && NetObject.Owned(this) && zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
  }

  void Update() {
    if (Time.time < m_nextUpdate) return;
    m_nextUpdate = Time.time + 1f;
    UpdateFireplace();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateFireplace() {
    float elapsed = Time.time - m_lastBurn;
    m_lastBurn = Time.time;
    if (!NetObject.Owned(this) || m_infiniteFuel) return;
    ZDO zdo = NetObject.Zdo(this);
    float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
    if (fuel > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - elapsed / m_secPerFuel));
  }

  public bool IsBurning() {
    if (m_infiniteFuel) return true;
    ZDO zdo = NetObject.Zdo(this);
    return zdo != null && zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f;
  }
}

public partial class CraftingStation {
  public string m_name = "";
}

/// <summary>A portal: linked to another live portal with the same ZDO "tag"; the local player entering m_activationRange walks into it, and Teleport decides.</summary>
public partial class TeleportWorld {
  public float m_activationRange = 2f, m_exitDistance = 3f;
  static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();
  float m_nextCheck;
  bool m_playerInside;

  void Awake() => s_portals.Add(this);
  void OnDestroy() => s_portals.Remove(this);

  string GetTag() { ZDO zdo = NetObject.Zdo(this); return zdo != null ? zdo.GetString("tag", "") : ""; }
  TeleportWorld Target() { string tag = GetTag(); return s_portals.Find(p => p && p != this && p.GetTag() == tag); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool HaveTarget() => Target();

  [MethodImpl(MethodImplOptions.NoInlining)]
  public string GetHoverText() => "Portal \"" + GetTag() + "\"" + (HaveTarget() ? "" : " (no connection)");

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Teleport(Humanoid human) {
    TeleportWorld target = Target();
    if (!target || !(human is Player player) || player.IsTeleporting()) return;
    player.TeleportTo(target.transform.position + target.transform.forward * m_exitDistance, target.transform.rotation, true);
  }

  void Update() {
    if (Time.time < m_nextCheck) return;
    m_nextCheck = Time.time + 0.25f;
    Player player = Player.m_localPlayer;
    bool inside = player && Vector3.Distance(player.transform.position, transform.position) < m_activationRange;
    if (inside && !m_playerInside) Teleport(player);
    m_playerInside = inside;
  }
}
