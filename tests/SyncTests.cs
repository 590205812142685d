/*
 * Tests how the plugin's settings move between a world host and its clients. They cover the config
 * package format, read-only use on a client, admin-only set requests and reloads when the file
 * changes on disk. Each test drives the shared in-process game through GameHost. Some tests also
 * start separate HostProcess games, send them console commands and wait for lines in their output.
 * Private plugin members are reached by reflection through Harmony's AccessTools.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AshlandsDvergrMod;
using HarmonyLib;
using Xunit;
using P = AshlandsDvergrMod.AshlandsDvergrPlugin;

/// <summary>
/// Tests in this collection run one after another, so they can share the single GameHost game. The
/// constructor sends it back to the menu so each test starts from there.
/// </summary>
[Collection("Game")]
public class SyncTests
{
    private const string CfgName = "com.valheim.ashlandsdvergrmod.cfg";
    private readonly GameHost m_game;
    public SyncTests(GameHost game) { m_game = game; m_game.Menu(); }

    /// <summary>
    /// Counts the entries in the plugin's private LastSyncedValues dictionary. Tests wait for 34,
    /// the number of entries a full package carries.
    /// </summary>
    private static int SyncedCount => ((IDictionary)AccessTools.Field(typeof(P), "LastSyncedValues").GetValue(null)).Count;
    /// <summary>
    /// Base health on the registered prefab. The tests use it to see a multiplier applied, e.g. a
    /// Ranger with 1000 HP and a multiplier of 2.4 gives 2400.
    /// </summary>
    private static float Health(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Character>().m_health;
    private static string[] Cfg(string folder) => File.ReadAllLines(Path.Combine(folder, "BepInEx", "config", CfgName));

    /// <summary>
    /// Makes a game root folder under m_game.Root. Given adminList, it writes that name to
    /// adminlist.txt, so a host started there treats that player as admin.
    /// </summary>
    private string Folder(string name, string adminList = null)
    {
        string folder = Path.Combine(m_game.Root, name);
        Directory.CreateDirectory(folder);
        if (adminList != null) File.WriteAllText(Path.Combine(folder, "adminlist.txt"), adminList + "\n");
        return folder;
    }

    /// <summary>Asks the process for a setting until it shows the value.</summary>
    private static void Shows(HostProcess p, string key, string value)
    {
        // Polls up to 21 times, 250 ms apart. The trailing space in the match keeps "2" from
        // matching "2.4". The final query and assert after the loop make a timeout fail with the
        // last reply shown.
        for (int i = 0; ; i++)
        {
            p.Send("dvergrconfig " + key);
            if (p.WaitFor(key + " = ").StartsWith($"{key} = {value} ") || i == 20) break;
            Thread.Sleep(250);
        }
        p.Send("dvergrconfig " + key);
        Assert.StartsWith($"{key} = {value} ", p.WaitFor(key + " = "));
    }

    /// <summary>Hands this client a config package the way the server sends it.</summary>
    private void Sync(params string[] pairs)
    {
        // The package is the pair count followed by alternating key and value strings, e.g. four
        // strings give a count of 2.
        var pkg = new ZPackage();
        pkg.Write(pairs.Length / 2);
        foreach (var s in pairs) pkg.Write(s);
        // Rewinds the package so the handler reads it from the count onward.
        pkg.SetPos(0);
        // Calls the private handler directly, with the server's peer ID as sender, so this client
        // accepts it as coming from its host.
        AccessTools.Method(typeof(P), "RPC_AshlandsDvergrSyncConfig").Invoke(null, new object[] { ZNet.instance.GetServerPeerID(), pkg });
    }

    [Fact]
    public void J4_AFileEditedOnDiskIsReloadedByTheHostAndSentToItsClient()
    {
        int port = HostProcess.FreePort();
        m_game.World(port);
        using var client = new HostProcess(Folder("j4-client"), $"--connect 127.0.0.1:{port} --name visitor");
        // The client logs the full 34-setting sync twice after joining.
        m_game.Until(() => client.All.Count(l => l.Contains("Synced 34")) == 2);
        Thread.Sleep(1100); // past the debounce of the host's own saves

        // Only the HealthMultiplier line is rewritten; every other line stays as it was.
        var edited = File.ReadAllLines(m_game.ConfigPath).Select(l => l.StartsWith("HealthMultiplier =") ? "HealthMultiplier = 2.4" : l).ToArray();
        // The watcher is switched on for this test only. The finally block switches it off and
        // removes the handler so later tests see no reloads.
        GameHost.WatchConfigFile(true);
        int reloadThread = 0;
        // Records which thread raised ConfigReloaded, for the check after the edit.
        EventHandler onReload = (s, e) => reloadThread = Environment.CurrentManagedThreadId;
        P.Instance.Config.ConfigReloaded += onReload;
        string log;
        try
        {
            log = GameHost.Capture(() =>
            {
                File.WriteAllLines(m_game.ConfigPath, edited);
                // A third full sync on the client shows the host resent its settings after the
                // reload.
                m_game.Until(() => client.All.Count(l => l.Contains("Synced 34")) > 2, 3);
            });
        }
        finally
        {
            GameHost.WatchConfigFile(false);
            P.Instance.Config.ConfigReloaded -= onReload;
        }
        Assert.Contains("Text config file modified on disk. Reloading settings...", log);
        Assert.Equal(Environment.CurrentManagedThreadId, reloadThread); // the game's main thread, not the watcher's
        Assert.Equal(2.4f, P.HealthMultiplier.Value);
        // 1000 base HP times 2.4.
        Assert.Equal(2400f, Health("DvergerAshlands"));
        Shows(client, "HealthMultiplier", "2.4");
    }

    [Fact]
    public void J5_AnInGameEditIsKeptOfflineAndSentToClientsByTheServer()
    {
        // Set before hosting, so the edit is applied and saved to this game's own file.
        P.HealthMultiplier.Value = 2.4f;
        Assert.Equal(2.4f, P.HealthMultiplier.Value);
        Assert.Contains("HealthMultiplier = 2.4", File.ReadAllLines(m_game.ConfigPath));

        int port = HostProcess.FreePort();
        m_game.World(port);
        using var client = new HostProcess(Folder("j5-client"), $"--connect 127.0.0.1:{port} --name visitor");
        m_game.Until(() => client.All.Count(l => l.Contains("Synced 34")) == 2); // pushed on joining, and asked for
        // As if the file had just been reloaded, so the save of this edit starts no reload of its own.
        AccessTools.Field(typeof(P), "_lastConfigReloadTime").SetValue(null, DateTime.Now);
        P.MageHealthMultiplier.Value = 2f;
        // Checked at once, so the host applies the change without waiting for a reload.
        Assert.Equal(1300f, Health("DvergerMageFire"));
        m_game.Until(() => client.All.Count(l => l.Contains("Synced 34")) > 2, 5);
        Shows(client, "MageHealthMultiplier", "2");
    }

    [Fact]
    public void J6_AClientGetsTheHostsSettingsReadOnlyAndItsOwnBackOnLeaving()
    {
        int port = HostProcess.FreePort();
        string b = Folder("j6-b");
        Directory.CreateDirectory(Path.Combine(b, "BepInEx", "config"));
        // The client's own file holds HealthMultiplier 1.0, distinct from the host's 1.3.
        File.WriteAllText(Path.Combine(b, "BepInEx", "config", CfgName), "[3. Combat Stats]\nHealthMultiplier = 1.0\n");
        // Only "boss" is admin on this host, so the client named visitor is not.
        using var host = new HostProcess(Folder("j6-a", "boss"), $"--world --port {port}");
        host.WaitFor("listening on");
        using var client = new HostProcess(b, $"--connect 127.0.0.1:{port} --name visitor");
        client.WaitFor("Synced 34 Ashlands Dvergr settings from world host/server.");
        Shows(client, "HealthMultiplier", "1.3");
        client.Send("dvergrstats");
        client.WaitFor("=== Ashlands Dvergr Boost (2.0.6) [Player (Read-Only)] ===");
        client.Send("dvergrconfig HealthMultiplier 2");
        client.WaitFor("Only server hosts or admins can modify");

        host.Send("dvergrconfig HealthMultiplier 2.2");
        Shows(client, "HealthMultiplier", "2.2");
        // The synced 2.2 never reaches the client's own file.
        Assert.Contains("HealthMultiplier = 1", Cfg(b));

        // Another client routes a package of its own to all peers; the host relays it and B ignores it.
        m_game.Join(port, "intruder");
        // This process joins as the non-admin intruder and waits for the full set.
        m_game.Until(() => SyncedCount == 34);
        var forged = new ZPackage();
        forged.Write(1);
        forged.Write("HealthMultiplier");
        forged.Write("0.7");
        // Peer ID 0 routes the forged one-key package to every peer.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "AshlandsDvergrMod_SyncConfig", forged);
        // A set request from a non-admin, which the host logs as rejected.
        ZRoutedRpc.instance.InvokeRoutedRPC("AshlandsDvergrMod_SetConfig", "HealthMultiplier", "0.7");
        m_game.Until(() => host.All.Any(l => l.Contains("Rejected AshlandsDvergrMod_SetConfig")));
        host.Send("dvergrconfig DamageMultiplier 2");
        // Once a later real change has reached B, the forged package has had time to arrive. The
        // missing "Synced 1 " line then shows B dropped it.
        Shows(client, "DamageMultiplier", "2");
        Assert.DoesNotContain(client.All, l => l.Contains("Synced 1 "));
        // The intruder itself still holds the host's value.
        Assert.Equal(2.2f, P.HealthMultiplier.Value);

        client.Send("logout");
        client.Send("dvergrstats");
        client.WaitFor("[Local]");
        // After logout B uses its own file again, so the Ranger is back to 1000 HP at 1.0.
        Assert.StartsWith("Ranger (DvergerAshlands): HP=1000 ", client.WaitFor("Ranger"));
    }

    [Fact]
    public void TheConfigPackageIsTheCountThenKeyValuePairsAndAClientAppliesItUnsavedAndReadOnly()
    {
        m_game.World();
        // Set before building so the package carries a changed value.
        P.HealthMultiplier.Value = 2.5f;
        var pkg = (ZPackage)AccessTools.Method(typeof(P), "BuildConfigPackage").Invoke(null, null);
        pkg.SetPos(0);
        Assert.Equal(34, pkg.ReadInt());
        // Entries must follow the config's own enumeration order, each with its serialized value.
        foreach (var kv in P.Instance.Config)
        {
            Assert.Equal(kv.Key.Key, pkg.ReadString());
            Assert.Equal(kv.Value.GetSerializedValue(), pkg.ReadString());
        }

        m_game.Join(0, "visitor");
        // A lower-case key and an unknown key. The logged count is the package's pair count, 2,
        // including the unknown key.
        string log = GameHost.Capture(() => Sync("healthmultiplier", "2.2", "NoSuchKey", "x"));
        Assert.Contains("Synced 2 Ashlands Dvergr settings from world host/server.", log);
        Assert.Equal(2.2f, P.HealthMultiplier.Value);
        // The synced value is applied without being saved, so the file keeps 1.3.
        Assert.Contains("HealthMultiplier = 1.3", File.ReadAllLines(m_game.ConfigPath));
        // Every entry's first tag is marked read-only while connected.
        Assert.All(P.Instance.Config, kv => Assert.True(((ConfigurationManagerAttributes)kv.Value.Description.Tags[0]).ReadOnly));
    }

    [Fact]
    public void ANonAdminClientsEditIsPutBackToTheSyncedValue()
    {
        m_game.Join(0, "visitor");
        Sync("HealthMultiplier", "2.2");
        P.HealthMultiplier.Value = 1.5f;
        // The edit is put back to the value the server sent.
        Assert.Equal(2.2f, P.HealthMultiplier.Value);
        P.DamageMultiplier.Value = 2f; // a key the server never sent keeps the edit
        Assert.Equal(2f, P.DamageMultiplier.Value);
    }

    [Fact]
    public void OnlyAnAdminPeersSetRequestIsAppliedSavedAndSent()
    {
        int port = HostProcess.FreePort();
        string a = Folder("set-a", "boss");
        using var host = new HostProcess(a, $"--world --port {port}");
        host.WaitFor("listening on");

        m_game.Join(port, "boss");
        m_game.Until(() => SyncedCount == 34);
        Assert.Contains("[Admin]", m_game.Console("dvergrstats"));
        m_game.Console("dvergrconfig AuraLightIntensity 1.5"); // applied here and sent, not saved into this client's own file
        m_game.Until(() => host.All.Any(l => l.Contains("updated 'AuraLightIntensity' = '1.5'.")));
        // The local file keeps its 0.6; only the host's file is changed.
        Assert.Contains("AuraLightIntensity = 0.6", File.ReadAllLines(m_game.ConfigPath));
        P.HealthMultiplier.Value = 1.7f; // kept here and forwarded as a set request
        m_game.Until(() => host.All.Any(l => l.Contains("updated 'HealthMultiplier' = '1.7'.")));
        // The host saved the forwarded request into its own file.
        Assert.Contains("HealthMultiplier = 1.7", Cfg(a));

        // Rejoining as visitor, a non-admin, receives the value boss set.
        m_game.Join(port, "visitor");
        m_game.Until(() => SyncedCount == 34);
        Assert.Equal(1.7f, P.HealthMultiplier.Value);
        ZRoutedRpc.instance.InvokeRoutedRPC("AshlandsDvergrMod_SetConfig", "HealthMultiplier", "0.6"); // forged
        // The host's rejection names this client's UID.
        m_game.Until(() => host.All.Any(l => l.Contains($"Rejected AshlandsDvergrMod_SetConfig('HealthMultiplier') from non-admin peer {ZNet.GetUID()}.")));
        Assert.Contains("HealthMultiplier = 1.7", Cfg(a));
    }

    [Fact]
    public void DiskEventsAreDebouncedForASecondAndIgnoredByAClient()
    {
        var stamp = AccessTools.Field(typeof(P), "_lastConfigReloadTime");
        var onDisk = AccessTools.Method(typeof(P), "OnConfigFileDiskChanged");
        var args = new FileSystemEventArgs(WatcherChangeTypes.Changed, Path.GetDirectoryName(m_game.ConfigPath), CfgName);
        // Invokes the handler with a Changed event and counts reload messages in the captured log.
        int Reloads() => Regex.Matches(GameHost.Capture(() => onDisk.Invoke(null, new object[] { null, args })), "modified on disk").Count;

        // A stamp this far back places the last reload long before, so the next event reloads.
        stamp.SetValue(null, DateTime.MinValue);
        Assert.Equal(1, Reloads());
        // The first reload reset the stamp, so an event straight after falls inside the one-second
        // window.
        Assert.Equal(0, Reloads());
        // 1.1 seconds back is just past the window.
        stamp.SetValue(null, DateTime.Now.AddSeconds(-1.1));
        Assert.Equal(1, Reloads());

        m_game.Join(0, "visitor");
        stamp.SetValue(null, DateTime.MinValue);
        // As a client, even an old stamp gives no reload.
        Assert.Equal(0, Reloads());
    }
}
