// The host example's start: `GameHost [script] [--game DIR]` runs the script's commands, or the
// commands typed at standard input, one a line.
using System;
using System.IO;

namespace GameHost {
  static class Program {
    static int Main(string[] args) {
      string script = null, game = "game";
      for (int i = 0; i < args.Length; i++) { if (args[i] == "--game" && i + 1 < args.Length) game = args[++i]; else script = args[i]; }
      var host = new Host(game, Console.Out);
      Console.WriteLine("game folder: " + host.GameFolder);
      TextReader input = script == null ? Console.In : new StreamReader(script);
      string line;
      while (!host.Quit && (line = input.ReadLine()) != null) {
        if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
        host.Execute(line);
      }
      if (!host.Quit) host.Execute("quit");
      return 0;
    }
  }
}
