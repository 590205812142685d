/*
 * Adjusts Ashlands Dvergr behaviour through Harmony patches that share static state. When a
 * SpawnSystem wakes, its spawn lists are scaled and extended once each; the list IDs are tracked
 * so later wake-ups skip them. Player lightning that strikes a Dvergr who has not yet been
 * provoked is dropped in both the local and the RPC damage paths, with a flag on the network
 * object recording a real attack. Attack and area damage from modded Dvergr is rescaled, and
 * deep-north mages swap priority between their shield and frost staffs after each cast. Equipment,
 * inventory and live-test hooks hand off to AshlandsDvergrEnhancer or to the event lists.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AshlandsDvergrMod
{
    public partial class AshlandsDvergrPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only joined into the log message after the variety spawn entries are added; the entries
        /// themselves come from GetEnabledVarietyMagePrefabNames.
        /// </summary>
        internal static readonly string[] VarietyDvergrPrefabNames = new[]
        {
            "DvergerMageFire",
            "DvergerMageIce",
            "DvergerMageSupport"
        };

        /// <summary>
        /// Keyed by the Unity instance ID of each spawn list. If the same list object reaches the
        /// Awake postfix again, its entries would be multiplied a second time and the ambient
        /// entries appended twice, so a list is processed at most once per session.
        /// </summary>
        private static readonly HashSet<int> PatchedSpawnLists = new HashSet<int>();
        private static readonly HashSet<int> PatchedCreatureSpawners = new HashSet<int>();
        private static readonly HashSet<int> PatchedSpawnAreas = new HashSet<int>();
        private static readonly Dictionary<int, float> OriginalRandomSpawnChances = new Dictionary<int, float>();

        private static readonly Dictionary<int, float> OriginalPrefabHealth = new Dictionary<int, float>();

        private static readonly Dictionary<string, GameObject> CachedSoftRefPrefabs =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        private static readonly System.Random VarietyRng = new System.Random();
        private static readonly List<string> VarietyDeck = new List<string>(10);
        private static float LastDeckVarietyChance = -1f;

        private static readonly List<string> DeepNorthDeck = new List<string>(10);
        private static float LastDeepNorthMageChance = -1f;

        [HarmonyPatch(typeof(SpawnSystem), "Awake")]
        [HarmonyPostfix]
        private static void SpawnSystem_Awake_Postfix(SpawnSystem __instance)
        {
            if (__instance == null || __instance.m_spawnLists == null || ZNetScene.instance == null) return;

            // The floor of 0.1 keeps the interval division below finite and positive even when the
            // setting is zero or negative.
            float mult = Mathf.Max(0.1f, SpawnRateMultiplier.Value);

            GameObject dverger = ZNetScene.instance.GetPrefab("DvergerAshlands");

            foreach (var list in __instance.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;

                int listId = list.GetInstanceID();
                // The ID is recorded before the list is modified, so the list counts as done even
                // if no entry in it matches.
                if (PatchedSpawnLists.Contains(listId)) continue;
                PatchedSpawnLists.Add(listId);

                bool listContainsDvergr = false;

                foreach (var data in list.m_spawners)
                {
                    if (data == null || data.m_prefab == null) continue;
                    if (!IsDvergrPrefab(data.m_prefab)) continue;
                    // This is a bit-mask test, so an entry whose biome mask includes AshLands
                    // alongside other biomes also qualifies.
                    if ((data.m_biome & Heightmap.Biome.AshLands) == 0) continue;

                    listContainsDvergr = true;

                    data.m_enabled = true;
                    // Example with mult 1.5: max spawned 3 becomes ceil(4.5) = 5, interval 300 s
                    // becomes 200 s (never below 5 s), chance 50 becomes 75 (capped at 100), and
                    // group size 1–2 becomes 2–3, with the maximum kept at least equal to the
                    // minimum.
                    data.m_maxSpawned = Mathf.Max(1, Mathf.CeilToInt(data.m_maxSpawned * mult));
                    data.m_spawnInterval = Mathf.Max(5f, data.m_spawnInterval / mult);
                    data.m_spawnChance = Mathf.Min(100f, data.m_spawnChance * mult);
                    data.m_groupSizeMin = Mathf.Max(1, Mathf.CeilToInt(data.m_groupSizeMin * mult));
                    data.m_groupSizeMax = Mathf.Max(data.m_groupSizeMin, Mathf.CeilToInt(data.m_groupSizeMax * mult));
                    // Levels and level-up chance are only raised toward the configured values,
                    // never lowered.
                    data.m_minLevel = Mathf.Max(data.m_minLevel, MinLevel.Value);
                    data.m_maxLevel = Mathf.Max(data.m_maxLevel, MaxLevel.Value);
                    data.m_overrideLevelupChance =
                        Mathf.Max(data.m_overrideLevelupChance, LevelUpChance.Value);
                }

                // Ambient entries are added only to non-empty lists that had no qualifying
                // Ashlands Dvergr entry, so lists that already spawn Dvergr just get the scaling
                // above.
                if (!listContainsDvergr && EnableAmbientAshlandsSpawns.Value &&
                    dverger != null && list.m_spawners.Count > 0)
                {
                    // Radii are forced to at least 10 m and a 5 m wide ring; configured 5 and 8
                    // become 10 and 15.
                    float radiusMin = Mathf.Max(10f, AmbientSpawnRadiusMin.Value);
                    float radiusMax = Mathf.Max(radiusMin + 5f, AmbientSpawnRadiusMax.Value);

                    // Unlike the scaled entries above, only the interval follows the multiplier
                    // here; count, chance and group size come straight from the ambient settings.
                    var ambient = new SpawnSystem.SpawnData
                    {
                        m_name = "Ashlands_Dvergr_Ambient",
                        m_enabled = true,
                        m_prefab = dverger,
                        m_biome = Heightmap.Biome.AshLands,
                        m_biomeArea = Heightmap.BiomeArea.Everything,
                        m_maxSpawned = Mathf.Max(1, AmbientMaxSpawned.Value),
                        m_spawnInterval = Mathf.Max(5f, AmbientSpawnInterval.Value / mult),
                        m_spawnChance = Mathf.Clamp(AmbientSpawnChance.Value, 0f, 100f),
                        m_spawnDistance = 15f,
                        m_spawnRadiusMin = radiusMin,
                        m_spawnRadiusMax = radiusMax,
                        m_groupSizeMin = Mathf.Max(1, AmbientGroupMin.Value),
                        m_groupSizeMax = Mathf.Max(AmbientGroupMin.Value, AmbientGroupMax.Value),
                        m_groupRadius = 6f,
                        m_spawnAtDay = true,
                        m_spawnAtNight = true,
                        m_minAltitude = 1f,
                        m_maxAltitude = 1000f,
                        m_minTilt = 0f,
                        m_maxTilt = 35f,
                        m_inForest = true,
                        m_outsideForest = true,
                        m_inLava = false,
                        m_outsideLava = true,
                        m_groundOffset = 0.5f,
                        m_minLevel = Mathf.Max(1, MinLevel.Value),
                        m_maxLevel = Mathf.Max(MinLevel.Value, MaxLevel.Value),
                        m_overrideLevelupChance = Mathf.Clamp(LevelUpChance.Value, 0f, 100f),
                    };

                    list.m_spawners.Add(ambient);

                    Log.LogInfo(
                        $"Added ambient DvergerAshlands SpawnData (max={ambient.m_maxSpawned}, interval={ambient.m_spawnInterval}s, chance={ambient.m_spawnChance}%, levels={ambient.m_minLevel}-{ambient.m_maxLevel}).");

                    float varietyChance = Mathf.Clamp(VarietyDvergrSpawnChance.Value, 0f, 100f);
                    var varietyNames = GetEnabledVarietyMagePrefabNames();

                    if (varietyChance > 0f && varietyNames.Count > 0)
                    {
                        // The variety rate is the ambient chance times the variety fraction,
                        // clamped to 1–100. Ambient 40% with variety 25% gives 10%, while ambient
                        // 2% with variety 10% gives 0.2%, which is raised to 1%.
                        float varietyRate = Mathf.Clamp(
                            AmbientSpawnChance.Value * (varietyChance / 100f),
                            1f,
                            100f);

                        // Integer division: an ambient maximum of 3 gives 1, and 1 gives 0, which
                        // is raised to 1.
                        int varietyMax = Mathf.Max(1, AmbientMaxSpawned.Value / 2);
                        foreach (string name in varietyNames)
                        {
                            GameObject prefab = ZNetScene.instance.GetPrefab(name);
                            // Names with no registered prefab are skipped without a log entry.
                            if (prefab == null) continue;

                            // One entry per mage prefab. Each spawns at 1.5 times the ambient
                            // interval (never below 10 s), so an interval of 120 s with mult 2
                            // gives 90 s. Groups hold from 1 up to half the ambient group maximum.
                            var dataVariety = new SpawnSystem.SpawnData
                            {
                                m_name = "Ashlands_Dvergr_Variety_" + name,
                                m_enabled = true,
                                m_prefab = prefab,
                                m_biome = Heightmap.Biome.AshLands,
                                m_biomeArea = Heightmap.BiomeArea.Everything,
                                m_maxSpawned = varietyMax,
                                m_spawnInterval = Mathf.Max(10f, AmbientSpawnInterval.Value * 1.5f / mult),
                                m_spawnChance = varietyRate,
                                m_spawnDistance = 18f,
                                m_spawnRadiusMin = radiusMin,
                                m_spawnRadiusMax = radiusMax,
                                m_groupSizeMin = 1,
                                m_groupSizeMax = Mathf.Max(1, AmbientGroupMax.Value / 2),
                                m_groupRadius = 6f,
                                m_spawnAtDay = true,
                                m_spawnAtNight = true,
                                m_minAltitude = 1f,
                                m_maxAltitude = 1000f,
                                m_minTilt = 0f,
                                m_maxTilt = 35f,
                                m_inForest = true,
                                m_outsideForest = true,
                                m_inLava = false,
                                m_outsideLava = true,
                                m_groundOffset = 0.5f,
                                m_minLevel = Mathf.Max(1, MinLevel.Value),
                                m_maxLevel = Mathf.Max(MinLevel.Value, MaxLevel.Value),
                                m_overrideLevelupChance = Mathf.Clamp(LevelUpChance.Value, 0f, 100f),
                            };

                            list.m_spawners.Add(dataVariety);
                        }

                        Log.LogInfo(
                            "Added Ashlands variety Dvergr ambient spawns (" +
                            string.Join(", ", VarietyDvergrPrefabNames) + ") with " +
                            varietyChance + "% variety ratio.");
                    }
                }
            }
        }

        /// <summary>
        /// Grows linearly with missing health, from 1.0 at full health to 1.25 at half health and
        /// 1.5 near zero; a null character gives 1.0.
        /// </summary>
        private static float CalculateBloodWeaponDamageMultiplier(Character ch)
        {
            float hpLost = ch != null ? Mathf.Clamp01(1 - ch.GetHealthPercentage()) : 0f;
            return 1f + hpLost * 0.5f;
        }

        /// <summary>
        /// Returns true only if all of these hold: the setting is on, the target is a non-player
        /// Dvergr (by faction or prefab), the hit carries lightning from a player, the target's AI
        /// is not aggravated, the target has not been marked as directly hit, and the hit has no
        /// other damage type.
        /// </summary>
        internal static bool ShouldBlockUnprovokedPlayerLightning(Character target, HitData hit)
        {
            // The config entry itself is checked for null so the method can run before the config
            // is bound.
            if (PreventUnprovokedLightningFriendlyFire == null ||
                !PreventUnprovokedLightningFriendlyFire.Value ||
                target == null ||
                hit == null ||
                target.IsPlayer())
            {
                return false;
            }

            if (target.m_faction != Character.Faction.Dverger && !IsDvergrPrefab(target.gameObject))
                return false;

            if (hit.m_damage.m_lightning <= 0f)
                return false;

            Character attacker = hit.GetAttacker();
            if (attacker == null || (!attacker.IsPlayer() && !(attacker is Player))) return false;

            BaseAI ai = target.GetBaseAI();
            // Once the Dvergr is angered, lightning goes through normally.
            if (ai != null && ai.IsAggravated()) return false;

            ZNetView nv = target.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                ZDO zdo = nv.GetZDO();
                // The mark lives in the object's ZDO, which is synchronised, so any peer that
                // handles a later hit on this Dvergr sees it.
                if (zdo != null && zdo.GetBool("AshlandsDvergrMod_DirectPlayerHit", false)) return false;
            }

            // Any non-lightning damage means the player attacked deliberately, for example
            // lightning combined with a weapon strike.
            if (hit.m_damage.m_damage +
                hit.m_damage.m_blunt +
                hit.m_damage.m_slash +
                hit.m_damage.m_pierce +
                hit.m_damage.m_chop +
                hit.m_damage.m_pickaxe +
                hit.m_damage.m_fire +
                hit.m_damage.m_frost +
                hit.m_damage.m_poison +
                hit.m_damage.m_spirit > 0f)
            {
                // Only the ZDO owner writes the mark. After that, lightning-only hits on this
                // target are no longer blocked, and this mixed hit itself lands.
                if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO()?.Set("AshlandsDvergrMod_DirectPlayerHit", true);
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static bool Character_Damage_Prefix(Character __instance, HitData hit)
        {
            // Returning false from a Harmony prefix skips the original Damage method, so the whole
            // hit is discarded, not just its lightning part.
            if (ShouldBlockUnprovokedPlayerLightning(__instance, hit))
            {
                hit.m_damage.m_lightning = 0f;
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool Character_RPC_Damage_Prefix(Character __instance, HitData hit)
        {
            // The same test runs on the RPC path so that hits relayed over the network are
            // filtered the same way.
            if (ShouldBlockUnprovokedPlayerLightning(__instance, hit))
            {
                hit.m_damage.m_lightning = 0f;
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        [HarmonyPostfix]
        private static void SEMan_ModifyAttack_Postfix(Character ___m_character, ref HitData hitData)
        {
            if (hitData == null)
                return;

            if (!IsModdedDvergr(___m_character))
                return;

            // Level 1 gives 0 extra levels, and level 3 gives 2.
            int extraLevel = Mathf.Max(0, ___m_character.GetLevel() - 1);

            // Baseline Dvergr level scaling (+50% per level above 1)
            float levelMult = 1f + extraLevel * 0.50f;

            // Extra stacking damage bonus
            float stackingMult = UseAshlandsBloodWeapons.Value && extraLevel >= 2
                ? CalculateBloodWeaponDamageMultiplier(___m_character)
                : GetDamageMultiplierFor(___m_character) * (1f + Mathf.Min(extraLevel, 1) * 0.25f);

            // The assumed 50%-per-level scaling is divided out and replaced by the stacking
            // multiplier. At level 3 with blood weapons on and half health, the factor is 1.25 / 2
            // = 0.625. Without blood weapons it is GetDamageMultiplierFor × 1.25 / 2, because the
            // level bonus tops out at one step.
            hitData.m_damage.Modify(stackingMult / levelMult);
        }

        [HarmonyPatch(typeof(Aoe), "Setup")]
        [HarmonyPostfix]
        private static void Aoe_Setup_Postfix(Aoe __instance, Character owner, HitData hitData)
        {
            if (__instance == null || !IsModdedDvergr(owner))
                return;

            // While a live world test runs, every AoE set up by a modded Dvergr is logged with its
            // status effect.
            if (_liveWorldTestActive)
            {
                _liveAoeEvents.Add(__instance.name + " by " + owner.name + " (status=" + __instance.m_statusEffect + ")");
            }

            // AoEs that take their damage from attack settings with hit data are left alone here.
            // The rest get the same multiplier as the attack path, applied directly to the AoE
            // damage without the level division.
            if (hitData == null || !__instance.m_useAttackSettings)
            {
                int extraLevel = Mathf.Max(0, owner.GetLevel() - 1);
                float damageMult = UseAshlandsBloodWeapons.Value && extraLevel >= 2
                    ? CalculateBloodWeaponDamageMultiplier(owner)
                    : GetDamageMultiplierFor(owner) * (1f + Mathf.Min(extraLevel, 1) * 0.25f);

                __instance.m_damage.Modify(damageMult);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPostfix]
        private static void Humanoid_StartAttack_Postfix(Humanoid __instance, bool __result)
        {
            // Runs only after an attack has actually started, so a refused attack does not change
            // priorities.
            if (!__result) return;
            if (__instance == null) return;
            if (!IsDeepNorthDvergr(__instance)) return;
            if (!IsDvergrMage(__instance)) return;

            // The staff in use is identified by the name of its attack projectile; any other
            // weapon leaves the inventory untouched.
            string weaponProjectile = __instance.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackProjectile?.name;
            bool isShield = string.Equals(weaponProjectile, "staff_shield_aoe", StringComparison.OrdinalIgnoreCase);
            bool isFrost = string.Equals(weaponProjectile, "staff_FrostOrbs_aoe", StringComparison.OrdinalIgnoreCase);
            if (!isShield && !isFrost) return;

            Inventory inv = __instance.GetInventory();
            if (inv == null) return;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item?.m_shared?.m_attack != null)
                {
                    string itemProjectile = item.m_shared.m_attack.m_attackProjectile?.name;
                    bool itemShield = string.Equals(itemProjectile, "staff_shield_aoe", StringComparison.OrdinalIgnoreCase);
                    bool itemFrost = string.Equals(itemProjectile, "staff_FrostOrbs_aoe", StringComparison.OrdinalIgnoreCase);

                    if (itemShield || itemFrost)
                    {
                        // The staff of the opposite kind to the one just cast becomes
                        // AI-preferred, and a staff of the same kind loses priority, so the mage
                        // alternates shield and frost.
                        if ((isShield && itemFrost) || (isFrost && itemShield))
                        {
                            item.m_shared.m_aiPrioritized = true;

                            // Sets the last-use time so that exactly 8 s of the item's interval
                            // remain. With an interval of 20 at time 100, the time becomes 88. An
                            // item last used at 95 already has 15 s left and is not touched.
                            // Intervals under 8 s count as 8, so the time is set to now.
                            float customInterval = Mathf.Max(8.0f, item.m_shared.m_aiAttackInterval);
                            float targetTime = Time.time - (customInterval - 8.0f);
                            if (item.m_lastAttackTime < targetTime)
                            {
                                item.m_lastAttackTime = targetTime;
                            }
                        }
                        else
                        {
                            item.m_shared.m_aiPrioritized = false;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        [HarmonyPostfix]
        private static void VisEquipment_UpdateEquipmentVisuals_Postfix(VisEquipment __instance)
        {
            if (__instance == null) return;
            // Visual updates are passed to the enhancer component only on objects that carry one.
            AshlandsDvergrEnhancer enhancer = __instance.GetComponent<AshlandsDvergrEnhancer>();
            if (enhancer != null)
            {
                enhancer.CheckEquipmentVisualsChanged();
            }
        }

        [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
        [HarmonyPostfix]
        private static void Humanoid_GiveDefaultItems_Postfix(Humanoid __instance)
        {
            if (__instance == null) return;
            // As a postfix, this runs after the default items exist, and only for modded Dvergr.
            if (!IsModdedDvergr(__instance)) return;
            AshlandsDvergrEnhancer.ConfigureAshlandsCombatInventory(__instance);
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        [HarmonyPostfix]
        private static void Projectile_Setup_Postfix(Projectile __instance, Character owner)
        {
            // Projectile tracking is diagnostic and happens only during a live world test.
            if (!_liveWorldTestActive) return;
            if (__instance == null || owner == null) return;

            // FrostOrbs projectiles are logged whoever fires them; other projectiles only when a
            // modded Dvergr fires them.
            if (IsModdedDvergr(owner) ||
                __instance.name.IndexOf("FrostOrbs", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _liveProjEvents.Add(__instance.name + " by " + owner.name);
            }
        }

        private static readonly Dictionary<string, string> LastSyncedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by the Aoe and Projectile postfixes while a live world test is active.
        /// </summary>
        private static readonly List<string> _liveAoeEvents = new List<string>();
        private static readonly List<string> _liveProjEvents = new List<string>();
        private static DateTime _lastConfigReloadTime = DateTime.MinValue;
    }
}
