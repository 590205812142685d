/*
 * Runs the built example host in a fresh temp folder with one of two environment switches set,
 * waits for the process to end on its own, and then checks the joined stdout and stderr for the
 * tagged result lines that mode prints and the PNG images it leaves under /tmp. The render
 * validation test also reads the host's config file. HostProcess removes both switches from the
 * inherited environment before adding the given one, so each process runs exactly one mode.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The two self-check modes, each run in the built host, which they end themselves.</summary>
[Collection("Game")]
public class SelfCheckTests
{
    /// <summary>
    /// Reads the whole file and asserts the PNG signature. It then reads width and height as
    /// big-endian 32-bit integers at offsets 16 and 20, where the IHDR chunk that follows the
    /// signature stores them. For example, bytes 0,0,6,64 at offset 16 give a width of 6*256+64 =
    /// 1600.
    /// </summary>
    private static (int width, int height) PngSize(string path)
    {
        var b = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, b.Take(8));
        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
    }

    private static string Folder() => Path.Combine(Path.GetTempPath(), "dvergr-host-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void J22_RenderValidationRunsItsChecksWritesThreeImagesAndEnds()
    {
        // Local time is taken before the host starts, and each image must have been written no
        // earlier than one second before it. An image left by an earlier run therefore fails the
        // check.
        var started = DateTime.Now;
        using var host = new HostProcess(Folder(), "", ("RENDER_DVERGR_VALIDATION", "1"));
        Assert.True(host.WaitForExit(90), "the validation did not end the process");
        var log = string.Join("\n", host.All);

        Assert.Contains("[RuntimeVerifyStarDamageScaling]", log);
        Assert.Contains("scaled25=True", log);
        foreach (var level in new[] { "L1", "L2", "L3" }) Assert.Contains("[RuntimeVerifyDNMage " + level + "]", log);
        Assert.Contains("[RuntimeVerifyFrostShieldAnim] playerClip=FrostShield", log);
        Assert.Contains("[RuntimeObserveDeepNorthSpells] shieldApplied=True", log);
        Assert.Contains("[RuntimeTest] First 5 console spawns", log);
        Assert.Contains("[RuntimeVerifyAttack DvergerAshlands]", log);
        foreach (var tag in new[] { "RuntimeVerifyDeepNorth", "RuntimeVerifyLightningFriendlyFire", "RuntimeVerifyConfigSync" })
            Assert.Contains(host.All, l => l.Contains("[" + tag + "]") && l.Contains("PASS=True"));
        Assert.Contains("split=(50% NordCrossbow / 50% ProtVengeanceMage)", log);
        Assert.DoesNotContain("Validation render failed", log);

        foreach (var png in new[] { "/tmp/dvergr_render_validation.png", "/tmp/dvergr_deepnorth_validation.png", "/tmp/dvergr_deepnorth_palm.png" })
        {
            Assert.True(File.GetLastWriteTime(png) >= started.AddSeconds(-1), png + " was not written");
            Assert.Equal((1600, 900), PngSize(png));
        }
        // The checks put every setting they touch back.
        var cfg = File.ReadAllText(Path.Combine(host.Folder, "BepInEx", "config", "com.valheim.ashlandsdvergrmod.cfg"));
        Assert.Contains("HealthMultiplier = 1.3", cfg);
        Assert.Contains("PreventUnprovokedLightningFriendlyFire = true", cfg);
    }

    [Fact]
    public void J23_LiveWorldTestBootsAWorldObservesAndEnds()
    {
        var started = DateTime.Now;
        using var host = new HostProcess(Folder(), "", ("LIVE_WORLD_TEST", "1"));
        Assert.True(host.WaitForExit(150), "the live world test did not end the process");
        var log = string.Join("\n", host.All);

        Assert.Contains("FejdStartup ready", log);
        Assert.Contains("[LiveWorldTest] In world at pos=", log);
        var dvergr = host.All.Where(l => l.Contains("[LiveWorldTest Dvergr]")).ToList();
        Assert.Equal(4, dvergr.Count);
        Assert.All(dvergr, l => Assert.Contains("isDN=True", l));
        Assert.Contains("Spawned 3x 2-star Lox", log);
        Assert.Contains("[LiveWorldTest t=32s]", log);
        Assert.Contains("[LiveWorldVerifyDeepNorth] PASS=", log);
        Assert.Contains("split=(2 NordCrossbow, 2 Mage) | noHealInv=True", log);
        Assert.True(File.GetLastWriteTime("/tmp/dvergr_deepnorth_live.png") >= started.AddSeconds(-1));
        Assert.Equal((1280, 720), PngSize("/tmp/dvergr_deepnorth_live.png"));
    }
}
