/*
 * Strengthens dwarf-type enemies through a component on each character. On start it may swap a
 * vanilla one for a rolled variant. Otherwise it rewrites the attacks of its inventory items,
 * mounts a replacement weapon model in its hands, adds star-level particle effects, retints its
 * materials and attaches a flickering point light. Start always tries the swap first and styles
 * only a character that stays; Update then re-applies the styling on four timed passes, flickers
 * the light and, on the owning client, heals a percentage of maximum health at a set interval.
 * ApplyCoolVisuals always runs the same order: combat inventory, the plugin's star setups, level
 * effects, then ApplyStyleToHierarchy, which places weapons and effects before tinting so the new
 * meshes are tinted too. Original material colours sit in static caches shared by every instance,
 * so repeated passes tint from the first colour seen instead of compounding.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AshlandsDvergrMod;

/// <summary>
/// Lives on one character; every instance field below belongs to that character, while the two
/// colour caches are static and shared across all characters.
/// </summary>
internal class AshlandsDvergrEnhancer : MonoBehaviour
{
    /// <summary>
    /// When set, TryReplaceWithVarietyDvergr leaves the character as it is, so a character made by
    /// a spawner is never swapped for a variant.
    /// </summary>
    internal bool WasSpawnedBySpawner;
    internal bool IsDeepNorth;

    private Character _character;
    private ZNetView _nview;

    /// <summary>
    /// Keyed by material instance ID and shared by every enhancer; holds the _Color a material had
    /// before its first tint so later passes multiply that value and not an already tinted one.
    /// Entries are added and never removed.
    /// </summary>
    private static readonly Dictionary<int, Color> OriginalMaterialColors    = new();
    /// <summary>
    /// Same rule for _EmissionColor: the first value read is kept, and weapon materials are set
    /// back to it on every styling pass.
    /// </summary>
    private static readonly Dictionary<int, Color> OriginalMaterialEmissions = new();

    /// <summary>
    /// Created lazily by ApplyStyleToHierarchy and handed to it by ref; Update only flickers it and
    /// switches it off when the character is dead or missing.
    /// </summary>
    private Light _auraLight;
    /// <summary>
    /// Base intensity from the last styling pass; Update multiplies it by a noise factor each
    /// frame, so the flicker always centres on the level's brightness.
    /// </summary>
    private float _baseLightIntensity = 1f;

    /// <summary>
    /// Seconds since the last heal tick; set back to zero, not reduced, so time past the interval
    /// is dropped.
    /// </summary>
    private float _healTimer;
    /// <summary>
    /// Never reset, so the pass intervals in Update act as elapsed times since updates began: 0.1,
    /// 0.4, 1.0 and 2.5 seconds.
    /// </summary>
    private float _visualVerifyTimer;
    /// <summary>
    /// Counts the follow-up styling passes; at 4 Update stops re-styling.
    /// </summary>
    private int _visualVerifyPasses;
    /// <summary>
    /// Random second coordinate for the Perlin sample, so enemies standing together flicker out of
    /// step.
    /// </summary>
    private float _noiseSeed;
    /// <summary>
    /// Renderer count and level from the last ApplyCoolVisuals; CheckEquipmentVisualsChanged
    /// re-styles when either one differs.
    /// </summary>
    private int _lastRendererCount;
    private int _lastAppliedLevel;

    /// <summary>
    /// Caches the components every later step needs and picks the flicker seed; either lookup may
    /// return null, and each method checks for that before use.
    /// </summary>
    private void Awake()
    {
        _character = GetComponent<Character>();
        _nview = GetComponent<ZNetView>();
        _noiseSeed = Random.Range(0f, 100f);

    }

    /// <summary>
    /// Start, unlike Awake, runs only after code that adds the component in the same frame has
    /// returned, so WasSpawnedBySpawner is read after any caller had the chance to set it.
    /// </summary>
    private void Start()
    {
        // Swap a vanilla Dvergr for a randomly rolled variety variant.
        if (TryReplaceWithVarietyDvergr())
            return; // This instance has been destroyed.

        // Reached only when no swap happened; a swapped character is already being removed and
        // gets no styling.
        ApplyCoolVisuals();
    }

    /// <summary>
    /// Returns true (and destroys this instance) when it successfully replaces itself with a
    /// variety Dvergr spawned from the rolled prefab.  Returns false when no swap is needed.
    /// </summary>
    private bool TryReplaceWithVarietyDvergr()
    {
        // Only the network owner of a valid object may swap it, so a single client decides for
        // everyone; spawner-made characters are left alone.
        if (_character == null || WasSpawnedBySpawner || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            return false;

        var objName   = gameObject.name ?? string.Empty;
        // Example: 'Dverger(Clone)' is a variety candidate, 'DvergerMage(Clone)' is not, and
        // 'DvergerAshlands(Clone)' counts as Ashlands. Deep-north and Ashlands names also start
        // with 'Dverger', so they are excluded from the candidate test explicitly.
        var isDeepNorth = objName.StartsWith("DvergerDeepNorth",  System.StringComparison.OrdinalIgnoreCase);
        var isAshlands  = objName.StartsWith("DvergerAshlands",   System.StringComparison.OrdinalIgnoreCase);
        var isVarietyCandidate = !isDeepNorth && !isAshlands
                                  && objName.StartsWith("Dverger", System.StringComparison.OrdinalIgnoreCase)
                                  && objName.IndexOf("Mage", System.StringComparison.OrdinalIgnoreCase) < 0;
        // Any other name, mages included, keeps its own prefab.
        if (!isDeepNorth && !isAshlands && !isVarietyCandidate)
            return false;

        var zdo = _nview.GetZDO();
        // The flag lives on the ZDO, so a character reloaded from the world is not rolled a second
        // time.
        if (zdo == null || zdo.GetBool("AshlandsDvergrMod_VarietyChecked", false))
            return false;

        // Set before the roll and before any failure below, so a declined or failed swap is never
        // retried for this object.
        zdo.Set("AshlandsDvergrMod_VarietyChecked", true);

        // Roll the variety prefab; keep this instance when the roll lands on its own prefab.
        string varietyPrefabName = isDeepNorth
            ? AshlandsDvergrPlugin.RollDeepNorthPrefabForSpawn()
            : AshlandsDvergrPlugin.RollVarietyPrefabForSpawn();
        // Only deep-north and Ashlands characters can keep themselves by rolling their own prefab;
        // a plain variety candidate is always replaced once the rolled prefab resolves.
        if ((isDeepNorth && string.Equals(varietyPrefabName, "DvergerDeepNorth", System.StringComparison.OrdinalIgnoreCase))
            || (isAshlands && string.Equals(varietyPrefabName, "DvergerAshlands", System.StringComparison.OrdinalIgnoreCase)))
            return false;

        // A name that resolves to no prefab keeps the original character.
        var varietyPrefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(varietyPrefabName);
        if (varietyPrefab == null)
        {
            return false;
        }

        // A level of 0 or below is treated as 1, so the replacement never starts under one star.
        int level = Mathf.Max(1, _character.GetLevel()); // Character.GetLevel() has no parameters in this Valheim version.

        // Copy the world position and rotation of this Dvergr
        var worldPosition = transform.position;
        var worldRotation = transform.rotation;

        // Static hand-offs that stay set only for the Instantiate call below, so components
        // starting inside that call can read them.
        AshlandsDvergrPlugin.PendingVarietySpawnLevel = level;

        // The finally block clears both flags even if Instantiate throws, so a later, unrelated
        // spawn never inherits this level or the deep-north marker.
        GameObject variety;
        if (isDeepNorth)
            AshlandsDvergrPlugin.InsideDeepNorthSpawn = true;

        try
        {
            variety = Instantiate(varietyPrefab, worldPosition, worldRotation);
        }
        finally
        {
            AshlandsDvergrPlugin.PendingVarietySpawnLevel = 0;
            if (isDeepNorth)
                AshlandsDvergrPlugin.InsideDeepNorthSpawn = false;
        }

        // A failed instantiation keeps the original alive, but VarietyChecked is already set, so
        // no retry follows.
        if (variety == null)
            return false;

        // Mark the spawned variant so it is not rolled again
        var nview = variety.GetComponent<ZNetView>();
        // Marked at once, so if TryReplaceWithVarietyDvergr runs on the new object it stops at the
        // VarietyChecked test. Every non-deep-north swap carries the Ashlands flag, replaced plain
        // candidates included.
        if (nview != null && nview.IsValid() && nview.GetZDO() != null)
        {
            var varietyZdo = nview.GetZDO();
            if (isDeepNorth)
                varietyZdo.Set("AshlandsDvergrMod_IsDeepNorth", true);
            else
                varietyZdo.Set("AshlandsDvergrMod_IsAshlands", true);
            varietyZdo.Set("AshlandsDvergrMod_VarietyChecked", true);
        }

        var varietyChar = variety.GetComponent<Character>();
        // Level is corrected only when it differs, e.g. a 3-star original whose replacement came
        // up as 1.
        if (varietyChar != null && varietyChar.GetLevel() != level)
            varietyChar.SetLevel(level);

        // The caller returns straight away, so no styling runs on the removed object.
        _nview.Destroy(); // Removes the old network object immediately
        return true;
    }

    /// <summary>
    /// Cheap change test: it re-styles only when the renderer count or the level differs from what
    /// the last ApplyCoolVisuals recorded. For example, an equipment change that adds or removes
    /// meshes triggers it.
    /// </summary>
    internal void CheckEquipmentVisualsChanged()
    {
        if (_character == null) return;

        // Inactive renderers are counted too, matching how ApplyStyleToHierarchy counts them, so
        // the two numbers compare like for like.
        var renderers = _character.GetComponentsInChildren<Renderer>(true);
        int currentLevel = Mathf.Max(1, _character.GetLevel()); // Character.GetLevel() has no parameters in this Valheim version.

        if (renderers.Length != _lastRendererCount || currentLevel != _lastAppliedLevel)
            ApplyCoolVisuals();
    }

    private void Update()
    {
        if (_character == null || _character.IsDead())
        {
            // The light is switched off but not destroyed. Verification passes and healing also
            // stop while the character is dead.
            if (_auraLight != null) _auraLight.enabled = false;
            return;
        }

        // Four follow-up passes pick up equipment or level changes that appear after Start. The
        // timer keeps running, so passes fire once elapsed time reaches 0.1, 0.4, 1.0 and 2.5
        // seconds, at most one per frame.
        if (_visualVerifyPasses < 4)
        {
            _visualVerifyTimer += Time.deltaTime;
            float interval = _visualVerifyPasses == 0 ? 0.1f : _visualVerifyPasses == 1 ? 0.4f : _visualVerifyPasses == 2 ? 1.0f : 2.5f;
            if (_visualVerifyTimer >= interval)
            {
                _visualVerifyPasses++;
                ApplyCoolVisuals();
            }
        }

        if (_auraLight != null && _auraLight.enabled)
        {
            // Perlin-noise flicker: smooth, non-repeating, feels like torchlight
            float noise = 0.85f + 0.30f * Mathf.PerlinNoise(Time.time * 3.5f, _noiseSeed);
            // Mathf.PerlinNoise gives roughly 0 to 1, so the factor stays near 0.85 to 1.15; with
            // a 3-star base of 0.45 the intensity moves between about 0.38 and 0.52.
            _auraLight.intensity = _baseLightIntensity * noise;
        }

        // Healing is done only by the owner of the network object, so the health change is made
        // once and not by every client.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

        var healPercent = AshlandsDvergrPlugin.PassiveHealPercentPerTick.Value;
        // A zero or negative percentage turns healing off entirely.
        if (healPercent <= 0f) return;

        // Intervals under one second are raised to one, so a setting of zero cannot heal every
        // frame.
        var healInterval = Mathf.Max(1f, AshlandsDvergrPlugin.PassiveHealIntervalSeconds.Value);

        _healTimer += Time.deltaTime;
        if (_healTimer < healInterval) return;
        // Set back to zero instead of reduced, so a long frame never produces a catch-up heal.
        _healTimer = 0f;

        float health    = _character.GetHealth();
        float maxHealth = _character.GetMaxHealth();
        // Example: maxHealth 1200 at 2% heals 24 per tick; characters at zero or full health are
        // skipped.
        if (health > 0f && health < maxHealth)
        {
            float heal = maxHealth * (healPercent / 100f);
            _character.Heal(heal, false);
        }
    }
    /// <summary>Rewrites the attacks of the Dvergr's inventory items to match its Ashlands or Deep North weapon.</summary>
    internal static void ConfigureAshlandsCombatInventory(Humanoid hum)
    {
        // Returns without change when there is no humanoid, no inventory or no items.
        if (hum == null)
            return;
        var inv = hum.GetInventory();
        if (inv == null)
            return;

        var allItems = inv.GetAllItems();
        if (allItems == null || allItems.Count == 0)
            return;

        var objName = hum.gameObject.name ?? string.Empty;

        var isDeepNorth = AshlandsDvergrPlugin.IsDeepNorthDvergr(hum);
        var isMage = AshlandsDvergrPlugin.IsDvergrMageName(objName);
        var isSupportMage = AshlandsDvergrPlugin.IsDvergrSupportMageName(objName);
        // Deep-north characters take one of two branches below and always return before the
        // Ashlands path; the blood-weapon option only chooses their 3-star crossbow.
        if (isDeepNorth)
        {
            int deepLevel = Mathf.Max(1, hum.GetLevel());
            if (isMage)
            {
                // Heal items are removed at every level, and buff items too from 3 stars on.
                // Matches are collected first so the inventory list is not changed while it is
                // being walked.
                var removableMageItems = new List<ItemDrop.ItemData>();
                for (int i = 0; i < allItems.Count; i++)
                {
                    var itemDataMage = allItems[i];
                    var itemName = itemDataMage?.m_dropPrefab != null ? itemDataMage.m_dropPrefab.name : (itemDataMage?.m_shared?.m_name ?? string.Empty);
                    if (itemName.IndexOf("_heal", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || (deepLevel >= 3 && (itemName.IndexOf("Support_buff", System.StringComparison.OrdinalIgnoreCase) >= 0
                            || itemName.IndexOf("_buff", System.StringComparison.OrdinalIgnoreCase) >= 0)))
                        removableMageItems.Add(itemDataMage);
                }
                foreach (var item in removableMageItems)
                    inv.RemoveItem(item);

                // Each staff is resolved only at the levels that use it: shield below 3, frost
                // orbs at exactly 2, thunder at 3 and up. At 1 star a Mistile item therefore keeps
                // its own attack.
                var shieldPrefab   = deepLevel < 3 ? AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId("StaffShield")?.GetComponent<ItemDrop>() : null;
                var frostOrbsPrefab = deepLevel == 2 ? AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId("StaffFrostOrbs")?.GetComponent<ItemDrop>() : null;
                var thunderOrbPrefab = deepLevel >= 3 ? AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId("StaffThunderBlood")?.GetComponent<ItemDrop>() : null;
                var shieldShared   = shieldPrefab?.m_itemData?.m_shared;
                var frostOrbsShared = frostOrbsPrefab?.m_itemData?.m_shared;
                var thunderOrbShared = thunderOrbPrefab?.m_itemData?.m_shared;

                // Read again because the removals changed the inventory.
                allItems = inv.GetAllItems();
                for (int i = 0; i < allItems.Count; i++)
                {
                    var itemDataMage = allItems[i];
                    if (itemDataMage?.m_shared?.m_attack == null)
                        continue;

                    var itemName = (itemDataMage.m_dropPrefab != null ? itemDataMage.m_dropPrefab.name : itemDataMage.m_shared.m_name) ?? string.Empty;
                    // Below 3 stars the remaining buff items become a shield cast that uses the
                    // staff's projectile, status effect and effects.
                    if (deepLevel < 3 && shieldShared?.m_attack != null)
                    {
                        if (itemName.IndexOf("Support_buff", System.StringComparison.OrdinalIgnoreCase) >= 0
                            || itemName.IndexOf("_buff", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Each rewrite clones the item's shared data and its attack, then
                            // edits only the copies.
                            var clone = ShallowCloneSharedData(itemDataMage.m_shared);
                            var attack = clone.m_attack.Clone();
                            if (shieldShared.m_attack.m_attackProjectile != null)
                                attack.m_attackProjectile = shieldShared.m_attack.m_attackProjectile;
                            attack.m_attackAnimation = "attack_protect";
                            // Eitr, health and stamina costs are zeroed, so the character never
                            // pays any resource for the rewritten attack.
                            attack.m_attackEitr = 0f;
                            attack.m_attackHealth = 0f;
                            attack.m_attackHealthPercentage = 0f;
                            attack.m_attackStamina = 0f;
                            clone.m_attack = attack;
                            if (shieldShared.m_attackStatusEffect != null)
                                clone.m_attackStatusEffect = shieldShared.m_attackStatusEffect;
                            // Effects are taken from the staff only when it lists effect prefabs,
                            // so an empty effect list never replaces a working one.
                            if (shieldShared.m_startEffect?.m_effectPrefabs != null && shieldShared.m_startEffect.m_effectPrefabs.Length > 0)
                                clone.m_startEffect = shieldShared.m_startEffect;
                            if (shieldShared.m_triggerEffect?.m_effectPrefabs != null && shieldShared.m_triggerEffect.m_effectPrefabs.Length > 0)
                                clone.m_triggerEffect = shieldShared.m_triggerEffect;
                            clone.m_aiAttackRange = 15f;
                            clone.m_aiAttackInterval = 20f;
                            clone.m_aiPrioritized = true;
                            itemDataMage.m_shared = clone;
                            continue;
                        }
                    }

                    // At exactly 2 stars, Mistile items fire frost orbs with at least one
                    // projectile. Damage is the frost staff's base damage with no quality step.
                    if (deepLevel == 2 && frostOrbsShared?.m_attack != null && itemName.IndexOf("Mistile", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var clone = ShallowCloneSharedData(itemDataMage.m_shared);
                        var attack = clone.m_attack.Clone();
                        if (frostOrbsShared.m_attack.m_attackProjectile != null)
                            attack.m_attackProjectile = frostOrbsShared.m_attack.m_attackProjectile;
                        attack.m_attackAnimation = "attack_heal";
                        attack.m_projectiles = Mathf.Max(1, frostOrbsShared.m_attack.m_projectiles);
                        attack.m_burstInterval = frostOrbsShared.m_attack.m_burstInterval;
                        attack.m_projectileAccuracy = frostOrbsShared.m_attack.m_projectileAccuracy;
                        attack.m_projectileAccuracyMin = frostOrbsShared.m_attack.m_projectileAccuracyMin;
                        attack.m_projectileVel = frostOrbsShared.m_attack.m_projectileVel;
                        attack.m_projectileVelMin = frostOrbsShared.m_attack.m_projectileVelMin;
                        attack.m_attackEitr = 0f;
                        attack.m_attackHealth = 0f;
                        attack.m_attackHealthPercentage = 0f;
                        attack.m_attackStamina = 0f;
                        clone.m_attack = attack;
                        clone.m_damages = frostOrbsShared.m_damages;
                        if (frostOrbsShared.m_attackStatusEffect != null)
                            clone.m_attackStatusEffect = frostOrbsShared.m_attackStatusEffect;
                        if (frostOrbsShared.m_startEffect?.m_effectPrefabs != null && frostOrbsShared.m_startEffect.m_effectPrefabs.Length > 0)
                            clone.m_startEffect = frostOrbsShared.m_startEffect;
                        if (frostOrbsShared.m_triggerEffect?.m_effectPrefabs != null && frostOrbsShared.m_triggerEffect.m_effectPrefabs.Length > 0)
                            clone.m_triggerEffect = frostOrbsShared.m_triggerEffect;
                        clone.m_aiAttackRange = 16f;
                        clone.m_aiAttackInterval = 20f;
                        clone.m_aiPrioritized = false;
                        clone.m_aiAttackMaxAngle = 35f;
                        itemDataMage.m_shared = clone;
                        continue;
                    }

                    // From 3 stars, the same Mistile items fire the thunder staff's projectiles
                    // with its quality-2 damage. The item's own status effect is kept.
                    if (thunderOrbShared?.m_attack != null && itemName.IndexOf("Mistile", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var clone = ShallowCloneSharedData(itemDataMage.m_shared);
                        var attack = clone.m_attack.Clone();
                        if (thunderOrbShared.m_attack.m_attackProjectile != null)
                            attack.m_attackProjectile = thunderOrbShared.m_attack.m_attackProjectile;
                        attack.m_attackAnimation = "attack_protect";
                        attack.m_projectiles = Mathf.Max(1, thunderOrbShared.m_attack.m_projectiles);
                        attack.m_burstInterval = thunderOrbShared.m_attack.m_burstInterval;
                        attack.m_projectileAccuracy = thunderOrbShared.m_attack.m_projectileAccuracy;
                        attack.m_projectileAccuracyMin = thunderOrbShared.m_attack.m_projectileAccuracyMin;
                        attack.m_projectileVel = thunderOrbShared.m_attack.m_projectileVel;
                        attack.m_projectileVelMin = thunderOrbShared.m_attack.m_projectileVelMin;
                        attack.m_attackEitr = 0f;
                        attack.m_attackHealth = 0f;
                        attack.m_attackHealthPercentage = 0f;
                        attack.m_attackStamina = 0f;
                        clone.m_attack = attack;
                        // Quality 2 adds one step of the staff's per-level damage to its base
                        // damage.
                        clone.m_damages = GetWeaponDamageAtQuality(thunderOrbShared, 2);
                        if (thunderOrbShared.m_startEffect?.m_effectPrefabs != null && thunderOrbShared.m_startEffect.m_effectPrefabs.Length > 0)
                            clone.m_startEffect = thunderOrbShared.m_startEffect;
                        if (thunderOrbShared.m_triggerEffect?.m_effectPrefabs != null && thunderOrbShared.m_triggerEffect.m_effectPrefabs.Length > 0)
                            clone.m_triggerEffect = thunderOrbShared.m_triggerEffect;
                        clone.m_aiAttackRange = 20f;
                        clone.m_aiAttackInterval = 8f;
                        clone.m_aiPrioritized = true;
                        clone.m_aiAttackMaxAngle = 35f;
                        itemDataMage.m_shared = clone;
                    }
                }
                // Mages never reach the crossbow branch.
                return;
            }

            // Deep-north non-mages use the gold crossbow, or its blood-lightning form at 3 stars
            // when blood weapons are enabled.
            var deepSharedName = (deepLevel >= 3 && AshlandsDvergrPlugin.UseAshlandsBloodWeapons.Value)
                ? "CrossbowGold_BloodLightning"
                : "CrossbowGold";
            var deepPrefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(deepSharedName)?.GetComponent<ItemDrop>();
            var deepShared = deepPrefab?.m_itemData?.m_shared;
            if (deepShared != null)
            {
                for (int i = 0; i < allItems.Count; i++)
                {
                    var itemDataDeep = allItems[i];
                    if (itemDataDeep?.m_shared?.m_attack == null)
                        continue;

                    var itemName = itemDataDeep.m_dropPrefab != null ? itemDataDeep.m_dropPrefab.name : (itemDataDeep.m_shared.m_name ?? string.Empty);
                    // Only the shooting attack is changed; other items keep their data.
                    if (itemName.IndexOf("Arbalest_shoot", System.StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var clone = ShallowCloneSharedData(itemDataDeep.m_shared);
                    var attack = clone.m_attack.Clone();
                    // Eitr and health costs are zeroed; the item's stamina cost is left as it was.
                    attack.m_attackEitr = 0f;
                    attack.m_attackHealth = 0f;
                    attack.m_attackHealthPercentage = 0f;
                    clone.m_attack = attack;

                    // Example: at 3 stars quality 2 adds one per-level step. Pierce is raised to
                    // the crossbow's value but never lowered, and lightning is touched only when
                    // the crossbow deals any.
                    int deepQuality = deepLevel >= 3 ? 2 : 1;
                    var crossbowDamages = GetWeaponDamageAtQuality(deepShared, deepQuality);
                    clone.m_damages.m_pierce = Mathf.Max(clone.m_damages.m_pierce, crossbowDamages.m_pierce);
                    if (crossbowDamages.m_lightning > 0f)
                        clone.m_damages.m_lightning = Mathf.Max(clone.m_damages.m_lightning, crossbowDamages.m_lightning);

                    if (deepShared.m_startEffect?.m_effectPrefabs != null && deepShared.m_startEffect.m_effectPrefabs.Length > 0)
                        clone.m_startEffect = deepShared.m_startEffect;
                    if (deepShared.m_triggerEffect?.m_effectPrefabs != null && deepShared.m_triggerEffect.m_effectPrefabs.Length > 0)
                        clone.m_triggerEffect = deepShared.m_triggerEffect;
                    itemDataDeep.m_shared = clone;
                }
            }
            return;
        }

        // Ashlands path: blood weapons apply at 3 stars, or at any level for mages that are not
        // support mages; support mages always return here.
        var level = Mathf.Max(1, hum.GetLevel()); // Character.GetLevel() has no parameters in this Valheim version.
        var applyBloodWeapon = AshlandsDvergrPlugin.UseAshlandsBloodWeapons.Value && (level >= 3 || (isMage && !isSupportMage));
        if (!applyBloodWeapon || isSupportMage)
            return;

        var weaponPrefabName = isDeepNorth
            ? (isMage ? "StaffShield" : "CrossbowGold")
            : AshlandsDvergrPlugin.GetEquivalentBloodWeaponPrefabName(objName);
        // The mapped weapon name selects which branch below applies; a name none of the branches
        // handles changes no item.
        var prefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(weaponPrefabName);
        var itemPrefab = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (itemPrefab == null || itemPrefab.m_itemData == null || itemPrefab.m_itemData.m_shared == null)
            return;

        var shared = itemPrefab.m_itemData.m_shared;
        // Quality 2 at 3 stars and up, 1 below; e.g. a 1-star mage gets the staff's base damage.
        var weaponQuality = level >= 3 ? 2 : 1;
        var damages = GetWeaponDamageAtQuality(shared, weaponQuality);
        var weaponAttack = shared.m_attack;
        if (weaponAttack == null)
            return;

        // ApplyCoolVisuals runs this on every styling pass. Each branch writes fixed values or
        // takes a maximum, so running it again at the same level gives the same result.
        for (int i = 0; i < allItems.Count; i++)
        {
            var itemData = allItems[i];
            if (itemData == null || itemData.m_shared == null || itemData.m_shared.m_attack == null)
                continue;

            string itemName = itemData.m_dropPrefab != null
                ? itemData.m_dropPrefab.name
                : itemData.m_shared.m_name;
            // Items with neither a drop prefab name nor a shared name are skipped.
            if (string.IsNullOrEmpty(itemName))
                continue;

            // Cluster-bomb staff: fireball and clusterbomb attacks take the staff's projectile,
            // aim and speed, and their fire damage has a floor of 130.
            if (string.Equals(weaponPrefabName, "StaffClusterbomb", System.StringComparison.OrdinalIgnoreCase) &&
                (itemName.IndexOf("fireball", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 itemName.IndexOf("clusterbomb", System.StringComparison.OrdinalIgnoreCase) >= 0))
            {
                var clone = ShallowCloneSharedData(itemData.m_shared);
                var attack = clone.m_attack.Clone();
                if (shared.m_attack.m_attackProjectile != null)
                    attack.m_attackProjectile = shared.m_attack.m_attackProjectile;
                attack.m_projectiles = Mathf.Max(1, shared.m_attack.m_projectiles);
                attack.m_burstInterval = shared.m_attack.m_burstInterval;
                attack.m_projectileAccuracy = shared.m_attack.m_projectileAccuracy;
                attack.m_projectileAccuracyMin = shared.m_attack.m_projectileAccuracyMin;
                attack.m_useCharacterFacing = shared.m_attack.m_useCharacterFacing;
                attack.m_useCharacterFacingYAim = shared.m_attack.m_useCharacterFacingYAim;
                attack.m_launchAngle = shared.m_attack.m_launchAngle;
                attack.m_projectileVel = shared.m_attack.m_projectileVel;
                attack.m_projectileVelMin = shared.m_attack.m_projectileVelMin;
                attack.m_attackEitr = 0f;
                attack.m_attackHealth = 0f;
                attack.m_attackHealthPercentage = 0f;
                attack.m_attackStamina = 0f;
                clone.m_attack = attack;
                clone.m_damages = damages;
                if (clone.m_damages.m_fire < 130f)
                    clone.m_damages.m_fire = 130f;
                if (shared.m_startEffect != null && shared.m_startEffect.m_effectPrefabs != null && shared.m_startEffect.m_effectPrefabs.Length > 0)
                    clone.m_startEffect = shared.m_startEffect;
                if (shared.m_triggerEffect != null && shared.m_triggerEffect.m_effectPrefabs != null && shared.m_triggerEffect.m_effectPrefabs.Length > 0)
                    clone.m_triggerEffect = shared.m_triggerEffect;
                // Range is at least 16. Clusterbomb items wait 18 seconds between uses and
                // fireballs 5.
                clone.m_aiAttackRange = Mathf.Max(16f, clone.m_aiAttackRange);
                clone.m_aiAttackInterval = itemName.IndexOf("clusterbomb", System.StringComparison.OrdinalIgnoreCase) >= 0 ? 18f : 5f;
                itemData.m_shared = clone;
            }
            else if (string.Equals(weaponPrefabName, "StaffLightning", System.StringComparison.OrdinalIgnoreCase) &&
                     itemName.IndexOf("icebolt", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var clone = ShallowCloneSharedData(itemData.m_shared);
                var attack = clone.m_attack.Clone();
                if (shared.m_attack.m_attackProjectile != null)
                    attack.m_attackProjectile = shared.m_attack.m_attackProjectile;
                attack.m_projectiles = Mathf.Max(1, shared.m_attack.m_projectiles);
                attack.m_burstInterval = shared.m_attack.m_burstInterval;
                attack.m_projectileAccuracy = shared.m_attack.m_projectileAccuracy;
                attack.m_projectileAccuracyMin = shared.m_attack.m_projectileAccuracyMin;
                attack.m_projectileVel = shared.m_attack.m_projectileVel;
                attack.m_projectileVelMin = shared.m_attack.m_projectileVelMin;
                attack.m_attackEitr = 0f;
                attack.m_attackHealth = 0f;
                attack.m_attackHealthPercentage = 0f;
                attack.m_attackStamina = 0f;
                clone.m_attack = attack;
                clone.m_damages = damages;
                if (shared.m_startEffect != null && shared.m_startEffect.m_effectPrefabs != null && shared.m_startEffect.m_effectPrefabs.Length > 0)
                    clone.m_startEffect = shared.m_startEffect;
                if (shared.m_triggerEffect != null && shared.m_triggerEffect.m_effectPrefabs != null && shared.m_triggerEffect.m_effectPrefabs.Length > 0)
                    clone.m_triggerEffect = shared.m_triggerEffect;
                clone.m_aiAttackRange = 15f;
                clone.m_aiAttackInterval = 5f;
                itemData.m_shared = clone;
            }
            else if (string.Equals(weaponPrefabName, "StaffIceShards", System.StringComparison.OrdinalIgnoreCase) &&
                     itemName.IndexOf("Mistile", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var clone = ShallowCloneSharedData(itemData.m_shared);
                var attack = clone.m_attack.Clone();
                if (shared.m_attack.m_attackProjectile != null)
                    attack.m_attackProjectile = shared.m_attack.m_attackProjectile;
                attack.m_attackAnimation = "attack_cast";
                attack.m_projectiles = 3;
                attack.m_burstInterval = 0.18f;
                attack.m_projectileAccuracy = shared.m_attack.m_projectileAccuracy;
                attack.m_projectileAccuracyMin = shared.m_attack.m_projectileAccuracyMin;
                attack.m_projectileVel = shared.m_attack.m_projectileVel;
                attack.m_projectileVelMin = shared.m_attack.m_projectileVelMin;
                attack.m_attackEitr = 0f;
                attack.m_attackHealth = 0f;
                attack.m_attackHealthPercentage = 0f;
                attack.m_attackStamina = 0f;
                clone.m_attack = attack;
                clone.m_damages = damages;
                if (clone.m_damages.m_frost < 65f)
                    clone.m_damages.m_frost = 65f;
                if (shared.m_startEffect != null && shared.m_startEffect.m_effectPrefabs != null && shared.m_startEffect.m_effectPrefabs.Length > 0)
                    clone.m_startEffect = shared.m_startEffect;
                if (shared.m_triggerEffect != null && shared.m_triggerEffect.m_effectPrefabs != null && shared.m_triggerEffect.m_effectPrefabs.Length > 0)
                    clone.m_triggerEffect = shared.m_triggerEffect;
                clone.m_aiAttackRange = 16f;
                clone.m_aiAttackInterval = 4.5f;
                clone.m_aiAttackMaxAngle = 25f;
                itemData.m_shared = clone;
            }
            else if (string.Equals(weaponPrefabName, "CrossbowRipperBlood", System.StringComparison.OrdinalIgnoreCase) &&
                     itemName.IndexOf("Arbalest_shoot", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var clone = ShallowCloneSharedData(itemData.m_shared);
                var attack = clone.m_attack.Clone();
                attack.m_attackEitr = 0f;
                attack.m_attackHealth = 0f;
                attack.m_attackHealthPercentage = 0f;
                clone.m_attack = attack;
                clone.m_damages.m_pierce = Mathf.Max(clone.m_damages.m_pierce, damages.m_pierce);
                if (shared.m_startEffect != null && shared.m_startEffect.m_effectPrefabs != null && shared.m_startEffect.m_effectPrefabs.Length > 0)
                    clone.m_startEffect = shared.m_startEffect;
                if (shared.m_triggerEffect != null && shared.m_triggerEffect.m_effectPrefabs != null && shared.m_triggerEffect.m_effectPrefabs.Length > 0)
                    clone.m_triggerEffect = shared.m_triggerEffect;
                itemData.m_shared = clone;
            }
        }
    }

    /// <summary>
    /// Adds one step of per-level damage for each quality above 1. Quality 1 returns the base
    /// damages, quality 2 returns base plus m_damagesPerLevel once, and 0 or below also returns the
    /// base.
    /// </summary>
    private static HitData.DamageTypes GetWeaponDamageAtQuality(ItemDrop.ItemData.SharedData shared, int quality)
    {
        var damages = shared.m_damages;
        for (int i = 1; i < quality; i++)
            damages.Add(shared.m_damagesPerLevel, 1);
        return damages;
    }

    /// <summary>Shallow-clones via MemberwiseClone so each item gets its own shared data
    /// (own m_attack slot, m_damages, etc.), leaving other Dvergrs in the world that share
    /// the same prefab untouched.</summary>
    private static ItemDrop.ItemData.SharedData ShallowCloneSharedData(ItemDrop.ItemData.SharedData shared)
    {
        // MemberwiseClone is protected on object, hence the reflection call. When it is not found
        // the same instance is returned, and callers then edit the original.
        var method = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        return method != null ? (ItemDrop.ItemData.SharedData)method.Invoke(shared, null) : shared;
    }

    /// <summary>
    /// Runs every styling step in order and records level and renderer count for
    /// CheckEquipmentVisualsChanged. It is called from Start, from each verification pass and on
    /// detected changes.
    /// </summary>
    internal void ApplyCoolVisuals(bool fromLevelEffects = false)
    {
        if (_character == null) return;

        // Characters that are not humanoids have no inventory to rewrite and go straight to the
        // visuals.
        if (_character is Humanoid hum)
            ConfigureAshlandsCombatInventory(hum);

        AshlandsDvergrPlugin.EnsureVisualStarSetups(_character);

        var levelForFx = Mathf.Max(1, _character.GetLevel()); // Character.GetLevel() has no parameters in this Valheim version.
        // Stored before styling, so CheckEquipmentVisualsChanged compares against the level
        // actually applied.
        _lastAppliedLevel = levelForFx;

        // When called from the level effects setup, the level visualization is already being applied.
        if (!fromLevelEffects)
        {
            var levelEffectsComp = _character.GetComponentInChildren<LevelEffects>();
            if (levelEffectsComp != null)
                levelEffectsComp.SetupLevelVisualization(levelForFx);
        }

        // The returned renderer count becomes the baseline for change detection. The aura light is
        // created or reused through the ref field, and its base intensity is written back for
        // Update's flicker.
        _lastRendererCount = ApplyStyleToHierarchy(_character.transform, levelForFx, ref _auraLight, out _baseLightIntensity);
    }

    /// <summary>
    /// Three tests run in order, and passing any one makes the renderer count as a weapon: ancestry
    /// under a VisEquipment slot, weapon words in the renderer or material name, or a weapon-like
    /// name on any ancestor.
    /// </summary>
    private static bool IsWeaponRenderer(Renderer r, Material m, VisEquipment visEq)
    {
        if (r == null) return false;

        // Method 1: match the renderer's transform ancestry under known VisEquipment bone slots.
        // This is robust against material-name variation between prefab styles.
        if (visEq != null)
        {
            var t = r.transform;
            if ((visEq.m_rightHand != null && t.IsChildOf(visEq.m_rightHand)) ||
                (visEq.m_leftHand != null && t.IsChildOf(visEq.m_leftHand)) ||
                (visEq.m_backMelee != null && t.IsChildOf(visEq.m_backMelee)) ||
                (visEq.m_backBow != null && t.IsChildOf(visEq.m_backBow)) ||
                (visEq.m_backTool != null && t.IsChildOf(visEq.m_backTool)) ||
                (visEq.m_backAtgeir != null && t.IsChildOf(visEq.m_backAtgeir)))
            {
                return true;
            }
        }

        // Method 2: name-based heuristics
        string rName = r.name ?? string.Empty;
        // Names are compared as case-insensitive substrings, so any renderer or material whose
        // name contains 'Staff' counts.
        string mName = m != null ? m.name ?? string.Empty : string.Empty;

        if (rName.IndexOf("Arbalest", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            rName.IndexOf("Staff", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            rName.IndexOf("Crossbow", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            mName.IndexOf("Arbalest", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            mName.IndexOf("Staff", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            mName.IndexOf("Crossbow", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        // Method 3: ancestor name matching
        var tr = r.transform;
        // Walks every parent up to the top of the hierarchy. 'Hand' matches hand bones and
        // anything under them, and the mounted weapon is caught by its own name.
        while (tr != null)
        {
            string pName = tr.name ?? string.Empty;
            if (pName.IndexOf("Hand", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                pName.IndexOf("BackBow", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                pName.IndexOf("BackMelee", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                pName.IndexOf("BackTool", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                pName.IndexOf("attach_Dverger", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                pName.IndexOf("AshlandsDvergr_BloodWeapon", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            tr = tr.parent;
        }

        return false;
    }

    /// <summary>
    /// Looks up a bone by exact, case-insensitive name. The body mesh's bone array is searched
    /// first, then every transform under root, inactive ones included. The outer loop walks the
    /// bones, so the first matching bone in that list wins, not the first name given; returns null
    /// when nothing matches.
    /// </summary>
    private static Transform FindBone(Transform root, VisEquipment visEq, params string[] names)
    {
        // First try the body SkinnedMeshRenderer's bone array (most reliable for Valheim characters)
        SkinnedMeshRenderer body = visEq != null && visEq.m_bodyModel != null ? visEq.m_bodyModel : null;
        // Without a VisEquipment body model, the first skinned mesh whose name contains 'Body' is
        // used.
        if (body == null)
        {
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr != null && smr.name.IndexOf("Body", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    body = smr;
                    break;
                }
            }
        }

        if (body != null && body.bones != null)
        {
            foreach (var b in body.bones)
            {
                if (b == null) continue;
                foreach (var n in names)
                {
                    if (string.Equals(b.name, n, System.StringComparison.OrdinalIgnoreCase))
                        return b;
                }
            }
        }

        // Fallback: search all transforms in the hierarchy
        var transforms = root.GetComponentsInChildren<Transform>(true);
        foreach (var t in transforms)
        {
            foreach (var n in names)
            {
                if (string.Equals(t.name, n, System.StringComparison.OrdinalIgnoreCase))
                    return t;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps the right hand showing either the mounted replacement weapon or the character's own
    /// hand items, never both; for deep-north mages it also handles a left-hand staff. The mounted
    /// weapon carries a marker child naming its prefab, so a later pass reuses it while the wanted
    /// prefab is unchanged and rebuilds it otherwise.
    /// </summary>
    private static void EnsureBloodWeaponVisual(Transform root, VisEquipment visEq, int level)
    {
        // The character may sit above or below root. Without one, the deep-north test falls back
        // to the flag set during a deep-north swap or to the object's name.
        var character = root.GetComponentInParent<Character>() ?? root.GetComponentInChildren<Character>();
        var objName = character != null ? character.gameObject.name : root.name;

        var isDeepNorth = character != null
            ? AshlandsDvergrPlugin.IsDeepNorthDvergr(character)
            : (AshlandsDvergrPlugin.InsideDeepNorthSpawn || objName.IndexOf("DeepNorth", System.StringComparison.OrdinalIgnoreCase) >= 0);
        var isMage = AshlandsDvergrPlugin.IsDvergrMageName(objName);
        var isSupportMage = AshlandsDvergrPlugin.IsDvergrSupportMageName(objName);

        // Deep-north characters always show a weapon; others follow the same rule as the inventory
        // rewrite, so the model matches the rewritten attacks.
        var shouldShowWeapon = isDeepNorth
            || (AshlandsDvergrPlugin.UseAshlandsBloodWeapons.Value && (level >= 3 || (isMage && !isSupportMage)));

        var rightHand = visEq != null && visEq.m_rightHand != null
            ? visEq.m_rightHand
            : FindBone(root, visEq, "r.hand", "RightHand_Attach", "RightHand");
        // Without a right-hand bone nothing is shown or hidden.
        if (rightHand == null)
        {
            return;
        }

        var existing = rightHand.Find("AshlandsDvergr_BloodWeapon");
        // Hidden case: the mounted weapon is deactivated, not destroyed, and the original hand
        // items are switched back on.
        if (!shouldShowWeapon || (!isDeepNorth && isSupportMage))
        {
            if (existing != null)
            {
                existing.gameObject.SetActive(false);
            }

            for (int i = 0; i < rightHand.childCount; i++)
            {
                var child = rightHand.GetChild(i);
                if (child == existing || child.name.IndexOf("AshlandsDvergr_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                child.gameObject.SetActive(true);
                foreach (var renderer in child.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers named 'Cube' are left in whatever state they are in.
                    if (renderer.name != "Cube")
                        renderer.enabled = true;
                }
            }
            return;
        }

        // Shown case: every other child of the hand is hidden along with its renderers, except
        // objects whose names contain 'AshlandsDvergr_'. Only the mounted weapon stays visible.
        for (int i = 0; i < rightHand.childCount; i++)
        {
            var child = rightHand.GetChild(i);
            if (child == existing || child.name.IndexOf("AshlandsDvergr_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                continue;

            foreach (var renderer in child.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            child.gameObject.SetActive(false);
        }

        // Example: a 3-star deep-north mage gets StaffThunderBlood and a 2-star one StaffShield; a
        // 3-star deep-north crossbowman gets the blood-lightning crossbow only when blood weapons
        // are enabled.
        var weaponPrefabName = isDeepNorth
            ? (isMage ? (level >= 3 ? "StaffThunderBlood" : "StaffShield") : (level >= 3 && AshlandsDvergrPlugin.UseAshlandsBloodWeapons.Value ? "CrossbowGold_BloodLightning" : "CrossbowGold"))
            : AshlandsDvergrPlugin.GetEquivalentBloodWeaponPrefabName(objName);

        if (isDeepNorth && isMage)
        {
            // The left-hand frost orbs staff is only shown at 2★.
            var leftHandDeep = (visEq != null && visEq.m_leftHand != null)
                ? visEq.m_leftHand
                : FindBone(root, visEq, "l.hand", "LeftHand_Attach", "LeftHand");
            // Only toggles a left staff that already exists; creating one happens further down.
            var leftExistingDeep = leftHandDeep != null ? leftHandDeep.Find("AshlandsDvergr_LeftWeapon") : null;

            if (level != 2 && leftExistingDeep != null)
                leftExistingDeep.gameObject.SetActive(false);
            else if (level == 2 && leftExistingDeep != null)
                leftExistingDeep.gameObject.SetActive(true);
        }

        // The existing weapon is reused when its marker matches. Otherwise DestroyImmediate
        // removes it at once, because a deferred Destroy would leave it findable under the hand
        // for the rest of this frame.
        if (existing != null)
        {
            if (existing.Find("__tag_" + weaponPrefabName) != null)
            {
                existing.gameObject.SetActive(true);
                return;
            }
            UnityEngine.Object.DestroyImmediate(existing.gameObject);
        }

        // A missing prefab is logged, and the hand stays empty because its own items were hidden
        // above.
        var weaponPrefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(weaponPrefabName);
        if (weaponPrefab == null)
        {
            AshlandsDvergrPlugin.Log.LogError($"[EnsureBloodWeaponVisual] Failed to resolve weaponPrefab '{weaponPrefabName}' for character '{objName}'");
            return;
        }

        // Search for the 'attach' transform
        var weaponAttach = weaponPrefab.transform.Find("attach") ?? weaponPrefab.transform.Find("attach_r.hand");
        if (weaponAttach == null)
        {
            var allTransforms = weaponPrefab.GetComponentsInChildren<Transform>(true);
            foreach (var t in allTransforms)
            {
                if (t.name.IndexOf("attach", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    weaponAttach = t;
                    break;
                }
            }
        }

        if (weaponAttach == null)
        {
            var names = new List<string>();
            foreach (var t in weaponPrefab.GetComponentsInChildren<Transform>(true))
                names.Add(t.name);
            // Every child name is listed in the error to show which transforms the prefab has.
            AshlandsDvergrPlugin.Log.LogError($"[EnsureBloodWeaponVisual] No attach transform on '{weaponPrefab.name}', children=[{string.Join(", ", names)}]");
            return;
        }

        AshlandsDvergrPlugin.Log.LogInfo($"[EnsureBloodWeaponVisual] Equipping '{weaponPrefab.name}' via attach '{weaponAttach.name}' to '{rightHand.name}' on '{objName}'");

        // Created at the hand's pose, then parented with world position kept, so the local scale
        // read below is the copy's size relative to the hand.
        var weaponInstance = UnityEngine.Object.Instantiate(weaponAttach.gameObject, rightHand.position, rightHand.rotation);
        weaponInstance.name = "AshlandsDvergr_BloodWeapon";

        // Mark with a marker child so the existing-weapon check knows which prefab is equipped
        var marker = new GameObject("__tag_" + weaponPrefabName);
        marker.transform.SetParent(weaponInstance.transform, false);

        weaponInstance.transform.SetParent(rightHand, true);

        // Per-weapon in-hand pose, scaled by the attach transform's own scale.
        var scale = weaponInstance.transform.localScale.x;
        if (string.Equals(weaponPrefabName, "CrossbowRipperBlood", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(weaponPrefabName, "CrossbowGold", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(weaponPrefabName, "CrossbowGold_BloodLightning", System.StringComparison.OrdinalIgnoreCase))
        {
            weaponInstance.transform.localPosition = new Vector3(0.46f * scale, 0.06f * scale, -0.02f * scale);
            // Turn 90° around Y so the forestock points forward.
            weaponInstance.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // Show the loaded pose of the two-pose bow.
            var unloadedBow = weaponInstance.transform.Find("Unloaded");
            var loadedBow = weaponInstance.transform.Find("Loaded");
            // Loaded is shown, and Unloaded is hidden only when Loaded exists, so a prefab without
            // these children keeps its own state.
            if (loadedBow != null)
            {
                loadedBow.gameObject.SetActive(true);
                if (unloadedBow != null)
                    unloadedBow.gameObject.SetActive(false);
            }
        }
        else if (string.Equals(weaponPrefabName, "StaffClusterbomb", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(weaponPrefabName, "StaffIceShards", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(weaponPrefabName, "StaffShield", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(weaponPrefabName, "StaffFrostOrbs", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(weaponPrefabName, "StaffThunderBlood", System.StringComparison.OrdinalIgnoreCase))
        {
            // Straight grip forward.
            weaponInstance.transform.localPosition = new Vector3(0f * scale, 0.12f * scale, -0.04f * scale);
            weaponInstance.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        }
        else if (string.Equals(weaponPrefabName, "StaffLightning", System.StringComparison.OrdinalIgnoreCase))
        {
            // Two-pose child (Unloaded + Loaded): show the loaded pose.
            weaponInstance.transform.localPosition = new Vector3(-0.2f * scale, 0.12f * scale, -0.04f * scale);
            weaponInstance.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            var unloadedStaff = weaponInstance.transform.Find("Unloaded");
            var loadedStaff = weaponInstance.transform.Find("Loaded");
            if (loadedStaff != null)
            {
                loadedStaff.gameObject.SetActive(true);
                if (unloadedStaff != null)
                    unloadedStaff.gameObject.SetActive(false);
            }
        }
        else
        {
            // Weapons not listed above sit at the hand origin with no rotation.
            weaponInstance.transform.localPosition = Vector3.zero;
            weaponInstance.transform.localRotation = Quaternion.identity;
        }

        // Then enable it and its children
        weaponInstance.SetActive(true);

        // Colliders and LOD groups are switched off on the copy, so the model does not collide and
        // its LOD group no longer switches its meshes.
        foreach (var collider in weaponInstance.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }

        foreach (var lod in weaponInstance.GetComponentsInChildren<LODGroup>(true))
        {
            lod.enabled = false;
        }

        // Show the "equiped" mesh child and hide the "Cube" child.
        var equippedMesh = weaponInstance.transform.Find("equiped");
        if (equippedMesh != null)
            equippedMesh.gameObject.SetActive(true);

        var cubeCollider = weaponInstance.transform.Find("Cube");
        if (cubeCollider != null)
            cubeCollider.gameObject.SetActive(false);

        if (isDeepNorth && isMage && level == 2)
        {
            // Give the 2★ Deep North mage the frost orbs staff (StaffFrostOrbs) in the left hand.
            var leftHand = (visEq != null && visEq.m_leftHand != null)
                ? visEq.m_leftHand
                : FindBone(root, visEq, "l.hand", "LeftHand_Attach", "LeftHand");
            // Created only once, and skipped when a left weapon already exists. Passes that reuse
            // the right-hand weapon return earlier, so this runs only when the right weapon is
            // rebuilt.
            if (leftHand != null && leftHand.Find("AshlandsDvergr_LeftWeapon") == null)
            {
                var frostOrbsPrefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId("StaffFrostOrbs");
                var frostOrbsAttach = frostOrbsPrefab != null
                    ? (frostOrbsPrefab.transform.Find("attach") ?? frostOrbsPrefab.transform.Find("attach_l.hand"))
                    : null;
                if (frostOrbsAttach != null)
                {
                    var frostOrbsInstance = UnityEngine.Object.Instantiate(frostOrbsAttach.gameObject, leftHand.position, leftHand.rotation);
                    frostOrbsInstance.name = "AshlandsDvergr_LeftWeapon";
                    
                    frostOrbsInstance.transform.SetParent(leftHand, true);
                    float frostOrbsScale = frostOrbsInstance.transform.localScale.x;
                    // Shrunk to 65% of its own scale. The offset below uses the scale from before
                    // shrinking; e.g. 1.0 gives -0.11 along local Z.
                    frostOrbsInstance.transform.localScale = Vector3.one * (frostOrbsScale * 0.65f);
                    // Position relative to hand
                    frostOrbsInstance.transform.localPosition = new Vector3(0.005f * frostOrbsScale, 0.015f * frostOrbsScale, -0.11f * frostOrbsScale);
                    frostOrbsInstance.transform.localRotation = Quaternion.identity;
                    frostOrbsInstance.SetActive(true);
                    
                    foreach (var collider in frostOrbsInstance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                    foreach (var lod in frostOrbsInstance.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// At level 3, which is 2★ (when cool visuals and boss effects are enabled), adds an arcane nova
    /// ring around the NPC and blood-fire particles on the chest and both hands; otherwise hides them.
    /// </summary>
    private static void Ensure2StarBossEffects(Transform root, VisEquipment visEq, int level, bool coolEnabled, float lightMult)
    {
        // Also needs the boss-effects option. When effects are off, the container and all three
        // blood-fire objects are hidden, not destroyed, so turning them back on only reactivates
        // them.
        bool showBossFx = coolEnabled && level >= 3 && AshlandsDvergrPlugin.Enable2StarBossEffects.Value;

        var existingRoot = root.Find("AshlandsDvergr_BossFX");
        var leftHand = (visEq != null && visEq.m_leftHand != null)
            ? visEq.m_leftHand
            : FindBone(root, visEq, "l.hand", "LeftHand_Attach", "LeftHand");
        var rightHand = (visEq != null && visEq.m_rightHand != null)
            ? visEq.m_rightHand
            : FindBone(root, visEq, "r.hand", "RightHand_Attach", "RightHand");
        // The chest is whichever spine or chest bone comes first in the body's bone list.
        var chest = FindBone(root, visEq, "spine2", "spine1", "chest", "Spine");
        var existingHand = leftHand != null ? leftHand.Find("AshlandsDvergr_BossHandFX") : null;
        var existingRightHand = rightHand != null ? rightHand.Find("AshlandsDvergr_BossHandFX") : null;
        var existingChest = chest != null ? chest.Find("AshlandsDvergr_BossChestFX") : null;

        if (!showBossFx)
        {
            if (existingRoot != null) existingRoot.gameObject.SetActive(false);
            if (existingHand != null) existingHand.gameObject.SetActive(false);
            if (existingRightHand != null) existingRightHand.gameObject.SetActive(false);
            if (existingChest != null) existingChest.gameObject.SetActive(false);
            return;
        }

        Transform bossFxRoot;
        // The ring is added only when the container is first created; later passes just reactivate
        // the container.
        if (existingRoot == null)
        {
            var bossFxObject = new GameObject("AshlandsDvergr_BossFX");
            bossFxObject.transform.SetParent(root, false);
            bossFxObject.transform.localPosition = Vector3.zero;
            bossFxObject.transform.localRotation = Quaternion.identity;
            bossFxRoot = bossFxObject.transform;

            // Tinted arcane ring around the boss
            var ringPrefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId("fx_DvergerMage_Nova_ring");
            if (ringPrefab != null)
            {
                // The flag is raised only around Instantiate and restored in finally even if
                // Instantiate throws, so other spawns keep the previous value.
                bool prev = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject ring;
                try
                {
                    ring = UnityEngine.Object.Instantiate(ringPrefab, bossFxRoot, false);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = prev;
                }
                ring.name = "BossArcaneRing";
                ring.transform.localPosition = new Vector3(0f, 0.85f, 0f);
                ring.transform.localRotation = Quaternion.identity;
                // Shrunk to a quarter and lifted 0.85 above root, then stripped down to tinted
                // looping particles.
                ring.transform.localScale = Vector3.one * 0.25f;
                ConfigureBossParticlePrefab(ring, new Color(0.85f, 0.22f, 1f, 0.55f), 0.35f);
            }
        }
        else
        {
            bossFxRoot = existingRoot;
            existingRoot.gameObject.SetActive(true);
        }

        // Without the blood-fire prefab, only the ring is shown.
        var bloodPrefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId("vfx_crossbow_blood_fire");
        if (bloodPrefab != null)
        {
            // Each blood-fire effect is built once per bone and only reactivated afterwards. It is
            // placed at the bone in world space, then parented and reset to the bone's local
            // origin.
            if (chest != null && existingChest == null)
            {
                bool prev = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject chestFx;
                try
                {
                    chestFx = UnityEngine.Object.Instantiate(bloodPrefab, chest.position, chest.rotation);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = prev;
                }
                chestFx.name = "AshlandsDvergr_BossChestFX";
                chestFx.transform.SetParent(chest, true);
                chestFx.transform.localPosition = Vector3.zero;
                chestFx.transform.localRotation = Quaternion.identity;
                // Local scale is set after parenting, so it is relative to the bone; with
                // hierarchy scaling set in ConfigureBossParticlePrefab, it also scales the
                // particles.
                chestFx.transform.localScale = Vector3.one * 0.0052f;
                ConfigureBossParticlePrefab(chestFx, new Color(0.95f, 0.18f, 0.72f, 0.85f), 0.55f);
                existingChest = chestFx.transform;
            }
            else if (existingChest != null)
            {
                existingChest.gameObject.SetActive(true);
            }

            if (leftHand != null && existingHand == null)
            {
                bool prev = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject hand;
                try
                {
                    hand = UnityEngine.Object.Instantiate(bloodPrefab, leftHand.position, leftHand.rotation);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = prev;
                }
                hand.name = "AshlandsDvergr_BossHandFX";
                hand.transform.SetParent(leftHand, true);
                hand.transform.localPosition = Vector3.zero;
                hand.transform.localRotation = Quaternion.identity;
                // Magenta blood-fire, smaller than the chest effect.
                hand.transform.localScale = Vector3.one * 0.0042f;
                ConfigureBossParticlePrefab(hand, new Color(0.85f, 0.22f, 1f, 0.88f), 0.45f);
                existingHand = hand.transform;
            }
            else if (existingHand != null)
            {
                existingHand.gameObject.SetActive(true);
            }

            if (rightHand != null && existingRightHand == null)
            {
                bool prev = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject hand;
                try
                {
                    hand = UnityEngine.Object.Instantiate(bloodPrefab, rightHand.position, rightHand.rotation);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = prev;
                }
                hand.name = "AshlandsDvergr_BossHandFX";
                hand.transform.SetParent(rightHand, true);
                hand.transform.localPosition = Vector3.zero;
                hand.transform.localRotation = Quaternion.identity;
                // Same size as the left-hand effect, with a pinker tint.
                hand.transform.localScale = Vector3.one * 0.0042f;
                ConfigureBossParticlePrefab(hand, new Color(1f, 0.18f, 0.58f, 0.88f), 0.45f);
                existingRightHand = hand.transform;
            }
            else if (existingRightHand != null)
            {
                existingRightHand.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Turns a one-shot effect copy into a small looping particle effect: parts that would play
    /// sound, emit light, network or destroy the copy are disabled or removed, and non-particle
    /// renderers are hidden. Bright and mesh emitters are switched off, and every remaining system
    /// loops every 0.85 seconds with fewer, tinted, scaled particles.
    /// </summary>
    private static void ConfigureBossParticlePrefab(GameObject fxInstance, Color tintColor, float sizeMult = 0.25f, bool disableBrightFlareChildren = true)
    {
        if (fxInstance == null) return;
        fxInstance.SetActive(true);

        foreach (var td in fxInstance.GetComponentsInChildren<TimedDestruction>(true))
            td.enabled = false;

        // Network views are destroyed, not just disabled, so the copy stays a purely local object.
        foreach (var znv in fxInstance.GetComponentsInChildren<ZNetView>(true))
        {
            znv.enabled = false;
            UnityEngine.Object.DestroyImmediate(znv);
        }

        foreach (var au in fxInstance.GetComponentsInChildren<AudioSource>(true))
            au.enabled = false;
        foreach (var sfx in fxInstance.GetComponentsInChildren<ZSFX>(true))
            sfx.enabled = false;
        // Disable the effect's own Lights.
        foreach (var lt in fxInstance.GetComponentsInChildren<Light>(true))
            lt.enabled = false;

        // Keep only particle renderers.
        foreach (var r in fxInstance.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers stay on; every other renderer type is hidden.
            if (r is ParticleSystemRenderer)
                continue;
            r.enabled = false;
        }

        foreach (var ps in fxInstance.GetComponentsInChildren<ParticleSystem>(true))
        {
            string psName = ps.gameObject.name ?? string.Empty;

            var psr = ps.GetComponent<ParticleSystemRenderer>();
            string matName = psr != null && psr.sharedMaterial != null ? psr.sharedMaterial.name : string.Empty;

            var main = ps.main;
            var shape = ps.shape;
            // Skip bright flare/glow/core emitters, mesh particles and shapeless static bursts.
            bool shapelessBurst = !shape.enabled
                && main.startSpeed.constantMax <= 0.05f
                && main.startSize.constantMax >= 0.4f;

            // Every caller uses the default of true; with false, no emitter is filtered and all
            // are reconfigured.
            if (disableBrightFlareChildren)
            {
                if (psName.IndexOf("flare", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || psName.IndexOf("flash", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || psName.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || psName.IndexOf("light", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || psName.IndexOf("shockwave", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || psName.IndexOf("refract", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || psName.IndexOf("sphere", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || psName.IndexOf("core", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || psName.IndexOf("orb", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || matName.IndexOf("flare", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || (psr != null && psr.renderMode == ParticleSystemRenderMode.Mesh)
                    || shapelessBurst)
                {
                    ps.gameObject.SetActive(false);
                    continue;
                }
            }

            // Stopped and cleared first because a particle system's duration can be changed only
            // while it is not playing.
            ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

            main.loop = true;
            main.playOnAwake = true;
            main.duration = 0.85f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Lifetime is capped at the loop length and the particle count at 28, so one loop
            // cannot pile up. Size and speed scale by sizeMult; e.g. 0.45 cuts both to under half.
            main.startLifetimeMultiplier = Mathf.Min(main.startLifetimeMultiplier, 0.85f);
            main.startSizeMultiplier *= sizeMult;
            main.startSpeedMultiplier *= sizeMult;
            main.maxParticles = Mathf.Min(main.maxParticles, 28);

            // Each particle starts at a random colour between the tint and a fixed pink whose
            // alpha is 85% of the tint's.
            main.startColor = new ParticleSystem.MinMaxGradient(
                tintColor,
                new Color(1f, 0.22f, 0.42f, tintColor.a * 0.85f));

            var emission = ps.emission;
            emission.rateOverTimeMultiplier *= 0.7f;
            // Bursts restart at the start of the loop and repeat every 0.85 seconds without end
            // (cycle count 0). Each count is 35% of the old constant, clamped to 2–6; e.g. 10
            // gives 3.5, 30 gives 6 and 4 gives 2.
            for (int bi = 0; bi < emission.burstCount; bi++)
            {
                var burst = emission.GetBurst(bi);
                burst.time = 0f;
                burst.count = new ParticleSystem.MinMaxCurve(
                    Mathf.Min(6f, Mathf.Max(2f, burst.count.constant * 0.35f)));
                burst.cycleCount = 0;
                burst.repeatInterval = 0.85f;
                burst.probability = 1f;
                emission.SetBurst(bi, burst);
            }

            // Cleared and restarted so the new settings apply from the first frame.
            ps.Clear(false);
            ps.Play(false);
        }
    }

    /// <summary>
    /// Builds weapon and boss effects first, so their renderers are in the list tinted next. Each
    /// skinned or mesh renderer has its materials tinted by class (body, weapon or other), with
    /// emission and noise glow set per level, and then the aura light is configured. Returns the
    /// renderer count, inactive ones included, and the light's base intensity, which is 0 when the
    /// light is off.
    /// </summary>
    internal static int ApplyStyleToHierarchy(Transform root, int level, ref Light auraLight, out float baseLightIntensity)
    {
        baseLightIntensity = 0f;
        bool coolEnabled = AshlandsDvergrPlugin.EnableCoolVisuals.Value;
        // Negative multipliers count as 0, which switches the light off further down.
        float lightMult = Mathf.Max(0f, AshlandsDvergrPlugin.AuraLightIntensity.Value);

        var visEq = root.GetComponentInParent<VisEquipment>() ?? root.GetComponentInChildren<VisEquipment>();

        EnsureBloodWeaponVisual(root, visEq, level);
        Ensure2StarBossEffects(root, visEq, level, coolEnabled, lightMult);

        var renderers = root.GetComponentsInChildren<Renderer>(true);

        // Tint for non-body, non-weapon materials
        Color otherTint = coolEnabled
            ? (level switch
            {
                2 => new Color(1.28f, 0.88f, 0.55f, 1f),
                3 => new Color(1.18f, 0.46f, 0.42f, 1f),
                _ => Color.white
            })
            : Color.white;
        // Tint for body materials
        Color bodyTint = coolEnabled
            ? (level switch
            {
                2 => new Color(0.88f, 0.92f, 1f, 1f),
                3 => new Color(0.7f, 0.74f, 0.86f, 1f),
                _ => Color.white
            })
            : Color.white;
        Color weaponTint = Color.white; // weapons keep their authored tint

        foreach (var r in renderers)
        {
            if (r == null) continue;
            // Particle and other renderer types are left alone; only skinned and plain meshes are
            // tinted.
            if (!(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
            if (r.sharedMaterials == null) continue;

            // Reading materials gives this renderer its own material instances. They are edited
            // and reassigned below, so other objects using the same material keep their colours.
            var mats = r.materials;
            bool rendererHasValidWeaponMaterial = false;

            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                // Instance IDs key the static caches, so each material instance is always tinted
                // from the first colour read from it.
                int id = m.GetInstanceID();

                string mShader = m.shader != null ? m.shader.name ?? string.Empty : string.Empty;

                bool isParticleMat = mShader.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) >= 0
                                     || mShader.IndexOf("Particle", System.StringComparison.OrdinalIgnoreCase) >= 0;

                bool hasEmissionMap = m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null;

                // A 'Body' material is never treated as a weapon, even when it sits under a hand.
                bool isBodyPart = m.name.IndexOf("Body", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool isWeaponMaterial = !isBodyPart && IsWeaponRenderer(r, m, visEq);

                if (isWeaponMaterial)
                    rendererHasValidWeaponMaterial = true;
                // Checked after the weapon flag, so an unlit weapon material still marks its
                // renderer as a weapon.
                if (isParticleMat)
                    continue; // unlit / particle materials keep their look

                if (m.HasProperty("_Color"))
                {
                    // Example: an original _Color of (0.5, 0.5, 0.5) on a non-body, non-weapon
                    // material becomes (0.59, 0.23, 0.21) at 3 stars and stays there on later
                    // passes, because the cached original is used; alpha is never tinted.
                    if (!OriginalMaterialColors.TryGetValue(id, out var orig))
                    {
                        orig = m.GetColor("_Color");
                        OriginalMaterialColors[id] = orig;
                    }

                    var tint = isBodyPart ? bodyTint : isWeaponMaterial ? weaponTint : otherTint;
                    m.SetColor("_Color", new Color(orig.r * tint.r, orig.g * tint.g, orig.b * tint.b, orig.a));
                }

                // Hue, saturation and value shifts are zeroed on every material that has them, at
                // every level.
                if (m.HasProperty("_Hue")) m.SetFloat("_Hue", 0f);
                if (m.HasProperty("_Saturation")) m.SetFloat("_Saturation", 0f);
                if (m.HasProperty("_Value")) m.SetFloat("_Value", 0f);

                if (m.HasProperty("_EmissionColor"))
                {
                    if (!OriginalMaterialEmissions.TryGetValue(id, out var origEmissionColor))
                    {
                        origEmissionColor = m.GetColor("_EmissionColor");
                        OriginalMaterialEmissions[id] = origEmissionColor;
                    }

                    // Only body materials with an emission texture get the star glow, and level 1
                    // keeps the original emission. Other non-weapon materials have their emission
                    // set to black, or keep the original with cool visuals off.
                    bool isChestAura = isBodyPart && hasEmissionMap;
                    if (isChestAura)
                    {
                        var starEmissionColor = coolEnabled
                            ? (level switch
                            {
                                2 => new Color(1.2f, -0.15f, -0.85f, 1f),
                                3 => new Color(0.8f, -0.65f, 1.45f, 1f),
                                _ => origEmissionColor
                            })
                            : origEmissionColor;
                        // Colour components may be negative or above 1; they are written exactly
                        // as chosen.
                        m.SetColor("_EmissionColor", starEmissionColor);
                    }
                    else if (isWeaponMaterial)
                    {
                        // Restore the weapon's original emission.
                        m.SetColor("_EmissionColor", origEmissionColor);
                    }
                    else
                        m.SetColor("_EmissionColor", coolEnabled ? Color.black : origEmissionColor);
                }

                if (m.HasProperty("_NoiseGlowEnabled"))
                {
                    // 3★ with boss effects: noise glow on materials that are neither body nor weapon.
                    bool applyPsychedelicGlow = coolEnabled && level >= 3 && AshlandsDvergrPlugin.Enable2StarBossEffects.Value && !isBodyPart && !isWeaponMaterial;
                    m.SetFloat("_NoiseGlowEnabled", applyPsychedelicGlow ? 1f : 0f);
                    if (applyPsychedelicGlow && m.HasProperty("_NoiseGlowColor"))
                        m.SetColor("_NoiseGlowColor", new Color(1.4f, 0.22f, 1.85f, 1f));
                    if (applyPsychedelicGlow && m.HasProperty("_NoiseGlowSize"))
                        m.SetFloat("_NoiseGlowSize", 4.5f);
                    if (applyPsychedelicGlow && m.HasProperty("_NoiseGlowEdge"))
                        m.SetFloat("_NoiseGlowEdge", 0.35f);
                }
            }
            // Clearing the property block keeps earlier per-renderer overrides from masking the
            // material values just set.
            r.SetPropertyBlock(null);
            r.materials = mats; // Reassign the edited material instances

            if (rendererHasValidWeaponMaterial)
            {
                // A weapon-glow light under a weapon renderer is switched off, not removed.
                var glow = r.transform.Find("AshlandsDvergr_WeaponGlow");
                if (glow != null)
                {
                    var glowLight = glow.GetComponent<Light>();
                    if (glowLight != null)
                        glowLight.enabled = false;
                }
            }
        }

        // The light is off when cool visuals are disabled or the multiplier is 0. The base
        // intensity then stays 0, so Update's flicker has nothing to scale.
        if (!coolEnabled || lightMult <= 0f)
        {
            if (auraLight != null) auraLight.enabled = false;
            return renderers.Length;
        }

        // Created once under root, 1.35 up and 0.2 forward, with shadows off.
        if (auraLight == null)
        {
            var go = new GameObject("AshlandsDvergr_ForgeAura");
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(0f, 1.35f, 0.2f);

            auraLight = go.AddComponent<Light>();
            auraLight.type = LightType.Point;
            auraLight.shadows = LightShadows.None;
        }

        auraLight.enabled = true;
        // Colour, range and intensity are picked by level; level 1 and anything above 3 use the
        // default case.
        auraLight.color = level switch
        {
            2 => new Color(1.0f, 0.68f, 0.22f),
            3 => new Color(0.82f, 0.28f, 0.95f),
            _ => new Color(0.85f, 0.92f, 1f)
        };

        auraLight.range = level switch
        {
            2 => 2.8f,
            3 => 3.5f,
            _ => 2f
        };

        // Example: 3 stars with a multiplier of 2 gives 0.9, which Update then varies by its noise
        // factor.
        baseLightIntensity = (level switch
        {
            2 => 0.3f,
            3 => 0.45f,
            _ => 0.12f
        }) * lightMult;
        auraLight.intensity = baseLightIntensity;

        // The count includes the weapon and effect renderers added above, which keeps
        // CheckEquipmentVisualsChanged from re-styling because of them.
        return renderers.Length;
    }
}
