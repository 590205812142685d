/*
 * The creature jobs (J7 to J13) as the game joins them: the scene wakes, Dvergr are spawned from the
 * console or appear in the world, and frames run. Then the rules they rest on: region
 * classification, the two ten-slot decks, the level roll, the weapon mapping, the missing-health
 * bonus and styling passes that add nothing twice.
 */
using System;
using System.IO;
using System.Linq;
using AshlandsDvergrMod;
using HarmonyLib;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class CreatureTests
{
    /// <summary>
    /// z = 8000 lies past WorldGenerator.RegionEdge of 6000, so this point is Deep North. The
    /// Meadows point at the origin belongs to neither region.
    /// </summary>
    private static readonly Vector3 DeepNorth = new Vector3(0f, ZoneSystem.GroundLevel, 8000f);
    private static readonly Vector3 Meadows = new Vector3(0f, ZoneSystem.GroundLevel, 0f);

    private readonly GameHost m_game;

    public CreatureTests(GameHost game)
    {
        m_game = game;
        m_game.World();
    }

    /// <summary>The creature of that prefab spawned last.</summary>
    private static Humanoid Newest(string prefab) =>
        UnityEngine.Object.FindObjectsByType<Humanoid>(FindObjectsSortMode.InstanceID).Last(h => h.name == prefab + "(Clone)");

    /// <summary>An Ashlands ranger spawned from the console at that level.</summary>
    private Humanoid Ranger(int level)
    {
        // Setting the variety chance to 0 first keeps the spawned ranger from being swapped for a
        // mage.
        m_game.Console("dvergrconfig VarietyDvergrSpawnChance 0", $"spawn DvergerAshlands 1 {level}");
        return Newest("DvergerAshlands");
    }

    /// <summary>A Deep North mage spawned from the console at that level.</summary>
    private Humanoid DeepNorthMage(int level)
    {
        // A chance of 100 makes a DvergerDeepNorth spawn come out as a DvergerMageSupport, which
        // is why Newest looks for that prefab.
        m_game.Console("dvergrconfig DeepNorthMageSpawnChance 100", $"spawn DvergerDeepNorth 1 {level}");
        return Newest("DvergerMageSupport");
    }

    /// <summary>Each item as "drop prefab > projectile".</summary>
    private static string[] Attacks(Humanoid h) => h.GetInventory().GetAllItems()
        .Select(i => i.m_dropPrefab.name + " > " + i.m_shared.m_attack.m_attackProjectile?.name).ToArray();

    /// <summary>
    /// Single throws unless exactly one transform in the hierarchy, inactive ones included, has
    /// that name.
    /// </summary>
    private static Transform Bone(Component c, string name) =>
        c.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

    private static Light Aura(Component c) =>
        c.GetComponentsInChildren<Light>(true).Single(l => l.name == "AshlandsDvergr_ForgeAura");

    /// <summary>
    /// Twenty samples of the light's intensity, each one frame apart.
    /// </summary>
    private static float[] Flicker(GameHost game, Light light) =>
        Enumerable.Range(0, 20).Select(_ => { game.Frames(1); return light.intensity; }).ToArray();

    [Fact]
    public void J7_SceneWakeScalesTheDvergrPrefabsWithoutCompounding()
    {
        // Only the "Configured" log lines are compared, so other output in between does not
        // matter.
        string Configured(string log) => string.Join("\n", log.Split('\n').Where(l => l.Contains("Configured ")));

        var first = Configured(GameHost.Capture(() => m_game.World()));
        Assert.Contains("Configured DvergerAshlands prefab base health: 1000 -> 1300 (mult=1.3)", first);
        Assert.Contains("Configured DvergerMageFire prefab base health: 600 -> 747.5 (mult=1.15)", first);
        Assert.Contains("Configured DvergerDeepNorth prefab base health: 1500 -> 1725 (mult=1.15)", first);
        Assert.Equal(6, first.Split('\n').Length);
        // Waking the scene a second time must log the same figures, so the prefabs are scaled from
        // their original health again rather than from 1300.
        Assert.Equal(first, Configured(GameHost.Capture(() => m_game.World())));

        var prefab = ZNetScene.instance.GetPrefab("DvergerAshlands");
        Assert.Equal(1300f, prefab.GetComponent<Character>().m_health);
        var setups = prefab.GetComponentInChildren<LevelEffects>(true).m_levelSetups;
        Assert.Equal(new[] { 1.05f, 1.1f }, setups.Select(s => s.m_scale));
        // Level setups keep their sizes of 1.05 and 1.1 but lose every colour change.
        Assert.All(setups, s => Assert.True(s.m_hue == 0f && s.m_saturation == 0f && s.m_value == 0f && !s.m_setEmissiveColor));

        // Every refresh scales from the original again; Deep North only while its buff is on.
        var refreshed = m_game.Console("dvergrconfig HealthMultiplier 2", "dvergrconfig EnableDeepNorthBuff false");
        Assert.Contains("Refreshed DvergerAshlands prefab base health to 2000 (mult=2).", refreshed);
        Assert.Contains("Refreshed DvergerDeepNorth prefab base health to 1500 (mult=1).", refreshed);
    }

    [Fact]
    public void J8_ANewDvergrGetsItsTypeHealthLevelHelperAndFlags()
    {
        var ranger = Ranger(3);
        // m_health is the scaled prefab value. Level 3 multiplies it by 1.5, giving 1300 × 1.5 =
        // 1950, and the creature starts at full health.
        Assert.Equal(1300f, ranger.m_health);
        Assert.Equal(3, ranger.GetLevel());
        Assert.Equal(1950f, ranger.GetMaxHealth());
        Assert.Equal(1950f, ranger.GetHealth());
        Assert.NotNull(ranger.GetComponent<AshlandsDvergrEnhancer>());
        var zdo = ranger.GetComponent<ZNetView>().GetZDO();
        Assert.True(zdo.GetBool("AshlandsDvergrMod_IsAshlands") && zdo.GetBool("AshlandsDvergrMod_Initialized"));

        var mage = DeepNorthMage(2);
        Assert.Equal(1265f, mage.m_health);
        // Level 2 multiplies by 1.25, as in the dvergrstats star figures.
        Assert.Equal(1265f * 1.25f, mage.GetMaxHealth());
        Assert.True(mage.GetComponent<AshlandsDvergrEnhancer>().IsDeepNorth);
        Assert.True(mage.GetComponent<ZNetView>().GetZDO().GetBool("AshlandsDvergrMod_IsDeepNorth"));

        // Out of the console the owner rolls the level once from the configured range.
        AshlandsDvergrPlugin.MinLevel.Value = 2;
        AshlandsDvergrPlugin.MaxLevel.Value = 2;
        var rolled = GameHost.Spawn("DvergerDeepNorth", DeepNorth).GetComponent<Character>();
        Assert.Equal(2, rolled.GetLevel());
        // The expected maximum is the Deep North prefab's 1725 × 1.25.
        Assert.Equal(1725f * 1.25f, rolled.GetMaxHealth());
    }

    [Fact]
    public void J9_APlainDvergerInTheAshlandsIsSwappedOnceForAVariantOfItsLevel()
    {
        var plain = GameHost.Spawn("Dverger", GameHost.Ashlands);
        int level = plain.GetComponent<Character>().GetLevel();
        // One frame is enough for the plain Dverger to be swapped.
        m_game.Frames(1);

        // Unity's bool conversion is false for a destroyed object, so the plain Dverger must be
        // gone.
        Assert.False(plain);
        var variant = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
            .Single(c => c.transform.position == GameHost.Ashlands);
        Assert.Contains(variant.name, new[] { "DvergerAshlands(Clone)", "DvergerMageFire(Clone)", "DvergerMageIce(Clone)" });
        Assert.Equal(level, variant.GetLevel());
        Assert.True(variant.GetComponent<ZNetView>().GetZDO().GetBool("AshlandsDvergrMod_VarietyChecked"));

        // The VarietyChecked flag must keep the variant from being swapped again over the
        // following frames.
        m_game.Frames(5);
        Assert.True(variant);
    }

    [Fact]
    public void J10_ItemAttacksAreRewrittenByTypeAndLevel()
    {
        var ranger = Ranger(3);
        var mages = new[] { 1, 2, 3 }.Select(DeepNorthMage).ToArray();
        m_game.Frames(1);

        var ripper = ZNetScene.instance.GetPrefab("CrossbowRipperBlood").GetComponent<ItemDrop>().m_itemData.m_shared;
        var shoot = ranger.GetInventory().GetAllItems().Single();
        // At level 3 the ranger's crossbow is expected to carry the ripper's base pierce plus one
        // per-level step.
        Assert.Equal(ripper.m_damages.m_pierce + ripper.m_damagesPerLevel.m_pierce, shoot.m_shared.m_damages.m_pierce);

        // Level 1 keeps the ordinary projectile, level 2 fires frost orbs from the same item, and
        // level 3 keeps only the thunderblood staff.
        Assert.Equal(new[] { "DvergerMageSupport_buff > staff_shield_aoe", "Dverger_Mistile > DvergerMistile_projectile" }, Attacks(mages[0]));
        Assert.Equal(new[] { "DvergerMageSupport_buff > staff_shield_aoe", "Dverger_Mistile > staff_FrostOrbs_aoe" }, Attacks(mages[1]));
        Assert.Equal(new[] { "Dverger_Mistile > staff_thunderblood_projectile" }, Attacks(mages[2]));

        // With the mage chance at 0, the Deep North spawn stays a crossbowman. At level 1 it gets
        // the gold crossbow's base pierce.
        AshlandsDvergrPlugin.DeepNorthMageSpawnChance.Value = 0;
        var crossbowman = GameHost.Spawn("DvergerDeepNorth", DeepNorth).GetComponent<Humanoid>();
        crossbowman.SetLevel(1);
        m_game.Frames(1);
        var gold = ZNetScene.instance.GetPrefab("CrossbowGold").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(gold.m_damages.m_pierce, crossbowman.GetInventory().GetAllItems().Single().m_shared.m_damages.m_pierce);
    }

    [Fact]
    public void J11_StylingMountsWeaponsEffectsTintsAndAFlickeringLightByLevel()
    {
        var boss = Ranger(3);
        var plain = Ranger(1);
        var mage = DeepNorthMage(2);
        // Three seconds give the styling passes time to run on all three creatures.
        m_game.Seconds(3);

        var hand = Bone(boss, "r.hand");
        var weapon = hand.Find("AshlandsDvergr_BloodWeapon");
        Assert.NotNull(weapon.Find("__tag_CrossbowRipperBlood"));
        // The original arbalest stays in the hand but is hidden behind the mounted blood weapon.
        Assert.False(hand.Find("DvergerArbalest_shoot").gameObject.activeSelf);
        Assert.NotNull(boss.transform.Find("AshlandsDvergr_BossFX/BossArcaneRing"));
        Assert.StartsWith("spine", Bone(boss, "AshlandsDvergr_BossChestFX").parent.name);
        Assert.NotNull(hand.Find("AshlandsDvergr_BossHandFX"));
        Assert.NotNull(Bone(boss, "l.hand").Find("AshlandsDvergr_BossHandFX"));

        var shared = ZNetScene.instance.GetPrefab("DvergerAshlands").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials;
        var mats = boss.GetComponentInChildren<SkinnedMeshRenderer>(true).materials;
        // The expected tint multiplies the shared material's colour channel by channel and keeps
        // its alpha.
        Color Tinted(Material m, Color t) { var c = m.GetColor("_Color"); return new Color(c.r * t.r, c.g * t.g, c.b * t.b, c.a); }
        Assert.Equal(Tinted(shared[0], new Color(0.7f, 0.74f, 0.86f)), mats[0].GetColor("_Color"));
        Assert.Equal(Tinted(shared[1], new Color(1.18f, 0.46f, 0.42f)), mats[1].GetColor("_Color"));
        Assert.Equal(1f, mats[1].GetFloat("_NoiseGlowEnabled"));

        var light = Aura(boss);
        Assert.Equal(new Color(0.82f, 0.28f, 0.95f), light.color);
        Assert.Equal(3.5f, light.range);
        var flicker = Flicker(m_game, light);
        // Intensity must stay within 15% of 0.27 for the level-3 boss and within 15% of 0.072 for
        // the level-1 ranger, yet still change from frame to frame.
        Assert.All(flicker, i => Assert.InRange(i, 0.27f * 0.85f, 0.27f * 1.15f));
        Assert.True(flicker.Max() - flicker.Min() > 0.001f);

        Assert.Null(Bone(plain, "r.hand").Find("AshlandsDvergr_BloodWeapon"));
        Assert.Null(plain.transform.Find("AshlandsDvergr_BossFX"));
        Assert.All(Flicker(m_game, Aura(plain)), i => Assert.InRange(i, 0.072f * 0.85f, 0.072f * 1.15f));

        Assert.NotNull(Bone(mage, "r.hand").Find("AshlandsDvergr_BloodWeapon/__tag_StaffShield"));
        Assert.NotNull(Bone(mage, "l.hand").Find("AshlandsDvergr_LeftWeapon"));

        // An equipment change and a refresh restyle the live ones at once.
        boss.EquipItem(boss.GetInventory().AddItem(ZNetScene.instance.GetPrefab("CrossbowGold"), 1));
        m_game.Frames(1);
        Assert.False(hand.Find("CrossbowGold").gameObject.activeSelf);
        m_game.Console("dvergrconfig AuraLightIntensity 0");
        // An intensity of 0 turns the existing light off rather than leaving it at zero.
        Assert.False(light.enabled);
    }

    [Fact]
    public void J12_AHurtDvergrHealsOnePercentEveryFiveSecondsUpToFull()
    {
        var ranger = Ranger(1);
        m_game.Frames(1);
        float max = ranger.GetMaxHealth();
        // The level-1 ranger's maximum is 1300, so one heal step is 13.
        ranger.SetHealth(max - 30f);

        m_game.Seconds(4.8f);
        // 4.8 s is just short of the five-second tick, so nothing has healed yet.
        Assert.Equal(max - 30f, ranger.GetHealth());
        m_game.Seconds(0.3f);
        // At 5.1 s one step of max/100 has landed, leaving 17 missing.
        Assert.Equal(max - 30f + max / 100f, ranger.GetHealth(), 3);
        m_game.Seconds(20f);
        // Further ticks bring it to 4 missing and then stop at full, without going past the
        // maximum.
        Assert.Equal(max, ranger.GetHealth());
    }

    [Fact]
    public void J13_ADeepNorthMageCastsWithThePlayersFrostShieldClipOnce()
    {
        var mage = GameHost.Spawn("DvergerMageSupport", DeepNorth).GetComponent<Character>();
        mage.SetLevel(2);
        // Two level changes in a row must still install the clip only once.
        mage.SetLevel(3);
        m_game.Frames(2);

        var frostShield = ZNetScene.instance.GetPrefab("Player").GetComponentInChildren<Animator>(true)
            .runtimeAnimatorController.animationClips.Single(c => c.name == "FrostShield");
        // The mage's animator must now run an override controller.
        var controller = Assert.IsType<AnimatorOverrideController>(mage.GetComponentInChildren<Animator>(true).runtimeAnimatorController);
        Assert.Same(frostShield, controller["Staff Magic Heal"]);
        // The override wraps the original controller directly, not another override, which would
        // mean it had been applied twice.
        Assert.IsNotType<AnimatorOverrideController>(controller.runtimeAnimatorController);
        // Only the heal cast clip is replaced with the player's FrostShield clip; Idle keeps its
        // own.
        Assert.Equal("Idle", controller["Idle"].name);
    }

    [Fact]
    public void DeepNorthAndAshlandsAreToldByNameSpawnFlagTagZdoFlagAndRegion()
    {
        Character At(string prefab, Vector3 pos) => GameHost.Spawn(prefab, pos).GetComponent<Character>();
        bool Ash(Character c) => AshlandsDvergrPlugin.IsAshlandsDvergr(c);
        bool North(Character c) => AshlandsDvergrPlugin.IsDeepNorthDvergr(c);

        var plain = At("Dverger", Meadows);
        Assert.False(AshlandsDvergrPlugin.IsModdedDvergr(plain));
        // The prefab name alone decides the region even in the Meadows, and a plain Dverger is
        // decided by where it stands.
        Assert.True(Ash(At("DvergerAshlands", Meadows)));
        Assert.True(North(At("DvergerDeepNorth", Meadows)));
        Assert.True(Ash(At("Dverger", GameHost.Ashlands)));
        Assert.True(North(At("Dverger", DeepNorth)));
        var both = At("DvergerAshlands", DeepNorth);
        // A DvergerAshlands standing in the Deep North counts as Deep North and not as Ashlands.
        Assert.True(North(both) && !Ash(both));
        Assert.False(AshlandsDvergrPlugin.IsModdedDvergr(At("Lox", GameHost.Ashlands)));
        Assert.False(AshlandsDvergrPlugin.IsModdedDvergr(Player.m_localPlayer));

        try
        {
            // While these static spawn flags are set, even the plain Meadows Dverger counts as
            // Deep North or as Ashlands.
            AshlandsDvergrPlugin.InsideDeepNorthSpawn = true;
            Assert.True(North(plain));
            AshlandsDvergrPlugin.InsideDeepNorthSpawn = false;
            AshlandsDvergrPlugin.InsideSpawnerSpawn = true;
            Assert.True(Ash(plain));
        }
        finally
        {
            // The flags are cleared even if an assertion fails, so later tests are not affected.
            AshlandsDvergrPlugin.InsideDeepNorthSpawn = AshlandsDvergrPlugin.InsideSpawnerSpawn = false;
        }

        var zdo = plain.GetComponent<ZNetView>().GetZDO();
        zdo.Set("AshlandsDvergrMod_IsAshlands", true);
        Assert.True(Ash(plain));
        // Once both ZDO flags are set, Deep North wins over Ashlands.
        zdo.Set("AshlandsDvergrMod_IsDeepNorth", true);
        Assert.True(North(plain) && !Ash(plain));

        var tagged = At("Dverger", Meadows);
        // An enhancer marked Deep North is enough for an otherwise plain Dverger.
        tagged.gameObject.AddComponent<AshlandsDvergrEnhancer>().IsDeepNorth = true;
        Assert.True(North(tagged));

        // Without the Deep North buff nothing is Deep North.
        AshlandsDvergrPlugin.EnableDeepNorthBuff.Value = false;
        // With the buff off, every case above loses Deep North, and the DvergerAshlands in the
        // north falls back to Ashlands.
        Assert.False(North(plain) || North(tagged) || North(both));
        Assert.True(Ash(both));
    }

    /// <summary>Sets the chance and draws until the deck was certainly rebuilt for it.</summary>
    private static void FreshAshlandsDeck(float chance)
    {
        // The chance is first set 10 away from the target, upward below 50 and downward from 50,
        // so it stays within 0 to 100. One draw there and the switch back guarantee a change, so
        // the next draw starts a new deck for exactly this chance.
        AshlandsDvergrPlugin.VarietyDvergrSpawnChance.Value = chance < 50f ? chance + 10f : chance - 10f;
        AshlandsDvergrPlugin.RollVarietyPrefabForSpawn();
        AshlandsDvergrPlugin.VarietyDvergrSpawnChance.Value = chance;
    }

    private static string[] Draw(Func<string> roll, int count) => Enumerable.Range(0, count).Select(_ => roll()).ToArray();

    [Fact]
    public void AshlandsDeckHoldsTheMageRatioEachCycleShowsAMageEarlyAndIsRebuiltOnAChange()
    {
        // 30% makes each ten-draw deck hold exactly 3 mages, with both mage types present and at
        // least one among the first three draws.
        FreshAshlandsDeck(30f);
        for (int cycle = 0; cycle < 40; cycle++)
        {
            var deck = Draw(AshlandsDvergrPlugin.RollVarietyPrefabForSpawn, 10);
            var mages = deck.Where(n => n != "DvergerAshlands").ToArray();
            Assert.Equal(3, mages.Length);
            Assert.All(mages, n => Assert.Contains(n, new[] { "DvergerMageFire", "DvergerMageIce" }));
            Assert.Equal(2, mages.Distinct().Count());
            Assert.Contains(deck.Take(3), n => n != "DvergerAshlands");
        }

        FreshAshlandsDeck(100f);
        Draw(AshlandsDvergrPlugin.RollVarietyPrefabForSpawn, 5);
        // Five cards are drawn from a deck built for 100. Changing to 10 must start a new deck
        // with exactly one mage rather than finish the old one.
        AshlandsDvergrPlugin.VarietyDvergrSpawnChance.Value = 10f;
        Assert.Single(Draw(AshlandsDvergrPlugin.RollVarietyPrefabForSpawn, 10), n => n != "DvergerAshlands");

        AshlandsDvergrPlugin.VarietyDvergrSpawnChance.Value = 0f;
        Assert.All(Draw(AshlandsDvergrPlugin.RollVarietyPrefabForSpawn, 10), n => Assert.Equal("DvergerAshlands", n));
    }

    [Fact]
    public void DeepNorthDeckSplitsEachCycleByTheMageChanceAndIsRebuiltOnAChange()
    {
        var chance = AshlandsDvergrPlugin.DeepNorthMageSpawnChance;
        // The draw at 60 and the switch to 40 start a deck of 4 mages in 10, which must repeat for
        // every cycle.
        chance.Value = 60f;
        AshlandsDvergrPlugin.RollDeepNorthPrefabForSpawn();
        chance.Value = 40f;
        for (int cycle = 0; cycle < 20; cycle++)
            Assert.Equal(4, Draw(AshlandsDvergrPlugin.RollDeepNorthPrefabForSpawn, 10).Count(n => n == "DvergerMageSupport"));

        chance.Value = 80f;
        // Two cards are drawn at 80. After switching to 20, the next ten draws must come from a
        // new deck with 2 mages.
        Draw(AshlandsDvergrPlugin.RollDeepNorthPrefabForSpawn, 2);
        chance.Value = 20f;
        Assert.Equal(2, Draw(AshlandsDvergrPlugin.RollDeepNorthPrefabForSpawn, 10).Count(n => n == "DvergerMageSupport"));

        chance.Value = 100f;
        Assert.Equal("DvergerMageSupport", AshlandsDvergrPlugin.RollDeepNorthPrefabForSpawn());
        chance.Value = 0f;
        Assert.Equal("DvergerDeepNorth", AshlandsDvergrPlugin.RollDeepNorthPrefabForSpawn());
        chance.Value = 100f;
        // With the buff off, even a chance of 100 gives the crossbowman.
        AshlandsDvergrPlugin.EnableDeepNorthBuff.Value = false;
        Assert.Equal("DvergerDeepNorth", AshlandsDvergrPlugin.RollDeepNorthPrefabForSpawn());
    }

    [Fact]
    public void LevelRollClimbsFromTheMinimumByTheLevelUpChanceUpToTheMaximum()
    {
        // With the defaults, levels 1 to 3 and a 50% level-up chance, the shares are 0.5 for level
        // 1, 0.5 × 0.5 = 0.25 for level 2, and 0.25 for level 3, each within 4 points.
        var rolls = Draw(() => AshlandsDvergrPlugin.RollConfiguredLevel().ToString(), 8000);
        Assert.InRange(rolls.Count(r => r == "1") / 8000f, 0.46f, 0.54f);
        Assert.InRange(rolls.Count(r => r == "2") / 8000f, 0.21f, 0.29f);
        Assert.InRange(rolls.Count(r => r == "3") / 8000f, 0.21f, 0.29f);

        AshlandsDvergrPlugin.LevelUpChance.Value = 100f;
        Assert.Equal(3, AshlandsDvergrPlugin.RollConfiguredLevel());
        AshlandsDvergrPlugin.LevelUpChance.Value = 0f;
        Assert.Equal(1, AshlandsDvergrPlugin.RollConfiguredLevel());
        AshlandsDvergrPlugin.LevelUpChance.Value = 100f;
        AshlandsDvergrPlugin.MinLevel.Value = 2;
        // A maximum below the minimum gives the minimum: 2, even at a 100% level-up chance.
        AshlandsDvergrPlugin.MaxLevel.Value = 1;
        Assert.Equal(2, AshlandsDvergrPlugin.RollConfiguredLevel());
    }

    [Fact]
    public void WeaponNamesMapByTypeWithSpecificMagesFirst()
    {
        string Map(string name) => AshlandsDvergrPlugin.GetEquivalentBloodWeaponPrefabName(name);
        Assert.Equal("StaffClusterbomb", Map("DvergerMageFire(Clone)"));
        // DvergerMageFire_Heal maps like the fire mage, so Fire is matched before any healing
        // name.
        Assert.Equal("StaffClusterbomb", Map("DvergerMageFire_Heal"));
        Assert.Equal("StaffLightning", Map("DvergerMageIce(Clone)"));
        Assert.Equal("DvergerStaffHeal", Map("DvergerMageSupport(Clone)"));
        // The specific mage names are checked first, and the generic mage falls back to the
        // cluster bomb.
        Assert.Equal("StaffClusterbomb", Map("DvergerMage(Clone)"));
        // The match ignores case and the (Clone) suffix. A null name gives the ranger's crossbow.
        Assert.Equal("BattleaxeSkullSplittur", Map("dverger"));
        Assert.Equal("BattleaxeSkullSplittur", Map("DvergerDeepNorth(Clone)"));
        Assert.Equal("CrossbowRipperBlood", Map("DvergerAshlands(Clone)"));
        Assert.Equal("CrossbowRipperBlood", Map(null));
    }

    [Fact]
    public void BloodWeaponBonusGrowsWithMissingHealthToOneAndAHalf()
    {
        var bonus = AccessTools.Method(typeof(AshlandsDvergrPlugin), "CalculateBloodWeaponDamageMultiplier");
        float At(Character c) => (float)bonus.Invoke(null, new object[] { c });
        var ranger = Ranger(1);

        Assert.Equal(1f, At(ranger));
        ranger.SetHealth(ranger.GetMaxHealth() / 2f);
        // The bonus is 1 plus half the missing share of health. Half missing gives 1 + 0.5 × 0.5 =
        // 1.25, and almost all missing gives nearly 1.5.
        Assert.Equal(1.25f, At(ranger), 4);
        ranger.SetHealth(ranger.GetMaxHealth() / 100000f);
        Assert.Equal(1.5f, At(ranger), 4);
        Assert.Equal(1f, At(null));
    }

    [Fact]
    public void RepeatedStylingPassesAddNothingTwice()
    {
        var boss = Ranger(3);
        m_game.Seconds(3);
        // The state records every transform name, with a dash for inactive ones, every material
        // colour, and the number of lights. An added part, a tint applied twice or an extra light
        // would each change it.
        string State() => string.Join(",", boss.GetComponentsInChildren<Transform>(true).Select(t => t.name + (t.gameObject.activeSelf ? "" : "-")))
            + string.Join(",", boss.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.materials).Select(m => m.GetColor("_Color")))
            + boss.GetComponentsInChildren<Light>(true).Length;
        var before = State();

        var enhancer = boss.GetComponent<AshlandsDvergrEnhancer>();
        // Three direct styling passes, a level drop and return, and a config refresh each run the
        // styling again on the same boss.
        for (int i = 0; i < 3; i++) enhancer.ApplyCoolVisuals();
        boss.SetLevel(1);
        m_game.Frames(2);
        boss.SetLevel(3);
        m_game.Console("dvergrconfig HealthMultiplier 2");
        m_game.Seconds(3);

        Assert.Equal(before, State());
    }
}
