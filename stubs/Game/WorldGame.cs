// Stand-in for the game's session and front end (Valheim): Game (player spawn and respawn), Raven, Localization, FejdStartup, CinematicsManager, Menu.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Spawns the local player. RequestRespawn(delay, afterDeath) (Player.OnDeath asks for it; the host asks for the first
/// spawn) makes Update, once the delay has passed, call FindSpawnPoint every frame until it returns true, then SpawnPlayer.
/// </summary>
public partial class Game : MonoBehaviour {
  public static Game instance;
  public static float m_localDamgeTakenRate = 1f;
  public static int m_worldLevel;
  public float m_respawnLoadDuration = 8f;
  bool m_respawnAfterDeath;
  float m_respawnWait;
  float m_respawnAt = -1f;

  void Awake() { instance = this; }
  void OnDestroy() { if (instance == this) instance = null; }
  /// <summary>Leaves the world: saves the map with the profile, then shuts the session down (saving the world).</summary>
  public void Logout() {
    if (Minimap.instance) Minimap.instance.SaveMapData();
    if (ZNet.instance) ZNet.instance.Shutdown();
  }

  void Update() {
    if (m_respawnAt < 0f || Time.unscaledTime < m_respawnAt || !FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime)) return;
    m_respawnAt = -1f;
    SpawnPlayer(point);
  }
  /// <summary>Starts the spawn loop after delay seconds; after a death FindSpawnPoint also waits m_respawnLoadDuration.</summary>
  public void RequestRespawn(float delay, bool afterDeath = false) { m_respawnAt = Time.unscaledTime + delay; m_respawnAfterDeath = afterDeath; m_respawnWait = 0f; }
  /// <summary>The world's start location (ZoneSystem), once its zone has loaded (and the load wait after a death has passed).</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt) {
    m_respawnWait += dt; usedLogoutPoint = false; point = Vector3.zero;
    if (!ZoneSystem.instance) return false;
    Vector3 start = Vector3.zero;
    foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.GetLocationList()) if (location.m_location.m_prefabName == "StartTemple") start = location.m_position;
    if (ZNet.instance) ZNet.instance.SetReferencePosition(start);
    if (m_respawnAfterDeath && m_respawnWait < m_respawnLoadDuration || !ZoneSystem.instance.GetGroundHeight(start, out float ground)) return false;
    point = new Vector3(start.x, ground + 0.5f, start.z);
    return true;
  }
  /// <summary>Creates the local player from the "Player" prefab at spawnPoint (the host calls this for the first player too).</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public Player SpawnPlayer(Vector3 spawnPoint) {
    GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
    if (!prefab) { Debug.LogError("Game: no Player prefab"); return null; }
    Player player = Instantiate(prefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
    player.SetLocalPlayer();
    player.OnSpawned(false);
    if (m_respawnAfterDeath) player.OnRespawn();
    m_respawnAfterDeath = false;
    return player;
  }
}

public partial class Raven : MonoBehaviour {
  [System.Serializable]
  public class RavenText { public bool m_alwaysSpawn; public string m_key = "", m_topic = "", m_label = "", m_text = ""; }
  public static List<RavenText> m_tempTexts = new List<RavenText>();
  /// <summary>Queues a text for Hugin to tell, once per key.</summary>
  public static void AddTempText(string key, string topic, string text, string label, bool alwaysSpawn) {
    if (m_tempTexts.Exists(t => t.m_key == key)) return;
    m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_alwaysSpawn = alwaysSpawn });
  }
}

public partial class Localization {
  static Localization s_instance;
  public static Localization instance => s_instance ?? (s_instance = new Localization());
  public string Localize(string text) => text;
}

public partial class FejdStartup : MonoBehaviour {
  public static FejdStartup instance;
  void Awake() { instance = this; }
  void OnDestroy() { if (instance == this) instance = null; }
  public void OnCinematicsPlay(string name) { if (CinematicsManager.s_instance) CinematicsManager.s_instance.Play(name, null); }
}

/// <summary>The film catalogue; Play runs a film for its clip length (Esc ends it early).</summary>
public partial class CinematicsManager : MonoBehaviour {
  [System.Serializable]
  public class Video { public string m_name = ""; public VideoClip m_videoClip; }
  public class VideoClip { public string name = ""; public double length { get; set; } }
  public static CinematicsManager s_instance;
  public bool m_introOnStartup = true;
  public List<Video> m_videos = new List<Video> {
    new Video { m_name = "$cinematic_intro", m_videoClip = new VideoClip { name = "intro", length = 96.0 } },
    new Video { m_name = "$cinematic_ending", m_videoClip = new VideoClip { name = "ending", length = 120.0 } } };
  string m_playing;
  float m_playEnd;
  System.Action m_onEnd;

  [MethodImpl(MethodImplOptions.NoInlining)]
  void Awake() { s_instance = this; }
  void Start() { if (m_introOnStartup && m_videos.Count > 0) Play(m_videos[0].m_name, null); }
  void OnDestroy() { if (s_instance == this) s_instance = null; }
  public bool IsPlaying() => m_playing != null;
  public void Play(string name, System.Action onEnd) {
    Video video = m_videos.Find(v => v.m_name == name);
    if (video?.m_videoClip == null) { onEnd?.Invoke(); return; }
    m_playing = name; m_playEnd = Time.unscaledTime + (float)video.m_videoClip.length; m_onEnd = onEnd;
    Debug.Log("Cinematic playing: " + name);
  }
  void Update() {
    if (m_playing == null || (Time.unscaledTime < m_playEnd && !Input.GetKeyDown(KeyCode.Escape))) return;
    m_playing = null;
    System.Action end = m_onEnd; m_onEnd = null; end?.Invoke();
  }
}

/// <summary>The in-game menu, toggled with Esc.</summary>
public partial class Menu : MonoBehaviour {
  public static Menu instance;
  bool m_visible;
  void Awake() { instance = this; }
  void OnDestroy() { if (instance == this) instance = null; }
  public static bool IsVisible() => instance && instance.m_visible;
  [MethodImpl(MethodImplOptions.NoInlining)]
  void Update() { if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible; }
}
