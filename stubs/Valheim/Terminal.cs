/*
 * Stand-in for the game's console, written for this plugin: commands register themselves through
 * ConsoleCommand's constructor, InitTerminal runs when the console starts, TryRunCommand parses a
 * line and runs its command, output lines go to standard output, and Tab completion returns a
 * command's options. The game's own `spawn <prefab> [count] [level]` places creatures near the
 * local player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] Args { get; }
        public string FullLine { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool onlyAdmin = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool isHidden = false)
        {
            // isCheat, onlyAdmin and the other flags are ignored here, so no command is held back
            // by cheat or admin checks as it is in the game.
            Command = command;
            Description = description;
            Action = action;
            OptionsFetcher = optionsFetcher;
            commands[command] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public ConsoleEvent Action { get; }
        public ConsoleOptionsFetcher OptionsFetcher { get; }

        public List<string> GetTabOptions() => OptionsFetcher?.Invoke() ?? new List<string>();
    }

    protected virtual void Awake()
    {
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected static void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the commands.", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("spawn", "spawn <prefab> [count] [level]: places creatures near you.", Spawn, optionsFetcher: () =>
            ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.Select(p => p.name).ToList() : new List<string>());
    }

    private static void Spawn(ConsoleEventArgs args)
    {
        if (args.Length < 2) return;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (prefab == null || Player.m_localPlayer == null)
        {
            args.Context.AddString("Missing object " + args[1]);
            return;
        }
        int count = args.Length >= 3 && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c) ? Mathf.Max(1, c) : 1;
        int level = args.Length >= 4 && int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int l) ? l : 1;
        var player = Player.m_localPlayer.transform;
        for (int i = 0; i < count; i++)
        {
            var offset = new Vector3(UnityEngine.Random.Range(-2f, 2f), 0f, UnityEngine.Random.Range(-2f, 2f));
            var go = Instantiate(prefab, player.position + player.forward * 2f + offset, Quaternion.identity);
            var character = go.GetComponent<Character>();
            if (character != null && level > 1) character.SetLevel(level);
            args.Context.AddString("Spawned " + go.name + (character != null ? " (level " + character.GetLevel() + ")" : ""));
        }
    }

    /// <summary>Runs one console line: the first word names the command.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck and the check it would skip do nothing here. The game uses it to bypass
        // its cheat and permission test.
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out var command)) command.Action(args);
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }

    /// <summary>The options Tab offers for the command of the line, filtered by the word being typed.</summary>
    public List<string> TabComplete(string line)
    {
        var words = line.Split(' ');
        if (words.Length < 2 || !commands.TryGetValue(words[0], out var command)) return new List<string>();
        var typed = words[words.Length - 1];
        return command.GetTabOptions().Where(o => o.StartsWith(typed, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public void AddString(string text)
    {
        // The game adds the line to the console window's output rather than writing it to standard
        // output.
        lock (commands) System.Console.Out.WriteLine(text);
        System.Console.Out.Flush();
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    private static bool m_visible;

    public static Console instance => m_instance;

    protected override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>
    /// This is true only while Submit runs. The game reports whether the console window is open.
    /// </summary>
    public static bool IsVisible() => m_visible;

    /// <summary>Runs a line typed into the open console.</summary>
    public void Submit(string line)
    {
        m_visible = true;
        try
        {
            TryRunCommand(line);
        }
        finally
        {
            m_visible = false;
        }
    }
}
