/*
 * Test helpers. GameHost loads the plugin once per test process through the Chainloader
 * stand-in, in a fresh game folder, and drives the stand-in game's frames; every test class is in
 * the one "Game" collection, so tests run one at a time against the plugin's per-process statics.
 * The plugin's config-file watcher reloads the file on a later frame after each change, the
 * plugin's own saves included, so it is off except in the tests that need it (WatchConfigFile).
 * HostProcess starts the built example host as a child process for the multi-process jobs.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AshlandsDvergrMod;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection : ICollectionFixture<GameHost> { }

public sealed class GameHost
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "dvergr-tests-" + Guid.NewGuid().ToString("N"));

    public GameHost()
    {
        Directory.CreateDirectory(Root);
        Directory.SetCurrentDirectory(Root);
        Paths.GameRootPath = Root;
        GameContent.RegisterScenes();
        Chainloader.LoadPlugins(typeof(AshlandsDvergrPlugin).Assembly);
        WatchConfigFile(false);
        SceneManager.LoadScene("start");
    }

    public static void WatchConfigFile(bool on) =>
        ((FileSystemWatcher)HarmonyLib.AccessTools.Field(typeof(AshlandsDvergrPlugin), "_configFileWatcher").GetValue(null)).EnableRaisingEvents = on;

    public string ConfigPath => AshlandsDvergrPlugin.Instance.Config.ConfigFilePath;

    /// <summary>Back to the menu with every setting at its default.</summary>
    public void Menu()
    {
        SceneManager.LoadScene("start");
        Defaults();
        Frames(1);
    }

    public void Defaults()
    {
        foreach (var kv in AshlandsDvergrPlugin.Instance.Config)
            kv.Value.BoxedValue = kv.Value.DefaultValue;
    }

    /// <summary>A fresh world, hosted by this process (on the port, 0 for any), with default settings.</summary>
    public void World(int port = 0)
    {
        SceneManager.LoadScene("start");
        Defaults();
        ZNet.ListenPort = port;
        ZNet.SetServer(true, true, false, "test", "", null);
        SceneManager.LoadScene("main");
        Frames(2);
    }

    /// <summary>Joins the world at 127.0.0.1:port as a client named name; port 0: a client with no server.</summary>
    public void Join(int port, string name)
    {
        SceneManager.LoadScene("start");
        Defaults();
        Game.PlayerName = name;
        ZNet.SetServer(false, false, false, "", "", null);
        if (port == 0) ZNet.ResetServerHost();
        else ZNet.SetServerHost("127.0.0.1", port, OnlineBackendType.CustomSocket);
        SceneManager.LoadScene("main");
        Frames(2);
    }

    /// <summary>Runs frames at real pace until the condition holds; fails after the timeout.</summary>
    public void Until(Func<bool> done, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in " + seconds + " s");
            Frames(1);
            Thread.Sleep(10);
        }
    }

    public void Frames(int count, float dt = 0.05f)
    {
        for (int i = 0; i < count; i++) EngineLoop.Tick(dt);
    }

    public void Seconds(float seconds, float dt = 0.1f) => Frames(Mathf.CeilToInt(seconds / dt), dt);

    /// <summary>Runs console lines and returns what they printed.</summary>
    public string Console(params string[] lines) => Capture(() =>
    {
        foreach (var line in lines) global::Console.instance.Submit(line);
    });

    public static string Capture(Action act)
    {
        var old = System.Console.Out;
        var writer = new StringWriter();
        System.Console.SetOut(writer);
        try { act(); }
        finally { System.Console.SetOut(old); }
        return writer.ToString();
    }

    public static GameObject Spawn(string prefab, Vector3 position) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    /// <summary>A point in the Ashlands near the player.</summary>
    public static Vector3 Ashlands => GameContent.SpawnPoint + new Vector3(5f, 0f, 5f);
}

/// <summary>The built example host, run in its own folder with its standard input and output piped.</summary>
public sealed class HostProcess : IDisposable
{
    private readonly Process m_process;
    private readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();
    public readonly ConcurrentQueue<string> All = new ConcurrentQueue<string>();
    public readonly string Folder;

    public HostProcess(string folder, string args, params (string key, string value)[] env)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        var info = new ProcessStartInfo("dotnet", $"\"{ExamplePath}\" {args}")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        info.Environment.Remove("RENDER_DVERGR_VALIDATION");
        info.Environment.Remove("LIVE_WORLD_TEST");
        foreach (var (key, value) in env) info.Environment[key] = value;
        m_process = Process.Start(info);
        m_process.OutputDataReceived += (_, e) => { if (e.Data != null) { All.Enqueue(e.Data); m_lines.Add(e.Data); } };
        m_process.ErrorDataReceived += (_, e) => { if (e.Data != null) All.Enqueue("stderr: " + e.Data); };
        m_process.BeginOutputReadLine();
        m_process.BeginErrorReadLine();
    }

    /// <summary>The example host next to this test build (same configuration).</summary>
    public static string ExamplePath
    {
        get
        {
            var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var tfm = Path.GetFileName(dir);
            var config = Path.GetFileName(Path.GetDirectoryName(dir));
            var root = Path.GetFullPath(Path.Combine(dir, "..", "..", "..", ".."));
            return Path.Combine(root, "example", "bin", config, tfm, "example.dll");
        }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Send(string line) => m_process.StandardInput.WriteLine(line);

    /// <summary>Waits for an output line containing the text; fails after the timeout.</summary>
    public string WaitFor(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (m_lines.TryTake(out var line, 200) && line.Contains(text)) return line;
        }
        throw new TimeoutException($"No line with '{text}' in:\n" + string.Join("\n", All));
    }

    public bool WaitForExit(int seconds) => m_process.WaitForExit(seconds * 1000);

    public void Dispose()
    {
        try
        {
            if (!m_process.HasExited)
            {
                m_process.StandardInput.WriteLine("quit");
                if (!m_process.WaitForExit(5000)) m_process.Kill(true);
            }
        }
        catch (InvalidOperationException) { }
        m_process.Dispose();
    }
}
