// Stand-in for the game's map (Valheim): Minimap with its textures, exploration, pins and map data formats.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A size×size map of the world, pixel (x, z) covering world (x - size/2, z - size/2)·m_pixelSize. Start loads the cached
/// textures or generates them (biome colours, heights, masks), then loads the exploration saved beside the world
/// (Game.Logout saves it).
/// Exploration lives in two bit layers (own, others'); the fog texture mirrors them (red: unexplored, green: not by others).
/// Map data: int version 8, then a compressed block [int size][size² own bytes][size² others' bytes][saved pins].
/// Shared map data: [int version 3][int size²][size² bytes].
/// </summary>
public partial class Minimap : MonoBehaviour {
  public enum MapMode { None, Small, Large }
  public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
  public class PinAuthor { public string m_id = ""; }
  public class PinData {
    public string m_name = "";
    public PinType m_type;
    public Vector3 m_pos;
    public bool m_save, m_checked;
    public long m_ownerID;
    public PinAuthor m_author;
  }
  const int MapVersion = 8, SharedVersion = 3;

  public static Minimap instance;
  public int m_textureSize = 256;
  public float m_pixelSize = 96f;
  public float m_minZoom = 0.01f, m_maxZoom = 1f, m_smallZoom = 0.1f, m_largeZoom = 0.5f, m_previousSmallZoom = 0.1f, m_previousLargeZoom = 0.5f;
  public float m_exploreRadius = 100f;
  public Texture2D m_mapTexture, m_forestMaskTexture, m_heightTexture, m_fogTexture;
  public GameObject m_smallRoot, m_largeRoot;
  public RawImage m_mapImageSmall, m_mapImageLarge;
  public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
  public List<PinData> m_pins = new List<PinData>();
  BitArray m_explored, m_exploredOthers;
  MapMode m_mode = MapMode.None;
  Vector3 m_mapCenter;
  bool m_pointShown;
  World m_world;

  void Awake() {
    instance = this;
    int size = m_textureSize;
    m_mapTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "_Map", wrapMode = TextureWrapMode.Clamp };
    m_forestMaskTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "_MapForestMask", wrapMode = TextureWrapMode.Clamp };
    m_heightTexture = new Texture2D(size, size, TextureFormat.RFloat, false) { name = "_MapHeight", wrapMode = TextureWrapMode.Clamp };
    m_fogTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "_MapFog", wrapMode = TextureWrapMode.Clamp };
    m_explored = new BitArray(size * size); m_exploredOthers = new BitArray(size * size);
    UpdateFog();
    m_smallRoot = Panel("small", transform); m_largeRoot = Panel("large", transform);
    m_mapImageSmall = Panel("map", m_smallRoot.transform).AddComponent<RawImage>(); m_mapImageLarge = Panel("map", m_largeRoot.transform).AddComponent<RawImage>();
    m_mapImageSmall.texture = m_mapImageLarge.texture = m_mapTexture;
    m_biomeNameSmall = Panel("biome", m_smallRoot.transform).AddComponent<TextMeshProUGUI>(); m_biomeNameLarge = Panel("biome", m_largeRoot.transform).AddComponent<TextMeshProUGUI>();
    SetMapMode(MapMode.Small);
  }
  static GameObject Panel(string name, Transform parent) { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false); return go; }
  void OnDestroy() { if (instance == this) instance = null; }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void Start() {
    if (WorldGenerator.instance == null) return;
    m_world = WorldGenerator.instance.m_world;
    if (!TryLoadMinimapTextureData()) { GenerateWorldMap(); SaveMapTextureDataToDisk(); }
    LoadMapData();
  }
  void Update() {
    Player player = Player.m_localPlayer;
    if (!player) return;
    Explore(player.transform.position, m_exploreRadius);
    UpdateMap(player, Time.deltaTime, !Menu.IsVisible());
    UpdateBiome(player);
  }

  public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;
  public void SetMapMode(MapMode mode) {
    if (mode != MapMode.Large) m_pointShown = false;
    m_mode = mode;
    m_smallRoot.SetActive(mode == MapMode.Small); m_largeRoot.SetActive(mode == MapMode.Large);
  }
  public void ShowPointOnMap(Vector3 point) { SetMapMode(MapMode.Large); m_mapCenter = point; m_pointShown = true; }
  /// <summary>The only AddPin; author is the pin's platform author.</summary>
  public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PinAuthor author = null) {
    var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author ?? new PinAuthor() };
    m_pins.Add(pin);
    return pin;
  }
  public void RemovePin(PinData pin) { m_pins.Remove(pin); }
  PinData GetClosestPin(Vector3 pos, float radius) {
    PinData best = null; float bestDistance = radius;
    foreach (PinData pin in m_pins) { float d = new Vector2(pin.m_pos.x - pos.x, pin.m_pos.z - pos.z).magnitude; if (d <= bestDistance) { best = pin; bestDistance = d; } }
    return best;
  }
  /// <summary>The world point under the mouse on the large map, which spans the screen height.</summary>
  Vector3 ScreenToWorldPoint(Vector3 mouse) {
    float worldPerScreen = m_largeZoom * m_textureSize * m_pixelSize / Screen.height;
    return m_mapCenter + new Vector3((mouse.x - Screen.width * 0.5f) * worldPerScreen, 0f, (mouse.y - Screen.height * 0.5f) * worldPerScreen);
  }
  void OnMapLeftClick() { PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_pixelSize * 2f); if (pin != null) pin.m_checked = !pin.m_checked; }
  void RemovePinUnderPointer() { PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_pixelSize * 2f); if (pin != null) RemovePin(pin); }

  bool WorldToPixel(Vector3 p, out int x, out int z) {
    x = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2); z = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2);
    return x >= 0 && z >= 0 && x < m_textureSize && z < m_textureSize;
  }
  /// <summary>Marks the pixels within radius of p explored and clears their red fog; true when any changed.</summary>
  public bool Explore(Vector3 p, float radius) {
    WorldToPixel(p, out int px, out int pz);
    int r = Mathf.CeilToInt(radius / m_pixelSize), size = m_textureSize;
    var changed = new List<int>();
    for (int z = pz - r; z <= pz + r; z++)
      for (int x = px - r; x <= px + r; x++) {
        if (x < 0 || z < 0 || x >= size || z >= size || (x - px) * (x - px) + (z - pz) * (z - pz) > r * r) continue;
        int i = z * size + x;
        if (!m_explored[i]) { m_explored[i] = true; changed.Add(i); }
      }
    if (changed.Count == 0) return false;
    Color[] fog = m_fogTexture.GetPixels();
    foreach (int i in changed) fog[i].r = 0f;
    m_fogTexture.SetPixels(fog); m_fogTexture.Apply();
    return true;
  }
  void UpdateFog() {
    Color[] fog = new Color[m_textureSize * m_textureSize];
    for (int i = 0; i < fog.Length; i++) fog[i] = new Color(m_explored[i] ? 0f : 1f, m_exploredOthers[i] ? 0f : 1f, 0f, 1f);
    m_fogTexture.SetPixels(fog); m_fogTexture.Apply();
  }

  /// <summary>Centres the shown image on the player (or on a shown point) at the mode's zoom.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateMap(Player player, float dt, bool takeInput) {
    // dt and takeInput are never read here, so the map is only recentred and never panned or
    // zoomed from input; the game's UpdateMap also handles zooming and dragging the large map.
    if (!m_pointShown) m_mapCenter = player.transform.position;
    bool large = m_mode == MapMode.Large;
    float zoom = Mathf.Clamp(large ? m_largeZoom : m_smallZoom, m_minZoom, m_maxZoom);
    float u = m_mapCenter.x / m_pixelSize / m_textureSize + 0.5f, v = m_mapCenter.z / m_pixelSize / m_textureSize + 0.5f;
    (large ? m_mapImageLarge : m_mapImageSmall).uvRect = new Rect(u - zoom * 0.5f, v - zoom * 0.5f, zoom, zoom);
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateBiome(Player player) {
    Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(player.transform.position) : Heightmap.Biome.None;
    // The biome's enum name is localized as it stands; the game localizes a "$biome_" token built
    // from the lower-case name, so the shown labels differ.
    string label = Localization.instance.Localize(biome.ToString());
    m_biomeNameSmall.text = label; m_biomeNameLarge.text = label;
  }

  /// <summary>Samples each pixel's centre: biome colour (sea blue below 30), height in red, mask from GetMaskColor.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  void GenerateWorldMap() {
    WorldGenerator g = WorldGenerator.instance;
    int size = m_textureSize;
    var map = new Color32[size * size]; var mask = new Color[size * size]; var heights = new Color[size * size];
    for (int z = 0; z < size; z++)
      for (int x = 0; x < size; x++) {
        float wx = (x - size / 2 + 0.5f) * m_pixelSize, wz = (z - size / 2 + 0.5f) * m_pixelSize;
        Heightmap.Biome biome = g.GetBiome(wx, wz);
        float h = g.GetBiomeHeight(biome, wx, wz, out Color _);
        int i = z * size + x;
        map[i] = h < 30f ? Color32.Lerp(new Color32(50, 90, 160, 255), new Color32(10, 30, 80, 255), (30f - h) / 60f) : Heightmap.GetBiomeColor(biome);
        heights[i] = new Color(h, 0f, 0f, 1f);
        mask[i] = GetMaskColor(wx, wz, h, biome);
      }
    m_mapTexture.SetPixels32(map); m_mapTexture.Apply();
    m_forestMaskTexture.SetPixels(mask); m_forestMaskTexture.Apply();
    m_heightTexture.SetPixels(heights); m_heightTexture.Apply();
  }
  /// <summary>Red: forest; blue: lava (AshLands, from the height mask); nothing under water.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  Color GetMaskColor(float wx, float wy, float height, Heightmap.Biome biome) {
    if (height < 30f) return new Color(0f, 0f, 0f, 0f);
    float lava = 0f;
    if (biome == Heightmap.Biome.AshLands) { WorldGenerator.instance.GetBiomeHeight(biome, wx, wy, out Color m); lava = m.a; }
    return new Color((biome & (Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Mistlands)) != 0 ? 1f : 0f, 0f, lava, 0f);
  }

  string WorldPath(string extension) => m_world == null ? null : m_world.GetRootPath() + extension;
  /// <summary>The texture cache: size, pixel size, then per pixel the map colour, the mask colour and the height.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  bool TryLoadMinimapTextureData() {
    string path = WorldPath(".mapcache");
    if (path == null || !File.Exists(path)) return false;
    using (var r = new BinaryReader(File.OpenRead(path))) {
      int size = r.ReadInt32();
      if (size != m_textureSize || r.ReadSingle() != m_pixelSize) return false;
      var map = new Color32[size * size]; var mask = new Color[size * size]; var heights = new Color[size * size];
      for (int i = 0; i < map.Length; i++) {
        map[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
        mask[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        heights[i] = new Color(r.ReadSingle(), 0f, 0f, 1f);
      }
      m_mapTexture.SetPixels32(map); m_forestMaskTexture.SetPixels(mask); m_heightTexture.SetPixels(heights);
    }
    return true;
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void SaveMapTextureDataToDisk() {
    string path = WorldPath(".mapcache");
    if (path == null) return;
    Color32[] map = m_mapTexture.GetPixels32(); Color[] mask = m_forestMaskTexture.GetPixels(), heights = m_heightTexture.GetPixels();
    using (var w = new BinaryWriter(File.Create(path))) {
      w.Write(m_textureSize); w.Write(m_pixelSize);
      for (int i = 0; i < map.Length; i++) { w.Write(map[i].r); w.Write(map[i].g); w.Write(map[i].b); w.Write(map[i].a); w.Write(mask[i].r); w.Write(mask[i].g); w.Write(mask[i].b); w.Write(mask[i].a); w.Write(heights[i].r); }
    }
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void DeleteMapTextureData() { string path = WorldPath(".mapcache"); if (path != null && File.Exists(path)) File.Delete(path); }

  /// <summary>Loads the exploration and pins saved for this world, when there are any.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  void LoadMapData() { string path = WorldPath(".map"); if (path != null && File.Exists(path)) SetMapData(File.ReadAllBytes(path)); }
  /// <summary>
  /// Writes the data to a .map file beside the world; the game keeps each world's map data in the
  /// player profile instead.
  /// </summary>
  public void SaveMapData() { string path = WorldPath(".map"); if (path != null) File.WriteAllBytes(path, GetMapData()); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public byte[] GetMapData() {
    var stream = new MemoryStream();
    using (var w = new BinaryWriter(stream)) {
      w.Write(m_textureSize);
      for (int i = 0; i < m_explored.Length; i++) w.Write(m_explored[i]);
      for (int i = 0; i < m_exploredOthers.Length; i++) w.Write(m_exploredOthers[i]);
      List<PinData> saved = m_pins.FindAll(p => p.m_save);
      w.Write(saved.Count);
      foreach (PinData pin in saved) { w.Write(pin.m_name); w.Write(pin.m_pos.x); w.Write(pin.m_pos.y); w.Write(pin.m_pos.z); w.Write((int)pin.m_type); w.Write(pin.m_checked); w.Write(pin.m_ownerID); }
    }
    var package = new ZPackage();
    package.Write(MapVersion);
    package.WriteCompressed(new ZPackage(stream.ToArray()));
    return package.GetArray();
  }
  /// <summary>Replaces exploration and saved pins from map data; data of another texture size is ignored.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SetMapData(byte[] data) {
    if (data == null || data.Length < 4) return;
    var package = new ZPackage(data);
    int version = package.ReadInt();
    if (version < 7) { Debug.LogWarning("Minimap: unsupported map data version " + version); return; }
    byte[] raw = package.ReadCompressedPackage().GetArray();
    using (var r = new BinaryReader(new MemoryStream(raw))) {
      int size = r.ReadInt32();
      if (size != m_textureSize) { Debug.LogWarning("Minimap: map data size " + size + " does not match " + m_textureSize); return; }
      for (int i = 0; i < size * size; i++) m_explored[i] = r.ReadByte() != 0;
      for (int i = 0; i < size * size; i++) m_exploredOthers[i] = r.ReadByte() != 0;
      m_pins.RemoveAll(p => p.m_save);
      int count = r.BaseStream.Length - r.BaseStream.Position >= 4 ? r.ReadInt32() : 0;
      for (int i = 0; i < count && count < 10000; i++) {
        string name = r.ReadString(); var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var type = (PinType)r.ReadInt32(); bool isChecked = r.ReadBoolean();
        AddPin(pos, type, name, true, isChecked, r.ReadInt64());
      }
    }
    UpdateFog();
  }
  /// <summary>Everything explored here (own and others') merged with oldMapData's layer when it has this size.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public byte[] GetSharedMapData(byte[] oldMapData) {
    int area = m_textureSize * m_textureSize;
    var result = new byte[8 + area];
    System.Buffer.BlockCopy(System.BitConverter.GetBytes(SharedVersion), 0, result, 0, 4);
    System.Buffer.BlockCopy(System.BitConverter.GetBytes(area), 0, result, 4, 4);
    bool merge = oldMapData != null && oldMapData.Length >= 8 + area && System.BitConverter.ToInt32(oldMapData, 4) == area;
    for (int i = 0; i < area; i++) result[8 + i] = (byte)(m_explored[i] || m_exploredOthers[i] || (merge && oldMapData[8 + i] != 0) ? 1 : 0);
    return result;
  }
  /// <summary>Adds a shared layer to others' exploration (clearing green fog); true when anything was new.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool AddSharedMapData(byte[] dataArr) {
    int area = m_textureSize * m_textureSize;
    if (dataArr == null || dataArr.Length < 8 + area || System.BitConverter.ToInt32(dataArr, 4) != area) return false;
    Color[] fog = m_fogTexture.GetPixels(); bool changed = false;
    for (int i = 0; i < area; i++) if (dataArr[8 + i] != 0 && !m_exploredOthers[i]) { m_exploredOthers[i] = true; fog[i].g = 0f; changed = true; }
    if (changed) { m_fogTexture.SetPixels(fog); m_fogTexture.Apply(); }
    return changed;
  }
}
