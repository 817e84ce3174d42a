// Stand-in for the host: opens the client's scene, runs the frames, feeds input read on standard input.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

static class Program {
  static readonly ConcurrentQueue<string> Commands = new();

  static void Main(string[] args) {
    string repo = Repo();
    Engine.ResourcesRoot = Path.Combine(repo, "001_Mibera", "Resources");
    // -data DIR keeps a client's PlayerPrefs apart, so two can run side by side.
    int d = Array.IndexOf(args, "-data");
    Engine.DataFolder = d >= 0 && d + 1 < args.Length ? Path.GetFullPath(args[d + 1])
      : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mibera");
    new Thread(() => {
      for (string line; (line = Console.ReadLine()) != null;) Commands.Enqueue(line.Trim());
    }) { IsBackground = true }.Start();
    Engine.Start(
      () => new GameObject("GameApp", typeof(Mibera.Client.GameApp)),
      () => new GameObject("Lab", typeof(Mibera.LabScene)));
    Engine.Run(() => {
      while (Commands.TryDequeue(out string c)) Do(c);
    });
  }

  static void Do(string line) {
    string[] w = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string rest = w.Length > 1 ? w[1] : "";
    switch (w.FirstOrDefault()) {
      case "click": Say(Engine.Click(rest) ? "ok" : "no button " + rest); break;
      case "type": Say(Engine.Type(rest) ? "ok" : "no input field"); break;
      case "key":
        if (Enum.TryParse(rest, out KeyCode k)) { Engine.Key(k); Say("ok"); } else Say("no key " + rest);
        break;
      case "mouse": {
        string[] p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length >= 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) {
          Engine.Mouse(x, y, p.Length > 2 ? p[2] == "down" : null);
          Say("ok");
        } else Say("mouse <x> <y> [down|up]");
        break;
      }
      case "screen": Say(Engine.Screen() + "."); break;
      case "objects":
        foreach (GameObject g in Engine.Carrying(typeof(Mibera.UnitView))) {
          Vector3 s = Camera.main == null ? default : Camera.main.WorldToScreenPoint(g.transform.position);
          Say($"{g.name} {s.x.ToString("F0", CultureInfo.InvariantCulture)} {s.y.ToString("F0", CultureInfo.InvariantCulture)}");
        }
        Say(".");
        break;
      case "quit": Application.Quit(); break;
      case null: break;
      default: Say("commands: click <label> | type <text> | key <KeyCode> | mouse <x> <y> [down|up] | screen | objects | quit"); break;
    }
  }

  static void Say(string text) {
    Console.Out.WriteLine(text);
    Console.Out.Flush();
  }

  // The folder holding Program.slnx, above wherever the host was built.
  static string Repo() {
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
      if (File.Exists(Path.Combine(dir.FullName, "Program.slnx"))) return dir.FullName;
    return Directory.GetCurrentDirectory();
  }
}
