// Stand-in for the game's world and terrain (Valheim): World, WorldGenerator, BiomeSector, Heightmap, HeightmapBuilder, TerrainComp, WaterVolume, Floating, Vector2i, Vector2s.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A world's identity and its save files (created in the host's save folder when missing).</summary>
public partial class World {
  public string m_name = "", m_seedName = "";
  public int m_seed;
  public long m_uid;
  public bool m_menu;
  public string m_folder;
  public World() { }
  public World(string name, string seedName, int seed, long uid, string folder = null) { m_name = name; m_seedName = seedName; m_seed = seed; m_uid = uid; m_folder = folder; }
  /// <summary>The save path without extension: the .db, .fwl, map and map-cache files sit beside it.</summary>
  public string GetRootPath() {
    string folder = m_folder ?? Path.Combine(Application.persistentDataPath, "worlds_local");
    Directory.CreateDirectory(folder);
    string root = Path.Combine(folder, m_name);
    if (!File.Exists(root + ".fwl")) File.WriteAllText(root + ".fwl", m_name + "\n" + m_seedName + "\n" + m_seed + "\n" + m_uid + "\n");
    if (!File.Exists(root + ".db")) File.WriteAllBytes(root + ".db", ZDOMan.SaveData(new ZDO[0]));
    return root;
  }
  public List<string> GetSavePaths() => new List<string> { GetRootPath() + ".db" };
  public string GetSaveFWLPath() => GetRootPath() + ".fwl";
}

public partial class BiomeSector {
  public WorldGenerator m_generator;
  public Heightmap.Biome m_biome;
  public BiomeSector(WorldGenerator generator, Heightmap.Biome biome) { m_generator = generator; m_biome = biome; }
}

/// <summary>
/// Region 0 of every world: a deterministic height field of the seed (value noise, land near the centre, open sea past
/// r 10000) and a biome rule by distance and height. Heights go through GetBiomeHeight, biomes through the 4-argument GetBiome.
/// </summary>
public partial class WorldGenerator {
  public static WorldGenerator instance;
  public World m_world;
  readonly int m_noiseSeed;
  public WorldGenerator(World world) { m_world = world; m_noiseSeed = world == null ? 0 : world.m_seed; }
  public static void Initialize(World world) { instance = new WorldGenerator(world); }
  public static void Deitialize() { instance = null; }

  float Hash(int x, int z, int salt) {
    uint n = unchecked((uint)(x * 73856093 ^ z * 19349663 ^ (m_noiseSeed + salt * 83492791)));
    n = unchecked((n ^ (n >> 13)) * 1274126177u);
    return (n ^ (n >> 16)) / 4294967295f * 2f - 1f;
  }
  /// <summary>Smooth value noise in -1..1.</summary>
  public float Noise(float x, float z, int salt) {
    int xi = Mathf.FloorToInt(x), zi = Mathf.FloorToInt(z);
    float fx = x - xi, fz = z - zi;
    fx = fx * fx * (3 - 2 * fx); fz = fz * fz * (3 - 2 * fz);
    float a = Hash(xi, zi, salt) + (Hash(xi + 1, zi, salt) - Hash(xi, zi, salt)) * fx;
    float b = Hash(xi, zi + 1, salt) + (Hash(xi + 1, zi + 1, salt) - Hash(xi, zi + 1, salt)) * fx;
    return a + (b - a) * fz;
  }
  /// <summary>The height before biome shaping: about -60..180, raised near the centre, sinking to -60 past r 10000.</summary>
  public float GetBaseHeight(float wx, float wz) {
    float r = Mathf.Sqrt(wx * wx + wz * wz);
    float n = Noise(wx / 1800f, wz / 1800f, 1) * 0.6f + Noise(wx / 600f, wz / 600f, 2) * 0.3f + Noise(wx / 150f, wz / 150f, 3) * 0.1f;
    float h = 44f + n * 110f + Noise(wx / 40f, wz / 40f, 4) * 3f + 25f * Mathf.Clamp01(1f - r / 800f);
    return Mathf.Lerp(h, -60f, (r - 9500f) / 800f);
  }
  static float Length(float x, float z) => Mathf.Sqrt(x * x + z * z);
  public static bool IsAshlands(float x, float y) => Length(x, y - 4000f) > 12000f;
  public static bool IsDeepnorth(float x, float y) => Length(x, y + 4000f) > 12000f;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public float GetAshlandsOceanGradient(float x, float y) => Mathf.Clamp01((Length(x, y - 4000f) - 11500f) / 1000f);

  public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
  public Heightmap.Biome GetBiome(float wx, float wy) => GetBiome(wx, wy, 2f, false);
  /// <summary>Ocean below 30 - oceanLevel (below 30 when waterAlwaysOcean), then polar, mountain and distance rings.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel, bool waterAlwaysOcean) {
    float h = GetBaseHeight(wx, wy);
    if (h < (waterAlwaysOcean ? 30f : 30f - oceanLevel)) return Heightmap.Biome.Ocean;
    if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
    if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
    float r = Length(wx, wy), n = Noise(wx / 900f, wy / 900f, 7);
    if (h > 115f && r > 1000f) return Heightmap.Biome.Mountain;
    if (r < 2500f + n * 500f) return Heightmap.Biome.Meadows;
    if (r < 5000f + n * 800f) return h < 36f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
    if (r < 7500f + n * 800f) return Heightmap.Biome.Plains;
    return Heightmap.Biome.Mistlands;
  }
  /// <summary>The biome's height at a point; the mask's alpha carries lava in the AshLands.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false) {
    mask = new Color(0f, 0f, 0f, 0f);
    float h = GetBaseHeight(wx, wy);
    switch (biome) {
      case Heightmap.Biome.Mountain: h += Mathf.Max(0f, h - 100f) * 0.8f; break;
      case Heightmap.Biome.Swamp: h = Mathf.Lerp(h, 30.5f + Noise(wx / 30f, wy / 30f, 5) * 1.5f, 0.7f); break;
      case Heightmap.Biome.AshLands: mask.a = Mathf.Clamp01(Noise(wx / 40f, wy / 40f, 9) * 3f - 1f); break;
    }
    return h;
  }
  public float GetHeight(float wx, float wy) => GetHeight(wx, wy, out _);
  public float GetHeight(float wx, float wy, out Color mask) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out mask);
  public float GetHeight(Vector3 point) => GetHeight(point.x, point.z);

  [MethodImpl(MethodImplOptions.NoInlining)]
  public BiomeSector GetBiomeSector(float x, float z, bool cached) => new BiomeSector(this, GetBiome(x, z));
  [MethodImpl(MethodImplOptions.NoInlining)]
  public BiomeSector GetBiomeSector(Vector3 point, bool cached) => GetBiomeSector(point.x, point.z, cached);
  /// <summary>Grid cells are 12 wide; cell 1024 is centred on 6.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public BiomeSector GetBiomeSector(int gx, int gy, bool cached) => GetBiomeSector((gx - 1024) * 12f + 6f, (gy - 1024) * 12f + 6f, cached);
}

/// <summary>Builds a heightmap's (w+1)² grid of heights and masks around its centre from the world generator.</summary>
public partial class HeightmapBuilder {
  public class HMBuildData {
    public WorldGenerator m_worldGen;
    public Vector3 m_center;
    public int m_width;
    public float m_scale;
    public bool m_distantLod;
    public List<float> m_baseHeights;
    public Color[] m_baseMask;
    public Heightmap.Biome[] m_cornerBiomes;
    public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) { m_center = center; m_width = width; m_scale = scale; m_distantLod = distantLod; m_worldGen = worldGen; }
  }
  /// <summary>Row-major grid, first point at centre - width*scale/2 on both axes. Where the four corners agree, their biome is used throughout.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void Build(HMBuildData data) {
    WorldGenerator g = data.m_worldGen;
    int n = data.m_width + 1;
    float x0 = data.m_center.x - data.m_width * data.m_scale * 0.5f, z0 = data.m_center.z - data.m_width * data.m_scale * 0.5f, span = data.m_width * data.m_scale;
    data.m_cornerBiomes = new[] { g.GetBiome(x0, z0), g.GetBiome(x0 + span, z0), g.GetBiome(x0, z0 + span), g.GetBiome(x0 + span, z0 + span) };
    bool uniform = System.Array.TrueForAll(data.m_cornerBiomes, b => b == data.m_cornerBiomes[0]);
    data.m_baseHeights = new List<float>(n * n);
    data.m_baseMask = new Color[n * n];
    for (int row = 0; row < n; row++)
      for (int col = 0; col < n; col++) {
        float px = x0 + col * data.m_scale, pz = z0 + row * data.m_scale;
        data.m_baseHeights.Add(g.GetBiomeHeight(uniform ? data.m_cornerBiomes[0] : g.GetBiome(px, pz), px, pz, out Color mask));
        data.m_baseMask[row * n + col] = mask;
      }
  }
}

/// <summary>A zone's ground: heights built by HeightmapBuilder, sampled bilinearly; the render mesh carries biome colours.</summary>
public partial class Heightmap : MonoBehaviour {
  [System.Flags]
  public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
  static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
  public int m_width = 64;
  public float m_scale = 1f;
  public bool m_isDistantLod;
  public List<float> m_heights = new List<float>();
  public Color[] m_mask;
  public Biome[] m_cornerBiomes = new Biome[4];
  /// <summary>Null until the heightmap is built.</summary>
  public List<Biome> m_cornerAltBiomes;
  Texture2D m_paintMask;

  void Awake() { s_heightmaps.Add(this); }
  void OnDestroy() { s_heightmaps.Remove(this); }
  public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
  bool Built => m_heights.Count == (m_width + 1) * (m_width + 1);
  bool Covers(Vector3 p, float margin) { Vector3 c = transform.position; float half = m_width * m_scale * 0.5f + margin; return Mathf.Abs(p.x - c.x) <= half && Mathf.Abs(p.z - c.z) <= half; }
  public static Heightmap FindHeightmap(Vector3 point) { foreach (Heightmap h in s_heightmaps) if (h && h.Built && h.Covers(point, 0f)) return h; return null; }
  public static bool GetHeight(Vector3 point, out float height) { Heightmap h = FindHeightmap(point); height = 0f; if (!h) return false; height = h.Sample(point.x, point.z); return true; }
  public bool GetWorldHeight(Vector3 point, out float height) { height = 0f; if (!Built || !Covers(point, 0f)) return false; height = Sample(point.x, point.z); return true; }
  /// <summary>The ground for the zone's TerrainCollider, reaching a metre past the edge (where a neighbour's ground counts); none beyond.</summary>
  public float ColliderHeight(float x, float z) {
    var p = new Vector3(x, 0f, z);
    if (!Built || !Covers(p, 1f)) return float.NegativeInfinity;
    return Covers(p, 0f) || !GetHeight(p, out float neighbour) ? Sample(x, z) : neighbour;
  }
  public Texture2D GetPaintMask() => m_paintMask;

  /// <summary>Bilinear over the grid, clamped to it; for heights and for the mask's alpha (lava).</summary>
  float Sample(float x, float z, bool lava = false) {
    Vector3 c = transform.position;
    float fx = Mathf.Clamp((x - c.x) / m_scale + m_width * 0.5f, 0f, m_width), fz = Mathf.Clamp((z - c.z) / m_scale + m_width * 0.5f, 0f, m_width);
    int ix = Mathf.Min(Mathf.FloorToInt(fx), m_width - 1), iz = Mathf.Min(Mathf.FloorToInt(fz), m_width - 1), n = m_width + 1;
    float tx = fx - ix, tz = fz - iz;
    float a = At(iz * n + ix, lava), b = At(iz * n + ix + 1, lava), d = At((iz + 1) * n + ix, lava), e = At((iz + 1) * n + ix + 1, lava);
    return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(d, e, tx), tz);
  }
  float At(int i, bool lava) => lava ? (m_mask != null && i < m_mask.Length ? m_mask[i].a : 0f) : m_heights[i];
  /// <summary>Lava from the mask's alpha, only where the world generator says AshLands.</summary>
  public float GetLava(Vector3 point) {
    if (!Built || WorldGenerator.instance == null || WorldGenerator.instance.GetBiome(point.x, point.z) != Biome.AshLands) return 0f;
    return Sample(point.x, point.z, true);
  }

  /// <summary>Builds the heights through HeightmapBuilder.Build, then the render mesh.</summary>
  public void Regenerate() {
    if (WorldGenerator.instance == null) return;
    var data = new HeightmapBuilder.HMBuildData(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
    HeightmapBuilder.Build(data);
    m_heights = data.m_baseHeights; m_mask = data.m_baseMask; m_cornerBiomes = data.m_cornerBiomes;
    m_cornerAltBiomes = new List<Biome>(m_cornerBiomes);
    if (!m_paintMask) m_paintMask = new Texture2D(m_width, m_width) { name = "paintmask" };
    RebuildRenderMesh();
  }
  public void Poke() { if (Built) RebuildRenderMesh(); }

  /// <summary>One vertex per grid point in local space, coloured by the corner biomes.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void RebuildRenderMesh() {
    MeshFilter filter = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
    Mesh mesh = filter.sharedMesh ?? new Mesh { name = "terrain" };
    int n = m_width + 1; float half = m_width * m_scale * 0.5f;
    var vertices = new Vector3[n * n]; var colors = new Color32[n * n];
    for (int row = 0; row < n; row++)
      for (int col = 0; col < n; col++) {
        int i = row * n + col; float tx = (float)col / m_width, tz = (float)row / m_width;
        vertices[i] = new Vector3(col * m_scale - half, m_heights[i], row * m_scale - half);
        colors[i] = Color32.Lerp(Color32.Lerp(GetBiomeColor(m_cornerBiomes[0]), GetBiomeColor(m_cornerBiomes[1]), tx), Color32.Lerp(GetBiomeColor(m_cornerBiomes[2]), GetBiomeColor(m_cornerBiomes[3]), tx), tz);
      }
    mesh.vertices = vertices; mesh.colors32 = colors; mesh.RecalculateNormals();
    filter.sharedMesh = mesh;
  }
  public static Color32 GetBiomeColor(Biome biome) {
    switch (biome) {
      case Biome.Meadows: return new Color32(92, 140, 60, 255);
      case Biome.Swamp: return new Color32(90, 80, 55, 255);
      case Biome.Mountain: return new Color32(220, 220, 230, 255);
      case Biome.BlackForest: return new Color32(50, 80, 40, 255);
      case Biome.Plains: return new Color32(190, 180, 90, 255);
      case Biome.AshLands: return new Color32(110, 40, 30, 255);
      case Biome.DeepNorth: return new Color32(235, 245, 255, 255);
      case Biome.Ocean: return new Color32(30, 60, 120, 255);
      case Biome.Mistlands: return new Color32(90, 85, 100, 255);
      default: return new Color32(0, 0, 0, 255);
    }
  }
}

/// <summary>Terrain edits of a zone (none are made here); loads once its heightmap exists.</summary>
public partial class TerrainComp : MonoBehaviour {
  static List<TerrainComp> s_instances = new List<TerrainComp>();
  Heightmap m_hmap;
  ZNetView m_nview;
  bool m_initialized;
  uint m_lastDataRevision = uint.MaxValue;
  void Awake() { s_instances.Add(this); m_nview = GetComponent<ZNetView>(); Initialize(); }
  void OnDestroy() { s_instances.Remove(this); }
  void Initialize() { if (!m_hmap) m_hmap = Heightmap.FindHeightmap(transform.position); m_initialized = m_hmap; }
  void Update() { CheckLoad(); }
  /// <summary>Reloads when the ZDO's data revision moves: the heightmap's render mesh is rebuilt.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  void CheckLoad() {
    if (!m_initialized) Initialize();
    if (!m_initialized || !m_nview || !m_nview.IsValid()) return;
    uint revision = m_nview.GetZDO().DataRevision;
    if (revision == m_lastDataRevision) return;
    m_lastDataRevision = revision;
    if (m_hmap) m_hmap.Poke();
  }
}

/// <summary>A zone's water: the sea surface at 30 (falling 100 past the old world edge at r 10500), or a lake m_forceDepth above the volume when that is not negative.</summary>
public partial class WaterVolume : MonoBehaviour {
  static readonly List<WaterVolume> s_instances = new List<WaterVolume>();
  public static List<WaterVolume> Instances => s_instances;
  public float m_forceDepth = -1f;
  public Renderer m_waterSurface;
  public float m_size = 64f;
  void Awake() { s_instances.Add(this); if (!m_waterSurface) m_waterSurface = GetComponentInChildren<Renderer>(); }
  void OnDestroy() { s_instances.Remove(this); }
  public bool Covers(Vector3 p) { Vector3 c = transform.position; return Mathf.Abs(p.x - c.x) <= m_size * 0.5f && Mathf.Abs(p.z - c.z) <= m_size * 0.5f; }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => m_forceDepth >= 0f ? transform.position.y + m_forceDepth : point.x * point.x + point.z * point.z > 10500f * 10500f ? -70f : 30f;
}

public partial class Floating : MonoBehaviour {
  /// <summary>The water surface over the point from the volume covering it (kept in previousAndOut); -10000 where no volume is loaded.</summary>
  public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) {
    if (!previousAndOut || !previousAndOut.Covers(p)) { previousAndOut = null; foreach (WaterVolume w in WaterVolume.Instances) if (w && w.Covers(p)) { previousAndOut = w; break; } }
    return previousAndOut ? previousAndOut.GetWaterSurface(p) : -10000f;
  }
}

public partial struct Vector2i : System.IEquatable<Vector2i> {
  public int x, y;
  public Vector2i(int x, int y) { this.x = x; this.y = y; }
  public static Vector2i zero => new Vector2i(0, 0);
  public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
  public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
  public bool Equals(Vector2i o) => this == o;
  public override bool Equals(object o) => o is Vector2i v && this == v;
  public override int GetHashCode() => x * 73856093 ^ y * 19349663;
  public override string ToString() => "(" + x + ", " + y + ")";
}

public partial struct Vector2s : System.IEquatable<Vector2s> {
  public int x, y;
  public Vector2s(int x, int y) { this.x = x; this.y = y; }
  public static Vector2s zero => new Vector2s(0, 0);
  public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
  public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
  public bool Equals(Vector2s o) => this == o;
  public override bool Equals(object o) => o is Vector2s v && this == v;
  public override int GetHashCode() => x * 73856093 ^ y * 19349663;
  public override string ToString() => "(" + x + ", " + y + ")";
}
