/*
 * Checks that the plugin loaded by the shared GameHost is the instance the Chainloader registered,
 * that its config file holds the expected sections and the documented HealthMultiplier entry, and
 * that the Harmony patches it declares match those applied. The constructor returns to the menu
 * with default settings first.
 */
using System.IO;
using System.Linq;
using AshlandsDvergrMod;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

[Collection("Game")]
public class LoadTests
{
    private readonly GameHost m_game;
    public LoadTests(GameHost game) { m_game = game; m_game.Menu(); }

    [Fact]
    public void J1_PluginBindsAllSettingsWritesTheFileAndPatchesTheGame()
    {
        Assert.Same(AshlandsDvergrPlugin.Instance, Chainloader.PluginInfos[AshlandsDvergrPlugin.PluginGuid].Instance);
        Assert.Equal(34, AshlandsDvergrPlugin.Instance.Config.Count);
        Assert.Equal(Path.Combine(m_game.Root, "BepInEx", "config", "com.valheim.ashlandsdvergrmod.cfg"), m_game.ConfigPath);

        var text = File.ReadAllText(m_game.ConfigPath);
        Assert.Equal(5, text.Split('\n').Count(l => l.StartsWith("[")));
        Assert.Contains("# Acceptable value range: From 0.5 to 3", text);
        Assert.Contains("# Default value: 1.3", text);
        Assert.Contains("HealthMultiplier = 1.3", text);

        // Every prefix and postfix the plugin declares is applied under its GUID.
        var declared = typeof(AshlandsDvergrPlugin).GetMethods(AccessTools.all)
            .Where(m => m.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToList();
        // Only prefixes and postfixes owned by the plugin's GUID are collected, so patches from
        // other owners on the same game methods are ignored. Comparing both lists sorted by name
        // fails on a missing patch, an extra one or a duplicate.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes))
            .Where(p => p.owner == AshlandsDvergrPlugin.PluginGuid).Select(p => p.PatchMethod).ToList();
        Assert.Equal(25, declared.Count);
        Assert.Equal(declared.OrderBy(m => m.Name), applied.OrderBy(m => m.Name));
    }
}
