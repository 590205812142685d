/*
 * Runs as a one-shot coroutine that checks the enhanced dwarf enemies in sequence, writes each
 * result to the plugin log, renders preview images to disk, and then kills the game process. It
 * first inspects the main prefab's renderers and gear. It then spawns short-lived copies at a high
 * stage point to check health, loadout, star damage scaling and spells. Next it runs the console
 * spawn rewrite and weapon damage output, and the lightning friendly-fire and config-sync rules
 * against a hand-built minimal network. Every block that changes shared statics, spawn flags or
 * config values saves the old value first and restores it in a finally clause, so later blocks
 * start from the game's own state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using BepInEx;
using SoftReferenceableAssets;
using UnityEngine;

namespace AshlandsDvergrMod
{
    public partial class AshlandsDvergrPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each check block logs a tagged line, and most compute a PASS flag from exact expected
        /// numbers. A failure in one block does not stop the next, except that an exception
        /// anywhere jumps to the single catch at the end. Nothing after the first yield waits a
        /// frame, so all spawning, testing and rendering happen within one frame.
        /// </summary>
        private static IEnumerator RenderDvergrValidationCoroutine()
        {
            // Waits one second of scaled game time before any check runs; this is the coroutine's
            // only yield that is not an exit.
            yield return new WaitForSeconds(1f);

            Log.LogInfo("=== Starting DvergerAshlands Visual Validation Render ===");
            // Every test spawn and both render stages are placed relative to this point, 500 units
            // up. The offsets added later keep each spawned copy apart from the others.
            Vector3 stagePos = new Vector3(0f, 500f, 0f);
            try
            {
                // If parsing fails, the log gets an error and yield break ends the coroutine at
                // once, so the process kill at the bottom is never reached and the game stays
                // open.
                if (!AssetID.TryParse("2ece1cf15f2885a4da6da84af9d5c542", out AssetID assetId))
                {
                    Log.LogError("Failed to parse DvergerAshlands AssetID");
                    yield break;
                }

                var prefabRef = new SoftReference<GameObject>(assetId);
                // Load is synchronous here. The loaded asset is read straight from Asset on the
                // next lines, and the result is only logged.
                var loadResult = prefabRef.Load();
                Log.LogInfo(string.Format("Loaded DvergerAshlands SoftReference: {0}", loadResult));
                GameObject prefab = prefabRef.Asset;
                // A missing prefab also ends the coroutine early, again skipping the final process
                // kill.
                if (prefab == null)
                {
                    Log.LogError("DvergerAshlands prefab is null");
                    yield break;
                }

                // Passing true includes inactive renderers, so the log also lists hidden parts.
                // For each material it records every shader property name and type.
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material == null) continue;
                        // A material with no shader reports zero properties instead of throwing on
                        // the loop below.
                        int propertyCount = material.shader != null ? material.shader.GetPropertyCount() : 0;
                        var props = new List<string>();
                        for (int p = 0; p < propertyCount; p++)
                            props.Add(string.Format("{0}({1})", material.shader.GetPropertyName(p), material.shader.GetPropertyType(p)));
                        Log.LogInfo(string.Format("[Prefab Renderer] {0} (active={1}, enabled={2}, {3}) | Mat={4} | Shader={5} | Props=[{6}]",
                            renderer.name, renderer.gameObject.activeInHierarchy, renderer.enabled, renderer.GetType().Name,
                            material.name, material.shader?.name, string.Join(", ", props)));
                    }
                }

                // Collects the gear a preview would show: all default items, the first random
                // armor piece, and every item of the first random set. The render lineup later
                // builds its item list with the same rule.
                var equipItems = new List<GameObject>();
                Humanoid prefabHumanoid = prefab.GetComponent<Humanoid>();
                if (prefabHumanoid != null)
                {
                    if (prefabHumanoid.m_defaultItems != null)
                    {
                        foreach (GameObject item in prefabHumanoid.m_defaultItems)
                        {
                            if (item != null)
                            {
                                Log.LogInfo("[Humanoid defaultItem] " + item.name);
                                equipItems.Add(item);
                            }
                        }
                    }
                    // Every random armor entry is logged, but only index 0 is kept for the child
                    // dump below, and only if it is not null.
                    if (prefabHumanoid.m_randomArmor != null && prefabHumanoid.m_randomArmor.Length != 0)
                    {
                        foreach (GameObject item in prefabHumanoid.m_randomArmor)
                        {
                            if (item != null)
                                Log.LogInfo("[Humanoid randomArmor] " + item.name);
                        }
                        if (prefabHumanoid.m_randomArmor[0] != null)
                            equipItems.Add(prefabHumanoid.m_randomArmor[0]);
                    }
                    // Sets whose item array is null are skipped for logging. Only the first set's
                    // items go into equipItems.
                    if (prefabHumanoid.m_randomSets != null && prefabHumanoid.m_randomSets.Length != 0)
                    {
                        foreach (Humanoid.ItemSet set in prefabHumanoid.m_randomSets)
                        {
                            if (set?.m_items == null) continue;
                            foreach (GameObject item in set.m_items)
                            {
                                if (item != null)
                                    Log.LogInfo("[Humanoid randomSet " + set.m_name + "] " + item.name);
                            }
                        }
                        if (prefabHumanoid.m_randomSets[0]?.m_items != null)
                        {
                            foreach (GameObject item in prefabHumanoid.m_randomSets[0].m_items)
                            {
                                if (item != null)
                                    equipItems.Add(item);
                            }
                        }
                    }
                }

                // The true argument searches inactive children too. Each level setup's tint,
                // scale, emissive and enable-object values are logged by index.
                LevelEffects levelEffects = prefab.GetComponentInChildren<LevelEffects>(true);
                if (levelEffects != null && levelEffects.m_levelSetups != null)
                {
                    for (int index = 0; index < levelEffects.m_levelSetups.Count; index++)
                    {
                        LevelEffects.LevelSetup setup = levelEffects.m_levelSetups[index];
                        Log.LogInfo(string.Format("[Prefab LevelSetup {0}] scale={1}, hue={2}, sat={3}, val={4}, setEmissive={5}, emissive={6}, enableObj={7}",
                            index, setup.m_scale, setup.m_hue, setup.m_saturation, setup.m_value, setup.m_setEmissiveColor, setup.m_emissiveColor, setup.m_enableObject?.name));
                    }
                }

                // Logs only the attach-point names. The null-conditional operators print empty
                // text for any attach point that is not assigned.
                VisEquipment prefabVisEquipment = prefab.GetComponent<VisEquipment>();
                if (prefabVisEquipment != null)
                {
                    Log.LogInfo("[Prefab VisEquipment] rightHand=" + prefabVisEquipment.m_rightHand?.name
                        + ", leftHand=" + prefabVisEquipment.m_leftHand?.name
                        + ", helmet=" + prefabVisEquipment.m_helmet?.name
                        + ", backBow=" + prefabVisEquipment.m_backBow?.name);
                }

                // Lists every transform under each collected item, including inactive ones. This
                // shows which attach children, such as attach or attach_skin, the render code
                // below can find.
                foreach (GameObject item in equipItems)
                {
                    var children = new List<string>();
                    foreach (Transform child in item.GetComponentsInChildren<Transform>(true))
                        children.Add(child.name);
                    Log.LogInfo("[EquipItem " + item.name + "] children=[" + string.Join(", ", children) + "]");
                }

                // Deep North spawn split and loadout checks
                var deepNorthRolls = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Tallies 100 rolls by prefab name. On a missing key TryGetValue leaves
                // rolledCount at 0, so the first hit of a name stores 1.
                for (int roll = 0; roll < 100; roll++)
                {
                    string rolled = RollDeepNorthPrefabForSpawn();
                    deepNorthRolls.TryGetValue(rolled, out int rolledCount);
                    deepNorthRolls[rolled] = rolledCount + 1;
                }
                // Names that never came up read back as 0, which fails the exact 50/50 split
                // required in deepNorthPass.
                deepNorthRolls.TryGetValue("DvergerDeepNorth", out int crossbowCount);
                deepNorthRolls.TryGetValue("DvergerMageSupport", out int mageCount);

                bool crossbowOk = false;
                bool mageOk = false;
                bool mageNoHeal = false;
                float crossbowHealth = 0f;
                float crossbowPierce = 0f;
                float mageHealth = 0f;
                bool mageShield = false;
                bool mageVengeance = false;
                // The game's static flag is saved and restored in the finally clause below, so the
                // value is the game's own again even if a spawn throws.
                bool prevForceDisableInit = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                try
                {
                    GameObject crossbowPrefab = ResolvePrefabByNameOrAssetId("DvergerDeepNorth", null);
                    if (crossbowPrefab != null)
                    {
                        // The Deep North flag is set only around the Instantiate call, so only
                        // this spawn sees it. The finally clause clears it again in case
                        // Instantiate throws.
                        InsideDeepNorthSpawn = true;
                        GameObject crossbow = Instantiate(crossbowPrefab, stagePos + new Vector3(0f, 30f, 0f), Quaternion.identity);
                        InsideDeepNorthSpawn = false;
                        Character character = crossbow.GetComponent<Character>();
                        Humanoid humanoid = crossbow.GetComponent<Humanoid>();
                        if (character != null && humanoid != null)
                        {
                            // Base health is applied before initialization, and the health read
                            // later is compared against 1725.
                            ApplyAshlandsDvergrBaseHealth(character);
                            EnsureAshlandsDvergrInitialized(character, null);
                            // Default items are added to the inventory by hand.
                            // ConfigureAshlandsCombatInventory then works on that filled
                            // inventory, and the checks below read the result.
                            Inventory inventory = humanoid.GetInventory();
                            if (humanoid.m_defaultItems != null)
                            {
                                foreach (GameObject item in humanoid.m_defaultItems)
                                {
                                    if (item != null)
                                        inventory.AddItem(item, 1);
                                }
                            }
                            AshlandsDvergrEnhancer.ConfigureAshlandsCombatInventory(humanoid);
                            crossbow.GetComponent<AshlandsDvergrEnhancer>()?.ApplyCoolVisuals(false);
                            crossbowHealth = character.m_health;
                            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                            {
                                // Prefers the drop prefab name and falls back to the shared
                                // display name, then to empty text, so IndexOf never sees null.
                                string itemName = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name ?? "";
                                if (itemName.IndexOf("Arbalest_shoot", StringComparison.OrdinalIgnoreCase) >= 0)
                                    crossbowPierce = item.m_shared.m_damages.m_pierce;
                            }
                            bool hasBloodWeapon = crossbow.GetComponentInChildren<Transform>() != null
                                && Array.Exists(crossbow.GetComponentsInChildren<Transform>(true), t => t.name == "AshlandsDvergr_BloodWeapon");

                            // m_level is a non-public field reached by reflection. If the lookup
                            // returns null, the ?. calls skip every level write and both hits are
                            // scaled at the spawn's own level.
                            FieldInfo levelField = typeof(Character).GetField("m_level", BindingFlags.Instance | BindingFlags.NonPublic);
                            levelField?.SetValue(character, 1);
                            var hit0Star = new HitData();
                            // The same pierce value, 264, goes through the postfix at level 1 and,
                            // scaled up to 396, at level 2. Only the ratio of the two outputs is
                            // tested.
                            hit0Star.m_damage.m_pierce = 264f;
                            SEMan_ModifyAttack_Postfix(character, ref hit0Star);
                            levelField?.SetValue(character, 2);
                            var hit1Star = new HitData();
                            hit1Star.m_damage.m_pierce = 396f;
                            SEMan_ModifyAttack_Postfix(character, ref hit1Star);
                            // Puts the level back to 1 so later reads on this instance are not
                            // made at level 2.
                            levelField?.SetValue(character, 1);
                            // Passes when the 1★ output is 1.25 times the 0★ output, within 0.1.
                            // For example, if the 0★ hit comes out at 264, the 1★ hit must come
                            // out between 329.9 and 330.1.
                            bool scaled = Mathf.Abs(hit1Star.m_damage.m_pierce - hit0Star.m_damage.m_pierce * 1.25f) < 0.1f;
                            Log.LogInfo(string.Format("[RuntimeVerifyStarDamageScaling] 0★={0:F1}, 1★={1:F1}, scaled25={2}",
                                hit0Star.m_damage.m_pierce, hit1Star.m_damage.m_pierce, scaled));
                            // Health must be within 1 of 1725, the arbalest pierce at least 264, a
                            // child named AshlandsDvergr_BloodWeapon present, and the scaling
                            // check passed.
                            crossbowOk = Mathf.Abs(crossbowHealth - 1725f) < 1f && crossbowPierce >= 264f && hasBloodWeapon && scaled;
                        }
                        // DestroyImmediate removes the copy within this frame, before the mage
                        // spawns below are placed near the same spot.
                        DestroyImmediate(crossbow);
                    }

                    GameObject magePrefab = ResolvePrefabByNameOrAssetId("DvergerMageSupport", null);
                    if (magePrefab != null)
                    {
                        FieldInfo levelField = typeof(Character).GetField("m_level", BindingFlags.Instance | BindingFlags.NonPublic);
                        bool level1Ok = false;
                        bool level2Ok = false;
                        bool level3Ok = false;
                        // A fresh mage is spawned for each level. Its y offset of 35 plus the
                        // level keeps the three copies apart.
                        foreach (int level in new[] { 1, 2, 3 })
                        {
                            InsideDeepNorthSpawn = true;
                            GameObject mage = Instantiate(magePrefab, stagePos + new Vector3(0f, 35f + level, 0f), Quaternion.identity);
                            InsideDeepNorthSpawn = false;
                            Character character = mage.GetComponent<Character>();
                            Humanoid humanoid = mage.GetComponent<Humanoid>();
                            if (character != null && humanoid != null)
                            {
                                // The level is set before initialization, so the loadout and
                                // attach visuals for that level are chosen from it.
                                levelField?.SetValue(character, level);
                                EnsureAshlandsDvergrInitialized(character, null);
                                Inventory inventory = humanoid.GetInventory();
                                if (humanoid.m_defaultItems != null)
                                {
                                    foreach (GameObject item in humanoid.m_defaultItems)
                                    {
                                        if (item != null)
                                            inventory.AddItem(item, 1);
                                    }
                                }
                                AshlandsDvergrEnhancer.ConfigureAshlandsCombatInventory(humanoid);
                                mage.GetComponent<AshlandsDvergrEnhancer>()?.ApplyCoolVisuals(false);

                                // noHeal starts true and turns false on any item name containing
                                // _heal. The three spell flags need an exact projectile name
                                // match.
                                bool noHeal = true;
                                bool hasShield = false;
                                bool hasVengeance = false;
                                bool hasThunderblood = false;
                                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                                {
                                    string itemName = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name ?? "";
                                    string projectile = item.m_shared?.m_attack?.m_attackProjectile?.name ?? "";
                                    if (itemName.IndexOf("_heal", StringComparison.OrdinalIgnoreCase) >= 0)
                                        noHeal = false;
                                    if (projectile == "staff_shield_aoe")
                                        hasShield = true;
                                    if (projectile == "staff_FrostOrbs_aoe")
                                        hasVengeance = true;
                                    if (projectile == "staff_thunderblood_projectile")
                                        hasThunderblood = true;
                                }
                                // Counts a weapon only when the named child is active in the
                                // hierarchy. An inactive copy under the mage does not count.
                                bool rightWeapon = Array.Exists(mage.GetComponentsInChildren<Transform>(true),
                                    t => t.name == "AshlandsDvergr_BloodWeapon" && t.gameObject.activeInHierarchy);
                                bool leftOrb = Array.Exists(mage.GetComponentsInChildren<Transform>(true),
                                    t => t.name == "AshlandsDvergr_LeftWeapon" && t.gameObject.activeInHierarchy);

                                // Expected loadout per level. Level 1: shield only, right weapon,
                                // no left orb, health 1265. Level 2: shield and vengeance, right
                                // weapon and left orb. Level 3: thunderblood only, right weapon,
                                // no left orb. Any heal item fails every level.
                                if (level == 1)
                                {
                                    // Health is recorded only from the level 1 copy, and only that
                                    // copy is checked against 1265.
                                    mageHealth = character.m_health;
                                    level1Ok = Mathf.Abs(mageHealth - 1265f) < 1f && noHeal && hasShield && !hasVengeance && !hasThunderblood && rightWeapon && !leftOrb;
                                }
                                else if (level == 2)
                                {
                                    // The level 2 flags are kept for the summary line because that
                                    // is the level that should have both shield and vengeance.
                                    mageNoHeal = noHeal;
                                    mageShield = hasShield;
                                    mageVengeance = hasVengeance;
                                    level2Ok = noHeal && hasShield && hasVengeance && !hasThunderblood && rightWeapon && leftOrb;
                                }
                                else if (level == 3)
                                {
                                    level3Ok = noHeal && !hasShield && !hasVengeance && hasThunderblood && rightWeapon && !leftOrb;
                                }
                                Log.LogInfo(string.Format("[RuntimeVerifyDNMage L{0}] noHeal={1}, shield={2}, veng={3}, thunderblood={4}, rWep={5}, lOrb={6}",
                                    level, noHeal, hasShield, hasVengeance, hasThunderblood, rightWeapon, leftOrb));
                            }
                            DestroyImmediate(mage);
                        }
                        // The mage check passes only when all three levels pass. If the prefab
                        // does not resolve, mageOk stays false.
                        mageOk = level1Ok && level2Ok && level3Ok;
                    }
                }
                finally
                {
                    InsideDeepNorthSpawn = false;
                    ZNetView.m_forceDisableInit = prevForceDisableInit;
                }

                // The Deep North check needs exactly 50 of the 100 rolls on each prefab, together
                // with both loadout checks.
                bool deepNorthPass = crossbowCount == 50 && mageCount == 50 && crossbowOk && mageOk;
                Log.LogInfo(string.Format("[RuntimeVerifyDeepNorth] split=({0}% NordCrossbow / {1}% ProtVengeanceMage), NordCrossbow=(hp={2:F0}, pierce={3:F0}, ok={4}), Mage=(hp={5:F0}, shield={6}, vengeance={7}, noHeal={8}, ok={9}), PASS={10}",
                    crossbowCount, mageCount, crossbowHealth, crossbowPierce, crossbowOk, mageHealth, mageShield, mageVengeance, mageNoHeal, mageOk, deepNorthPass));

                // Logs the player frost-shield clip's name, length, humanoid flag and event count.
                // A missing clip is logged as NULL with zeros.
                AnimationClip frostShieldClip = GetPlayerFrostShieldClip();
                Log.LogInfo(string.Format("[RuntimeVerifyFrostShieldAnim] playerClip={0}, len={1:F2}s, human={2}, events={3}",
                    frostShieldClip?.name ?? "NULL", frostShieldClip?.length ?? 0f, frostShieldClip?.humanMotion ?? false, frostShieldClip?.events?.Length ?? 0));

                // Logs each weapon's base damage next to that damage plus one step of its
                // per-level damage. Weapons that do not resolve to an ItemDrop are skipped.
                foreach (string weaponName in new[] { "CrossbowRipperBlood", "StaffClusterbomb", "StaffLightning", "CrossbowGold_BloodLightning", "StaffThunderBlood" })
                {
                    ItemDrop.ItemData.SharedData shared = ResolvePrefabByNameOrAssetId(weaponName, null)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (shared == null) continue;
                    HitData.DamageTypes q1 = shared.m_damages;
                    HitData.DamageTypes q2 = q1;
                    q2.Add(shared.m_damagesPerLevel, 1);
                    Log.LogInfo(string.Format("[RuntimeVerifyQ2Weapon {0}] Q1=(p={1},b={2},f={3},fr={4},l={5}) -> Q2=(p={6},b={7},f={8},fr={9},l={10})",
                        weaponName, q1.m_pierce, q1.m_blunt, q1.m_fire, q1.m_frost, q1.m_lightning,
                        q2.m_pierce, q2.m_blunt, q2.m_fire, q2.m_frost, q2.m_lightning));
                }

                // Dumps the attack and status-effect setup of the source items the Deep North mage
                // spells come from, for comparison with the mage's own inventory below.
                foreach (string itemPrefabName in new[] { "StaffShield", "StaffFrostOrbs", "CrossbowGold" })
                {
                    GameObject itemPrefab = ResolvePrefabByNameOrAssetId(itemPrefabName, null);
                    if (itemPrefab == null) continue;
                    ItemDrop.ItemData.SharedData shared = itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    Attack attack = shared?.m_attack;
                    StatusEffect statusEffect = shared?.m_attackStatusEffect;
                    if (statusEffect != null)
                    {
                        var fields = new List<string>();
                        foreach (FieldInfo field in statusEffect.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                        {
                            // Only public fields declared by the effect's concrete type are
                            // listed, so fields it inherits are left out.
                            if (field.DeclaringType == statusEffect.GetType())
                                fields.Add(string.Format("{0}={1}", field.Name, field.GetValue(statusEffect)));
                        }
                        Log.LogInfo(string.Format("[DNStatusEffect {0}] type={1}, name={2}, ttl={3}, fields=[{4}]",
                            itemPrefabName, statusEffect.GetType().FullName, statusEffect.name, statusEffect.m_ttl, string.Join(", ", fields)));
                    }
                    if (attack != null)
                    {
                        Log.LogInfo(string.Format("[DNAtk {0}] atkType={1}, anim={2}, proj={3}, spawnOnTrig={4}, aiTarget={5}, aiRange={6}",
                            itemPrefabName, attack.m_attackType, attack.m_attackAnimation, attack.m_attackProjectile?.name,
                            attack.m_spawnOnTrigger?.name, shared.m_aiTargetType, shared.m_aiAttackRange));
                    }
                }

                // Deep North mage spell effects
                bool prevForceDisableInitSpells = ZNetView.m_forceDisableInit;
                // The flag is saved into its own variable and restored in the finally clause,
                // separately from the block above.
                ZNetView.m_forceDisableInit = true;
                // Declared outside the try so the finally clause can destroy the mage even when a
                // later step throws.
                GameObject spellMage = null;
                try
                {
                    GameObject spellMagePrefab = ResolvePrefabByNameOrAssetId("DvergerMageSupport", null);
                    if (spellMagePrefab != null)
                    {
                        InsideDeepNorthSpawn = true;
                        spellMage = Instantiate(spellMagePrefab, stagePos + new Vector3(0f, 40f, 0f), Quaternion.identity);
                        InsideDeepNorthSpawn = false;
                        Character character = spellMage.GetComponent<Character>();
                        Humanoid humanoid = spellMage.GetComponent<Humanoid>();
                        EnsureAshlandsDvergrInitialized(character, null);
                        Inventory inventory = humanoid.GetInventory();
                        if (humanoid.m_defaultItems != null)
                        {
                            foreach (GameObject item in humanoid.m_defaultItems)
                            {
                                if (item != null)
                                    inventory.AddItem(item, 1);
                            }
                        }
                        AshlandsDvergrEnhancer.ConfigureAshlandsCombatInventory(humanoid);
                        // Logs the AI settings of every attack item after
                        // ConfigureAshlandsCombatInventory, so the range, interval and priority
                        // the mage actually uses are recorded.
                        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                        {
                            if (item?.m_shared?.m_attack == null) continue;
                            Log.LogInfo(string.Format("[DNMageInv] item={0}, aiTarget={1}, prio={2}, atkType={3}, anim={4}, proj={5}, range={6}, interval={7}",
                                item.m_dropPrefab?.name ?? item.m_shared.m_name, item.m_shared.m_aiTargetType, item.m_shared.m_aiPrioritized,
                                item.m_shared.m_attack.m_attackType, item.m_shared.m_attack.m_attackAnimation, item.m_shared.m_attack.m_attackProjectile?.name,
                                item.m_shared.m_aiAttackRange, item.m_shared.m_aiAttackInterval));
                        }

                        // Both effects are taken from the source staff prefabs and added directly
                        // to the mage, without any attack being cast.
                        StatusEffect shieldEffect = ResolvePrefabByNameOrAssetId("StaffShield", null)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attackStatusEffect;
                        StatusEffect frostOrbsEffect = ResolvePrefabByNameOrAssetId("StaffFrostOrbs", null)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attackStatusEffect;
                        SEMan seMan = character.GetSEMan();
                        // Each effect is added only if it resolved; otherwise its applied value
                        // stays null and the steps using it below are skipped through ?.
                        StatusEffect appliedShield = shieldEffect != null ? seMan.AddStatusEffect(shieldEffect, false, 0, 0f, -1) : null;
                        StatusEffect appliedFrostOrbs = frostOrbsEffect != null ? seMan.AddStatusEffect(frostOrbsEffect, false, 0, 0f, -1) : null;

                        // A 100 blunt hit goes through the shield's OnDamaged. The before and
                        // after values show how much the shield took; with no shield, both read
                        // 100.
                        var shieldHit = new HitData();
                        shieldHit.m_damage.m_blunt = 100f;
                        float bluntBefore = shieldHit.m_damage.m_blunt;
                        appliedShield?.OnDamaged(shieldHit, null);
                        float bluntAfter = shieldHit.m_damage.m_blunt;

                        bool frostOrbsNoThrow = true;
                        // The frost-orb reaction runs inside its own try, so an exception there
                        // becomes a warning and the logged flag instead of aborting the whole run.
                        try
                        {
                            var reactHit = new HitData();
                            reactHit.m_damage.m_blunt = 20f;
                            appliedFrostOrbs?.OnDamaged(reactHit, character);
                        }
                        catch (Exception reactError)
                        {
                            frostOrbsNoThrow = false;
                            Log.LogWarning("[DNMageSE] SE_React.OnDamaged threw: " + reactError.Message);
                        }
                        Log.LogInfo(string.Format("[RuntimeObserveDeepNorthSpells] shieldApplied={0}, shieldAbsorbed={1}->{2}, frostOrbsApplied={3}, frostOrbsReactNoThrow={4}",
                            appliedShield != null, bluntBefore, bluntAfter, appliedFrostOrbs != null, frostOrbsNoThrow));
                    }
                }
                finally
                {
                    InsideDeepNorthSpawn = false;
                    if (spellMage != null)
                        DestroyImmediate(spellMage);
                    ZNetView.m_forceDisableInit = prevForceDisableInitSpells;
                }

                // Console spawn handling
                var spawnResults = new List<string>();
                // Runs the spawn command through the prefix and postfix five times and keeps each
                // command string as the prefix left it, so the log shows what each call was
                // rewritten to.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    string command = "spawn DvergerAshlands";
                    Terminal_TryRunCommand_Prefix(null, ref command, true, true);
                    Terminal_TryRunCommand_Postfix();
                    spawnResults.Add(command);
                }
                // The mage command with its count and level arguments goes through the same
                // prefix, and the final text is logged.
                string mageCommand = "spawn DvergerMage 1 3";
                Terminal_TryRunCommand_Prefix(null, ref mageCommand, true, true);
                Terminal_TryRunCommand_Postfix();

                var varietyRolls = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // With exactly 100 rolls, each name's count equals its percentage, which is why
                // the counts are printed with a % sign.
                for (int roll = 0; roll < 100; roll++)
                {
                    string rolled = RollVarietyPrefabForSpawn();
                    varietyRolls.TryGetValue(rolled, out int rolledCount);
                    varietyRolls[rolled] = rolledCount + 1;
                }
                var varietySplit = new List<string>();
                foreach (KeyValuePair<string, int> pair in varietyRolls)
                    varietySplit.Add(string.Format("{0}={1}%", pair.Key, pair.Value));
                Log.LogInfo("[RuntimeTest] First 5 console spawns: [" + string.Join(" | ", spawnResults)
                    + "], 'spawn DvergerMage 1 3' -> '" + mageCommand
                    + "', 100-roll split: [" + string.Join(", ", varietySplit) + "]");

                foreach (string prefabName in new[] { "DvergerAshlands", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport" })
                {
                    GameObject spawnPrefab = ResolvePrefabByNameOrAssetId(prefabName, null);
                    if (spawnPrefab == null) continue;
                    // Each prefab saves and restores the network flag for its own spawn.
                    bool prevInit = ZNetView.m_forceDisableInit;
                    ZNetView.m_forceDisableInit = true;
                    GameObject spawned = null;
                    try
                    {
                        // Marks the spawn as a console spawn with explicit level 3. Both values
                        // are reset in the finally clause so later spawns do not inherit them.
                        InsideConsoleSpawn = true;
                        ConsoleExplicitLevel = 3;
                        spawned = Instantiate(spawnPrefab, stagePos + new Vector3(0f, 20f, 0f), Quaternion.identity);
                        Character character = spawned.GetComponent<Character>();
                        Humanoid humanoid = spawned.GetComponent<Humanoid>();
                        if (character != null)
                        {
                            ApplyAshlandsDvergrBaseHealth(character);
                            // The private level field is forced to 3 after base health is applied.
                            typeof(Character).GetField("m_level", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(character, 3);
                        }
                        // The damage check runs only for humanoids with default items. The health
                        // reads inside assume character is not null.
                        if (humanoid != null && humanoid.m_defaultItems != null)
                        {
                            Inventory inventory = humanoid.GetInventory();
                            foreach (GameObject item in humanoid.m_defaultItems)
                            {
                                if (item != null)
                                    inventory.AddItem(item, 1);
                            }
                            AshlandsDvergrEnhancer.ConfigureAshlandsCombatInventory(humanoid);
                            // health0Star is the current health after base health was applied.
                            // health2Star comes from CalculateScaledMaxHealth for the same
                            // character.
                            float health0Star = character.m_health;
                            float health2Star = CalculateScaledMaxHealth(character);
                            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                            {
                                if (item?.m_shared?.m_attack == null) continue;
                                ItemDrop.ItemData.SharedData shared = item.m_shared;
                                Attack attack = shared.m_attack;
                                // Only one-handed, two-handed and bow items are checked, so
                                // shields, staffs of other item types and armor are skipped.
                                if (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                                    || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                    || shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                                {
                                    // A clone of the shared damages is used so that Modify and the
                                    // postfix change only this hit and not the item's shared data.
                                    var hit = new HitData { m_damage = shared.m_damages.Clone() };
                                    // The base damage is doubled first, then passed through the
                                    // attack postfix. The result is logged as the final two-star
                                    // damage for each type.
                                    hit.m_damage.Modify(2f);
                                    SEMan_ModifyAttack_Postfix(character, ref hit);
                                    Log.LogInfo(string.Format("[RuntimeVerifyAttack {0}] hp0Star={1}, hp2Star={2} | item={3} | atkAnim={4} | proj={5} | bursts={6}/{7}s | eitr={8} | aiRange={9}m | aiInterval={10}s | final2StarDmg=(pierce={11:F1}, fire={12:F1}, frost={13:F1}, lightning={14:F1}, blunt={15:F1})",
                                        prefabName, health0Star, health2Star, item.m_dropPrefab?.name ?? shared.m_name, attack.m_attackAnimation,
                                        attack.m_attackProjectile?.name, attack.m_projectiles, attack.m_burstInterval, attack.m_attackEitr,
                                        shared.m_aiAttackRange, shared.m_aiAttackInterval, hit.m_damage.m_pierce, hit.m_damage.m_fire,
                                        hit.m_damage.m_frost, hit.m_damage.m_lightning, hit.m_damage.m_blunt));
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Cleanup runs even if instantiation or a check throws. Flags and the
                        // network setting are restored after the spawned copy is destroyed.
                        if (spawned != null)
                            DestroyImmediate(spawned);
                        InsideConsoleSpawn = false;
                        ConsoleExplicitLevel = 0;
                        ZNetView.m_forceDisableInit = prevInit;
                    }
                }

                // Lightning friendly fire and config sync against a minimal fake network
                var netHost = new GameObject("LiveTestNetHost");
                // The host is deactivated before any component is added, so Unity does not run
                // Awake on the ZNet and ZNetScene components placed on it.
                netHost.SetActive(false);
                bool prevLightningSetting = PreventUnprovokedLightningFriendlyFire.Value;
                bool prevForceDisableInitNet = ZNetView.m_forceDisableInit;
                GameObject testPlayerObject = null;
                GameObject dvergrObject = null;
                try
                {
                    // Covers instance and static, public and non-public fields, so one set of
                    // flags reaches every member set below.
                    BindingFlags allFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
                    ZNet znet = netHost.AddComponent<ZNet>();
                    // Marks the fake ZNet as server and installs it as the static instance. The
                    // static is cleared again in the finally clause.
                    typeof(ZNet).GetField("m_isServer", allFlags)?.SetValue(znet, true);
                    typeof(ZNet).GetField("m_instance", allFlags)?.SetValue(null, znet);
                    ZDOExtraData.Init();

                    // Creates a ZDOMan without running its constructor, then fills by reflection
                    // only the fields these checks need.
                    var zdoMan = (ZDOMan)FormatterServices.GetUninitializedObject(typeof(ZDOMan));
                    var objectsById = new Dictionary<ZDOID, ZDO>();
                    typeof(ZDOMan).GetField("m_objectsByID", allFlags)?.SetValue(zdoMan, objectsById);
                    // A width of 16 with a half width of 8 gives 16 × 16 = 256 sectors, which
                    // matches the length of the sector array on the next line.
                    typeof(ZDOMan).GetField("m_width", allFlags)?.SetValue(zdoMan, 16);
                    typeof(ZDOMan).GetField("m_halfWidth", allFlags)?.SetValue(zdoMan, 8);
                    typeof(ZDOMan).GetField("m_objectsBySector", allFlags)?.SetValue(zdoMan, new List<ZDO>[256]);
                    // Installs the fake manager as the static instance. The finally clause sets it
                    // back to null.
                    typeof(ZDOMan).GetField("s_instance", allFlags)?.SetValue(null, zdoMan);

                    ZNetScene scene = netHost.AddComponent<ZNetScene>();
                    var instances = new Dictionary<ZDO, ZNetView>();
                    // The scene's ZDO-to-view map is the dictionary the test fills below. Each
                    // test object's ZDO is registered there by hand.
                    typeof(ZNetScene).GetField("m_instances", allFlags)?.SetValue(scene, instances);
                    typeof(ZNetScene).GetField("s_instance", allFlags)?.SetValue(null, scene);

                    // Stays set through the player and dwarf creation below. The outer finally
                    // clause restores the old value.
                    ZNetView.m_forceDisableInit = true;
                    testPlayerObject = new GameObject("TestPlayer");
                    // The test player is inactive before Player and ZNetView are added, so their
                    // Awake does not run.
                    testPlayerObject.SetActive(false);
                    Player player = testPlayerObject.AddComponent<Player>();
                    player.m_faction = Character.Faction.Players;
                    ZNetView playerView = testPlayerObject.AddComponent<ZNetView>();
                    var playerZdo = new ZDO();
                    // The player ZDO gets id 1/1001 and the dwarf 1002. The session id set next is
                    // 1, the same as the owner both ZDOs are given.
                    var playerId = new ZDOID(1L, 1001u);
                    playerZdo.m_uid = playerId;
                    typeof(ZDOMan).GetField("m_sessionID", allFlags)?.SetValue(zdoMan, 1L);
                    playerZdo.SetOwnerInternal(1L);
                    // Prefab hashes come from GetStableHashCode of the prefab names, so each ZDO
                    // carries the hash for its own prefab name.
                    playerZdo.SetPrefab("Player".GetStableHashCode());
                    objectsById[playerId] = playerZdo;
                    instances[playerZdo] = playerView;
                    // The view's ZDO and the character's view are linked by reflection, so the
                    // hit's attacker id 1/1001 resolves to this player through objectsById and
                    // instances.
                    typeof(ZNetView).GetField("m_zdo", allFlags)?.SetValue(playerView, playerZdo);
                    typeof(Character).GetField("m_nview", allFlags)?.SetValue(player, playerView);

                    // The dwarf is a full prefab instance. Its ZDO is built and linked the same
                    // way as the player's, and its AI view is set on the next lines as well.
                    dvergrObject = Instantiate(ResolvePrefabByNameOrAssetId("DvergerAshlands", null), stagePos + new Vector3(0f, 30f, 0f), Quaternion.identity);
                    Character dvergr = dvergrObject.GetComponent<Character>();
                    ZNetView dvergrView = dvergrObject.GetComponent<ZNetView>();
                    BaseAI dvergrAI = dvergr.GetBaseAI();
                    var dvergrZdo = new ZDO();
                    var dvergrId = new ZDOID(1L, 1002u);
                    dvergrZdo.m_uid = dvergrId;
                    dvergrZdo.SetOwnerInternal(1L);
                    dvergrZdo.SetPrefab("DvergerAshlands".GetStableHashCode());
                    objectsById[dvergrId] = dvergrZdo;
                    instances[dvergrZdo] = dvergrView;
                    typeof(ZNetView).GetField("m_zdo", allFlags)?.SetValue(dvergrView, dvergrZdo);
                    typeof(Character).GetField("m_nview", allFlags)?.SetValue(dvergr, dvergrView);
                    // BaseAI keeps its own view field, so it is wired separately. Otherwise the
                    // AI's aggravation checks would have no ZDO to read.
                    typeof(BaseAI).GetField("m_nview", allFlags)?.SetValue(dvergrAI, dvergrView);

                    // First case: with the setting on, a lightning-only hit from the player on an
                    // unprovoked dwarf must be refused, with its lightning set to 0.
                    PreventUnprovokedLightningFriendlyFire.Value = true;
                    var unprovokedHit = new HitData { m_attacker = playerId };
                    unprovokedHit.m_damage.m_lightning = 50f;
                    bool unprovokedAllowed = Character_Damage_Prefix(dvergr, unprovokedHit);

                    // Second case: a hit carrying slash as well as lightning must be allowed with
                    // its 30 lightning untouched.
                    var directHit = new HitData { m_attacker = playerId };
                    directHit.m_damage.m_slash = 80f;
                    directHit.m_damage.m_lightning = 30f;
                    bool directAllowed = Character_Damage_Prefix(dvergr, directHit);

                    // Third case: after that direct hit, a lightning-only hit must also be allowed
                    // at its full 50.
                    var postDirectHit = new HitData { m_attacker = playerId };
                    postDirectHit.m_damage.m_lightning = 50f;
                    bool postDirectAllowed = Character_Damage_Prefix(dvergr, postDirectHit);

                    // The direct-hit key is cleared before the aggravation case, so the allowed
                    // result must come from the aggravated state alone. The ZDO value and the AI
                    // fields are both set.
                    dvergrZdo.Set("AshlandsDvergrMod_DirectPlayerHit", false);
                    dvergrZdo.Set(ZDOVars.s_aggravated, true);
                    typeof(BaseAI).GetField("m_aggravated", allFlags)?.SetValue(dvergrAI, true);
                    typeof(BaseAI).GetField("m_lastAggravatedCheck", allFlags)?.SetValue(dvergrAI, Time.time);
                    var aggravatedHit = new HitData { m_attacker = playerId };
                    aggravatedHit.m_damage.m_lightning = 50f;
                    bool aggravatedAllowed = Character_Damage_Prefix(dvergr, aggravatedHit);

                    // Aggravation is cleared again, and with the setting off an unprovoked
                    // lightning hit must pass both prefixes at full damage.
                    dvergrZdo.Set(ZDOVars.s_aggravated, false);
                    typeof(BaseAI).GetField("m_aggravated", allFlags)?.SetValue(dvergrAI, false);
                    PreventUnprovokedLightningFriendlyFire.Value = false;
                    var toggleOffHit = new HitData { m_attacker = playerId };
                    toggleOffHit.m_damage.m_lightning = 50f;
                    // && short-circuits, so the RPC prefix runs only if the damage prefix allowed
                    // the hit.
                    bool toggleOffAllowed = Character_Damage_Prefix(dvergr, toggleOffHit) && Character_RPC_Damage_Prefix(dvergr, toggleOffHit);

                    // Turning the setting back on must block again. The damage prefix and the RPC
                    // prefix are checked with separate hit objects, so each zeroes its own hit.
                    PreventUnprovokedLightningFriendlyFire.Value = true;
                    var toggleOnHit = new HitData { m_attacker = playerId };
                    toggleOnHit.m_damage.m_lightning = 50f;
                    bool toggleOnAllowed = Character_Damage_Prefix(dvergr, toggleOnHit);
                    var toggleOnRpcHit = new HitData { m_attacker = playerId };
                    toggleOnRpcHit.m_damage.m_lightning = 50f;
                    bool toggleOnRpcAllowed = Character_RPC_Damage_Prefix(dvergr, toggleOnRpcHit);

                    // Passes only when every case has both the expected allow or block result and
                    // the expected lightning left on its hit: 0 when blocked, and the original 30
                    // or 50 when allowed.
                    bool lightningPass = !unprovokedAllowed && unprovokedHit.m_damage.m_lightning == 0f
                        && directAllowed && directHit.m_damage.m_lightning == 30f
                        && postDirectAllowed && postDirectHit.m_damage.m_lightning == 50f
                        && aggravatedAllowed && aggravatedHit.m_damage.m_lightning == 50f
                        && toggleOffAllowed && toggleOffHit.m_damage.m_lightning == 50f
                        && !toggleOnAllowed && toggleOnHit.m_damage.m_lightning == 0f
                        && !toggleOnRpcAllowed && toggleOnRpcHit.m_damage.m_lightning == 0f;
                    Log.LogInfo(string.Format("[RuntimeVerifyLightningFriendlyFire] PASS={0} (attackerIsPlayer={1}, aiAggr={2}, directHit={3}) | unprovokedBlocked={4}(dmg={5}) | directAllowed={6}(dmg={7}) | postDirectAllowed={8}(dmg={9}) | aggravatedAllowed={10}(dmg={11}) | toggleOffAllowed={12}(dmg={13}) | toggleOnAgainBlocked={14}(dmg={15}/rpc={16})",
                        lightningPass, unprovokedHit.GetAttacker()?.IsPlayer(), dvergrAI?.IsAggravated(),
                        dvergrZdo.GetBool("AshlandsDvergrMod_DirectPlayerHit", false),
                        !unprovokedAllowed, unprovokedHit.m_damage.m_lightning,
                        directAllowed, directHit.m_damage.m_lightning,
                        postDirectAllowed, postDirectHit.m_damage.m_lightning,
                        aggravatedAllowed, aggravatedHit.m_damage.m_lightning,
                        toggleOffAllowed, toggleOffHit.m_damage.m_lightning,
                        !toggleOnAllowed && !toggleOnRpcAllowed, toggleOnHit.m_damage.m_lightning, toggleOnRpcHit.m_damage.m_lightning));

                    float prevHealthMultiplier = HealthMultiplier.Value;
                    try
                    {
                        // The package is built while the fake ZNet is still a server, so it
                        // captures the value from before the change on the following lines.
                        ZPackage configPackage = BuildConfigPackage();
                        // Switches to client and changes the local value to 2. Applying the
                        // rewound package must bring it back to the packaged value.
                        typeof(ZNet).GetField("m_isServer", allFlags)?.SetValue(znet, false);
                        HealthMultiplier.Value = 2f;
                        // Rewinds the package to position 0 so the sync handler reads it from the
                        // start, and hands it over as sent by the server.
                        configPackage.SetPos(0);
                        RPC_AshlandsDvergrSyncConfig(znet.GetServerPeerID(), configPackage);
                        bool syncRestored = Mathf.Approximately(HealthMultiplier.Value, prevHealthMultiplier);
                        string statsSummary = FormatWorldStatsSummary();

                        typeof(ZNet).GetField("m_isServer", allFlags)?.SetValue(znet, true);
                        // Back on server, a set request from sender 99999 is expected to be
                        // refused, leaving the value unchanged.
                        RPC_AshlandsDvergrSetConfig(99999L, "HealthMultiplier", "2.5");
                        bool nonAdminRejected = Mathf.Approximately(HealthMultiplier.Value, prevHealthMultiplier);
                        // A request from the host's own UID must change the value to 1.45.
                        RPC_AshlandsDvergrSetConfig(ZNet.GetUID(), "HealthMultiplier", "1.45");
                        bool hostAccepted = Mathf.Approximately(HealthMultiplier.Value, 1.45f);
                        // The stats line count is the number of newline-separated parts of the
                        // summary, and the summary must contain the plugin name for PASS.
                        Log.LogInfo(string.Format("[RuntimeVerifyConfigSync] PASS={0} | syncRestored={1} | nonAdminRejected={2} | hostAccepted={3} | statsLines={4}",
                            syncRestored && nonAdminRejected && hostAccepted && statsSummary.Contains(PluginName),
                            syncRestored, nonAdminRejected, hostAccepted, statsSummary.Split('\n', StringSplitOptions.None).Length));
                    }
                    finally
                    {
                        // Restores the multiplier even if a step above threw, then saves the
                        // config.
                        HealthMultiplier.Value = prevHealthMultiplier;
                        Instance?.Config.Save();
                    }
                }
                finally
                {
                    // Restores the setting and the network flag, clears all three static
                    // singletons, then destroys the test objects and the host.
                    PreventUnprovokedLightningFriendlyFire.Value = prevLightningSetting;
                    ZNetView.m_forceDisableInit = prevForceDisableInitNet;
                    BindingFlags staticFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
                    typeof(ZDOMan).GetField("s_instance", staticFlags)?.SetValue(null, null);
                    typeof(ZNetScene).GetField("s_instance", staticFlags)?.SetValue(null, null);
                    typeof(ZNet).GetField("m_instance", staticFlags)?.SetValue(null, null);
                    if (dvergrObject != null)
                        DestroyImmediate(dvergrObject);
                    if (testPlayerObject != null)
                        DestroyImmediate(testPlayerObject);
                    DestroyImmediate(netHost);
                }

                // Render the Ashlands lineup
                var stage = new GameObject("DvergrValidationStage");
                stage.transform.position = stagePos;
                // Four slots spaced 1.8 apart and centered on the stage. All four are rendered at
                // level 3.
                float[] offsets = { -2.7f, -0.9f, 0.9f, 2.7f };
                int[] levels = { 3, 3, 3, 3 };
                string[] names = { "DvergerAshlands", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport" };
                for (int slot = 0; slot < 4; slot++)
                {
                    int level = levels[slot];
                    string prefabName = names[slot];
                    // A name that does not resolve falls back to the main prefab, so a slot is
                    // never empty.
                    GameObject source = ResolvePrefabByNameOrAssetId(prefabName, null) ?? prefab;
                    // Copies only the Visual child when it exists, so the preview carries no AI or
                    // network components.
                    GameObject visual = Instantiate((source.transform.Find("Visual") ?? source.transform).gameObject, stage.transform);
                    visual.name = prefabName;
                    visual.transform.localPosition = new Vector3(offsets[slot], 0f, 0f);
                    // The 180° turn makes each model face the camera placed on the negative z
                    // side.
                    visual.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    // Level 1 keeps scale 1, level 2 uses the one-star scale, and level 3 uses the
                    // two-star scale. With every slot at level 3, all four use VisualScale2Star.
                    float scale = level == 1 ? 1f : level == 2 ? VisualScale1Star.Value : VisualScale2Star.Value;
                    visual.transform.localScale = Vector3.one * scale;

                    VisEquipment visEquipment = source.GetComponent<VisEquipment>();
                    // Uses the prefab's right-hand attach name, or RightHand_Attach when there is
                    // none.
                    string rightHandName = visEquipment?.m_rightHand != null ? visEquipment.m_rightHand.name : "RightHand_Attach";
                    var items = new List<GameObject>();
                    Humanoid humanoid = source.GetComponent<Humanoid>();
                    if (humanoid != null)
                    {
                        if (humanoid.m_defaultItems != null)
                        {
                            foreach (GameObject item in humanoid.m_defaultItems)
                            {
                                if (item != null)
                                    items.Add(item);
                            }
                        }
                        if (humanoid.m_randomArmor != null && humanoid.m_randomArmor.Length != 0 && humanoid.m_randomArmor[0] != null)
                            items.Add(humanoid.m_randomArmor[0]);
                        if (humanoid.m_randomSets != null && humanoid.m_randomSets.Length != 0 && humanoid.m_randomSets[0]?.m_items != null)
                        {
                            foreach (GameObject item in humanoid.m_randomSets[0].m_items)
                            {
                                if (item != null)
                                    items.Add(item);
                            }
                        }
                    }

                    SkinnedMeshRenderer body = visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (body != null)
                    {
                        Transform hand = null;
                        // An exact, case-insensitive match on the right-hand name wins and stops
                        // the search. Otherwise the first transform whose name contains Hand is
                        // kept.
                        foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
                        {
                            if (string.Equals(child.name, rightHandName, StringComparison.OrdinalIgnoreCase)
                                || (hand == null && child.name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                hand = child;
                                if (string.Equals(child.name, rightHandName, StringComparison.OrdinalIgnoreCase))
                                    break;
                            }
                        }
                        foreach (GameObject item in items)
                        {
                            // Skinned gear is copied next to the body mesh, and its bones are
                            // pointed at the body's skeleton so it follows the body's pose.
                            Transform skin = item.transform.Find("attach_skin");
                            if (skin != null)
                            {
                                GameObject skinCopy = Instantiate(skin.gameObject, body.transform.parent);
                                skinCopy.SetActive(true);
                                foreach (SkinnedMeshRenderer skinned in skinCopy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                                {
                                    skinned.rootBone = body.rootBone;
                                    skinned.bones = body.bones;
                                }
                            }
                            // Held gear uses an attach or attach_r.hand child. It is placed only
                            // when a hand transform was found.
                            Transform attach = item.transform.Find("attach") ?? item.transform.Find("attach_r.hand");
                            if (attach != null && hand != null)
                            {
                                GameObject attachCopy = Instantiate(attach.gameObject);
                                attachCopy.name = "attach_" + item.name;
                                // Parenting keeps the world pose, then the local position and
                                // rotation are zeroed, which snaps the item onto the hand.
                                attachCopy.transform.SetParent(hand, true);
                                attachCopy.transform.localPosition = Vector3.zero;
                                attachCopy.transform.localRotation = Quaternion.identity;
                                attachCopy.SetActive(true);
                                // The Cube child of a copied attach is hidden.
                                Transform cube = attachCopy.transform.Find("Cube");
                                if (cube != null)
                                    cube.gameObject.SetActive(false);
                            }
                        }
                    }
                    Light styleLight = null;
                    // Applies the same level styling used for spawned enemies to the preview copy.
                    // The light and the out value are not used afterwards.
                    AshlandsDvergrEnhancer.ApplyStyleToHierarchy(visual.transform, level, ref styleLight, out _);
                }

                // Only active particle systems are collected. Root systems, those with no particle
                // system above them, are simulated with their children, so nested systems are not
                // advanced twice.
                foreach (ParticleSystem particles in stage.GetComponentsInChildren<ParticleSystem>(false))
                {
                    if (particles.transform.parent == null || particles.transform.parent.GetComponentInParent<ParticleSystem>() == null)
                    {
                        // One restarting step of 0.05 s followed by 50 more gives 0.05 + 50 × 0.05
                        // = 2.55 s of simulated effect time.
                        particles.Simulate(0.05f, true, true);
                        for (int step = 0; step < 50; step++)
                            particles.Simulate(0.05f, true, false);
                    }
                }

                var keyLightObject = new GameObject("KeyLight");
                keyLightObject.transform.SetParent(stage.transform, false);
                keyLightObject.transform.localPosition = new Vector3(1.5f, 3.2f, -3.5f);
                // The key light is aimed 1.1 units above the stage origin, about body height of
                // the lineup.
                keyLightObject.transform.LookAt(stagePos + new Vector3(0f, 1.1f, 0f));
                Light keyLight = keyLightObject.AddComponent<Light>();
                keyLight.type = LightType.Directional;
                keyLight.color = new Color(1f, 0.96f, 0.9f);
                keyLight.intensity = 1.1f;

                var cameraObject = new GameObject("ValidationCamera");
                cameraObject.transform.SetParent(stage.transform, false);
                // The camera sits 3.7 units in front of the lineup and aims 1.05 up, framing all
                // four slots at a 42° field of view.
                cameraObject.transform.localPosition = new Vector3(0f, 1.15f, -3.7f);
                cameraObject.transform.LookAt(stagePos + new Vector3(0f, 1.05f, 0f));
                Camera validationCamera = cameraObject.AddComponent<Camera>();
                validationCamera.clearFlags = CameraClearFlags.SolidColor;
                validationCamera.backgroundColor = new Color(0.11f, 0.1f, 0.12f, 1f);
                validationCamera.fieldOfView = 42f;
                validationCamera.nearClipPlane = 0.1f;
                validationCamera.farClipPlane = 50f;

                int width = 1600;
                int height = 900;
                // A 1600 × 900 target with a 24-bit depth buffer. The same target and readback
                // texture are reused for both later images.
                var renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                validationCamera.targetTexture = renderTexture;
                // Render draws once into the target. ReadPixels then copies from whatever render
                // texture is active, so the target is made active first and released afterwards.
                validationCamera.Render();
                RenderTexture.active = renderTexture;
                var texture = new Texture2D(width, height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                texture.Apply();
                RenderTexture.active = null;
                byte[] png = texture.EncodeToPNG();
                string pngPath = "/tmp/dvergr_render_validation.png";
                File.WriteAllBytes(pngPath, png);
                Log.LogInfo(string.Format("=== Saved validation render ({0} bytes) to {1} ===", png.Length, pngPath));

                // Render the Deep North mage lineup
                var deepNorthStage = new GameObject("DeepNorthValidationStage");
                // The Deep North stage sits 30 units to the side of the first stage, so the two
                // lineups are apart from each other.
                deepNorthStage.transform.position = stagePos + new Vector3(30f, 0f, 0f);
                // Three copies of the same mage at levels 1, 2 and 3 show the per-level loadout
                // side by side.
                string[] deepNorthNames = { "DvergerMageSupport", "DvergerMageSupport", "DvergerMageSupport" };
                int[] deepNorthLevels = { 1, 2, 3 };
                float[] deepNorthOffsets = { -1.85f, 0f, 1.85f };
                for (int slot = 0; slot < 3; slot++)
                {
                    GameObject source = ResolvePrefabByNameOrAssetId(deepNorthNames[slot], null) ?? prefab;
                    GameObject visual = Instantiate((source.transform.Find("Visual") ?? source.transform).gameObject, deepNorthStage.transform);
                    visual.name = deepNorthNames[slot];
                    visual.transform.localPosition = new Vector3(deepNorthOffsets[slot], 0f, 0f);
                    visual.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    float scale = deepNorthLevels[slot] == 1 ? 1f : deepNorthLevels[slot] == 2 ? VisualScale1Star.Value : VisualScale2Star.Value;
                    visual.transform.localScale = Vector3.one * scale;

                    VisEquipment visEquipment = source.GetComponent<VisEquipment>();
                    string rightHandName = visEquipment?.m_rightHand != null ? visEquipment.m_rightHand.name : "RightHand_Attach";
                    Humanoid humanoid = source.GetComponent<Humanoid>();
                    SkinnedMeshRenderer body = visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    // Only the default items are attached here, with no random armor or sets, and
                    // only when both the body mesh and the items exist.
                    if (body != null && humanoid?.m_defaultItems != null)
                    {
                        Transform hand = null;
                        // Unlike the first lineup, only an exact right-hand match is accepted.
                        // Without one, held items are skipped and only skinned gear is shown.
                        foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
                        {
                            if (string.Equals(child.name, rightHandName, StringComparison.OrdinalIgnoreCase))
                            {
                                hand = child;
                                break;
                            }
                        }
                        foreach (GameObject item in humanoid.m_defaultItems)
                        {
                            if (item == null) continue;
                            Transform skin = item.transform.Find("attach_skin");
                            if (skin != null)
                            {
                                GameObject skinCopy = Instantiate(skin.gameObject, body.transform.parent);
                                skinCopy.SetActive(true);
                                foreach (SkinnedMeshRenderer skinned in skinCopy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                                {
                                    skinned.rootBone = body.rootBone;
                                    skinned.bones = body.bones;
                                }
                            }
                            Transform attach = item.transform.Find("attach") ?? item.transform.Find("attach_r.hand");
                            if (attach != null && hand != null)
                            {
                                GameObject attachCopy = Instantiate(attach.gameObject);
                                attachCopy.name = "attach_" + item.name;
                                attachCopy.transform.SetParent(hand, true);
                                attachCopy.transform.localPosition = Vector3.zero;
                                attachCopy.transform.localRotation = Quaternion.identity;
                                attachCopy.SetActive(true);
                            }
                        }
                    }

                    Light styleLight = null;
                    // The Deep North flag is set only for the styling call and cleared in finally,
                    // so a throw cannot leave it set.
                    InsideDeepNorthSpawn = true;
                    try
                    {
                        AshlandsDvergrEnhancer.ApplyStyleToHierarchy(visual.transform, deepNorthLevels[slot], ref styleLight, out _);
                    }
                    finally
                    {
                        InsideDeepNorthSpawn = false;
                    }
                }

                var deepNorthLightObject = new GameObject("DNKeyLight");
                deepNorthLightObject.transform.SetParent(deepNorthStage.transform, false);
                deepNorthLightObject.transform.localPosition = new Vector3(1.5f, 3.2f, -3.5f);
                deepNorthLightObject.transform.LookAt(deepNorthStage.transform.position + new Vector3(0f, 1.1f, 0f));
                Light deepNorthLight = deepNorthLightObject.AddComponent<Light>();
                deepNorthLight.type = LightType.Directional;
                deepNorthLight.color = new Color(0.92f, 0.96f, 1f);
                deepNorthLight.intensity = 1.2f;

                var deepNorthCameraObject = new GameObject("DNValidationCamera");
                deepNorthCameraObject.transform.SetParent(deepNorthStage.transform, false);
                deepNorthCameraObject.transform.localPosition = new Vector3(0f, 1.15f, -3.9f);
                deepNorthCameraObject.transform.LookAt(deepNorthStage.transform.position + new Vector3(0f, 1.05f, 0f));
                Camera deepNorthCamera = deepNorthCameraObject.AddComponent<Camera>();
                deepNorthCamera.clearFlags = CameraClearFlags.SolidColor;
                deepNorthCamera.backgroundColor = new Color(0.09f, 0.12f, 0.16f, 1f);
                deepNorthCamera.fieldOfView = 42f;
                deepNorthCamera.nearClipPlane = 0.1f;
                deepNorthCamera.farClipPlane = 50f;
                // Reuses the render target and readback texture from the first image. Each PNG is
                // encoded before the next readback overwrites the texture.
                deepNorthCamera.targetTexture = renderTexture;
                deepNorthCamera.Render();
                RenderTexture.active = renderTexture;
                texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                texture.Apply();
                RenderTexture.active = null;
                byte[] deepNorthPng = texture.EncodeToPNG();
                string deepNorthPngPath = "/tmp/dvergr_deepnorth_validation.png";
                File.WriteAllBytes(deepNorthPngPath, deepNorthPng);
                Log.LogInfo(string.Format("=== Saved Deep North validation render ({0} bytes) to {1} ===", deepNorthPng.Length, deepNorthPngPath));

                // Moves the same camera close to the level-3 slot at offset 1.85 and aims low at
                // 0.55 up for the palm close-up. The new frame is read back into the same texture.
                deepNorthCameraObject.transform.localPosition = new Vector3(1.85f, 0.72f, -1.35f);
                deepNorthCameraObject.transform.LookAt(deepNorthStage.transform.position + new Vector3(2.15f, 0.55f, 0f));
                deepNorthCamera.Render();
                RenderTexture.active = renderTexture;
                texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                texture.Apply();
                RenderTexture.active = null;
                File.WriteAllBytes("/tmp/dvergr_deepnorth_palm.png", texture.EncodeToPNG());
                Log.LogInfo("=== Saved Deep North Mage palm close-up to /tmp/dvergr_deepnorth_palm.png ===");
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends up here as a single error line, and the
                // remaining steps are skipped.
                Log.LogError(string.Format("Validation render failed: {0}", ex));
            }

            // Kills the game process after success or after a caught error. Only the two early
            // yield break exits at the start skip this line.
            Process.GetCurrentProcess().Kill();
        }
    }
}
