/*
 * Checks, in a fresh hosted world with default settings, how the plugin changes Dvergr spawning.
 * Console spawn commands are rewritten through variant decks and split into batches. The world's
 * camp spawner, random spawn, spawn area and spawn-system lists are tuned. Console output is
 * captured by redirecting System.Console, and Spawned parses the spawn reports into names and
 * levels. Several tests run Awake or Randomize a second time to show that values are scaled once,
 * not compounded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AshlandsDvergrMod;
using HarmonyLib;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class SpawnTests
{
    private readonly GameHost m_game;
    public SpawnTests(GameHost game) { m_game = game; m_game.World(); }

    /// <summary>
    /// Throws unless exactly one live object of the type exists, so these tests depend on the world
    /// holding a single spawner, area, spawn system and location.
    /// </summary>
    private static T Single<T>() where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single();

    /// <summary>The creatures the console's spawn command reports, with their levels.</summary>
    private static List<(string Name, int Level)> Spawned(string output) =>
        Regex.Matches(output, @"Spawned (\w+)\(Clone\) \(level (\d+)\)")
            .Select(m => (m.Groups[1].Value, int.Parse(m.Groups[2].Value))).ToList();

    [Fact]
    public void J14_ConsoleSpawnOfADvergrIsRewrittenToTheRolledVariant()
    {
        // A fresh ten-slot deck at the default 50 %: five regular Dvergr and five mages.
        ((List<string>)AccessTools.Field(typeof(AshlandsDvergrPlugin), "VarietyDeck").GetValue(null)).Clear();
        // Ten single spawns use up the whole freshly cleared deck, so exactly five regular Dvergr
        // must appear rather than roughly half. Each spawn also logs one roll line.
        var output = m_game.Console(Enumerable.Repeat("spawn DvergerAshlands", 10).ToArray());

        var names = Spawned(output).Select(s => s.Name).ToList();
        Assert.Equal(10, Regex.Matches(output, @"\[Console Variety Spawn\] Rolled '\w+' for 'spawn DvergerAshlands'").Count);
        Assert.Equal(10, names.Count);
        Assert.Equal(5, names.Count(n => n == "DvergerAshlands"));
        Assert.All(names, n => Assert.Contains(n, new[] { "DvergerAshlands", "DvergerMageFire", "DvergerMageIce" }));
        Assert.Matches(@"Spawned DvergerMage(Fire|Ice)\(Clone\)", m_game.Console("spawn DvergerMage"));
    }

    [Fact]
    public void CountIsSplitIntoBatchesThatAddUpEachCarryingTheLevel()
    {
        // The arguments are a count of 5 and level 3. Every batch line must match the pattern with
        // level 3, the batch counts must sum to 5, and all five spawns must report level 3.
        var output = m_game.Console("spawn DvergerAshlands 5 3");
        var batches = Regex.Matches(output, @"Executing batch split: 'spawn (\w+) (\d+) 3'");
        Assert.Equal(Regex.Matches(output, "Executing batch split").Count, batches.Count);
        Assert.Equal(5, batches.Sum(m => int.Parse(m.Groups[2].Value)));
        Assert.Equal(Enumerable.Repeat(3, 5), Spawned(output).Select(s => s.Level));

        // Deep North spawns draw from the Deep North deck.
        var deep = Spawned(m_game.Console("spawn DvergerDeepNorth 4"));
        Assert.Equal(4, deep.Count);
        Assert.All(deep, s => Assert.Contains(s.Name, new[] { "DvergerDeepNorth", "DvergerMageSupport" }));
    }

    [Fact]
    public void NonDvergrSpawnPassesUnchanged()
    {
        var output = m_game.Console("spawn Lox 2");
        Assert.Equal(new[] { "Lox", "Lox" }, Spawned(output).Select(s => s.Name));
        Assert.DoesNotContain("[Console Variety Spawn]", output);
    }

    [Fact]
    public void J15_CampSpawnerIsTunedOnWakingAndSpawnsThroughTheDeck()
    {
        var spawner = Single<CreatureSpawner>();
        Assert.Equal((1, 3, 50f), (spawner.m_minLevel, spawner.m_maxLevel, spawner.m_levelupChance));
        Assert.Equal(3.35f, spawner.m_respawnTimeMinuts, 4);
        Assert.Equal((5, 2, 2f), (spawner.m_spawnInterval, spawner.m_maxGroupSpawned, spawner.m_spawnerWeight));
        Assert.Equal(3, Single<Location>().m_enemyMaxLevelOverride);
        // The spawned creature is flagged as coming from a spawner, while the spawner's own prefab
        // stays DvergerAshlands.
        Assert.True(spawner.GetSpawnedCreature().GetComponent<AshlandsDvergrEnhancer>().WasSpawnedBySpawner);
        Assert.Equal("DvergerAshlands", spawner.m_creaturePrefab.name);
    }

    [Fact]
    public void SpawnerRespawnsASwappedVariantAndGetsItsOwnPrefabBack()
    {
        // A chance of 100 forces the respawn to be a mage variant. The huge blunt hit kills the
        // first creature, and 216 s of 0.5 s frames run past the 3.35-minute respawn time so the
        // spawner fires again.
        AshlandsDvergrPlugin.VarietyDvergrSpawnChance.Value = 100f;
        var spawner = Single<CreatureSpawner>();
        var first = spawner.GetSpawnedCreature();
        first.GetComponent<Character>().Damage(new HitData { m_damage = { m_blunt = 1e6f } });
        m_game.Seconds(3.35f * 60f + 15f, 0.5f);

        // A destroyed Unity object compares equal to null, so this checks that the first creature
        // is gone.
        Assert.True(first == null);
        Assert.StartsWith("DvergerMage", spawner.GetSpawnedCreature().name);
        Assert.Equal("DvergerAshlands", spawner.m_creaturePrefab.name);
    }

    [Fact]
    public void J16_CampRandomSpawnChanceIsDoubledAndCappedAt100()
    {
        var random = Single<Location>().GetComponentInChildren<RandomSpawn>(true);
        // The value is 80 both after world load and after a second Randomize, which shows the
        // doubling is applied only once per object.
        Assert.Equal(80f, random.m_chanceToSpawn);
        random.Randomize(random.transform.position); // rolled again: scaled once, not compounded
        Assert.Equal(80f, random.m_chanceToSpawn);

        // A new DvergrRuin at 60 % in the Ashlands doubles to 120, which is then capped at 100.
        var ruin = new GameObject("DvergrRuin").AddComponent<RandomSpawn>();
        ruin.m_chanceToSpawn = 60f;
        ruin.Randomize(GameHost.Ashlands);
        Assert.Equal(100f, ruin.m_chanceToSpawn);
    }

    [Fact]
    public void J17_SpawnAreaBoostsItsAshlandsDvergrAndAddsOneEntryPerMage()
    {
        var area = Single<SpawnArea>();
        Assert.Equal((15f, 6, 40), (area.m_spawnIntervalSec, area.m_maxNear, area.m_maxTotal));
        // The Dvergr entry gets weight 2 and levels 1-3, and Lox is kept. One entry is added per
        // mage variant at weight 0.5. Invariant formatting writes decimals with a point in any
        // culture.
        Assert.Equal(new[] { "DvergerAshlands 2 1-3", "Lox 0.5 1-1", "DvergerMageFire 0.5 1-3", "DvergerMageIce 0.5 1-3" },
            area.m_prefabs.Select(d => FormattableString.Invariant($"{d.m_prefab.name} {d.m_weight} {d.m_minLevel}-{d.m_maxLevel}")));
    }

    [Fact]
    public void J18_SpawnSystemScalesTheDvergrListAndGivesTheOtherAmbientPatrols()
    {
        var lists = Single<SpawnSystem>().m_spawnLists;
        var dvergr = lists[0].m_spawners.Single();
        Assert.Equal((4, 150f, 100f, 2, 4, 1, 3), (dvergr.m_maxSpawned, dvergr.m_spawnInterval, dvergr.m_spawnChance,
            dvergr.m_groupSizeMin, dvergr.m_groupSizeMax, dvergr.m_minLevel, dvergr.m_maxLevel));

        // The second list's own entry is skipped. After it come one ambient patrol and one entry
        // per mage variant, and each mage entry has max 3, interval 75 and chance 25.
        var added = lists[1].m_spawners.Skip(1).ToList();
        Assert.Equal(new[] { "Ashlands_Dvergr_Ambient", "Ashlands_Dvergr_Variety_DvergerMageFire", "Ashlands_Dvergr_Variety_DvergerMageIce" },
            added.Select(d => d.m_name));
        Assert.Equal((6, 50f, 50f, 40f, 80f, 2, 4), (added[0].m_maxSpawned, added[0].m_spawnInterval, added[0].m_spawnChance,
            added[0].m_spawnRadiusMin, added[0].m_spawnRadiusMax, added[0].m_groupSizeMin, added[0].m_groupSizeMax));
        Assert.All(added.Skip(1), d => Assert.Equal((3, 75f, 25f), (d.m_maxSpawned, d.m_spawnInterval, d.m_spawnChance)));
    }

    [Fact]
    public void SpawnersAreasAndListsAreTunedOnce()
    {
        var spawner = Single<CreatureSpawner>();
        var area = Single<SpawnArea>();
        var system = Single<SpawnSystem>();
        // Calling Awake again through reflection runs the plugin's patches a second time. The
        // unchanged values and counts show that tuning and added entries are not applied twice.
        foreach (var c in new Component[] { spawner, area, system }) AccessTools.Method(c.GetType(), "Awake").Invoke(c, null);

        Assert.Equal((5, 2, 2f), (spawner.m_spawnInterval, spawner.m_maxGroupSpawned, spawner.m_spawnerWeight));
        Assert.Equal((4, 2f, 15f), (area.m_prefabs.Count, area.m_prefabs[0].m_weight, area.m_spawnIntervalSec));
        Assert.Equal(4, system.m_spawnLists[0].m_spawners.Single().m_maxSpawned);
        Assert.Equal(4, system.m_spawnLists[1].m_spawners.Count);
    }

    [Fact]
    public void AmbientEntriesGoOnlyIntoNonEmptyListsWithoutAnAshlandsDvergrEntry()
    {
        SpawnSystemList List(GameObject prefab, Heightmap.Biome biome)
        {
            var list = new GameObject("list").AddComponent<SpawnSystemList>();
            if (prefab != null) list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = prefab, m_biome = biome });
            return list;
        }
        // A Mistlands list with a DvergerAshlands entry gains the ambient patrol plus the two mage
        // entries, four entries in all. A list whose entry covers the Ashlands biome keeps its
        // single entry, and an empty list stays empty.
        var elsewhere = List(ZNetScene.instance.GetPrefab("DvergerAshlands"), Heightmap.Biome.Mistlands);
        var ashlands = List(ZNetScene.instance.GetPrefab("DvergerMageFire"), Heightmap.Biome.Plains | Heightmap.Biome.AshLands);
        var empty = List(null, Heightmap.Biome.None);

        var go = new GameObject("spawnsystem");
        // The object is built inactive so that Awake runs only when it is activated inside
        // Capture. By then its lists are filled, and Capture records the log line.
        go.SetActive(false);
        go.AddComponent<SpawnSystem>().m_spawnLists.AddRange(new[] { elsewhere, ashlands, empty });
        var output = GameHost.Capture(() => go.SetActive(true));

        Assert.Equal("Ashlands_Dvergr_Ambient", elsewhere.m_spawners[1].m_name);
        Assert.Equal(4, elsewhere.m_spawners.Count);
        Assert.Single(ashlands.m_spawners);
        Assert.Empty(empty.m_spawners);
        Assert.Contains("Added ambient DvergerAshlands SpawnData (max=6, interval=50s, chance=50%, levels=1-3).", output);
    }
}
