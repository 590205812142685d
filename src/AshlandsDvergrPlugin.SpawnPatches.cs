/*
 * Harmony patches that make dvergr creatures in the Ashlands and Deep North tougher: they raise
 * health, levels and spawn rates, and swap spawned prefabs for randomly rolled variants. Prefab
 * health is rewritten when ZNetScene wakes. Each new Character is then adjusted in Character.Awake
 * and again after SetLevel, through EnsureAshlandsDvergrInitialized. The Terminal and
 * CreatureSpawner prefixes set static flags (InsideConsoleSpawn, InsideSpawnerSpawn,
 * InsideDeepNorthSpawn, VarietyReplacedInCurrentSpawn, ConsoleExplicitLevel), and their postfixes
 * clear them; any Character initialized in between reads these flags to choose its level and
 * spawner marking. Spawners and spawn areas are tuned once each, tracked by instance ID, and
 * ResolvePrefabByNameOrAssetId is the shared prefab lookup with its own cache.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AshlandsDvergrMod
{
    public partial class AshlandsDvergrPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resolves a GameObject by name from ZNetScene or ObjectDB, then from cached SoftReferenceableAssets.
        /// Falls back to loading by a known Prefab Asset ID if the name lookups fail.
        /// </summary>
        internal static GameObject ResolvePrefabByNameOrAssetId(string prefabName, string assetIdHex = null)
        {
            // A null or empty name returns null before any lookup, so nothing is ever cached under
            // an empty key.
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            // 1. Standard lookup by name in ZNetScene
            if (ZNetScene.instance != null)
            {
                var byName = ZNetScene.instance.GetPrefab(prefabName);
                if (byName != null)
                {
                    return byName;
                }
            }

            // 2. Fallback to item object prefab in ObjectDB (for gear like staves/axes)
            if (ObjectDB.instance != null)
            {
                var itemPrefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (itemPrefab != null)
                {
                    return itemPrefab;
                }
            }

            // 3. Fallback to SoftReferenceableAssets cached assets by exact name
            if (CachedSoftRefPrefabs.TryGetValue(prefabName, out var cached) && cached != null)
            {
                // An entry only counts if it still compares non-null; a cached Unity object that
                // has since been destroyed falls through and is loaded again below, overwriting
                // the stale entry.
                return cached;
            }

            // Hardcoded Asset ID mapping for known prefabs
            if (string.IsNullOrEmpty(assetIdHex))
            {
                // An assetIdHex passed by the caller takes precedence; this table is only
                // consulted when none is given, and names it does not list map to null, which
                // skips the load below.
                assetIdHex = prefabName switch
                {
                    "Player" => "3cc4f440c0f1043fc9f35cc14d2699cd",
                    "DvergerAshlands" => "2ece1cf15f2885a4da6da84af9d5c542",
                    "DvergerDeepNorth" => "8b80dafa62497e64bbe7ffe09a7ad6f2",
                    "DvergerMage" => "8c3b1095f7874dc469e0e324a6fb82d7",
                    "DvergerMageFire" => "1ed38d388ceda5f4e89f5be4d1768fab",
                    "DvergerMageIce" => "8ad104a536dd94d4bb764f8a9f3d8ee7",
                    "DvergerMageSupport" => "c0e85e3d180619047bdf97cd98271a4d",
                    "Dverger" => "b780f1078c33d2344836ccefd3bf9352",
                    "CrossbowRipperBlood" => "483a950c53776e74ea40aef310fefbb2",
                    "CrossbowGold" => "3c95d939c9bce9f418ef8fcf7d549e05",
                    "CrossbowGold_BloodLightning" => "627967be231e19649bb184c9f3f93b45",
                    "StaffClusterbomb" => "d4812897e4412e540b7fa649d25b99d5",
                    "StaffLightning" => "90f15fa074aa08a478750566117d84d0",
                    "StaffRedTroll" => "87eebe8749379744eacfa37ea818aeab",
                    "StaffIceShards" => "d268d47613aec2963b1878ed2a224e1e",
                    "StaffShield" => "2ac6892f975d1667f96a24586cd6b976",
                    "StaffFrostOrbs" => "e40884be0d0e7a444b6766378a8186b1",
                    "StaffThunderBlood" => "42ab7d31d40bf9548908b5f2aa9f887a",
                    "BattleaxeSkullSplittur" => "131b6e64eaee51547a0b76f472190581",
                    "fx_fader_chestfire" => "affcfc1b631dafe4ba5eb9388ec6196a",
                    "fx_goblinking_nova_hand" => "ebf058290cad64993843155e16b4b6f6",
                    "fx_DvergerMage_Nova_ring" => "c1b9194e4cba6e648aacfd970dd12da9",
                    "vfx_crossbow_blood_fire" => "50280cda7c9d5f64b96020f59ae3f945",
                    _ => null
                };
            }

            // A string that fails AssetID.TryParse skips the load entirely and the method ends
            // with null.
            if (!string.IsNullOrEmpty(assetIdHex) && AssetID.TryParse(assetIdHex, out var assetId))
            {
                try
                {
                    // On a successful load the asset is stored under the requested name, so later
                    // calls for the same name return at the cache step without loading again.
                    var softRef = new SoftReference<GameObject>(assetId);
                    softRef.Load();
                    if (softRef.Asset != null)
                    {
                        CachedSoftRefPrefabs[prefabName] = softRef.Asset;
                        return softRef.Asset;
                    }
                }
                catch { /* suppress logs of failures */ }
            }
            
            // Every path that finds nothing ends here, including a load that threw, because the
            // catch discards the exception; callers in this class check the result for null.
            return null;
        }

        /// <summary>
        /// Rewrites the base health on the listed dvergr prefabs each time ZNetScene wakes; names
        /// missing from the scene, or prefabs without a Character, are skipped.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void ZNetScene_Awake_Postfix(ZNetScene __instance)
        {
            if (__instance == null)
            {
                return;
            }

            string[] dvergrPrefabsToPatch = new string[] 
            { 
                "DvergerAshlands", 
                "DvergerDeepNorth", 
                "DvergerMageFire", 
                "DvergerMageIce", 
                "DvergerMageSupport", 
                "Dverger" 
            };

            foreach (string prefabName in dvergrPrefabsToPatch)
            {
                GameObject prefab = __instance.GetPrefab(prefabName);
                if (prefab != null)
                {
                    Character ch = prefab.GetComponent<Character>();
                    if (ch != null)
                    {
                        // The first health seen for each prefab instance is kept in
                        // OriginalPrefabHealth, so a later Awake scales the original value and not
                        // an already scaled one; for example, base 1000 with multiplier 1.5 gives
                        // 1500 every time instead of 2250 on the second pass.
                        int key = prefab.GetInstanceID();
                        if (!OriginalPrefabHealth.TryGetValue(key, out float baseHealth))
                        {
                            baseHealth = ch.m_health;
                            OriginalPrefabHealth[key] = baseHealth;
                        }

                        bool isDeepNorth = string.Equals(prefabName, "DvergerDeepNorth", StringComparison.OrdinalIgnoreCase);
                        bool isMage = IsDvergrMage(ch);

                        // Deep North keeps its own base; any other prefab that IsDvergrMage
                        // accepts is raised to at least 650; all other prefabs keep their original
                        // value.
                        float targetBase = isDeepNorth 
                            ? baseHealth 
                            : (isMage ? Mathf.Max(baseHealth, 650f) : baseHealth);

                        // Deep North uses its own multiplier, floored at 0.1, only while
                        // EnableDeepNorthBuff is on, and 1 otherwise; all other prefabs use
                        // GetHealthMultiplierFor.
                        float mult = isDeepNorth
                            ? (EnableDeepNorthBuff.Value ? Mathf.Max(0.1f, DeepNorthHealthMultiplier.Value) : 1.0f)
                            : GetHealthMultiplierFor(ch);
                        
                        ch.m_health = targetBase * mult;

                        // Register visual star setups directly on prefab
                        EnsureVisualStarSetups(ch);

                        Log.LogInfo($"Configured {prefabName} prefab base health: {baseHealth} -> {ch.m_health} (mult={mult})");
                    }
                }
            }
        }

        /// <summary>
        /// Sets per-instance base health from fixed values for each type, times
        /// GetHealthMultiplierFor; it is called from the Awake prefix before the game reads
        /// m_health, and again from EnsureAshlandsDvergrInitialized.
        /// </summary>
        internal static void ApplyAshlandsDvergrBaseHealth(Character ch)
        {
            if (ch == null)
            {
                return;
            }

            EnsureVisualStarSetups(ch);

            bool isDeepNorth = IsDeepNorthDvergr(ch);
            bool isMage = IsDvergrMage(ch);
            
            // Deep North mage 1100, Deep North non-mage 1500, other mage 650, other dvergr 1000;
            // for example, a non-mage outside the Deep North with multiplier 1.5 targets 1000 ×
            // 1.5 = 1500.
            float baseHealth = isDeepNorth
                ? (isMage ? 1100f : 1500f)
                : (isMage ? 650f : 1000f);
                
            float mult = GetHealthMultiplierFor(ch);
            float targetHealth = baseHealth * mult;
            
            // Outside the Deep North health is only ever raised, so a prefab already set higher by
            // the ZNetScene postfix is kept; Deep North creatures are always set to the target,
            // even when that lowers them.
            if (isDeepNorth || ch.m_health < targetHealth)
            {
                ch.m_health = targetHealth;
            }
        }

        /// <summary>
        /// Only a found clip is cached; while the lookup fails the field stays null, so every call
        /// repeats the prefab and clip search.
        /// </summary>
        internal static AnimationClip GetPlayerFrostShieldClip()
        {
            if (_cachedPlayerFrostShieldClip != null)
            {
                return _cachedPlayerFrostShieldClip;
            }

            var playerPrefab = ResolvePrefabByNameOrAssetId("Player");
            var playerAnimator = playerPrefab != null ? playerPrefab.GetComponentInChildren<Animator>(true) : null;
            if (playerAnimator?.runtimeAnimatorController != null)
            {
                // Takes the first clip in the player's controller whose name matches "FrostShield"
                // ignoring case.
                var clips = playerAnimator.runtimeAnimatorController.animationClips;
                foreach (var clip in clips)
                {
                    if (clip != null && string.Equals(clip.name, "FrostShield", StringComparison.OrdinalIgnoreCase))
                    {
                        _cachedPlayerFrostShieldClip = clip;
                        break;
                    }
                }
            }
            return _cachedPlayerFrostShieldClip;
        }

        /// <summary>
        /// Only Deep North mages are changed; a missing player clip, animator or controller leaves
        /// the creature's animation untouched.
        /// </summary>
        internal static void EnsureDeepNorthMageAnimatorOverride(Character ch)
        {
            if (ch == null || !IsDeepNorthDvergr(ch) || !IsDvergrMage(ch))
            {
                return;
            }

            var playerClip = GetPlayerFrostShieldClip();
            if (playerClip == null)
            {
                return;
            }

            var animator = ch.GetComponentInChildren<Animator>(true);
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return;
            }

            // Without this check every call would wrap the current override controller in yet
            // another one; if the clip is already in place the method stops here.
            if (animator.runtimeAnimatorController is AnimatorOverrideController existingOverride)
            {
                if (existingOverride["Staff Magic Heal"] == playerClip)
                {
                    return;
                }
            }

            // Wrapping the existing controller keeps every other clip; only the clip named "Staff
            // Magic Heal" is replaced by the player's clip.
            var overrideController = new AnimatorOverrideController(animator.runtimeAnimatorController);
            overrideController["Staff Magic Heal"] = playerClip;
            animator.runtimeAnimatorController = overrideController;
        }

        /// <summary>
        /// Shared setup for modded dvergr, called after Awake and after every SetLevel: the local
        /// parts (health, animator, helper component) run on every client, while the ZDO flags and
        /// the one-time level roll run only on the owner.
        /// </summary>
        internal static void EnsureAshlandsDvergrInitialized(Character ch, ZNetView nview)
        {
            if (ch == null || !IsModdedDvergr(ch))
            {
                return;
            }

            bool isDeepNorth = IsDeepNorthDvergr(ch);

            ApplyAshlandsDvergrBaseHealth(ch);
            
            // Apply DeepNorth Mage animator override
            if (isDeepNorth && IsDvergrMage(ch))
            {
                EnsureDeepNorthMageAnimatorOverride(ch);
            }

            // The helper component is added once; on an existing helper WasSpawnedBySpawner can
            // only be switched to true here, never back to false.
            var helper = ch.GetComponent<AshlandsDvergrEnhancer>();
            if (helper == null)
            {
                helper = ch.gameObject.AddComponent<AshlandsDvergrEnhancer>();
                // Mark as spawned by spawner if a variety replacement happened or there's a pending variety spawn level
                helper.WasSpawnedBySpawner = VarietyReplacedInCurrentSpawn || PendingVarietySpawnLevel > 0;
            }
            else if (VarietyReplacedInCurrentSpawn || PendingVarietySpawnLevel > 0)
            {
                helper.WasSpawnedBySpawner = true;
            }

            if (isDeepNorth)
            {
                helper.IsDeepNorth = true;
            }

            if (nview == null)
            {
                nview = ch.GetComponent<ZNetView>();
            }

            // Everything below writes to the ZDO, so only the owner of a valid network view
            // continues; other clients keep just the local changes made above.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            var zdo = nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // The region tags are written on every call, so creatures that were initialized
            // earlier still receive them.
            if (isDeepNorth)
            {
                zdo.Set("AshlandsDvergrMod_IsDeepNorth", true);
            }
            else
            {
                zdo.Set("AshlandsDvergrMod_IsAshlands", true);
            }

            // Mark the variety as checked when this is a variety spawn event
            if (VarietyReplacedInCurrentSpawn || PendingVarietySpawnLevel > 0)
            {
                zdo.Set("AshlandsDvergrMod_VarietyChecked", true);
            }

            // The Initialized flag lives on the ZDO, so the level roll and health reset below
            // happen once per creature, not on each reload or SetLevel.
            if (zdo.GetBool("AshlandsDvergrMod_Initialized", false))
            {
                return;
            }

            // The flag is set before SetLevel because the SetLevel postfix calls this method
            // again; that nested call stops at the check above instead of rolling a second level.
            zdo.Set("AshlandsDvergrMod_Initialized", true);

            // A pending variety level wins, then an explicit console level but only during a
            // console spawn, then RollConfiguredLevel; for example, "spawn DvergerAshlands 2 4"
            // sets ConsoleExplicitLevel to 4, so the creature becomes level 4.
            int rolledLevel = PendingVarietySpawnLevel > 0
                ? PendingVarietySpawnLevel
                : (InsideConsoleSpawn && ConsoleExplicitLevel > 0 ? ConsoleExplicitLevel : RollConfiguredLevel());

            // The level is only ever raised; a creature that already has a higher level keeps it.
            if (rolledLevel > ch.GetLevel())
            {
                ch.SetLevel(rolledLevel);
            }

            // For example, level 3 gives 1.5 times GetMaxHealthBase; the creature starts at full
            // health.
            float scaledMax = CalculateScaledMaxHealth(ch);
            ch.SetMaxHealth(scaledMax);
            ch.SetHealth(scaledMax);
        }

        /// <summary>
        /// Intercepts console "spawn" commands for dvergr names: a single spawn is rewritten in
        /// place to a rolled variant, and a multiple spawn is replaced by one nested command per
        /// rolled variant.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
        [HarmonyPrefix]
        private static bool Terminal_TryRunCommand_Prefix(Terminal __instance, ref string text, bool silentFail, bool skipAllowedCheck)
        {
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            string trimmed = text.Trim();
            if (!trimmed.StartsWith("spawn ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string[] args = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length < 2)
            {
                return true;
            }

            string prefabName = args[1];
            // Any name containing either substring sets InsideConsoleSpawn and the console level
            // below, even when the name is not one that gets swapped.
            bool isDvergr = prefabName.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0 || prefabName.IndexOf("Dvergr", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isDvergr)
            {
                return true;
            }

            InsideConsoleSpawn = true;

            int consoleLevel = 0;
            // The level is read from the fourth token; a missing, non-numeric, zero or negative
            // value gives 0, which means no explicit level and falls back to the configured roll.
            if (args.Length >= 4 && int.TryParse(args[3], out int parsedLevel) && parsedLevel > 0)
            {
                consoleLevel = parsedLevel;
                ConsoleExplicitLevel = consoleLevel;
            }
            else
            {
                ConsoleExplicitLevel = 0;
            }

            bool isDeepNorth = EnableDeepNorthBuff.Value && string.Equals(prefabName, "DvergerDeepNorth", StringComparison.OrdinalIgnoreCase);
            bool isMage = string.Equals(prefabName, "DvergerMage", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "DvergrMage", StringComparison.OrdinalIgnoreCase);
            bool isAshlands = string.Equals(prefabName, "DvergerAshlands", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "Dverger", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "Dvergr", StringComparison.OrdinalIgnoreCase);

            bool isEliteVariety = isDeepNorth || isMage || isAshlands;

            // While a split is running, the nested commands it issues reach this point and pass
            // through unchanged, which stops the split from recursing.
            if (!isEliteVariety || InsideConsoleVarietySplit)
            {
                return true;
            }

            if (isDeepNorth)
            {
                InsideDeepNorthSpawn = true;
            }

            // The count is read from the third token; values of 1 or less, or unparseable ones,
            // leave a single spawn.
            int count = 1;
            if (args.Length >= 3)
            {
                if (int.TryParse(args[2], out int parsedCount) && parsedCount > 1)
                {
                    count = parsedCount;
                }
            }

            // Every token from the fourth on is carried over as it is, so the level and any
            // further arguments reach each rewritten command.
            string levelSuffix = args.Length > 3 ? " " + string.Join(" ", args.Skip(3)) : string.Empty;

            if (count <= 1)
            {
                string rolled = isDeepNorth
                    ? RollDeepNorthPrefabForSpawn()
                    : (isMage
                        ? PickRandomVarietyMagePrefabName()
                        : RollVarietyPrefabForSpawn());
                // Changing the ref text and returning true lets the game run the rewritten
                // command; the original count token is kept as written.
                string countSuffix = args.Length >= 3 ? " " + args[2] : string.Empty;
                text = "spawn " + rolled + countSuffix + levelSuffix;
                VarietyReplacedInCurrentSpawn = true;
                Log.LogInfo($"[Console Variety Spawn] Rolled '{rolled}' for '{trimmed}'");
                return true;
            }

            // Split spawn command into multiple variety spawns
            var varietyCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Each unit is rolled on its own and equal names are tallied; the dictionary ignores
            // case, so names that differ only in case merge into one batch.
            for (int i = 0; i < count; i++)
            {
                string rolled = isDeepNorth
                    ? RollDeepNorthPrefabForSpawn()
                    : (isMage
                        ? PickRandomVarietyMagePrefabName()
                        : RollVarietyPrefabForSpawn());
                
                if (varietyCounts.TryGetValue(rolled, out int existing))
                {
                    varietyCounts[rolled] = existing + 1;
                }
                else
                {
                    varietyCounts[rolled] = 1;
                }
            }

            // For example, "spawn DvergerAshlands 5 3" might roll three of one variant and two of
            // another, giving two commands of the form "spawn <name> 3 3" and "spawn <name> 2 3".
            InsideConsoleVarietySplit = true;
            VarietyReplacedInCurrentSpawn = true;
            try
            {
                foreach (var kvp in varietyCounts)
                {
                    string splitCmd = $"spawn {kvp.Key} {kvp.Value}{levelSuffix}";
                    Log.LogInfo($"[Console Variety Spawn] Executing batch split: '{splitCmd}'");
                    // Each nested call runs this prefix again but returns at the split check; its
                    // postfix also leaves the shared state alone because the split flag is still
                    // set, so later batches still see the console level.
                    __instance.TryRunCommand(splitCmd, silentFail, skipAllowedCheck);
                }
            }
            finally
            {
                // The finally block resets the shared state even if a nested command throws, so no
                // flag leaks into later spawns.
                InsideConsoleVarietySplit = false;
                InsideConsoleSpawn = false;
                InsideDeepNorthSpawn = false;
                VarietyReplacedInCurrentSpawn = false;
                ConsoleExplicitLevel = 0;
            }
            // Returning false stops the game from running the original command, so the full count
            // is not spawned again on top of the batches.
            return false;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
        [HarmonyPostfix]
        private static void Terminal_TryRunCommand_Postfix()
        {
            // Clears the console state after any top-level command, including ones that are not
            // spawns; during a split the nested postfixes skip this so the state survives until
            // the finally block.
            if (!InsideConsoleVarietySplit)
            {
                InsideConsoleSpawn = false;
                InsideDeepNorthSpawn = false;
                VarietyReplacedInCurrentSpawn = false;
                ConsoleExplicitLevel = 0;
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPrefix]
        private static void Character_Awake_Prefix(Character __instance)
        {
            if (!IsModdedDvergr(__instance))
            {
                return;
            }

            // Apply base health before Character.Awake reads it
            ApplyAshlandsDvergrBaseHealth(__instance);
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void Character_Awake_Postfix(Character __instance, ZNetView ___m_nview)
        {
            // Runs for every Character; EnsureAshlandsDvergrInitialized returns at once for
            // creatures that IsModdedDvergr rejects.
            EnsureAshlandsDvergrInitialized(__instance, ___m_nview);
        }

        /// <summary>
        /// Each level above 1 adds 25% of GetMaxHealthBase: level 1 gives ×1.0, level 3 gives ×1.5,
        /// and a level of 0 or less is treated as 1.
        /// </summary>
        private static float CalculateScaledMaxHealth(Character ch)
        {
            int level = ch.GetLevel();
            int extraLevels = Mathf.Max(0, level - 1);
            float levelScale = 1.0f + extraLevels * 0.25f;
            return ch.GetMaxHealthBase() * levelScale;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
        [HarmonyPostfix]
        private static void Character_SetLevel_Postfix(Character __instance, ZNetView ___m_nview)
        {
            if (!IsModdedDvergr(__instance))
            {
                return;
            }

            EnsureAshlandsDvergrInitialized(__instance, ___m_nview);

            // Only the owner writes health, so the level-scaled maximum is set once per network
            // object; other clients only refresh visuals below.
            if (__instance.IsOwner())
            {
                float scaledMax = CalculateScaledMaxHealth(__instance);
                __instance.SetMaxHealth(scaledMax);
                __instance.SetHealth(scaledMax);
            }

            var helper = __instance.GetComponent<AshlandsDvergrEnhancer>();
            if (helper != null)
            {
                helper.ApplyCoolVisuals(false);
            }
        }

        [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
        [HarmonyPostfix]
        private static void LevelEffects_SetupLevelVisualization_Postfix(LevelEffects __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The LevelEffects component may sit on a child object, so the Character is looked up
            // on the parents; a postfix runs after the game's own visualization setup, so the
            // helper's visuals are applied after it.
            Character ch = __instance.GetComponentInParent<Character>();
            if (ch != null)
            {
                var helper = ch.GetComponent<AshlandsDvergrEnhancer>();
                if (helper != null)
                {
                    helper.ApplyCoolVisuals(true);
                }
            }
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Awake")]
        [HarmonyPrefix]
        private static void CreatureSpawner_Awake_Prefix(CreatureSpawner __instance)
        {
            if (__instance == null || __instance.m_creaturePrefab == null)
            {
                return;
            }

            // The instance ID set makes the changes below apply once per spawner, so the
            // multipliers are not compounded if Awake runs again on the same object.
            int instanceId = __instance.GetInstanceID();
            if (PatchedCreatureSpawners.Contains(instanceId))
            {
                return;
            }

            // Deep North needs EnableDeepNorthBuff, plus a spawner named for DvergerDeepNorth or a
            // dvergr prefab whose name contains "DeepNorth" or that sits at a Deep North position.
            bool isDeepNorth = EnableDeepNorthBuff.Value &&
                               (__instance.gameObject.name.IndexOf("DvergerDeepNorth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               (IsDvergrPrefab(__instance.m_creaturePrefab) && 
                                (__instance.m_creaturePrefab.name.IndexOf("DeepNorth", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                 IsInDeepNorth(__instance.transform.position))));

            if (isDeepNorth)
            {
                // Deep North spawners only get their level range and level-up chance raised; their
                // timing and group size are left as they are.
                PatchedCreatureSpawners.Add(instanceId);

                __instance.m_minLevel = Mathf.Max(__instance.m_minLevel, MinLevel.Value);
                __instance.m_maxLevel = Mathf.Max(__instance.m_maxLevel, MaxLevel.Value);
                __instance.m_levelupChance = Mathf.Max(__instance.m_levelupChance, LevelUpChance.Value);
                return;
            }

            bool isAshlands = __instance.gameObject.name.IndexOf("DvergerAshlands", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              (IsDvergrPrefab(__instance.m_creaturePrefab) && 
                               (__instance.m_creaturePrefab.name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                IsInAshlands(__instance.transform.position)));

            if (!isAshlands)
            {
                return;
            }

            PatchedCreatureSpawners.Add(instanceId);

            // The floor of 0.1 keeps the divisions below from dividing by zero or a negative
            // value.
            float rateMult = Mathf.Max(0.1f, SpawnRateMultiplier.Value);

            __instance.m_minLevel = Mathf.Max(__instance.m_minLevel, MinLevel.Value);
            __instance.m_maxLevel = Mathf.Max(__instance.m_maxLevel, MaxLevel.Value);
            __instance.m_levelupChance = Mathf.Max(__instance.m_levelupChance, LevelUpChance.Value);

            // Camp respawn interval, shortened by the spawn rate multiplier
            float respawnMins = Mathf.Max(0.5f, CampRespawnIntervalMinutes.Value);
            // For example, a 20-minute interval with rateMult 2 becomes 10 minutes, and a spawn
            // interval of 30 becomes 15; the floors of 0.2 minutes and 1 keep both positive.
            __instance.m_respawnTimeMinuts = Mathf.Max(0.2f, respawnMins / rateMult);
            __instance.m_spawnInterval = Mathf.Max(1, Mathf.RoundToInt(__instance.m_spawnInterval / rateMult));

            // Enlarge spawner group sizes and allowances
            if (__instance.m_maxGroupSpawned > 0)
            {
                // Only a positive group limit is scaled, rounded up; zero is left unchanged, for
                // example 3 × 1.5 = 4.5 becomes 5.
                __instance.m_maxGroupSpawned = Mathf.CeilToInt(__instance.m_maxGroupSpawned * rateMult);
            }

            // Increase spawner weight within its location/tile
            __instance.m_spawnerWeight *= rateMult;
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        [HarmonyPrefix]
        private static void CreatureSpawner_Spawn_Prefix(CreatureSpawner __instance, Location ___m_location, out GameObject __state)
        {
            // A null __state means no swap happened; the postfix restores the spawner's prefab
            // only when it holds the original one.
            __state = null;

            if (__instance == null || __instance.m_creaturePrefab == null)
            {
                return;
            }

            // DeepNorth swap
            if (EnableDeepNorthBuff.Value && IsDvergrPrefab(__instance.m_creaturePrefab))
            {
                if (__instance.m_creaturePrefab.name.IndexOf("DeepNorth", StringComparison.OrdinalIgnoreCase) >= 0 || IsInDeepNorth(__instance.transform.position))
                {
                    InsideDeepNorthSpawn = true;

                    // Location overrides are raised only when already set to a non-negative value;
                    // the changes stay on the Location object and affect every later spawn from
                    // it.
                    if (___m_location != null)
                    {
                        if (___m_location.m_enemyMinLevelOverride >= 0)
                        {
                            ___m_location.m_enemyMinLevelOverride = Mathf.Max(___m_location.m_enemyMinLevelOverride, MinLevel.Value);
                        }

                        if (___m_location.m_enemyMaxLevelOverride >= 0)
                        {
                            ___m_location.m_enemyMaxLevelOverride = Mathf.Max(___m_location.m_enemyMaxLevelOverride, MaxLevel.Value);
                        }

                        if (___m_location.m_enemyLevelUpOverride >= 0f)
                        {
                            ___m_location.m_enemyLevelUpOverride = Mathf.Max(___m_location.m_enemyLevelUpOverride, LevelUpChance.Value);
                        }
                    }

                    // A rolled name equal to the current prefab, or one that cannot be resolved,
                    // leaves the prefab unchanged.
                    string deepNorthPick = RollDeepNorthPrefabForSpawn();
                    if (!string.Equals(deepNorthPick, __instance.m_creaturePrefab.name, StringComparison.OrdinalIgnoreCase))
                    {
                        var replacement = ResolvePrefabByNameOrAssetId(deepNorthPick);
                        if (replacement != null)
                        {
                            __state = __instance.m_creaturePrefab;
                            __instance.m_creaturePrefab = replacement;
                        }
                    }
                    // In the Deep North branch the variety flag is set even when no replacement
                    // was made.
                    VarietyReplacedInCurrentSpawn = true;
                    return;
                }
            }

            // Ashlands swap
            if (IsDvergrPrefab(__instance.m_creaturePrefab))
            {
                bool inAshlands = __instance.m_creaturePrefab.name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0 || IsInAshlands(__instance.transform.position);
                if (!inAshlands)
                {
                    return;
                }

                // InsideSpawnerSpawn is set only on this Ashlands path; Deep North spawns use
                // InsideDeepNorthSpawn instead.
                InsideSpawnerSpawn = true;

                if (___m_location != null)
                {
                    if (___m_location.m_enemyMinLevelOverride >= 0)
                    {
                        ___m_location.m_enemyMinLevelOverride = Mathf.Max(___m_location.m_enemyMinLevelOverride, MinLevel.Value);
                    }

                    if (___m_location.m_enemyMaxLevelOverride >= 0)
                    {
                        ___m_location.m_enemyMaxLevelOverride = Mathf.Max(___m_location.m_enemyMaxLevelOverride, MaxLevel.Value);
                    }

                    if (___m_location.m_enemyLevelUpOverride >= 0f)
                    {
                        ___m_location.m_enemyLevelUpOverride = Mathf.Max(___m_location.m_enemyLevelUpOverride, LevelUpChance.Value);
                    }
                }

                string rollPick = RollVarietyPrefabForSpawn();
                if (!string.Equals(rollPick, __instance.m_creaturePrefab.name, StringComparison.OrdinalIgnoreCase))
                {
                    var replacement = ResolvePrefabByNameOrAssetId(rollPick);
                    if (replacement != null)
                    {
                        __state = __instance.m_creaturePrefab;
                        __instance.m_creaturePrefab = replacement;
                        // Unlike the Deep North branch, the flag stays unset here when the rolled
                        // prefab cannot be resolved.
                        VarietyReplacedInCurrentSpawn = true;
                    }
                }
                else
                {
                    VarietyReplacedInCurrentSpawn = true;
                }
            }
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        [HarmonyPostfix]
        private static void CreatureSpawner_Spawn_Postfix(CreatureSpawner __instance, GameObject __state)
        {
            // All spawn flags are cleared after every spawner's Spawn, whether or not the prefix
            // changed anything.
            InsideSpawnerSpawn = false;
            InsideDeepNorthSpawn = false;
            VarietyReplacedInCurrentSpawn = false;
            if (__instance != null && __state != null)
            {
                // Restoring the original prefab keeps the spawner's own configuration, so each
                // spawn rolls again from the same starting point.
                __instance.m_creaturePrefab = __state;
            }
        }

        [HarmonyPatch(typeof(RandomSpawn), nameof(RandomSpawn.Randomize))]
        [HarmonyPrefix]
        private static void RandomSpawn_Randomize_Prefix(RandomSpawn __instance, Vector3 pos)
        {
            if (__instance == null)
            {
                return;
            }

            // An object whose name contains "Dverg" qualifies directly; otherwise a child
            // CreatureSpawner with a dvergr prefab, found even if inactive, makes it qualify.
            bool isDverg = __instance.gameObject.name.IndexOf("Dverg", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isDverg)
            {
                CreatureSpawner spawner = __instance.GetComponentInChildren<CreatureSpawner>(true);
                if (spawner != null && IsDvergrPrefab(spawner.m_creaturePrefab))
                {
                    isDverg = true;
                }
            }

            if (isDverg && IsInAshlands(pos))
            {
                // The multiplier is floored at 1, so the chance is never lowered, and the result
                // is capped at 100: 40 × 2 gives 80, while 60 × 2 gives 100 instead of 120. It
                // scales the chance first seen on this component, so a shared one rolled again
                // keeps 80 rather than compounding.
                int id = __instance.GetInstanceID();
                if (!OriginalRandomSpawnChances.TryGetValue(id, out float baseChance))
                {
                    baseChance = __instance.m_chanceToSpawn;
                    OriginalRandomSpawnChances[id] = baseChance;
                }
                __instance.m_chanceToSpawn = Mathf.Min(100f, baseChance * Mathf.Max(1f, SpawnRateMultiplier.Value));
            }
        }

        [HarmonyPatch(typeof(SpawnArea), "Awake")]
        [HarmonyPostfix]
        private static void SpawnArea_Awake_Postfix(SpawnArea __instance)
        {
            if (__instance == null || __instance.m_prefabs == null)
            {
                return;
            }

            // Only areas that contained Ashlands dvergr are added to the set, so other areas are
            // checked again on each Awake but are never changed.
            int instanceId = __instance.GetInstanceID();
            if (PatchedSpawnAreas.Contains(instanceId))
            {
                return;
            }

            bool containsAshlandsDvergr = false;
            // The running maximum starts at 1, so the weight for the added variety entries is
            // based on at least 1.
            float maxAshlandsWeight = 1.0f;

            foreach (var spawnData in __instance.m_prefabs)
            {
                if (spawnData == null)
                {
                    continue;
                }

                if (IsDvergrPrefab(spawnData.m_prefab))
                {
                    // An entry counts as Ashlands if its prefab name contains "Ashlands" or the
                    // area itself lies in the Ashlands.
                    bool isAshlands = spawnData.m_prefab.name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0 || IsInAshlands(__instance.transform.position);
                    if (isAshlands)
                    {
                        containsAshlandsDvergr = true;
                        spawnData.m_minLevel = Mathf.Max(spawnData.m_minLevel, MinLevel.Value);
                        spawnData.m_maxLevel = Mathf.Max(spawnData.m_maxLevel, MaxLevel.Value);
                        
                        // The weight multiplier is floored at 1, so an entry's weight is never
                        // reduced; for example, a weight of 2 with multiplier 1.5 becomes 3.
                        float weightMult = Mathf.Max(1.0f, SpawnRateMultiplier.Value);
                        spawnData.m_weight *= weightMult;
                        maxAshlandsWeight = Mathf.Max(maxAshlandsWeight, spawnData.m_weight);
                    }
                }
            }

            if (containsAshlandsDvergr)
            {
                PatchedSpawnAreas.Add(instanceId);

                float rateMult = Mathf.Max(0.1f, SpawnRateMultiplier.Value);
                __instance.m_levelupChance = Mathf.Max(__instance.m_levelupChance, LevelUpChance.Value);

                // Boost allowances and intervals
                __instance.m_spawnIntervalSec = Mathf.Max(1f, __instance.m_spawnIntervalSec / rateMult);
                // Both limits are rounded up, so 3 × 1.5 = 4.5 becomes 5, while a limit of 0 stays
                // 0.
                __instance.m_maxNear = Mathf.CeilToInt(__instance.m_maxNear * rateMult);
                __instance.m_maxTotal = Mathf.CeilToInt(__instance.m_maxTotal * rateMult);

                // Isolate individual Varieties (Fire, Ice, Support) into independent SpawnData entries
                float totalVarietyChance = Mathf.Clamp(VarietyDvergrSpawnChance.Value, 0f, 100f);
                var enabledVarieties = GetEnabledVarietyMagePrefabNames();
                if (totalVarietyChance > 0f && enabledVarieties.Count > 0 && ZNetScene.instance != null)
                {
                    // The chosen percentage of the heaviest Ashlands weight is split evenly among
                    // the enabled varieties, with a floor of 0.05; for example, a maximum weight
                    // of 2, a 30% chance and three varieties give 2 × 0.3 / 3 = 0.2 each.
                    float perPrefabWeight = Mathf.Max(0.05f, maxAshlandsWeight * (totalVarietyChance / 100f) / enabledVarieties.Count);
                    
                    foreach (var varietyName in enabledVarieties)
                    {
                        // Variety names that ZNetScene cannot resolve are skipped without adding
                        // an entry.
                        var varietyPrefab = ZNetScene.instance.GetPrefab(varietyName);
                        if (varietyPrefab != null)
                        {
                            // New entries get a minimum level of at least 1 and a maximum level
                            // that is never below the configured minimum.
                            __instance.m_prefabs.Add(new SpawnArea.SpawnData()
                            {
                                m_prefab = varietyPrefab,
                                m_weight = perPrefabWeight,
                                m_minLevel = Mathf.Max(1, MinLevel.Value),
                                m_maxLevel = Mathf.Max(MinLevel.Value, MaxLevel.Value)
                            });
                        }
                    }
                }
            }
        }
    }
}
