// The start: does the loader's and the player loop's part. It sets the loader's root, loads the
// mod through the chainloader, starts the game stand-in at its main menu and runs frames about 60
// times a second on real time. Standard input carries the streamer's hands (see README).
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

// LocalApplicationData always exists on the game's machine; here XDG_DATA_HOME may name a new folder.
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
var root = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BRADEVAN_ROOT") ?? "oyun";
Chainloader.Start(root, typeof(BradeVan.Plugin).Assembly);
GameWorld.Boot();

// Ctrl+C, a stop signal (kill) and the end of the input all end the game as closing it does.
var quit = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Cancel(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; quit.Cancel(); });
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
        if (!Hand(line.Trim())) break;
    quit.Cancel();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
var last = 0.0;
while (!quit.IsCancellationRequested)
{
    var now = clock.Elapsed.TotalSeconds;
    EngineLoop.Step(now - last);
    last = now;
    Thread.Sleep(Math.Max(0, (int)((last + 1 / 60.0 - clock.Elapsed.TotalSeconds) * 1000)));
}
EngineLoop.Quit();

// One command a line, handed to the stand-ins for the next frame. False ends the input.
static bool Hand(string line)
{
    var space = line.IndexOf(' ');
    var word = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
    var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
    switch (word)
    {
        case "": return true;
        case "çık": case "cik": return false;
        case "tuş": case "tus":
            if (Enum.TryParse<Key>(rest, true, out var key)) Keyboard.current.Press(key);
            else Console.WriteLine("[giriş] bilinmeyen tuş: " + rest);
            return true;
        case "menü": case "menu": EngineLoop.Post(GameWorld.TogglePause); return true;
        case "sohbet": EngineLoop.Post(() => GameWorld.Chat(rest)); return true;
        case "tıkla": case "tikla": GUI.Click(rest); return true;
        case "yaz": GUI.Type(rest); return true;
        case "git":
            var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                EngineLoop.Post(() => GameWorld.MoveLocal(new Vector3(x, y, z)));
            else Console.WriteLine("[giriş] kullanım: git X Y Z");
            return true;
        default:
            Console.WriteLine("[giriş] bilinmeyen komut: " + word + " (tuş, menü, sohbet, tıkla, yaz, git, çık)");
            return true;
    }
}
