/*
 * Drives the plugin's settings through its two console commands and its static helpers.
 * dvergrstats prints a summary whose header names the role: local menu, host, or a joined
 * non-admin player. dvergrconfig lists, shows, sets, resets and tab-completes keys, writes every
 * change to the config file, and refuses changes from a read-only player. Raw values are parsed
 * with the German culture active and clamped to each entry's range. Keys are looked up regardless
 * of case, and the file is edited by hand and reloaded. The constructor starts every test at the
 * main menu.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using P = AshlandsDvergrMod.AshlandsDvergrPlugin;

[Collection("Game")]
public class ConfigTests
{
    private readonly GameHost m_game;
    public ConfigTests(GameHost game) { m_game = game; m_game.Menu(); }

    /// <summary>The console's lines, without the log lines ("[Info ...") that may come between them.</summary>
    private string[] Printed(string line) =>
        m_game.Console(line).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && !l.StartsWith("[")).ToArray();

    [Fact]
    public void J2_DvergrstatsPrintsTheNineLineSummaryLabelledByRole()
    {
        // Base health 1000 × 2 gives 2000 at 0 stars. Each star adds a quarter of that, which
        // gives 2500 and 3000.
        P.HealthMultiplier.Value = 2f;
        var summary = Printed("dvergrstats");
        Assert.Equal(9, summary.Length);
        // Only content lines are counted, because Printed drops empty lines, carriage returns and
        // log lines.
        Assert.Equal("=== Ashlands Dvergr Boost (2.0.6) [Local] ===", summary[0]);
        Assert.StartsWith("Ranger (DvergerAshlands): HP=2000 / 2500 / 3000 (0/1/2★)", summary[1]);

        m_game.World();
        // The same command prints a different role once a world is hosted, and again after joining
        // as the visitor with index 0.
        Assert.Equal("=== Ashlands Dvergr Boost (2.0.6) [Host/Server] ===", Printed("dvergrstats")[0]);
        m_game.Join(0, "visitor");
        Assert.Equal("=== Ashlands Dvergr Boost (2.0.6) [Player (Read-Only)] ===", Printed("dvergrstats")[0]);
    }

    [Fact]
    public void J3_DvergrconfigListsShowsSetsResetsAndCompletes()
    {
        var list = Printed("dvergrconfig");
        // The listing is expected to hold 35 lines: the header followed by one line per setting.
        Assert.Equal(35, list.Length);
        Assert.Equal("=== Ashlands Dvergr Boost Config (Admin/Host - editable) ===", list[0]);
        Assert.Contains("  HealthMultiplier = 1.3 (# Acceptable value range: From 0.5 to 3)", list);

        // The key is written in lower case here and still resolves to HealthMultiplier.
        var show = Printed("dvergrconfig healthmultiplier");
        Assert.Equal(2, show.Length);
        Assert.Equal("HealthMultiplier = 1.3 (default: 1.3) [# Acceptable value range: From 0.5 to 3]", show[0]);
        Assert.StartsWith("Base health multiplier for Dvergrs in the Ashlands (default: 1.30 = +30% base HP: 1000 -> 1300). Star", show[1]);

        // 99 lies above the range of 0.5 to 3, so the stored value is clamped to 3 and written to
        // the config file.
        Assert.Equal("Updated HealthMultiplier = 3 (synced to world).", Printed("dvergrconfig HealthMultiplier 99").Single());
        Assert.Contains("HealthMultiplier = 3", File.ReadAllLines(m_game.ConfigPath));
        // The error names the entry's type, Single, so text that cannot be parsed leaves the value
        // as it was.
        Assert.StartsWith("Invalid value 'abc' for HealthMultiplier (Single): ", Printed("dvergrconfig HealthMultiplier abc").Single());
        Assert.Equal("Unknown config key 'NoSuchKey'. Run 'dvergrconfig list' to see all keys.", Printed("dvergrconfig NoSuchKey").Single());

        P.EnableCoolVisuals.Value = false;
        // EnableCoolVisuals is changed first so that the reset has something to undo. Afterwards
        // every entry must equal its default, both in memory and in the file.
        Assert.Contains("Reset all Ashlands Dvergr settings to defaults and synced to world.", Printed("dvergrconfig reset"));
        Assert.All(P.Instance.Config, kv => Assert.Equal(kv.Value.DefaultValue, kv.Value.BoxedValue));
        Assert.Contains("HealthMultiplier = 1.3", File.ReadAllLines(m_game.ConfigPath));

        var keys = P.Instance.Config.Select(kv => kv.Key.Key);
        // Completion offers the two subcommands first, then every key in the order the config
        // holds them.
        Assert.Equal(new[] { "list", "reset" }.Concat(keys), global::Console.instance.TabComplete("dvergrconfig "));

        m_game.Join(0, "visitor");
        Assert.Equal("=== Ashlands Dvergr Boost Config (Read-Only) ===", Printed("dvergrconfig list")[0]);
        // A joined player without admin rights may still list, but setting and resetting are
        // refused and HealthMultiplier stays at its default of 1.3.
        Assert.StartsWith("Only server hosts or admins can modify", Printed("dvergrconfig HealthMultiplier 2").Single());
        Assert.StartsWith("Only server hosts or admins can reset", Printed("dvergrconfig reset").Single());
        Assert.Equal(1.3f, P.HealthMultiplier.Value);
    }

    /// <summary>
    /// A null expected value means the parse must fail and leave the serialized value as it was
    /// before.
    /// </summary>
    [Theory]
    [InlineData("EnableCoolVisuals", "off", "false")]
    [InlineData("EnableSupportMageSpawns", "1", "true")]
    [InlineData("EnableSupportMageSpawns", "TRUE", "true")]
    [InlineData("HealthMultiplier", "2.25", "2.25")]
    [InlineData("HealthMultiplier", "0.1", "0.5")]
    [InlineData("AmbientMaxSpawned", "12", "12")]
    [InlineData("AmbientMaxSpawned", "99", "30")]
    [InlineData("AmbientMaxSpawned", "1.5", null)]
    [InlineData("HealthMultiplier", "abc", null)]
    public void ValuesAreParsedInTheInvariantCultureAndClampedToTheirRange(string key, string raw, string expected)
    {
        var entry = P.FindConfigEntryByKey(key);
        string before = entry.GetSerializedValue();
        var culture = CultureInfo.CurrentCulture;
        // German culture uses a comma as its decimal separator, so parsing "2.25" in the current
        // culture would go wrong. The value must come through as 2.25 only if the invariant
        // culture is used.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(expected != null, P.TryParseAndApplyConfigValue(entry, raw, out string error));
            Assert.Equal(expected ?? before, entry.GetSerializedValue());
            if (expected == null) Assert.StartsWith($"Invalid value '{raw}' for {key} ", error);
        }
        finally
        {
            // The previous culture is restored even when an assertion fails, so later tests parse
            // as before.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void KeysAreFoundIgnoringCase()
    {
        Assert.Same(P.HealthMultiplier, P.FindConfigEntryByKey("hEALTHmULTIPLIER"));
        // "Health" is only a prefix of the key and finds nothing, so the lookup needs the whole
        // name.
        Assert.Null(P.FindConfigEntryByKey("Health"));
    }

    [Fact]
    public void EverySettingTypeMakesTheFileRoundTrip()
    {
        P.HealthMultiplier.Value = 2.25f;
        P.AmbientMaxSpawned.Value = 12;
        P.EnableCoolVisuals.Value = false;
        // Each assignment above must already be saved, in the file's "Key = value" form.
        var lines = File.ReadAllLines(m_game.ConfigPath);
        Assert.Contains("HealthMultiplier = 2.25", lines);
        Assert.Contains("AmbientMaxSpawned = 12", lines);
        Assert.Contains("EnableCoolVisuals = false", lines);

        File.WriteAllLines(m_game.ConfigPath, lines.Select(l => l switch
        {
            "HealthMultiplier = 2.25" => "HealthMultiplier = 0.75",
            "AmbientMaxSpawned = 12" => "AmbientMaxSpawned = 99",
            "EnableCoolVisuals = false" => "EnableCoolVisuals = True",
            _ => l,
        }));
        // After the reload, 0.75 is read as written, 99 is clamped to the maximum of 30, and
        // "True" in any case is read as true.
        P.Instance.Config.Reload();
        Assert.Equal(0.75f, P.HealthMultiplier.Value);
        Assert.Equal(30, P.AmbientMaxSpawned.Value);
        Assert.True(P.EnableCoolVisuals.Value);
    }
}
