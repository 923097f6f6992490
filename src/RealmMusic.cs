/*
 * Replaces the game's music with local audio files played once each on its own AudioSource, while
 * the native MusicMan sources stay muted. Four times a second, Update picks a scene id and file
 * path by a fixed priority, waits until the scene is stable, loads the clip through a coroutine
 * and starts it. Play tokens of the form "scene#counter" record what has played, so each visit is
 * heard once. Stopping played music starts a 300-second pause before the next song. A timed join
 * theme can take the channel first, and Harmony patches block native songs, re-mute them and
 * freeze input while the F9 panel is open.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace ValhallaRealms {
  public sealed class RealmMusic : MonoBehaviour {
    /// <summary>
    /// Set in Awake; the nested patch classes reach this component and its private fields through
    /// it.
    /// </summary>
    public static RealmMusic Instance;
    ConfigFile settings;
    ConfigEntry<bool> zoneMusic;
    float nextSettings;
    float nextLock;
    ConfigEntry<string> folder;
    ConfigEntry<bool> enabledMusic;
    /// <summary>
    /// One entry per RealmTerrain region, bound in Awake under keys Realm1..RealmN.
    /// </summary>
    readonly ConfigEntry<int>[] zoneSongs = new ConfigEntry<int>[RealmTerrain.Count];
    /// <summary>
    /// Where the player is now; when either value changes, the matching visit counter is
    /// incremented.
    /// </summary>
    string physicalCity = "";
    string physicalZone = "";
    /// <summary>
    /// Last play token used for a city or a zone, checked so the same visit does not play twice.
    /// </summary>
    string playedCity = "";
    string playedZone = "";
    /// <summary>
    /// Last id that was logged, so each warning or priority message appears once per id.
    /// </summary>
    string priorityAttempt = "";
    AudioSource source;
    /// <summary>
    /// key is the path now playing and is shown in the panel. loading holds the path being loaded
    /// and is "" when idle, which allows only one Load at a time.
    /// </summary>
    string key = "", loading = "";
    float next;
    /// <summary>
    /// Segment bounds in clip seconds. Playback counts as finished once source.time reaches
    /// segmentEnd - 0.05.
    /// </summary>
    float segmentEnd, segmentStart;
    float sceneSince;
    /// <summary>
    /// Counters that become the suffix of play tokens: sceneSerial rises when stableScene changes,
    /// and cityVisit and zoneVisit rise on each entry.
    /// </summary>
    int sceneSerial, cityVisit, zoneVisit;
    string candidateScene = "", stableScene = "", playedToken = "", playingToken = "";
    bool panel;
    bool playing;
    bool zonePending;
    /// <summary>
    /// musicReadyAt is the earliest time a new song may start; Stop pushes it 300 seconds ahead,
    /// and priority paths reset it to 0.
    /// </summary>
    float fadeEnds, musicReadyAt;
    int entrySong, citySong, hostileSong;
    /// <summary>
    /// Join theme state. A joinUntil of 0 means no join theme is queued.
    /// </summary>
    string joinToken = "", joinPath = "";
    string resolvedFolder = "";
    long joinUntil;
    bool joinStarted;
    /// <summary>
    /// Ship state: navigationRequested is raised once per newly boarded ship and cleared when
    /// navigation music starts or 2 seconds after leaving.
    /// </summary>
    Ship boardedShip;
    bool navigationRequested;
    float leftShipAt;
    float pathRefresh;
    /// <summary>
    /// Cache of file name to path, including null for files not found. It is cleared when the
    /// folder setting changes or every 60 seconds.
    /// </summary>
    readonly Dictionary<string, string> paths = new Dictionary<string, string>();
    /// <summary>
    /// Loaded clips keyed by path. Only successful loads are stored.
    /// </summary>
    readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Original mute flag of each native source, captured the first time it is muted and restored
    /// by Stop(true).
    /// </summary>
    readonly Dictionary<AudioSource, bool> muted = new Dictionary<AudioSource, bool>();
    void Awake() {
      Instance = this;
      var config = new ConfigFile(Path.Combine(Paths.ConfigPath, "ValhallaMusic.cfg"), true);
      settings = config;
      zoneMusic = config.Bind("Music", "ZoneEntry", true, "Rotate the complete ambient catalogue on zone and city visits; recent songs are not repeated. Current music finishes before the next event song.");
      for (int zone = 0; zone < RealmTerrain.Count; zone++) zoneSongs[zone] = config.Bind("ZoneTracks", "Realm" + (zone + 1), RealmExpansion.Song(zone + 1), RealmTerrain.Names[zone] + "; YGGDRASIL chapter index 0..37.");
      folder = config.Bind("Music", "Folder", Path.Combine(Paths.ConfigPath, "ValhallaMusic"), "Local audio folder. No web player or advertisements.");
      enabledMusic = config.Bind("Music", "Enabled", true, "Use local music when available");
      // 2D source (spatialBlend 0) so the music does not depend on the listener's position.
      source = gameObject.AddComponent<AudioSource>();
      source.playOnAwake = false; source.spatialBlend = 0f;
    }
    /// <summary>
    /// True only when files named vikings, ragnarok and darkpower are all found in the music folder
    /// and music is enabled.
    /// </summary>
    internal static bool HasEventAudio => Instance && Instance.enabledMusic.Value && Instance.Locate("vikings") != null && Instance.Locate("ragnarok") != null && Instance.Locate("darkpower") != null;
    void Update() {
      if (Input.GetKeyDown(KeyCode.F9)) panel = !panel;
      // Reloads the config every 5 seconds so edits to the file take effect without a restart.
      if (Time.unscaledTime > nextSettings) { nextSettings = Time.unscaledTime + 5f; settings.Reload(); }
      // Outside the world, without a player, or with music off and no raid, all scene and join
      // state is reset and the native mute flags are restored.
      if (!RealmContent.InWorld() || !Player.m_localPlayer || (!enabledMusic.Value && !RealmRaids.Active)) { Stop(true); joinUntil = 0; joinToken = joinPath = ""; joinStarted = false; boardedShip = null; navigationRequested = false; stableScene = candidateScene = ""; playedToken = playedCity = playedZone = physicalCity = physicalZone = ""; return; }
      if (Time.unscaledTime < next) return;
      next = Time.unscaledTime + .25f;
      MuteVanilla();
      bool custode = RealmCustodeMusic.Select(out var custodeToken, out var custodeTrack);
      // The join theme only runs when no raid or custode music applies. While it holds the
      // channel, the rest of the tick is skipped.
      if (!RealmRaids.Active && !custode && PlayJoinPriority()) return;
      var ship = Player.m_localPlayer.GetStandingOnShip();
      if (!ship) ship = Player.m_localPlayer.GetControlledShip();
      // Boarding a different ship requests navigation music once. Stepping off only clears the
      // request after 2 continuous seconds, so short hops do not retrigger it.
      if (ship) {
        leftShipAt = 0f;
        if (ship != boardedShip) { boardedShip = ship; navigationRequested = true; }
      } else {
        if (leftShipAt == 0f) leftShipAt = Time.unscaledTime;
        if (Time.unscaledTime - leftShipAt >= 2f) { boardedShip = null; navigationRequested = false; }
      }
      string id = ""; string path = null; float songStart = 0, songEnd = 0;
      Vector3 p = Player.m_localPlayer.transform.position;
      int zone = RealmTerrain.Region(p.x, p.z);
      // City id is the outpost name, or "centro:" plus the region when the player is near a
      // friendly region settlement.
      string city = RealmOutposts.NearbyName ?? (FriendlyVillage(out _) ? "centro:" + zone : null);
      if ((city ?? "") != physicalCity) {
        physicalCity = city ?? "";
        cityVisit++;
        if (physicalCity != "") {
          citySong = RealmVariety.Draw(1600, RealmLore.VillageStarts.Length);
          hostileSong = RealmVariety.Draw(1601, RealmLore.Battles.Length);
        }
      }
      string currentZone = RealmContent.Area(p) ?? WorldGenerator.instance.GetBiome(p.x, p.z).ToString();
      // A new area marks a zone entry as pending (if ZoneEntry is on) and draws a fresh entry song
      // index.
      if (currentZone != physicalZone) { physicalZone = currentZone; zoneVisit++; zonePending = zoneMusic.Value; if (zone <= 0) RealmContent.NativeTheme(p); entrySong = RealmVariety.Draw(1600, RealmLore.VillageStarts.Length); }
      // The order of the branches sets the priority: finale, custode, raid, intro, newly boarded
      // ship, pending zone entry, hostile outpost, friendly village, sailing, ambient zone. Each
      // branch gives an id, a path and, for compilation files, a start and end.
      if (RealmFinale.FightActive) { id = "finale:" + RealmFinale.Serial; path = Battle(RealmFinale.MusicTrack, out songStart, out songEnd); }
      else if (custode) { id = "custode:" + custodeToken; path = Battle(custodeTrack, out songStart, out songEnd); for (int i = 1; i < RealmLore.Battles.Length && string.IsNullOrEmpty(path); i++) path = Battle((custodeTrack + i) % RealmLore.Battles.Length, out songStart, out songEnd); joinStarted = false; }
      else if (RealmRaids.Active) { id = "evento:" + (RealmRaids.EventId != 0 ? RealmRaids.EventId : RealmRaids.Serial) + ":custom"; if (RealmRaids.EventId != 0) { path = Battle(RealmRaids.Track, out songStart, out songEnd); if (string.IsNullOrEmpty(path) && priorityAttempt != id) { priorityAttempt = id; Debug.LogWarning("Valhalla event soundtrack unavailable locally: track=" + RealmRaids.Track + "; event continues without native music."); } } }
      else if (RealmIntro.Active) { id = "intro:" + RealmIntro.Serial; path = Locate("yggdrasil"); songEnd = RealmIntro.Duration; }
      else if (navigationRequested) { id = "navigazione"; path = Locate("navigation"); }
      else if (zonePending) { id = "zona:" + physicalZone; int native = zone > 0 ? zone : RealmContent.NativeTheme(p); path = Locate("zone_" + native.ToString("00")); if (path == null) { path = Locate("yggdrasil"); songStart = RealmLore.VillageStarts[entrySong]; songEnd = entrySong + 1 < RealmLore.VillageStarts.Length ? RealmLore.VillageStarts[entrySong + 1] : 0; } }
      else if (RealmOutposts.NearbyName != null && RealmOutposts.NearbyHostile) { id = "citta ostile:" + RealmOutposts.NearbyName; path = Battle(hostileSong, out songStart, out songEnd); }
      else if (FriendlyVillage(out var friendlyZone)) { id = "citta alleata:" + (RealmOutposts.NearbyName ?? friendlyZone.ToString()); path = Locate("village_" + friendlyZone.ToString("00")); if (path == null) { path = Locate("yggdrasil"); songStart = RealmLore.VillageStarts[citySong]; songEnd = citySong + 1 < RealmLore.VillageStarts.Length ? RealmLore.VillageStarts[citySong + 1] : 0; } }
      else if (Navigating()) { id = "navigazione"; path = Locate("navigation"); }
      else if (zoneMusic.Value) { var pos = Player.m_localPlayer.transform.position; int region = RealmTerrain.Region(pos.x, pos.z); string currentArea = RealmContent.Area(pos); int native = region > 0 ? region : RealmContent.NativeTheme(pos); if (currentArea == null) currentArea = WorldGenerator.instance.GetBiome(pos.x, pos.z).ToString(); id = "zona:" + currentArea; int entrySong = this.entrySong; path = Locate("zone_" + native.ToString("00")); if (path == null) { path = Locate("yggdrasil"); songStart = RealmLore.VillageStarts[entrySong]; songEnd = entrySong + 1 < RealmLore.VillageStarts.Length ? RealmLore.VillageStarts[entrySong + 1] : 0; } }
      // A raid id that differs from what is playing stops the current music at once, with no
      // cooldown.
      if (playing && id.StartsWith("evento:") && !playingToken.StartsWith(id + "#")) { Stop(false); musicReadyAt = 0; }
      if (id != candidateScene) { candidateScene = id; sceneSince = Time.unscaledTime; }
      // Debounce: an id must stay unchanged for 3 seconds before it becomes stable. Priority ids
      // and navigation requests become stable at once, so crossing a border and back within 2
      // seconds changes nothing.
      if (id != stableScene && (navigationRequested || id.StartsWith("evento:") || id.StartsWith("finale:") || id.StartsWith("custode:") || id.StartsWith("intro:") || Time.unscaledTime - sceneSince >= 3f)) { stableScene = id; sceneSerial++; }
      bool priorityScene = id.StartsWith("evento:") || id.StartsWith("finale:") || id.StartsWith("custode:") || id.StartsWith("intro:");
      if (priorityScene && (!playing || (!id.StartsWith("evento:") && !playingToken.StartsWith(id + "#"))) && !string.IsNullOrEmpty(path)) {
        if (!clips.TryGetValue(path, out var eventClip)) { if (loading == "") StartCoroutine(Load(path)); return; }
        // Stopping here directly, not through Stop, avoids the 300-second cooldown, so the start
        // code below can run in the same tick.
        if (eventClip) { if (source && source.isPlaying) source.Stop(); playing = false; fadeEnds = 0; musicReadyAt = 0; if (priorityAttempt != id) { priorityAttempt = id; Debug.Log("Valhalla event priority: music selected for " + id + "."); } }
      }
      if (navigationRequested && id == "navigazione" && !string.IsNullOrEmpty(path)) {
        if (!clips.TryGetValue(path, out var navClip)) { if (loading == "") StartCoroutine(Load(path)); return; }
        if (navClip) { if (source && source.isPlaying) source.Stop(); playing = false; fadeEnds = 0; musicReadyAt = 0; Debug.Log("Valhalla navigation takeover: current music stopped; local MP3 ready."); }
      }
      // Music whose cause has ended is stopped; intro music also restores the native mute flags.
      if (playing && playingToken.StartsWith("custode:") && !playingToken.StartsWith(id + "#")) { Stop(false); musicReadyAt = 0; }
      if (playing && playingToken.StartsWith("intro:") && !RealmIntro.Active) Stop(true);
      if (playing && playingToken.StartsWith("finale:") && !RealmFinale.FightActive) Stop(false);
      if (playing && playingToken.StartsWith("evento:") && !RealmRaids.Active) { playedToken = playingToken; Stop(false); Debug.Log("Valhalla event music stopped: event ended."); }
      if (playing && fadeEnds > 0) { source.volume = Mathf.Clamp01(MusicMan.m_masterMusicVolume) * Mathf.Clamp01((fadeEnds - Time.unscaledTime) / .75f); if (Time.unscaledTime < fadeEnds) return; fadeEnds = 0; Stop(); }
      if (playing) {
        if (RealmRaids.Active && playingToken.StartsWith("evento:")) {
          // Keeps raid music aligned with the raid clock. With segmentStart 120 and Elapsed 30,
          // the expected time is 150; a position of 149.5 is left alone, while 151 is moved back
          // to 150.
          float expected = Mathf.Min(source.clip.length - .05f, segmentStart + RealmRaids.Elapsed);
          if (Mathf.Abs(source.time - expected) > .75f) source.time = expected;
        }
        source.volume = Mathf.Clamp01(MusicMan.m_masterMusicVolume);
        // While the segment is still running, a music lock of remaining time + 301 seconds is
        // reported every 3 seconds, and the rest of the tick is skipped.
        if (source.isPlaying && (source.loop || segmentEnd <= 0 || source.time < segmentEnd - .05f)) {
          if (Time.unscaledTime >= nextLock && RealmContent.Instance) { nextLock = Time.unscaledTime + 3f; RealmContent.Instance.ReportMusicLock(Mathf.Max(0, segmentEnd - source.time) + 300f + 1f); }
          MuteVanilla(); return;
        }
        // A finished segment is recorded as played, and Stop starts the 300-second pause.
        playedToken = playingToken;
        Debug.Log("Valhalla music completed: " + playingToken);
        Stop();
      }
      // A hold from RealmContent blocks new ordinary music, but not raid, custode or navigation
      // music.
      if (RealmContent.Instance && RealmContent.Instance.MusicHold && !RealmRaids.Active && !custode && !navigationRequested) return;
      if (!playing && (RealmRaids.Active || custode)) musicReadyAt = 0;
      if (Time.unscaledTime < musicReadyAt || id != stableScene || string.IsNullOrEmpty(path) || id == "") return;
      // For example, "zona:Meadows#4" on the fourth zone entry. A new visit gives a new token,
      // while staying in the same place keeps it.
      string playToken = stableScene + "#" + (id.StartsWith("citta") ? cityVisit : id.StartsWith("zona:") ? zoneVisit : sceneSerial);
      // Finale, custode and navigation music may repeat; every other token plays at most once.
      if (!id.StartsWith("finale:") && !id.StartsWith("custode:") && id != "navigazione" && (playToken == playedToken || playToken == playedCity || playToken == playedZone)) return;
      if (clips.TryGetValue(path, out var clip)) {
        // An unusable clip or a start beyond its length is marked as played so it is not retried
        // every tick.
        if (!clip || songStart >= clip.length) { playedToken = playToken; return; }
        if (id.StartsWith("citta")) playedCity = playToken;
        if (id.StartsWith("zona:")) { playedZone = playToken; zonePending = false; }
        if (id == "navigazione") navigationRequested = false;
        key = path; segmentStart = songStart;
        segmentEnd = songEnd > 0 ? Mathf.Min(songEnd, clip.length) : clip.length;
        playingToken = playToken;
        if (id.StartsWith("evento:")) { float original = songStart; songStart = Mathf.Min(segmentEnd - .1f, songStart + RealmRaids.Elapsed); segmentStart = original; }
        source.clip = clip; source.volume = Mathf.Clamp01(MusicMan.m_masterMusicVolume); source.time = songStart; source.loop = false; source.Play();
        playing = true; nextLock = 0;
        if (RealmContent.Instance) RealmContent.Instance.ReportMusicLock(Mathf.Max(0, segmentEnd - segmentStart) + 300f + 1f);
        MuteVanilla(); Debug.Log("Valhalla music started: " + playToken + " from=" + songStart + " until=" + segmentEnd);
      } else if (loading == "") StartCoroutine(Load(path));
    }
    /// <summary>
    /// Queues a join theme for the given token until end. It ignores a repeated token, a file that
    /// RealmJoinThemePolicy rejects, or an end already reached. It stops current music, and
    /// PlayJoinPriority plays the file on later ticks.
    /// </summary>
    internal void BeginJoinTheme(string token, string file, long end) {
      if (token == joinToken || !RealmJoinThemePolicy.SafeTrack(file) || RealmJoinThemePolicy.Remaining(RealmEncounterLife.Now(), end) <= 0) return;
      string path = Locate(Path.GetFileNameWithoutExtension(file));
      if (string.IsNullOrEmpty(path)) { Debug.LogWarning("Valhalla Pelbedor theme unavailable locally: " + file + "; current soundtrack preserved."); return; }
      Stop();
      joinToken = token; joinPath = path; joinUntil = end; joinStarted = false; musicReadyAt = 0;
      Debug.Log("Valhalla Pelbedor theme queued: 80-second override, single audio channel.");
    }
    /// <summary>
    /// Returns true while the join theme owns the channel, including while it loads. Once the
    /// remaining time runs out it clears the state and returns false so normal selection resumes.
    /// </summary>
    bool PlayJoinPriority() {
      if (joinUntil == 0) return false;
      float remaining = RealmJoinThemePolicy.Remaining(RealmEncounterLife.Now(), joinUntil);
      if (remaining <= 0) { Stop(); joinUntil = 0; joinPath = ""; joinStarted = false; musicReadyAt = 0; Debug.Log("Valhalla Pelbedor theme ended after 80s; normal soundtrack selection resumes."); return false; }
      if (!clips.TryGetValue(joinPath, out var clip)) { if (loading == "") StartCoroutine(Load(joinPath)); return true; }
      if (!clip) { joinUntil = 0; musicReadyAt = 0; return false; }
      if (!joinStarted) {
        joinStarted = true; source.Stop(); source.clip = clip;
        // Starts at the point where it would be had it begun on time: with a Duration of 80 and 50
        // seconds remaining, playback starts at 30.
        source.time = Mathf.Min(clip.length - .05f, Mathf.Max(0f, RealmJoinThemePolicy.Duration - remaining));
        source.loop = false; source.volume = Mathf.Clamp01(MusicMan.m_masterMusicVolume); source.Play();
        playing = true; playingToken = "ingresso:Pelbedor#" + joinToken; key = joinPath; segmentEnd = Mathf.Min(clip.length, RealmJoinThemePolicy.Duration);
        Debug.Log("Valhalla Pelbedor theme started; remaining=" + remaining + " seconds.");
      }
      source.volume = Mathf.Clamp01(MusicMan.m_masterMusicVolume);
      MuteVanilla();
      return true;
    }
    static bool Navigating() => Player.m_localPlayer && (Player.m_localPlayer.GetStandingOnShip() || Player.m_localPlayer.GetControlledShip());
    /// <summary>
    /// Mutes every AudioSource under MusicMan, recording each one's mute flag only the first time
    /// it is seen so the original can be restored.
    /// </summary>
    void MuteVanilla() {
      if (!MusicMan.instance) return;
      foreach (var candidate in MusicMan.instance.GetComponentsInChildren<AudioSource>()) {
        if (!muted.ContainsKey(candidate)) muted[candidate] = candidate.mute;
        candidate.mute = true;
      }
    }
    /// <summary>
    /// Prefers a dedicated battle_NN file, played whole (start and end 0). Otherwise it uses the
    /// segment of the album file from BattleStarts[track] for Duration(track). Out-of-range tracks
    /// are clamped.
    /// </summary>
    string Battle(int track, out float start, out float end) {
      track = Mathf.Clamp(track, 0, RealmLore.Battles.Length - 1);
      start = 0; end = 0;
      string exact = Locate("battle_" + track.ToString("00")); if (exact != null) return exact;
      start = RealmLore.BattleStarts[track]; end = start + RealmLore.Duration(track);
      return Locate(RealmLore.AudioAlbum(track));
    }
    /// <summary>
    /// True near a non-hostile outpost, giving its song, or within 160 units of the settlement
    /// center of a region numbered 1 or higher, giving the region's song.
    /// </summary>
    static bool FriendlyVillage(out int song) {
      song = 0;
      if (RealmOutposts.NearbyName != null && !RealmOutposts.NearbyHostile) { song = RealmOutposts.NearbySong; return true; }
      Vector3 position = Player.m_localPlayer.transform.position;
      int zone = RealmTerrain.Region(position.x, position.z);
      if (zone < 1 || Vector3.Distance(position, RealmSettlements.Center(zone)) > 160) return false;
      song = RealmExpansion.Song(zone); return true;
    }
    /// <summary>
    /// Cached lookup by base name. Results, including misses, are reused for up to 60 seconds or
    /// until the folder setting changes.
    /// </summary>
    string Locate(string name) {
      if (resolvedFolder != folder.Value || Time.unscaledTime >= pathRefresh) { resolvedFolder = folder.Value; pathRefresh = Time.unscaledTime + 60f; paths.Clear(); }
      if (paths.TryGetValue(name, out var cached)) return cached;
      string found = FindPath(name);
      paths[name] = found; return found;
    }
    string FindPath(string name) {
      return RealmMusicFiles.Find(folder.Value, name);
    }
    /// <summary>
    /// Picks the audio type from the extension, with MPEG for anything other than .ogg or .wav, and
    /// streams the clip. A failed load stores nothing, so callers start another load on a later
    /// tick.
    /// </summary>
    IEnumerator Load(string path) {
      loading = path;
      AudioType type = path.EndsWith(".ogg", System.StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS : path.EndsWith(".wav", System.StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.MPEG;
      using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, type)) {
        ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
        yield return request.SendWebRequest();
        if (request.result == UnityWebRequest.Result.Success) { clips[path] = DownloadHandlerAudioClip.GetContent(request); Debug.Log("Valhalla local music loaded: " + Path.GetFileName(path)); } else Debug.LogWarning("Valhalla local music: " + request.error);
      }
      loading = "";
    }
    void Stop(bool restore = false) {
      // Only stopping music that was actually playing sets the 300-second pause and reports a
      // matching lock.
      if (playing) { musicReadyAt = Time.unscaledTime + 300f; if (RealmContent.Instance) RealmContent.Instance.ReportMusicLock(300f); }
      playing = false; fadeEnds = 0;
      if (source && source.isPlaying) source.Stop();
      // Restores the recorded mute flags on native sources that still exist, then forgets them.
      if (restore) { foreach (var pair in muted) if (pair.Key) pair.Key.mute = pair.Value; muted.Clear(); }
      key = "";
    }
    void OnDestroy() {
      Stop(true);
      // Destroys loaded clips to free their audio, except those whose key starts with "@native".
      foreach (var pair in clips) if (pair.Value && !pair.Key.StartsWith("@native")) Destroy(pair.Value);
      clips.Clear();
    }
    void OnGUI() {
      // A 500×200 panel centered on screen, shown only while toggled with F9 and the player
      // exists.
      if (!panel || !Player.m_localPlayer) return; Rect area = new Rect(Screen.width / 2 - 250, Screen.height / 2 - 100, 500, 200);
      GUI.Box(area, "Musica locale — nessuna pubblicità");
      GUILayout.BeginArea(new Rect(area.x + 20, area.y + 35, 460, 150));
      GUILayout.Label("Cartella: " + folder.Value);
      GUILayout.Label(source && source.isPlaying ? "In riproduzione: " + Path.GetFileName(key.Split('#')[0]) : "Nessuna traccia della mod: in attesa di ingresso in una zona, navigazione, citta o evento.");
      GUILayout.Label("Volume musica: " + Mathf.RoundToInt(Mathf.Clamp01(MusicMan.m_masterMusicVolume) * 100) + "% — regolalo in Impostazioni > Audio > Music volume.");
      if (GUILayout.Button("Chiudi (F9)")) panel = false;
      GUILayout.EndArea();
    }

    [HarmonyPatch] static class NoNativeSong {
      /// <summary>
      /// In the world, while the mod's music is on or a raid runs, every StartMusic call is skipped and reports false.
      /// </summary>
      static bool Prefix(ref bool __result) { if (!RealmContent.InWorld() || (RealmMusic.Instance && !RealmMusic.Instance.enabledMusic.Value && !RealmRaids.Active)) return true; __result = false; return false; }
      /// <summary>
      /// Targets every public instance overload named StartMusic on MusicMan.
      /// </summary>
      static IEnumerable<System.Reflection.MethodBase> TargetMethods() { var methods = typeof(MusicMan).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public); for (int i = 0; i < methods.Length; i++) if (methods[i].Name == "StartMusic") yield return methods[i]; }
    }
    /// <summary>
    /// While the mod's music is on or a raid runs, this re-mutes vanilla sources after each of their updates.
    /// </summary>
    [HarmonyPatch(typeof(MusicMan), "UpdateMusic")] static class NativeSilence { static void Postfix() { if (RealmContent.InWorld() && RealmMusic.Instance && (RealmMusic.Instance.enabledMusic.Value || RealmRaids.Active)) RealmMusic.Instance.MuteVanilla(); } }
    /// <summary>
    /// When the local player damages a character whose ZDO has a nonzero vr_outpost and a vr_kind
    /// other than 4, an assault is reported for that ZDO id.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")] static class FightPatch {
      static void Prefix(Character __instance, HitData __0) { var attacker = __0.GetAttacker(); if (attacker != Player.m_localPlayer || !RealmContent.Instance) return;
        var view = __instance.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
        if (view.GetZDO().GetInt("vr_outpost", 0) == 0 || view.GetZDO().GetInt("vr_kind", 0) == 4) return; RealmContent.Instance.Assault(view.GetZDO().m_uid); }
    }
    /// <summary>
    /// Reports no player input while the panel is open, so clicks on it do not act in the game.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")] static class MusicInput { static void Postfix(ref bool __result) { if (RealmMusic.Instance && RealmMusic.Instance.panel) __result = false; } }
    /// <summary>
    /// Keeps the cursor unlocked and visible while the panel is open, after the camera applies its
    /// own capture.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")] static class MusicCursor { static void Postfix() { if (RealmMusic.Instance && RealmMusic.Instance.panel) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } } }
  }
  /// <summary>
  /// Absolute path of the first file in folder whose name without extension is baseName (case
  /// ignored), or null, also for a missing folder. Absolute because the loader builds a file URI.
  /// </summary>
  public static class RealmMusicFiles {
    public static string Find(string folder, string baseName) {
      if (!Directory.Exists(folder)) return null;
      // Files are checked in Directory.GetFiles order, so when two files share a base name, such
      // as name.ogg and name.mp3, the first one listed wins.
      foreach (string file in Directory.GetFiles(folder)) if (string.Equals(Path.GetFileNameWithoutExtension(file), baseName, System.StringComparison.OrdinalIgnoreCase)) return Path.GetFullPath(file);
      return null;
    }
  }
}
