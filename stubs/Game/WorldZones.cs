// Stand-in for the game's zones and natural spawning (Valheim): ZoneSystem (zone loading, ground, vegetation, locations), SpawnSystem, SpawnSystemList, SimulationDistance.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Loads the zones around the reference position (ZNet.GetReferencePosition): each gets a ground object on layer
/// "terrain" (Heightmap, TerrainCollider, a WaterVolume child and a SpawnSystem); vegetation is placed once per zone.
/// Zones that leave the area unload after m_zoneTTL seconds.
/// </summary>
public partial class ZoneSystem : MonoBehaviour {
  [System.Serializable]
  public class ZoneVegetation {
    public string m_name = "";
    public GameObject m_prefab;
    public bool m_enable = true;
    public float m_min, m_max = 1f;
    public Heightmap.Biome m_biome;
    public float m_minAltitude = 0.5f, m_maxAltitude = 1000f;
    public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
  }
  public class ZoneLocation { public string m_prefabName = ""; public float m_exteriorRadius = 20f; }
  public class LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
  class ZoneData { public GameObject m_root; public float m_ttl; }

  public static ZoneSystem instance;
  public float m_zoneSize = 64f;
  public int m_activeArea = 2; // in zones around the reference zone; ZNetScene's active area too
  public float m_zoneTTL = 4f;
  public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
  public SpawnSystemList m_spawnList;
  readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
  readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
  readonly List<LocationInstance> m_locations = new List<LocationInstance>();
  Material m_waterMaterial;
  WorldGenerator m_generator;

  /// <summary>Prefab name, biomes, count range and (optionally) a maximum distance from the world centre.</summary>
  static readonly (string name, Heightmap.Biome biome, float min, float max, float maxDistance)[] s_vegetation = {
    ("Beech1", Heightmap.Biome.Meadows, 1, 3, 5000), ("FirTree", Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain | Heightmap.Biome.Mistlands, 2, 4, 0),
    ("Pinetree_01", Heightmap.Biome.BlackForest, 1, 2, 0), ("SwampTree2", Heightmap.Biome.Swamp, 1, 3, 0), ("YggaShoot_small1", Heightmap.Biome.Mistlands, 1, 2, 0),
    ("Mistlands_Mist", Heightmap.Biome.Mistlands, 1, 1, 0), ("Bush01", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 0, 2, 0),
    ("Rock_3", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mountain, 0, 1, 0) };
  /// <summary>Natural spawners: prefab name, biomes, max nearby, chance %, by day, by night.</summary>
  static readonly (string name, Heightmap.Biome biome, int max, float chance, bool day, bool night)[] s_spawners = {
    ("Boar", Heightmap.Biome.Meadows, 2, 50, true, true), ("Deer", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 2, 40, true, false),
    ("Neck", Heightmap.Biome.Meadows | Heightmap.Biome.Swamp, 2, 30, true, true), ("Greydwarf", Heightmap.Biome.BlackForest, 3, 40, true, true),
    ("Skeleton", Heightmap.Biome.BlackForest, 2, 30, false, true), ("Draugr", Heightmap.Biome.Swamp, 3, 40, true, true),
    ("Wolf", Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth, 2, 30, true, true), ("Lox", Heightmap.Biome.Plains, 1, 20, true, true),
    ("Goblin", Heightmap.Biome.Plains, 2, 20, true, true), ("Seeker", Heightmap.Biome.Mistlands, 2, 30, true, true),
    ("Charred_Melee", Heightmap.Biome.AshLands, 2, 30, true, true) };

  void Awake() {
    instance = this;
    m_waterMaterial = new Material(Shader.Find("Standard")) { name = "water" };
    var holder = new GameObject("_SpawnLists");
    holder.SetActive(false);
    holder.transform.SetParent(transform, false);
    m_spawnList = holder.AddComponent<SpawnSystemList>();
  }
  void OnDestroy() { UnloadAll(); if (instance == this) instance = null; }
  void UnloadAll() { foreach (ZoneData z in m_zones.Values) if (z.m_root) DestroyImmediate(z.m_root); m_zones.Clear(); }

  public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
  public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);
  public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
  public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
  /// <summary>The loaded ground's height (the heightmap the TerrainCollider also uses); false where no zone is loaded.</summary>
  public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);

  /// <summary>The start location, found once on the first land of height 34 or more spiralling out from the centre.</summary>
  public List<LocationInstance> GetLocationList() {
    // Only the start temple is ever listed here; the game's ZoneSystem returns every generated
    // location instance, such as boss altars and dungeons, not just the start.
    if (m_locations.Count == 0 && WorldGenerator.instance != null) {
      Vector3 start = Vector3.zero;
      for (float r = 0f; r < 4000f; r += 32f) {
        bool found = false;
        for (int i = 0; i < 16 && !found; i++) {
          Vector3 p = new Vector3(Mathf.Sin(i * Mathf.PI / 8f) * r, 0f, Mathf.Cos(i * Mathf.PI / 8f) * r);
          if (WorldGenerator.instance.GetHeight(p.x, p.z) >= 34f) { start = p; found = true; }
        }
        if (found) break;
      }
      m_locations.Add(new LocationInstance { m_location = new ZoneLocation { m_prefabName = "StartTemple", m_exteriorRadius = 20f }, m_position = start, m_placed = true });
    }
    return m_locations;
  }

  /// <summary>Chebyshev distance of two zones within radius.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool distant) => Mathf.Abs(zone.x - center.x) <= radius && Mathf.Abs(zone.y - center.y) <= radius;

  Vector3 ReferencePosition() => ZNet.instance ? ZNet.instance.GetReferencePosition() : Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;

  void Update() {
    if (WorldGenerator.instance == null) return;
    if (m_generator != WorldGenerator.instance) { UnloadAll(); m_generatedZones.Clear(); m_locations.Clear(); m_generator = WorldGenerator.instance; }
    Vector2s center = GetZone(ReferencePosition());
    int scan = Mathf.Max(m_activeArea, SimulationDistance.NearSimulationDistance);
    for (int y = -scan; y <= scan; y++)
      for (int x = -scan; x <= scan; x++) {
        var zone = new Vector2s(center.x + x, center.y + y);
        if (!ZonesWithinRadius(center, zone, m_activeArea, false)) continue;
        if (!m_zones.TryGetValue(zone, out ZoneData data)) data = LoadZone(zone);
        data.m_ttl = -Time.deltaTime;
      }
    UpdateTTL(Time.deltaTime);
  }
  /// <summary>Ages the loaded zones; those left out of the area for m_zoneTTL seconds are unloaded (their objects stay).</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateTTL(float dt) {
    foreach (var pair in m_zones.ToList()) {
      pair.Value.m_ttl += dt;
      if (pair.Value.m_ttl <= m_zoneTTL) continue;
      if (pair.Value.m_root) Destroy(pair.Value.m_root);
      m_zones.Remove(pair.Key);
    }
  }

  ZoneData LoadZone(Vector2s zone) {
    Vector3 pos = GetZonePos(zone);
    var root = new GameObject("Zone" + zone) { layer = LayerMask.NameToLayer("terrain") };
    root.transform.position = pos;
    root.AddComponent<MeshFilter>(); root.AddComponent<MeshRenderer>();
    Heightmap heightmap = root.AddComponent<Heightmap>();
    heightmap.m_width = Mathf.RoundToInt(m_zoneSize);
    heightmap.Regenerate();
    root.AddComponent<TerrainCollider>().height = heightmap.ColliderHeight;
    var water = new GameObject("WaterVolume") { layer = LayerMask.NameToLayer("WaterVolume") };
    water.transform.SetParent(root.transform, false);
    water.transform.localPosition = new Vector3(0f, 30f, 0f);
    var surface = new GameObject("WaterSurface");
    surface.transform.SetParent(water.transform, false);
    surface.AddComponent<MeshFilter>(); surface.AddComponent<MeshRenderer>().sharedMaterial = m_waterMaterial;
    water.AddComponent<WaterVolume>().m_size = m_zoneSize;
    if (m_spawnList.m_spawners.Count == 0) SetupRules();
    root.AddComponent<SpawnSystem>().m_spawnLists.Add(m_spawnList);
    var data = new ZoneData { m_root = root };
    m_zones[zone] = data;
    if (m_generatedZones.Add(zone)) PlaceVegetation(zone, pos, heightmap);
    return data;
  }

  /// <summary>Fills the vegetation and spawner rules from the prefabs ZNetScene has (missing ones are left out).</summary>
  void SetupRules() {
    if (!ZNetScene.instance) return;
    if (m_vegetation.Count == 0)
      foreach (var v in s_vegetation) {
        GameObject prefab = ZNetScene.instance.GetPrefab(v.name);
        if (prefab) m_vegetation.Add(new ZoneVegetation { m_name = v.name, m_prefab = prefab, m_biome = v.biome, m_min = v.min, m_max = v.max, m_maxDistanceFromCenter = v.maxDistance });
      }
    foreach (var s in s_spawners) {
      GameObject prefab = ZNetScene.instance.GetPrefab(s.name);
      if (prefab) m_spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_name = s.name, m_prefab = prefab, m_biome = s.biome, m_maxSpawned = s.max, m_spawnChance = s.chance, m_spawnAtDay = s.day, m_spawnAtNight = s.night });
    }
  }

  /// <summary>Places the m_vegetation rules' prefabs in a zone, with randomness seeded by the world and the zone.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Heightmap hmap) {
    WorldGenerator g = WorldGenerator.instance;
    var rnd = new System.Random((g.m_world == null ? 0 : g.m_world.m_seed) ^ zoneID.x * 4271 ^ zoneID.y * 7919);
    float half = m_zoneSize * 0.5f;
    foreach (ZoneVegetation veg in m_vegetation) {
      if (!veg.m_enable || !veg.m_prefab) continue;
      int count = (int)System.Math.Round(veg.m_min + rnd.NextDouble() * (veg.m_max - veg.m_min));
      for (int i = 0; i < count; i++) {
        Vector3 p = zoneCenterPos + new Vector3((float)(rnd.NextDouble() * 2 - 1) * half, 0f, (float)(rnd.NextDouble() * 2 - 1) * half);
        float rotation = (float)rnd.NextDouble() * 360f, distance = new Vector2(p.x, p.z).magnitude;
        if (distance < veg.m_minDistanceFromCenter || (veg.m_maxDistanceFromCenter > 0f && distance > veg.m_maxDistanceFromCenter)) continue;
        if ((g.GetBiome(p.x, p.z) & veg.m_biome) == 0 || !hmap.GetWorldHeight(p, out float ground)) continue;
        if (ground - 30f < veg.m_minAltitude || ground - 30f > veg.m_maxAltitude) continue;
        p.y = ground;
        Instantiate(veg.m_prefab, p, Quaternion.Euler(0f, rotation, 0f));
      }
    }
  }
}

public partial class SpawnSystemList : MonoBehaviour {
  public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

/// <summary>
/// A zone's natural spawning, every 4 s on the server: for each enabled spawner whose biome, time of day and environment
/// fit, a chance roll spawns it 25..80 m from the local player inside the zone while fewer than m_maxSpawned are around.
/// The active random event's spawners join while the player is in its range.
/// </summary>
public partial class SpawnSystem : MonoBehaviour {
  [System.Serializable]
  public class SpawnData {
    public string m_name = "";
    public bool m_enabled = true;
    public GameObject m_prefab;
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public List<string> m_requiredEnvironments = new List<string>();
    public int m_maxSpawned = 1;
    public float m_spawnInterval = 60f, m_spawnChance = 100f, m_spawnDistance = 25f;
    public bool m_spawnAtDay = true, m_spawnAtNight = true;
    public float m_minAltitude = 0f, m_maxAltitude = 1000f;
    public SpawnData Clone() { var c = (SpawnData)MemberwiseClone(); c.m_requiredEnvironments = new List<string>(m_requiredEnvironments); return c; }
  }
  public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
  Heightmap m_heightmap;
  readonly Dictionary<SpawnData, float> m_lastSpawn = new Dictionary<SpawnData, float>();
  float m_nextUpdate;

  void Awake() { m_heightmap = GetComponent<Heightmap>(); }
  void Update() {
    if (Time.time < m_nextUpdate) return;
    m_nextUpdate = Time.time + 4f;
    // Only the server spawns here, and UpdateSpawning only spawns around the local player; the
    // game's SpawnSystem runs on the zone's owner and spawns around the players near the zone.
    if (ZNet.instance && !ZNet.instance.IsServer()) return;
    UpdateSpawning();
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateSpawning() {
    Player player = Player.m_localPlayer;
    if (!m_heightmap || m_heightmap.m_cornerAltBiomes == null || !player || player.IsDead()) return;
    foreach (SpawnSystemList list in m_spawnLists) if (list) foreach (SpawnData data in list.m_spawners) UpdateSpawnList(data, player.transform.position, false);
    RandomEvent ev = RandEventSystem.instance ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
    if (ev != null && ev.m_spawn != null && Vector3.Distance(ev.m_pos, player.transform.position) <= ev.m_eventRange)
      foreach (SpawnData data in ev.m_spawn) UpdateSpawnList(data, player.transform.position, true);
  }
  void UpdateSpawnList(SpawnData data, Vector3 player, bool eventSpawner) {
    if (data == null || !data.m_enabled || !data.m_prefab) return;
    if (m_lastSpawn.TryGetValue(data, out float last) && Time.time - last < data.m_spawnInterval) return;
    m_lastSpawn[data] = Time.time;
    if (!eventSpawner) {
      if (WorldGenerator.instance == null || (WorldGenerator.instance.GetBiome(transform.position) & data.m_biome) == 0) return;
      bool night = EnvMan.instance && EnvMan.instance.IsNight();
      if (night ? !data.m_spawnAtNight : !data.m_spawnAtDay) return;
      EnvSetup env = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment() : null;
      if (data.m_requiredEnvironments != null && data.m_requiredEnvironments.Count > 0 && (env == null || !data.m_requiredEnvironments.Contains(env.m_name))) return;
    }
    if (Random.Range(0f, 100f) > data.m_spawnChance) return;
    int near = 0;
    foreach (Character c in Character.GetAllCharacters()) if (c && c.name.StartsWith(data.m_prefab.name) && Vector3.Distance(c.transform.position, transform.position) < 64f) near++;
    if (near >= data.m_maxSpawned) return;
    Vector3 p = transform.position + new Vector3(Random.Range(-32f, 32f), 0f, Random.Range(-32f, 32f));
    float distance = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(player.x, 0f, player.z));
    if (distance < data.m_spawnDistance || distance > 80f || !m_heightmap.GetWorldHeight(p, out float ground)) return;
    if (ground - 30f < data.m_minAltitude || ground - 30f > data.m_maxAltitude) return;
    p.y = ground + 0.5f;
    Spawn(data, p, eventSpawner);
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) {
    // Only instantiates the prefab with a random yaw, and eventSpawner is ignored; the game's
    // Spawn also sets the creature's level and marks creatures from event spawners as event
    // creatures.
    Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
  }
}

public partial class SimulationDistance {
  static int s_near = 2;
  public static int NearSimulationDistance { [MethodImpl(MethodImplOptions.NoInlining)] get => s_near; set => s_near = value; }
}
