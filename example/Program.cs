/*
 * Example host: does what the game and the mod loader do at start, then runs the game's frames
 * at real pace and feeds each line of standard input to the console.
 *   (no flag)                          stay in the main menu (no network)
 *   --world [--port N]                 start a world as its host, listening on 127.0.0.1:N
 *   --connect 127.0.0.1:N --name NAME  join that world
 * In the console: `logout` leaves the world for the menu; `quit` or end of input exits; a line
 * ending in a Tab prints the console's completions for it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

string connect = null;
bool world = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--world": world = true; break;
        case "--port": ZNet.ListenPort = int.Parse(args[++i]); break;
        case "--connect": connect = args[++i]; break;
        case "--name": Game.PlayerName = args[++i]; break;
        default: System.Console.Error.WriteLine("unknown argument " + args[i]); return 2;
    }
}

// The game folder is the current directory; the loader creates each plugin, then the menu opens.
Paths.GameRootPath = Directory.GetCurrentDirectory();
GameContent.RegisterScenes();
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "AshlandsDvergrMod.dll"));
SceneManager.LoadScene("start");

if (world)
{
    ZNet.SetServer(true, true, false, "world", "", World.GetCreateWorld("world", FileHelpers.FileSource.Local));
    SceneManager.LoadScene("main");
}
else if (connect != null)
{
    var parts = connect.Split(':');
    ZNet.SetServer(false, false, false, "", "", null);
    ZNet.SetServerHost(parts[0], int.Parse(parts[1]), OnlineBackendType.CustomSocket);
    SceneManager.LoadScene("main");
}

// The plugin's self-check modes end the process themselves, so they outlive the end of input.
bool selfCheck = Environment.GetEnvironmentVariable("RENDER_DVERGR_VALIDATION") == "1"
    || Environment.GetEnvironmentVariable("LIVE_WORLD_TEST") == "1";
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0;
while (true)
{
    double now = clock.Elapsed.TotalSeconds;
    EngineLoop.Tick((float)Math.Min(0.1, now - last));
    last = now;

    bool quit = false;
    while (!quit && lines.TryTake(out var line))
    {
        if (line.Trim() == "quit") quit = true;
        else if (line.Trim() == "logout") SceneManager.LoadScene("start");
        else if (line.EndsWith("\t"))
            System.Console.Out.WriteLine(string.Join(" ", Console.instance.TabComplete(line.TrimEnd('\t'))));
        else Console.instance.Submit(line);
    }
    if (quit || (lines.IsCompleted && !selfCheck)) break;
    Thread.Sleep(15);
}

// Leaving: the world goes first (the network object is destroyed), then the process ends.
EngineLoop.ResetScene(keepPersistent: false);
return 0;
