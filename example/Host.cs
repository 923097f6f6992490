// The host's part: does what Valheim with BepInEx does for the plug-in, on the stand-in in stubs/.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValhallaRealms;

namespace ValhallaExample {
public sealed class HostOptions {
  /// <summary>BepInEx's config folder; the world's save files go to a "worlds_local" folder beside BepInEx.</summary>
  public string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
  public string PlayerName = "Viking";
  public long PlayerId = 1001;
  /// <summary>Where the local player starts; null = the world's spawn point.</summary>
  public Vector3? Position;
  /// <summary>Game time of one frame, in seconds.</summary>
  public float Frame = 0.05f;
  /// <summary>Stay in the main menu (start screen, film catalogue, console) and start no world.</summary>
  public bool MainMenu;
  /// <summary>Run the world as a dedicated server: no local player; zones load around Position (or the origin).</summary>
  public bool Dedicated;
}

public static class Host {
  public const string WorldName = "Valheim Valhalla";
  public const long WorldUid = -750880413;
  public const int WorldSeed = 92839021;
  public static HostOptions Options { get; private set; }
  public static RealmsPlugin Plugin { get; private set; }

  /// <summary>Loads the plug-ins as BepInEx does at the game's start, then starts the world as a listen server with one local player.</summary>
  public static void Start(HostOptions options) {
    Options = options;
    Engine.Reset();
    Terminal.m_cheat = false; // a fresh game starts with cheats off
    Directory.CreateDirectory(options.ConfigPath);
    Paths.ConfigPath = options.ConfigPath;
    Chainloader.PluginInfos.Clear();
    var bepinex = new GameObject("BepInEx_Manager");
    bepinex.AddComponent<CompanionMods.DvergrPieces>();
    bepinex.AddComponent<CompanionMods.DvergrPiecesPatch>();
    bepinex.AddComponent<CompanionMods.CulinaryHorizons>();
    bepinex.AddComponent<CompanionMods.BalrondShipyard>();
    Plugin = bepinex.AddComponent<RealmsPlugin>();
    WorldGenerator.Deitialize(); Engine.Step(options.Frame); // the start screen: no world is loaded yet
    if (options.MainMenu) {
      var menu = new GameObject("_Menu");
      menu.AddComponent<FejdStartup>(); menu.AddComponent<CinematicsManager>(); menu.AddComponent<Console>();
      Engine.Step(options.Frame);
      return;
    }

    var world = new World(WorldName, "Valhalla", WorldSeed, WorldUid, Path.Combine(Paths.BepInExRootPath, "..", "worlds_local"));
    ZNet.m_world = world;
    WorldGenerator.Initialize(world);
    var game = new GameObject("_GameMain");
    game.AddComponent<ZNet>();
    game.AddComponent<ZNetScene>();
    game.AddComponent<ObjectDB>();
    game.AddComponent<ZoneSystem>();
    game.AddComponent<EnvMan>();
    game.AddComponent<RandEventSystem>();
    game.AddComponent<Minimap>();
    game.AddComponent<Game>();
    game.AddComponent<Menu>();
    game.AddComponent<Console>();
    game.AddComponent<Chat>();
    game.AddComponent<MessageHud>();
    game.AddComponent<Hud>();
    game.AddComponent<EnemyHud>();
    game.AddComponent<InventoryGui>();
    game.AddComponent<GameCamera>();
    game.AddComponent<MusicMan>();
    if (options.Dedicated) { ZNet.instance.m_dedicated = true; ZNet.instance.SetReferencePosition(options.Position ?? Vector3.zero); Engine.Step(options.Frame); return; }
    if (options.Position.HasValue) { ZNet.instance.SetReferencePosition(options.Position.Value); Engine.Step(options.Frame); Game.instance.SpawnPlayer(options.Position.Value); }
    else Game.instance.RequestRespawn(0f);
    for (int i = 0; i < 200 && !Player.m_localPlayer; i++) Engine.Step(options.Frame);
    if (Player.m_localPlayer) Player.m_localPlayer.SetPlayerID(options.PlayerId, options.PlayerName);
  }

  /// <summary>
  /// A second player, in another game with the plug-in, joins at the point: Valheim adds the peer and the peer's plug-in
  /// sends its first "sync" (protocol 975, event audio off).
  /// </summary>
  public static ZNetPeer Join(long uid, Vector3 position) {
    var peer = new ZNetPeer(uid, "peer" + uid) { m_playerID = uid, m_refPos = position };
    ZNet.instance.m_peers.Add(peer);
    var sync = new ZPackage(); sync.Write("sync"); sync.Write(975); sync.Write(false);
    ZRoutedRpc.instance.ReceiveFromPeer(uid, "Valhalla_Content_v5", sync);
    return peer;
  }

  /// <summary>Lets game time pass.</summary>
  public static void Run(float seconds) => Engine.Run(seconds, Options.Frame);

  /// <summary>A line typed in the game's console.</summary>
  public static void Type(string line) => global::Console.instance.TryRunCommand(line);

  /// <summary>Logs out of the world (saving the map and the world) and unloads the plug-in, as quitting the game does.</summary>
  public static void Stop() {
    if (Game.instance) Game.instance.Logout();
    else if (ZNet.instance) ZNet.instance.Shutdown();
    Engine.Reset();
  }
}
}
