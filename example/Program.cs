// The example: starts the plug-in in the "Valheim Valhalla" world and hands every line of standard input to the game's console.
using System;
using System.Globalization;
using UnityEngine;

namespace ValhallaExample {
public static class Program {
  public static int Main(string[] args) {
    var options = new HostOptions();
    float advance = 1f;
    Vector3? peer = null;
    string env = Environment.GetEnvironmentVariable("VALHALLA_CONFIG");
    if (!string.IsNullOrEmpty(env)) options.ConfigPath = env;
    for (int i = 0; i + 1 < args.Length; i += 2) {
      string value = args[i + 1];
      switch (args[i]) {
        case "--config": options.ConfigPath = value; break;
        case "--player": options.PlayerName = value; break;
        case "--id": options.PlayerId = long.Parse(value, CultureInfo.InvariantCulture); break;
        case "--pos": options.Position = Point(value); break;
        case "--peer": peer = Point(value); break;
        case "--advance": advance = float.Parse(value, CultureInfo.InvariantCulture); break;
        case "--frame": options.Frame = float.Parse(value, CultureInfo.InvariantCulture); break;
        case "--menu": options.MainMenu = bool.Parse(value); break;
        case "--dedicated": options.Dedicated = bool.Parse(value); break;
        default: System.Console.Error.WriteLine("Options: --config DIR --player NAME --id N --pos x,y,z --advance SECONDS --frame SECONDS --menu true|false --dedicated true|false --peer x,y,z"); return 2;
      }
    }
    Host.Start(options);
    string line;
    while ((line = System.Console.In.ReadLine()) != null) {
      Host.Run(advance);
      Host.Type(line);
      Host.Run(options.Frame);
      // The second player joins once the first line has run (a server measures its placement templates with nobody on).
      if (peer.HasValue) { Host.Join(2, peer.Value); peer = null; }
    }
    Host.Stop();
    return 0;
  }

  static Vector3 Point(string value) {
    float[] p = Array.ConvertAll(value.Split(','), s => float.Parse(s, CultureInfo.InvariantCulture));
    return new Vector3(p[0], p[1], p[2]);
  }
}
}
