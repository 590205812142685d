/*
 * Checks the plugin's combat rules on live Dvergr in a running game host: player lightning on
 * unprovoked Dvergr, the scaling of their attack damage by type, level and missing health, area
 * effects cast by a mage, and the Deep North support mage switching between its two staffs. Each
 * test spawns its Dvergr at the Ashlands point before any frame runs. It then hits them, or makes
 * them attack a Lox placed a few metres away, and compares health or item fields. Plugin members
 * that are not public are reached by reflection through HarmonyLib's AccessTools. The world and
 * the fifteen-second start come from the constructor, so every test runs on that state.
 */
using System.Linq;
using AshlandsDvergrMod;
using HarmonyLib;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class CombatTests
{
    private readonly GameHost m_game;

    // Fifteen seconds in: the AI reads the aggravation flag afresh, and an 8 s cooldown shows.
    public CombatTests(GameHost game) { m_game = game; m_game.World(); m_game.Seconds(15f); }

    /// <summary>A Dvergr in the Ashlands, before its first frame (so no variety swap replaces it).</summary>
    private static Humanoid Dvergr(string prefab = "DvergerAshlands", Vector3? at = null) =>
        GameHost.Spawn(prefab, at ?? GameHost.Ashlands).GetComponent<Humanoid>();

    /// <summary>
    /// The hit names the local player's ZDOID as its attacker, so the plugin sees it as a player
    /// hit. The slash part lets one hit mix lightning with physical damage.
    /// </summary>
    private static HitData PlayerHit(float lightning, float slash = 0f) =>
        new HitData { m_damage = { m_lightning = lightning, m_slash = slash }, m_attacker = Player.m_localPlayer.GetZDOID() };

    [Fact]
    public void J19_PlayerLightningOnAnUnprovokedDvergrIsDropped()
    {
        var dvergr = Dvergr();
        float health = dvergr.GetHealth();
        dvergr.Damage(PlayerHit(50f));
        // RPC_Damage is also called directly with sender 0, so a hit that skips Damage must be
        // dropped as well. Both 50-point hits have to leave the health unchanged.
        AccessTools.Method(typeof(Character), "RPC_Damage").Invoke(dvergr, new object[] { 0L, PlayerHit(50f) });
        Assert.Equal(health, dvergr.GetHealth());
    }

    [Fact]
    public void MixedHitLandsWholeAndMarksTheDvergrAsProvoked()
    {
        var dvergr = Dvergr();
        float health = dvergr.GetHealth();
        dvergr.Damage(PlayerHit(30f, 80f));
        // 30 lightning plus 80 slash is 110, so the lightning share is expected to land too when
        // the hit is not pure lightning.
        Assert.Equal(health - 110f, dvergr.GetHealth());
        // The mixed hit stores a flag in the ZDO. After that, the pure 50-lightning hit lands and
        // brings the total loss to 160.
        Assert.True(dvergr.GetComponent<ZNetView>().GetZDO().GetBool("AshlandsDvergrMod_DirectPlayerHit"));

        dvergr.Damage(PlayerHit(50f));
        Assert.Equal(health - 160f, dvergr.GetHealth());
    }

    [Fact]
    public void LightningLandsOnAnAggravatedDvergrAndWithTheSettingOff()
    {
        var aggravated = Dvergr();
        // Setting the game's aggravated flag counts as provoked, so pure lightning lands in full.
        aggravated.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_aggravated, true);
        float health = aggravated.GetHealth();
        aggravated.Damage(PlayerHit(50f));
        Assert.Equal(health - 50f, aggravated.GetHealth());

        // With the setting off, a Dvergr that was never provoked or aggravated takes the full 50
        // as well.
        AshlandsDvergrPlugin.PreventUnprovokedLightningFriendlyFire.Value = false;
        var calm = Dvergr();
        health = calm.GetHealth();
        calm.Damage(PlayerHit(50f));
        Assert.Equal(health - 50f, calm.GetHealth());
    }

    /// <summary>What a DvergerAshlands of the level, at the share of its health, deals with a 100-pierce weapon.</summary>
    private static float Attack(int level, float healthShare = 1f)
    {
        var attacker = Dvergr();
        attacker.SetLevel(level);
        // The health share feeds the missing-health bonus. A share of 1 leaves it out.
        attacker.SetHealth(attacker.GetMaxHealth() * healthShare);
        // A bare Attack with 100 pierce keeps the expected numbers as multiples of 100.
        attacker.EquipItem(new ItemDrop.ItemData { m_shared = { m_attack = new Attack(), m_damages = { m_pierce = 100f } } });
        // The target stands 3 m to the right of the Ashlands point so it is within reach of the
        // attack started below.
        var target = GameHost.Spawn("Lox", GameHost.Ashlands + Vector3.right * 3f).GetComponent<Character>();
        float before = target.GetHealth();
        Assert.True(attacker.StartAttack(target, false));
        // The returned figure is the health the Lox lost, so 120 reads as a factor of 1.2 on the
        // 100 pierce.
        return before - target.GetHealth();
    }

    [Fact]
    public void J20_DvergrAttackDamageIsScaledByItsTypeMultiplier() => Assert.Equal(120f, Attack(1), 3);

    [Fact]
    public void LevelAndBloodWeaponFactorsReplaceTheGamesLevelScaling()
    {
        // Level 2 at full health expects 150. Level 3 at half health expects 125, a case in which
        // the missing-health bonus also applies, and CreatureTests expects that bonus to be 1.25
        // at half health.
        Assert.Equal(150f, Attack(2), 3);
        Assert.Equal(125f, Attack(3, 0.5f), 3);
    }

    [Fact]
    public void AreaEffectWithoutAttackSettingsIsScaledOneWithThemLeftAlone()
    {
        var mage = Dvergr("DvergerMageFire");
        mage.SetLevel(1);
        var target = GameHost.Spawn("Lox", GameHost.Ashlands + Vector3.right * 2f).GetComponent<Character>();
        var prefab = ZNetScene.instance.GetPrefab("DvergerStaffFire_clusterbomb_aoe");
        // The mage's own clusterbomb area effect is set up with the mage as owner and an empty
        // HitData, so any damage must come from the prefab and the plugin.
        var own = Object.Instantiate(prefab, mage.transform.position, Quaternion.identity).GetComponent<Aoe>();
        own.Setup(mage, Vector3.zero, 0f, new HitData(), null, null);
        m_game.Frames(1);
        // The check takes the Lox's starting health as 1000 and expects 110 lost after one frame.
        Assert.Equal(110f, 1000f - target.GetHealth(), 3);

        var withSettings = new GameObject("aoe").AddComponent<Aoe>();
        // An Aoe that carries its own fire damage keeps its 80 after Setup, so only effects
        // without attack settings get scaled.
        withSettings.m_damage.m_fire = 80f;
        withSettings.Setup(mage, Vector3.zero, 0f, new HitData(), null, null);
        Assert.Equal(80f, withSettings.m_damage.m_fire);
    }

    /// <summary>A level-2 Deep North mage, its default items given, and its shield and frost staffs.</summary>
    private (Humanoid Mage, ItemDrop.ItemData Shield, ItemDrop.ItemData Frost) DeepNorthMage()
    {
        // z = 8000 lies past WorldGenerator.RegionEdge of 6000, which makes this the Deep North.
        var mage = Dvergr("DvergerMageSupport", new Vector3(0f, ZoneSystem.GroundLevel, 8000f));
        mage.SetLevel(2);
        // One frame lets the mage receive its default items before the staffs are looked up.
        m_game.Frames(1);
        ItemDrop.ItemData Staff(string aoe) =>
            mage.GetInventory().GetAllItems().Single(i => i.m_shared.m_attack?.m_attackProjectile?.name == aoe);
        return (mage, Staff("staff_shield_aoe"), Staff("staff_FrostOrbs_aoe"));
    }

    [Fact]
    public void J21_DeepNorthMageAlternatesItsShieldAndFrostStaffs()
    {
        var (mage, shield, frost) = DeepNorthMage();
        mage.EquipItem(shield);
        Assert.True(mage.StartAttack(null, false));
        // Casting with the shield takes priority away from it and gives it to the frost staff.
        Assert.Equal((false, true), (shield.m_shared.m_aiPrioritized, frost.m_shared.m_aiPrioritized));
        // The frost staff's last attack time is set 12 s in the past (20 − 8), which leaves the 8
        // s cooldown mentioned at the constructor.
        Assert.Equal(Time.time - (20f - 8f), frost.m_lastAttackTime, 3);

        mage.EquipItem(frost);
        Assert.True(mage.StartAttack(null, false));
        // Casting with the frost staff flips both priorities back.
        Assert.Equal((true, false), (shield.m_shared.m_aiPrioritized, frost.m_shared.m_aiPrioritized));
    }

    [Fact]
    public void RefusedAttackChangesNoPriority()
    {
        var (mage, shield, frost) = DeepNorthMage();
        mage.EquipItem(shield);
        // The postfix is called with a false result, as after a refused StartAttack. Its first
        // argument is null because the method is static.
        AccessTools.Method(typeof(AshlandsDvergrPlugin), "Humanoid_StartAttack_Postfix").Invoke(null, new object[] { mage, false });
        // The priorities stay at the starting state, shield prioritized and frost not, and the
        // frost staff's attack time stays untouched at 0.
        Assert.Equal((true, false), (shield.m_shared.m_aiPrioritized, frost.m_shared.m_aiPrioritized));
        Assert.Equal(0f, frost.m_lastAttackTime);
    }
}
