/*
 * Gives each Dvergr creature it is attached to an Ashlands look and behaviour, and can swap a
 * plain Dvergr for a rolled variety prefab. On Start, the owner of a not-yet-checked classic or
 * base Dvergr may replace it with that variety, flagging the ZDO so the roll happens once.
 * Otherwise ApplyCoolVisuals runs three steps in order: it rewrites the inventory's attack data
 * from a blood-weapon prefab, swaps the visible right-hand weapon and adds local-only boss
 * particles, and then tints materials by level and sets a point light. Update re-runs that pass
 * four times at staggered delays, flickers the light, and on the owner heals by a configured
 * percentage. Two static dictionaries, shared by every instance, keep each material's first-seen
 * colours, so repeated passes multiply from those colours and do not compound.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using SoftReferenceableAssets;

namespace AshlandsDvergrMod
{
    internal class AshlandsDvergrEnhancer : MonoBehaviour
    {
        /// <summary>
        /// When true, TryReplaceWithVarietyDvergr leaves the creature as it is. Nothing in this
        /// class sets it.
        /// </summary>
        internal bool WasSpawnedBySpawner;
        private Character _character;
        private ZNetView _nview;
        /// <summary>
        /// Created lazily by ApplyStyleToHierarchy through its ref parameter and then reused.
        /// Update flickers it and turns it off on death.
        /// </summary>
        private Light _auraLight;
        /// <summary>
        /// Unflickered intensity written through the out parameter of ApplyStyleToHierarchy. Update
        /// scales it every frame.
        /// </summary>
        private float _baseLightIntensity = 1f;
        /// <summary>
        /// Seconds gathered toward the next passive heal. It is reset to zero when a heal interval
        /// elapses.
        /// </summary>
        private float _healTimer;
        /// <summary>
        /// Seconds since the first Update. It is never reset, so the verify thresholds are
        /// cumulative delays.
        /// </summary>
        private float _visualVerifyTimer;
        /// <summary>
        /// Number of visual re-apply passes already run. Passes stop once this reaches 4.
        /// </summary>
        private int _visualVerifyPasses;
        /// <summary>
        /// A per-instance row in Perlin noise space, so creatures near each other do not flicker in
        /// step.
        /// </summary>
        private float _noiseSeed;
        /// <summary>
        /// Renderer count returned by the last ApplyStyleToHierarchy call.
        /// CheckEquipmentVisualsChanged compares against it to notice equipment changes.
        /// </summary>
        private int _lastRendererCount;

        /// <summary>
        /// Caches the components that later methods null-check. The seed is a float in [0, 100].
        /// </summary>
        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _noiseSeed = UnityEngine.Random.Range(0f, 100f);
        }

        private void Start()
        {
            // A replaced creature is already being destroyed through its ZNetView, so styling it
            // would be wasted work.
            if (TryReplaceWithVarietyDvergr())
                return;

            ApplyCoolVisuals();
        }

        /// <summary>
        /// Returns true only when a variety instance was spawned and this object was destroyed.
        /// Only the owner of a valid net view rolls, so one client makes the decision for the
        /// networked object.
        /// </summary>
        private bool TryReplaceWithVarietyDvergr()
        {
            if (_character == null || WasSpawnedBySpawner || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return false;

            // Classification example: "DvergerAshlands(Clone)" is base; "Dverger(Clone)" is
            // classic; "DvergerMageFire" is neither, because it contains "Mage". Any name not
            // starting with "Dverger" makes no change.
            var name = gameObject.name ?? string.Empty;
            bool isBase = name.StartsWith("DvergerAshlands", StringComparison.OrdinalIgnoreCase);
            bool isClassic = name.StartsWith("Dverger", StringComparison.OrdinalIgnoreCase)
                && !isBase
                && name.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) < 0;
            if (!isBase && !isClassic)
                return false;

            // The check flag is written before the roll. A reload, or another owner later,
            // therefore skips the roll even if this roll kept the original or the prefab failed to
            // resolve.
            var zdo = _nview.GetZDO();
            if (zdo == null || zdo.GetBool("AshlandsDvergrMod_VarietyChecked", false))
                return false;

            zdo.Set("AshlandsDvergrMod_VarietyChecked", true);

            // A base creature that rolls its own prefab name keeps itself. A classic creature is
            // replaced even by the base name.
            var varietyName = AshlandsDvergrPlugin.RollVarietyPrefabForSpawn();
            if (isBase && string.Equals(varietyName, "DvergerAshlands", StringComparison.OrdinalIgnoreCase))
                return false;

            var variety = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(varietyName);
            if (variety == null)
                return false;

            // Level is clamped to at least 1 and carried into both the pending-spawn static and
            // the new creature.
            var level = Mathf.Max(1, _character.GetLevel());
            var pos = transform.position;
            var rot = transform.rotation;

            // Tell Humanoid.Awake this is a spawner-created variety: do NOT roll separate random equipment.
            AshlandsDvergrPlugin.PendingVarietySpawnLevel = level;
            // Awake runs inside Instantiate, so the static is only visible during this one call.
            // The finally resets it to 0 even if Instantiate throws, so it cannot leak into later
            // spawns.
            GameObject spawned;
            try
            {
                spawned = UnityEngine.Object.Instantiate(variety, pos, rot);
            }
            finally
            {
                AshlandsDvergrPlugin.PendingVarietySpawnLevel = 0;
            }

            if (spawned == null)
                return false;

            // Flags the new ZDO as Ashlands and already checked, so the enhancer on the spawned
            // variety does not roll again.
            var spawnedNview = spawned.GetComponent<ZNetView>();
            if (spawnedNview != null && spawnedNview.IsValid() && spawnedNview.GetZDO() != null)
            {
                var newZdo = spawnedNview.GetZDO();
                newZdo.Set("AshlandsDvergrMod_IsAshlands", true);
                newZdo.Set("AshlandsDvergrMod_VarietyChecked", true);
            }

            // Sets the level again on the spawned creature if its own setup left it at another
            // value.
            var newCharacter = spawned.GetComponent<Character>();
            if (newCharacter != null && newCharacter.GetLevel() != level)
                newCharacter.SetLevel(level);

            // Destroys the networked original through its ZNetView rather than only the local
            // GameObject.
            _nview.Destroy();
            return true;
        }

        /// <summary>
        /// A cheap poll: it re-runs the full styling pass only when the renderer count or the
        /// clamped level differs from the last pass. For example, equipping an item that adds
        /// renderers changes the count.
        /// </summary>
        internal void CheckEquipmentVisualsChanged()
        {
            if (_character == null)
                return;

            var renderers = _character.GetComponentsInChildren<Renderer>(true);
            var level = Mathf.Max(1, _character.GetLevel());
            if (renderers.Length != _lastRendererCount || level != _lastAppliedLevel)
                ApplyCoolVisuals();
        }

        /// <summary>
        /// Level recorded by the last ApplyCoolVisuals call.
        /// </summary>
        private int _lastAppliedLevel;

        private void Update()
        {
            // A dead or missing character gets no flicker, no verify passes and no healing. Only
            // the aura light is switched off.
            if (_character == null || _character.IsDead())
            {
                if (_auraLight != null)
                    _auraLight.enabled = false;
                return;
            }

            // Passes fire when the cumulative timer reaches 0.1, 0.4, 1.0 and 2.5 s. At most one
            // pass runs per frame, so if 0.45 s passed in one frame, pass 1 runs now and pass 2 on
            // the next frame.
            if (_visualVerifyPasses < 4)
            {
                _visualVerifyTimer += Time.deltaTime;
                float verifyAt = _visualVerifyPasses == 0 ? 0.1f
                    : _visualVerifyPasses == 1 ? 0.4f
                    : _visualVerifyPasses == 2 ? 1.0f
                    : 2.5f;
                if (_visualVerifyTimer >= verifyAt)
                {
                    _visualVerifyPasses++;
                    ApplyCoolVisuals();
                }
            }

            if (_auraLight != null && _auraLight.enabled)
            {
                // Subtle flicker on forge fire only.
                float noise = Mathf.PerlinNoise(Time.time * 3.5f, _noiseSeed);
                // Perlin noise in about [0, 1] gives 0.85 to 1.15 times the base. A base of 0.45
                // swings between about 0.38 and 0.52.
                _auraLight.intensity = _baseLightIntensity * (0.85f + 0.3f * noise);
            }

            // Healing runs only on the owner, so it is applied once for the networked creature and
            // not on every client.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            // A percentage of 0 or less turns passive healing off entirely.
            float healPercent = AshlandsDvergrPlugin.PassiveHealPercentPerTick.Value;
            if (healPercent <= 0f)
                return;

            // The interval has a floor of 1 s, so a config of 0.2 still heals at most once per
            // second.
            float interval = Mathf.Max(1f, AshlandsDvergrPlugin.PassiveHealIntervalSeconds.Value);
            _healTimer += Time.deltaTime;
            if (_healTimer < interval)
                return;
            // The timer returns to zero instead of keeping the overshoot, so ticks drift slightly
            // later than the interval.
            _healTimer = 0f;

            float health = _character.GetHealth();
            float maxHealth = _character.GetMaxHealth();
            // Skips dead or full-health creatures, but the interval is still used up.
            if (health <= 0f || health >= maxHealth)
                return;

            // Heals a fraction of max health. With max 1000 and 2 percent, each tick heals 20.
            float healAmount = maxHealth * (healPercent / 100f);
            _character.Heal(healAmount, false);
        }

        /// <summary>
        /// Ashlands variants wield blood versions of their usual weapons from level 3+, non-support mages at any level.
        /// Called from Humanoid.GiveRandomItems Postfix and before visuals so mesh animates to the Ashlands weapon.
        /// </summary>
        internal static void ConfigureAshlandsCombatInventory(Humanoid hum)
        {
            if (hum == null)
                return;

            var inv = hum.GetInventory();
            if (inv == null)
                return;

            var items = inv.GetAllItems();
            if (items == null || items.Count == 0)
                return;

            string prefabName = hum.gameObject.name ?? string.Empty;
            // Mage and support-mage status come only from the prefab name. The level is clamped to
            // at least 1.
            bool isMage = AshlandsDvergrPlugin.IsDvergrMageName(prefabName);
            bool isSupportMage = AshlandsDvergrPlugin.IsDvergrSupportMageName(prefabName);
            int level = Mathf.Max(1, hum.GetLevel());

            // Level 3+ variants, or non-support mages at any level, get Ashlands blood weapons (unless config disables).
            bool shouldReplaceWeapons = AshlandsDvergrPlugin.UseAshlandsBloodWeapons.Value &&
                (level >= 3 || (isMage && !isSupportMage));

            // Support mages are excluded even at level 3 or more, where shouldReplaceWeapons alone
            // would allow them.
            if (!shouldReplaceWeapons || isSupportMage)
                return;

            // The stats source is the blood weapon prefab's ItemDrop. If any piece is missing, the
            // inventory is left untouched.
            string bloodPrefab = AshlandsDvergrPlugin.GetEquivalentBloodWeaponPrefabName(prefabName);
            var bloodGo = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(bloodPrefab);
            var bloodDrop = bloodGo != null ? bloodGo.GetComponent<ItemDrop>() : null;
            if (bloodDrop == null || bloodDrop.m_itemData == null || bloodDrop.m_itemData.m_shared == null)
                return;

            var bloodShared = bloodDrop.m_itemData.m_shared;
            var bloodAttack = bloodShared.m_attack;
            if (bloodAttack == null)
                return;

            // Each item with an attack is matched by its drop prefab name, or else by its shared
            // name. Only the four blood-prefab and item-name pairs below change anything; other
            // items pass through.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item?.m_shared == null || item.m_shared.m_attack == null)
                    continue;

                // The drop prefab name is preferred because it is the more specific identifier;
                // the shared name is only a fallback.
                string itemRef = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                if (string.IsNullOrEmpty(itemRef))
                    continue;

                // Mage staff replacement.
                if (string.Equals(bloodPrefab, "StaffClusterbomb", StringComparison.OrdinalIgnoreCase) &&
                    (itemRef.IndexOf("fireball", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     itemRef.IndexOf("clusterbomb", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // The shared data and the attack are cloned first, so only this item gets a
                    // new object, and other items that point to the old SharedData keep their
                    // attack.
                    var shared = ShallowCloneSharedData(item.m_shared);
                    var atk = shared.m_attack.Clone();

                    // The projectile is taken from the blood attack only when it has one;
                    // otherwise the item keeps its own. The projectile count is at least 1.
                    if (bloodAttack.m_attackProjectile != null)
                        atk.m_attackProjectile = bloodAttack.m_attackProjectile;
                    atk.m_projectiles = Mathf.Max(1, bloodAttack.m_projectiles);
                    atk.m_burstInterval = bloodAttack.m_burstInterval;
                    atk.m_projectileAccuracy = bloodAttack.m_projectileAccuracy;
                    atk.m_projectileAccuracyMin = bloodAttack.m_projectileAccuracyMin;
                    atk.m_useCharacterFacing = bloodAttack.m_useCharacterFacing;
                    atk.m_useCharacterFacingYAim = bloodAttack.m_useCharacterFacingYAim;
                    atk.m_launchAngle = bloodAttack.m_launchAngle;
                    atk.m_projectileVel = bloodAttack.m_projectileVel;
                    atk.m_projectileVelMin = bloodAttack.m_projectileVelMin;
                    // All resource costs are zeroed, so the AI can cast without eitr, health or
                    // stamina.
                    atk.m_attackEitr = 0f;
                    atk.m_attackHealth = 0f;
                    atk.m_attackHealthPercentage = 0f;
                    atk.m_attackStamina = 0f;

                    shared.m_attack = atk;
                    // Damage comes from the blood staff, with fire raised to at least 130.
                    shared.m_damages = bloodShared.m_damages;
                    if (shared.m_damages.m_fire < 130f)
                        shared.m_damages.m_fire = 130f;

                    // Start and trigger effects are copied only when the blood version has at
                    // least one effect prefab; otherwise the item keeps its own.
                    if (bloodShared.m_startEffect != null && bloodShared.m_startEffect.m_effectPrefabs != null &&
                        bloodShared.m_startEffect.m_effectPrefabs.Length > 0)
                        shared.m_startEffect = bloodShared.m_startEffect;
                    if (bloodShared.m_triggerEffect != null && bloodShared.m_triggerEffect.m_effectPrefabs != null &&
                        bloodShared.m_triggerEffect.m_effectPrefabs.Length > 0)
                        shared.m_triggerEffect = bloodShared.m_triggerEffect;

                    // Range is at least 16. Clusterbomb items wait 18 s between casts, fireball
                    // items 5 s.
                    shared.m_aiAttackRange = Mathf.Max(16f, shared.m_aiAttackRange);
                    shared.m_aiAttackInterval = itemRef.IndexOf("clusterbomb", StringComparison.OrdinalIgnoreCase) >= 0
                        ? 18f
                        : 5f;

                    item.m_shared = shared;
                    continue;
                }

                // Icebolt items take the lightning staff's projectile, speed and accuracy. Unlike
                // the fire branch, facing and launch angle are not copied, and range is fixed at
                // 15.
                if (string.Equals(bloodPrefab, "StaffLightning", StringComparison.OrdinalIgnoreCase) &&
                    itemRef.IndexOf("icebolt", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var shared = ShallowCloneSharedData(item.m_shared);
                    var atk = shared.m_attack.Clone();
                    if (bloodAttack.m_attackProjectile != null)
                        atk.m_attackProjectile = bloodAttack.m_attackProjectile;
                    atk.m_projectiles = Mathf.Max(1, bloodAttack.m_projectiles);
                    atk.m_burstInterval = bloodAttack.m_burstInterval;
                    atk.m_projectileAccuracy = bloodAttack.m_projectileAccuracy;
                    atk.m_projectileAccuracyMin = bloodAttack.m_projectileAccuracyMin;
                    atk.m_projectileVel = bloodAttack.m_projectileVel;
                    atk.m_projectileVelMin = bloodAttack.m_projectileVelMin;
                    atk.m_attackEitr = 0f;
                    atk.m_attackHealth = 0f;
                    atk.m_attackHealthPercentage = 0f;
                    atk.m_attackStamina = 0f;
                    shared.m_attack = atk;
                    shared.m_damages = bloodShared.m_damages;
                    if (bloodShared.m_startEffect != null && bloodShared.m_startEffect.m_effectPrefabs != null &&
                        bloodShared.m_startEffect.m_effectPrefabs.Length > 0)
                        shared.m_startEffect = bloodShared.m_startEffect;
                    if (bloodShared.m_triggerEffect != null && bloodShared.m_triggerEffect.m_effectPrefabs != null &&
                        bloodShared.m_triggerEffect.m_effectPrefabs.Length > 0)
                        shared.m_triggerEffect = bloodShared.m_triggerEffect;
                    shared.m_aiAttackRange = 15f;
                    shared.m_aiAttackInterval = 5f;
                    item.m_shared = shared;
                    continue;
                }

                // Mistile items cast 3 projectiles 0.18 s apart, so a burst spans 0.36 s, with the
                // "attack_cast" animation.
                if (string.Equals(bloodPrefab, "StaffIceShards", StringComparison.OrdinalIgnoreCase) &&
                    itemRef.IndexOf("Mistile", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var shared = ShallowCloneSharedData(item.m_shared);
                    var atk = shared.m_attack.Clone();
                    if (bloodAttack.m_attackProjectile != null)
                        atk.m_attackProjectile = bloodAttack.m_attackProjectile;
                    atk.m_attackAnimation = "attack_cast";
                    atk.m_projectiles = 3;
                    atk.m_burstInterval = 0.18f;
                    atk.m_projectileAccuracy = bloodAttack.m_projectileAccuracy;
                    atk.m_projectileAccuracyMin = bloodAttack.m_projectileAccuracyMin;
                    atk.m_projectileVel = bloodAttack.m_projectileVel;
                    atk.m_projectileVelMin = bloodAttack.m_projectileVelMin;
                    atk.m_attackEitr = 0f;
                    atk.m_attackHealth = 0f;
                    atk.m_attackHealthPercentage = 0f;
                    atk.m_attackStamina = 0f;
                    shared.m_attack = atk;
                    shared.m_damages = bloodShared.m_damages;
                    // Frost damage is raised to at least 65 after the blood staff's damages are
                    // copied.
                    if (shared.m_damages.m_frost < 65f)
                        shared.m_damages.m_frost = 65f;
                    if (bloodShared.m_startEffect != null && bloodShared.m_startEffect.m_effectPrefabs != null &&
                        bloodShared.m_startEffect.m_effectPrefabs.Length > 0)
                        shared.m_startEffect = bloodShared.m_startEffect;
                    if (bloodShared.m_triggerEffect != null && bloodShared.m_triggerEffect.m_effectPrefabs != null &&
                        bloodShared.m_triggerEffect.m_effectPrefabs.Length > 0)
                        shared.m_triggerEffect = bloodShared.m_triggerEffect;
                    shared.m_aiAttackRange = 16f;
                    shared.m_aiAttackInterval = 4.5f;
                    // With a maximum aim angle of 25 degrees, the AI casts only when it is roughly
                    // facing its target.
                    shared.m_aiAttackMaxAngle = 25f;
                    item.m_shared = shared;
                    continue;
                }

                // The crossbow keeps its own attack and projectile. Eitr and health costs are
                // zeroed, stamina cost is left as it is, and pierce becomes the larger of the two
                // weapons' values.
                if (string.Equals(bloodPrefab, "CrossbowRipperBlood", StringComparison.OrdinalIgnoreCase) &&
                    itemRef.IndexOf("Arbalest_shoot", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var shared = ShallowCloneSharedData(item.m_shared);
                    var atk = shared.m_attack.Clone();
                    atk.m_attackEitr = 0f;
                    atk.m_attackHealth = 0f;
                    atk.m_attackHealthPercentage = 0f;
                    shared.m_attack = atk;
                    shared.m_damages.m_pierce = Mathf.Max(shared.m_damages.m_pierce, bloodShared.m_damages.m_pierce);
                    if (bloodShared.m_startEffect != null && bloodShared.m_startEffect.m_effectPrefabs != null &&
                        bloodShared.m_startEffect.m_effectPrefabs.Length > 0)
                        shared.m_startEffect = bloodShared.m_startEffect;
                    if (bloodShared.m_triggerEffect != null && bloodShared.m_triggerEffect.m_effectPrefabs != null &&
                        bloodShared.m_triggerEffect.m_effectPrefabs.Length > 0)
                        shared.m_triggerEffect = bloodShared.m_triggerEffect;
                    item.m_shared = shared;
                    continue;
                }
            }
        }

        /// <summary>
        /// Calls object.MemberwiseClone through reflection because it is protected. The result is a
        /// new object whose reference fields still point at the same instances. If the lookup
        /// fails, the original is returned and later edits change it in place.
        /// </summary>
        private static ItemDrop.ItemData.SharedData ShallowCloneSharedData(ItemDrop.ItemData.SharedData shared)
        {
            var clone = typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.NonPublic | BindingFlags.Instance);
            return clone != null ? (ItemDrop.ItemData.SharedData)clone.Invoke(shared, null) : shared;
        }

        /// <summary>
        /// Order matters: the inventory is rewritten before any visual work, so the weapon data is
        /// already the blood version when the mesh is styled. It can run many times on one
        /// creature, from Start, the verify passes and CheckEquipmentVisualsChanged.
        /// </summary>
        internal void ApplyCoolVisuals(bool fromLevelEffects = false)
        {
            if (_character == null)
                return;

            if (_character is Humanoid combatHum)
                ConfigureAshlandsCombatInventory(combatHum);

            AshlandsDvergrPlugin.EnsureVisualStarSetups(_character);

            int level = Mathf.Max(1, _character.GetLevel());
            _lastAppliedLevel = level;

            // Skipped when fromLevelEffects is true, so the LevelEffects step is not re-run for
            // that caller.
            if (!fromLevelEffects)
            {
                var levelEffects = _character.GetComponentInChildren<LevelEffects>();
                if (levelEffects != null)
                    levelEffects.SetupLevelVisualization(level);
            }

            // Stores the renderer count and the base light intensity used by
            // CheckEquipmentVisualsChanged and Update.
            _lastRendererCount = ApplyStyleToHierarchy(_character.transform, level, ref _auraLight, out _baseLightIntensity);
        }

        /// <summary>
        /// Three tests in order: the renderer lies under a VisEquipment attach point; its name or
        /// its material's name contains a weapon word; or any ancestor, up to the scene root, has a
        /// hand, back or attach name. Because "Hand" is matched without case, anything under an
        /// "r.hand" bone counts.
        /// </summary>
        private static bool IsWeaponRenderer(Renderer r, Material m, VisEquipment visEq)
        {
            if (r == null)
                return false;

            if (visEq != null)
            {
                var t = r.transform;
                if ((visEq.m_rightHand != null && t.IsChildOf(visEq.m_rightHand)) ||
                    (visEq.m_leftHand != null && t.IsChildOf(visEq.m_leftHand)) ||
                    (visEq.m_backMelee != null && t.IsChildOf(visEq.m_backMelee)) ||
                    (visEq.m_backBow != null && t.IsChildOf(visEq.m_backBow)) ||
                    (visEq.m_backTool != null && t.IsChildOf(visEq.m_backTool)) ||
                    (visEq.m_backAtgeir != null && t.IsChildOf(visEq.m_backAtgeir)))
                    return true;
            }

            string rName = r.name ?? string.Empty;
            string mName = m != null ? m.name ?? string.Empty : string.Empty;
            if (rName.IndexOf("Arbalest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                rName.IndexOf("Staff", StringComparison.OrdinalIgnoreCase) >= 0 ||
                rName.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                mName.IndexOf("Arbalest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                mName.IndexOf("Staff", StringComparison.OrdinalIgnoreCase) >= 0 ||
                mName.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            Transform cursor = r.transform;
            while (cursor != null)
            {
                string pName = cursor.name ?? string.Empty;
                if (pName.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("BackBow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("BackMelee", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("BackTool", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("attach_Dverger", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("AshlandsDvergr_BloodWeapon", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                cursor = cursor.parent;
            }

            return false;
        }

        /// <summary>
        /// Looks in the body skinned mesh's bone array first, then in every descendant transform.
        /// Matching is bone-first, so the earliest bone in the array that matches any of the names
        /// wins, not the first name in the list. Returns null when nothing matches.
        /// </summary>
        private static Transform FindBone(Transform root, VisEquipment visEq, params string[] names)
        {
            // The body mesh comes from VisEquipment; otherwise it is the first skinned renderer
            // whose name contains "Body", searching inactive ones too.
            SkinnedMeshRenderer bodySmr = visEq != null && visEq.m_bodyModel != null ? visEq.m_bodyModel : null;
            if (bodySmr == null)
            {
                foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr != null && smr.name.IndexOf("Body", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        bodySmr = smr;
                        break;
                    }
                }
            }

            if (bodySmr != null && bodySmr.bones != null)
            {
                foreach (var bone in bodySmr.bones)
                {
                    if (bone == null)
                        continue;
                    foreach (var n in names)
                    {
                        if (string.Equals(bone.name, n, StringComparison.OrdinalIgnoreCase))
                            return bone;
                    }
                }
            }

            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                foreach (var n in names)
                {
                    if (string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase))
                        return t;
                }
            }

            return null;
        }

        private static void EnsureBloodWeaponVisual(Transform root, VisEquipment visEq, int level)
        {
            // Uses the same rule as ConfigureAshlandsCombatInventory, by host name and level, so
            // the visible weapon matches the rewritten attack data.
            var hostChar = root.GetComponentInParent<Character>() ?? root.GetComponentInChildren<Character>();
            string hostName = hostChar != null ? hostChar.gameObject.name : root.name;
            bool isMage = AshlandsDvergrPlugin.IsDvergrMageName(hostName);
            bool isSupportMage = AshlandsDvergrPlugin.IsDvergrSupportMageName(hostName);
            bool showBloodWeapon = AshlandsDvergrPlugin.UseAshlandsBloodWeapons.Value &&
                (level >= 3 || (isMage && !isSupportMage));

            // Prefers the VisEquipment right-hand attach point and falls back to a bone lookup.
            // With no hand, nothing is changed.
            Transform rightHand = visEq != null && visEq.m_rightHand != null
                ? visEq.m_rightHand
                : FindBone(root, visEq, "r.hand", "RightHand_Attach", "RightHand");
            if (rightHand == null)
                return;

            Transform weapon = rightHand.Find("AshlandsDvergr_BloodWeapon");
            // Hide path: the blood weapon is deactivated and the other children are re-enabled.
            // Children whose names contain "AshlandsDvergr_" are left alone, and renderers named
            // "Cube" stay in their current state.
            if (!showBloodWeapon || isSupportMage)
            {
                if (weapon != null)
                    weapon.gameObject.SetActive(false);
                for (int i = 0; i < rightHand.childCount; i++)
                {
                    var child = rightHand.GetChild(i);
                    if (child == weapon)
                        continue;
                    if (child.name.IndexOf("AshlandsDvergr_", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    child.gameObject.SetActive(true);
                    foreach (var r in child.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r.name != "Cube")
                            r.enabled = true;
                    }
                }
                return;
            }

            // Show path: vanilla hand children have their renderers disabled and are deactivated
            // before the blood weapon is shown.
            for (int i = 0; i < rightHand.childCount; i++)
            {
                var child = rightHand.GetChild(i);
                if (child == weapon)
                    continue;
                if (child.name.IndexOf("AshlandsDvergr_", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                foreach (var r in child.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
                child.gameObject.SetActive(false);
            }

            // The weapon is created at most once per hand and is found again by its name on later
            // passes.
            if (weapon != null)
            {
                weapon.gameObject.SetActive(true);
                return;
            }

            string weaponPrefab = AshlandsDvergrPlugin.GetEquivalentBloodWeaponPrefabName(hostName);
            var weaponGo = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(weaponPrefab);
            // On failure the error is logged and the vanilla hand children stay hidden, since they
            // were turned off above.
            if (weaponGo == null)
            {
                AshlandsDvergrPlugin.Log.LogError($"[EnsureBloodWeaponVisual] Failed to resolve weaponPrefab '{weaponPrefab}' for character '{hostName}'");
                return;
            }

            // Transform.Find with a plain name searches direct children only. The fallback takes
            // the first transform anywhere in the prefab whose name contains "attach", including
            // the root.
            Transform attach = weaponGo.transform.Find("attach") ?? weaponGo.transform.Find("attach_r.hand");
            if (attach == null)
            {
                foreach (var t in weaponGo.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name.IndexOf("attach", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        attach = t;
                        break;
                    }
                }
            }

            // Logs every transform name in the prefab to show which attach name was expected.
            if (attach == null)
            {
                var names = new List<string>();
                foreach (var t in weaponGo.GetComponentsInChildren<Transform>(true))
                    names.Add(t.name);
                AshlandsDvergrPlugin.Log.LogError($"[EnsureBloodWeaponVisual] No attach transform on '{weaponGo.name}', children=[{string.Join(", ", names)}]");
                return;
            }

            AshlandsDvergrPlugin.Log.LogInfo($"[EnsureBloodWeaponVisual] Equipping '{weaponGo.name}' via attach '{attach.name}' to '{rightHand.name}' on '{hostName}'");

            // Only the attach subtree is copied, not the weapon prefab's root object. It is
            // parented with world pose kept, then its local pose is overwritten below.
            var attachObj = UnityEngine.Object.Instantiate(attach.gameObject, rightHand.position, rightHand.rotation);
            attachObj.name = "AshlandsDvergr_BloodWeapon";
            attachObj.transform.SetParent(rightHand, true);

            // Parenting with world pose kept leaves localScale equal to the copy's world scale
            // divided by the hand's. With a hand world scale of 0.5, this is 2, so the crossbow x
            // offset becomes 0.92.
            float lossyScale = attachObj.transform.localScale.x;
            if (string.Equals(weaponPrefab, "CrossbowRipperBlood", StringComparison.OrdinalIgnoreCase))
            {
                // Ripper blood crossbow — grip centered in hand, body aimed at target.
                attachObj.transform.localPosition = new Vector3(0.46f * lossyScale, 0.06f * lossyScale, -0.02f * lossyScale);
                attachObj.transform.localRotation = Quaternion.Euler(0, 90f, 0);
                // Shows the Loaded variant and hides Unloaded, but only when a Loaded child
                // exists.
                var unloaded = attachObj.transform.Find("Unloaded");
                var loaded = attachObj.transform.Find("Loaded");
                if (loaded != null)
                {
                    loaded.gameObject.SetActive(true);
                    if (unloaded != null)
                        unloaded.gameObject.SetActive(false);
                }
            }
            else if (string.Equals(weaponPrefab, "StaffClusterbomb", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(weaponPrefab, "StaffIceShards", StringComparison.OrdinalIgnoreCase))
            {
                attachObj.transform.localPosition = new Vector3(0f, 0.12f * lossyScale, -0.04f * lossyScale);
                attachObj.transform.localRotation = Quaternion.Euler(0, 90f, 0);
            }
            else if (string.Equals(weaponPrefab, "StaffLightning", StringComparison.OrdinalIgnoreCase))
            {
                attachObj.transform.localPosition = new Vector3(-0.2f * lossyScale, 0.12f * lossyScale, -0.04f * lossyScale);
                attachObj.transform.localRotation = Quaternion.Euler(0, 90f, 0);
                var unloaded = attachObj.transform.Find("Unloaded");
                var loaded = attachObj.transform.Find("Loaded");
                if (loaded != null)
                {
                    loaded.gameObject.SetActive(true);
                    if (unloaded != null)
                        unloaded.gameObject.SetActive(false);
                }
            }
            else
            {
                attachObj.transform.localPosition = Vector3.zero;
                attachObj.transform.localRotation = Quaternion.identity;
            }

            // Colliders are disabled so the held copy has no physical contact, and LOD groups are
            // disabled.
            attachObj.SetActive(true);
            foreach (var col in attachObj.GetComponentsInChildren<Collider>(true))
                col.enabled = false;
            foreach (var lod in attachObj.GetComponentsInChildren<LODGroup>(true))
                lod.enabled = false;

            // Turns on the "equiped" child and hides "Cube" when the copied subtree has them.
            var equiped = attachObj.transform.Find("equiped");
            if (equiped != null)
                equiped.gameObject.SetActive(true);
            var cube = attachObj.transform.Find("Cube");
            if (cube != null)
                cube.gameObject.SetActive(false);
        }

        /// <summary>
        /// Boss effects need cool visuals, level 3 or more, and the config switch. Effects are
        /// found by name on each call, so repeated passes reuse them rather than adding more.
        /// </summary>
        private static void Ensure2StarBossEffects(Transform root, VisEquipment visEq, int level, bool coolEnabled, float lightMult)
        {
            bool showBossFx = coolEnabled && level >= 3 && AshlandsDvergrPlugin.Enable2StarBossEffects.Value;
            Transform existing = root.Find("AshlandsDvergr_BossFX");

            Transform leftHand = visEq != null && visEq.m_leftHand != null
                ? visEq.m_leftHand
                : FindBone(root, visEq, "l.hand", "LeftHand_Attach", "LeftHand");
            Transform rightHand = visEq != null && visEq.m_rightHand != null
                ? visEq.m_rightHand
                : FindBone(root, visEq, "r.hand", "RightHand_Attach", "RightHand");
            Transform chest = FindBone(root, visEq, "spine2", "spine1", "chest", "Spine");

            Transform handFxLeft = leftHand != null ? leftHand.Find("AshlandsDvergr_BossHandFX") : null;
            Transform handFxRight = rightHand != null ? rightHand.Find("AshlandsDvergr_BossHandFX") : null;
            Transform chestFx = chest != null ? chest.Find("AshlandsDvergr_BossChestFX") : null;

            // Hide path: the effect objects are deactivated, not destroyed, so a later pass can
            // show them again.
            if (!showBossFx)
            {
                if (existing != null)
                    existing.gameObject.SetActive(false);
                if (handFxLeft != null) handFxLeft.gameObject.SetActive(false);
                if (handFxRight != null) handFxRight.gameObject.SetActive(false);
                if (chestFx != null) chestFx.gameObject.SetActive(false);
                return;
            }

            // The root and its arcane ring are made once. If the root already exists it is
            // reactivated and the ring is not rebuilt.
            if (existing == null)
            {
                var fxRoot = new GameObject("AshlandsDvergr_BossFX");
                fxRoot.transform.SetParent(root, false);
                fxRoot.transform.localPosition = Vector3.zero;
                fxRoot.transform.localRotation = Quaternion.identity;
                existing = fxRoot.transform;

                var innerRing = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId("fx_DvergerMage_Nova_ring");
                if (innerRing != null)
                {
                    // Same save-and-restore pattern as the blood effects below. The previous flag
                    // comes back even if Instantiate throws.
                    bool zwasEnabled = ZNetView.m_forceDisableInit;
                    ZNetView.m_forceDisableInit = true;
                    GameObject go;
                    try
                    {
                        go = UnityEngine.Object.Instantiate(innerRing, existing, false);
                    }
                    finally
                    {
                        ZNetView.m_forceDisableInit = zwasEnabled;
                    }

                    go.name = "BossArcaneRing";
                    // The ring sits 0.85 up from the root at a quarter of its scale.
                    go.transform.localPosition = new Vector3(0f, 0.85f, 0f);
                    go.transform.localRotation = Quaternion.identity;
                    go.transform.localScale = UnityEngine.Vector3.one * 0.25f;
                    ConfigureBossParticlePrefab(go, new Color(0.85f, 0.22f, 1.0f, 0.55f), 0.35f);
                }
            }
            else
            {
                existing.gameObject.SetActive(true);
            }

            // Each anchor gets its blood effect the first time and is reactivated afterwards. If
            // this prefab does not resolve, nothing below runs, so anchors hidden by an earlier
            // pass stay hidden.
            var blood = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId("vfx_crossbow_blood_fire");
            if (blood != null)
            {
                if (chest != null && chestFx == null)
                {
                    // ZNetView.Awake instantiates ZNetScene prefabs (creating ZDOs across clients). VFX is
                    // cosmetic — temporarily disable net init so the instance is local-only.
                    bool zwasEnabled = ZNetView.m_forceDisableInit;
                    ZNetView.m_forceDisableInit = true;
                    GameObject cgo;
                    try
                    {
                        cgo = UnityEngine.Object.Instantiate(blood, chest.position, chest.rotation);
                    }
                    finally
                    {
                        ZNetView.m_forceDisableInit = zwasEnabled;
                    }

                    cgo.name = "AshlandsDvergr_BossChestFX";
                    cgo.transform.SetParent(chest, true);
                    cgo.transform.localPosition = Vector3.zero;
                    cgo.transform.localRotation = Quaternion.identity;
                    // Spawned at the bone's pose and then snapped to the bone's origin. The chest
                    // uses scale 0.0052 and each hand 0.0042.
                    cgo.transform.localScale = UnityEngine.Vector3.one * 0.0052f;
                    ConfigureBossParticlePrefab(cgo, new Color(0.95f, 0.18f, 0.72f, 0.85f), 0.55f);
                    chestFx = cgo.transform;
                }
                else if (chestFx != null)
                    chestFx.gameObject.SetActive(true);

                if (leftHand != null && handFxLeft == null)
                {
                    bool zwasEnabled = ZNetView.m_forceDisableInit;
                    ZNetView.m_forceDisableInit = true;
                    GameObject h;
                    try
                    {
                        h = UnityEngine.Object.Instantiate(blood, leftHand.position, leftHand.rotation);
                    }
                    finally
                    {
                        ZNetView.m_forceDisableInit = zwasEnabled;
                    }

                    h.name = "AshlandsDvergr_BossHandFX";
                    h.transform.SetParent(leftHand, true);
                    h.transform.localPosition = Vector3.zero;
                    h.transform.localRotation = Quaternion.identity;
                    h.transform.localScale = UnityEngine.Vector3.one * 0.0042f;
                    ConfigureBossParticlePrefab(h, new Color(0.85f, 0.22f, 1.0f, 0.88f), 0.45f);
                    handFxLeft = h.transform;
                }
                else if (handFxLeft != null)
                    handFxLeft.gameObject.SetActive(true);

                if (rightHand != null && handFxRight == null)
                {
                    bool zwasEnabled = ZNetView.m_forceDisableInit;
                    ZNetView.m_forceDisableInit = true;
                    GameObject h;
                    try
                    {
                        h = UnityEngine.Object.Instantiate(blood, rightHand.position, rightHand.rotation);
                    }
                    finally
                    {
                        ZNetView.m_forceDisableInit = zwasEnabled;
                    }

                    h.name = "AshlandsDvergr_BossHandFX";
                    h.transform.SetParent(rightHand, true);
                    h.transform.localPosition = Vector3.zero;
                    h.transform.localRotation = Quaternion.identity;
                    h.transform.localScale = UnityEngine.Vector3.one * 0.0042f;
                    ConfigureBossParticlePrefab(h, new Color(1f, 0.18f, 0.58f, 0.88f), 0.45f);
                    handFxRight = h.transform;
                }
                else if (handFxRight != null)
                    handFxRight.gameObject.SetActive(true);
            }
        }

        /// <summary>Small, calm magenta sparkles — no flares, shockwaves, or full-screen glow.</summary>
        private static void ConfigureBossParticlePrefab(
            GameObject fxInstance,
            Color tintColor,
            float sizeMult = 0.25f,
            bool disableBrightFlareChildren = true)
        {
            if (fxInstance == null)
                return;

            // Activated first, so the children's components are reachable and the particle systems
            // can play.
            fxInstance.SetActive(true);

            // Disabling timed destruction keeps the effect alive for as long as the creature
            // carries it.
            foreach (var td in fxInstance.GetComponentsInChildren<TimedDestruction>(true))
                td.enabled = false;
            // DestroyImmediate removes every net view right away rather than at the end of the
            // frame, so the effect never registers as a networked object.
            foreach (var nv in fxInstance.GetComponentsInChildren<ZNetView>(true))
            {
                nv.enabled = false;
                UnityEngine.Object.DestroyImmediate(nv);
            }
            foreach (var aud in fxInstance.GetComponentsInChildren<AudioSource>(true))
                aud.enabled = false;
            foreach (var sfx in fxInstance.GetComponentsInChildren<ZSFX>(true))
                sfx.enabled = false;
            foreach (var light in fxInstance.GetComponentsInChildren<Light>(true))
                light.enabled = false;

            // Only particle renderers stay on; mesh and other renderers in the effect are hidden.
            foreach (var r in fxInstance.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                    continue;
                r.enabled = false;
            }

            foreach (var ps in fxInstance.GetComponentsInChildren<ParticleSystem>(true))
            {
                string psName = ps.gameObject.name ?? string.Empty;
                var psr = ps.GetComponent<ParticleSystemRenderer>();
                string matName = psr != null && psr.sharedMaterial != null
                    ? psr.sharedMaterial.name ?? string.Empty
                    : string.Empty;

                var main = ps.main;
                // A point burst has no emission shape, a start speed of at most 0.05 and a start
                // size of at least 0.4, so it is one large flash at a single spot.
                bool pointBurst = ps.shape.enabled == false && main.startSpeed.constantMax <= 0.05f
                                  && main.startSize.constantMax >= 0.4f;

                // Systems judged to be flares, by name, material name, mesh render mode or
                // point-burst shape, are deactivated when disableBrightFlareChildren is true.
                bool flareLike = disableBrightFlareChildren
                    && (psName.IndexOf("flare", StringComparison.OrdinalIgnoreCase) >= 0
                        || psName.IndexOf("flash", StringComparison.OrdinalIgnoreCase) >= 0
                        || psName.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0
                        || psName.IndexOf("light", StringComparison.OrdinalIgnoreCase) >= 0
                        || psName.IndexOf("shockwave", StringComparison.OrdinalIgnoreCase) >= 0
                        || psName.IndexOf("refract", StringComparison.OrdinalIgnoreCase) >= 0
                        || psName.IndexOf("sphere", StringComparison.OrdinalIgnoreCase) >= 0
                        || psName.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0
                        || psName.IndexOf("orb", StringComparison.OrdinalIgnoreCase) >= 0
                        || matName.IndexOf("flare", StringComparison.OrdinalIgnoreCase) >= 0
                        || (psr != null && psr.renderMode == ParticleSystemRenderMode.Mesh)
                        || pointBurst);

                if (flareLike)
                {
                    ps.gameObject.SetActive(false);
                    continue;
                }

                // Stopped and cleared first, because a particle system's duration cannot be
                // changed while it is playing.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

                main = ps.main;
                main.loop = true;
                main.playOnAwake = true;
                main.duration = 0.85f;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Lifetime is capped at the 0.85 s loop length. Size and speed are scaled by
                // sizeMult, so a start size of 1.0 becomes 0.45 at sizeMult 0.45.
                main.startLifetimeMultiplier = Mathf.Min(main.startLifetimeMultiplier, 0.85f);
                main.startSizeMultiplier *= sizeMult;
                main.startSpeedMultiplier *= sizeMult;
                main.maxParticles = Mathf.Min(main.maxParticles, 28);
                // Colours pick between the tint and a fixed pink whose alpha is 85 percent of the
                // tint's.
                main.startColor = new ParticleSystem.MinMaxGradient(
                    tintColor,
                    new Color(1f, 0.22f, 0.42f, tintColor.a * 0.85f));

                var emission = ps.emission;
                emission.rateOverTimeMultiplier *= 0.7f;
                for (int bi = 0; bi < emission.burstCount; bi++)
                {
                    var burst = emission.GetBurst(bi);
                    burst.time = 0f;
                    // The new burst count is clamped to between 2 and 6. A burst of 30 gives 10.5,
                    // then 6; a burst of 4 gives 1.4, then 2.
                    burst.count = new ParticleSystem.MinMaxCurve(Mathf.Min(6f, Mathf.Max(2f, burst.count.constant * 0.35f)));
                    // A cycle count of 0 makes the burst repeat without end, every 0.85 s from the
                    // loop start.
                    burst.cycleCount = 0;
                    burst.repeatInterval = 0.85f;
                    burst.probability = 1f;
                    emission.SetBurst(bi, burst);
                }

                // Restarts only this system, since each child system is handled by its own pass of
                // the loop.
                ps.Clear(false);
                ps.Play(false);
            }
        }

        /// <summary>
        /// Keyed by material instance ID and shared by all enhancers, never cleared. Each pass
        /// multiplies the tint from the first-seen colour, so tinting stays the same however many
        /// passes run.
        /// </summary>
        private static readonly Dictionary<int, Color> OriginalMaterialColors = new Dictionary<int, Color>();
        private static readonly Dictionary<int, Color> OriginalMaterialEmissions = new Dictionary<int, Color>();

        /// <summary>
        /// Weapon and boss effects are added before the renderers are gathered, so the returned
        /// count includes their renderers. That count is what CheckEquipmentVisualsChanged compares
        /// against.
        /// </summary>
        internal static int ApplyStyleToHierarchy(Transform root, int level, ref Light auraLight, out float baseLightIntensity)
        {
            baseLightIntensity = 0f;
            bool coolEnabled = AshlandsDvergrPlugin.EnableCoolVisuals.Value;
            float lightMult = Mathf.Max(0f, AshlandsDvergrPlugin.AuraLightIntensity.Value);

            VisEquipment visEq = root.GetComponentInParent<VisEquipment>() ?? root.GetComponentInChildren<VisEquipment>();
            EnsureBloodWeaponVisual(root, visEq, level);
            Ensure2StarBossEffects(root, visEq, level, coolEnabled, lightMult);

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            // Tint multipliers by level: 2 is warm, 3 is red, and any other level is white, which
            // leaves colours unchanged. At level 3, an original (0.5, 0.5, 0.5) becomes about
            // (0.59, 0.23, 0.21).
            Color colorBase = !coolEnabled ? new Color(1f, 1f, 1f) :
                level == 2 ? new Color(1.28f, 0.88f, 0.55f, 1f) :
                level == 3 ? new Color(1.18f, 0.46f, 0.42f, 1f) :
                new Color(1f, 1f, 1f);

            Color colorMetal = !coolEnabled ? new Color(1f, 1f, 1f) :
                level == 2 ? new Color(0.88f, 0.92f, 1.0f, 1f) :
                level == 3 ? new Color(0.7f, 0.74f, 0.86f, 1f) :
                new Color(1f, 1f, 1f);

            // White in both cases, so weapon materials keep their first-seen colour.
            Color alwaysMetal = coolEnabled ? new Color(1.0f, 1.0f, 1.0f, 1f) : new Color(1f, 1f, 1f);

            foreach (Renderer r in renderers)
            {
                if (r == null)
                    continue;
                // Only skinned and plain mesh renderers are styled; particle, line and other
                // renderer types are skipped.
                if (!(r is SkinnedMeshRenderer || r is MeshRenderer))
                    continue;
                if (r.sharedMaterials == null)
                    continue;

                // Renderer.materials returns per-renderer instances, so edits do not reach other
                // creatures using the same shared material. Their instance IDs stay the same
                // across passes, which the colour caches depend on.
                var mats = r.materials;
                bool usedRenderer = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null)
                        continue;

                    int id = m.GetInstanceID();
                    string shaderName = m.shader != null ? m.shader.name ?? string.Empty : string.Empty;
                    // Unlit and particle shaders are not tinted, but they still count toward the
                    // weapon flag.
                    bool skipTint = shaderName.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0
                        || shaderName.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool hasEmissionMap = m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null;
                    bool isBody = m.name.IndexOf("Body", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Materials whose names contain "Body" are never treated as weapon material,
                    // even under a hand.
                    bool isWeapon = !isBody && IsWeaponRenderer(r, m, visEq);
                    if (isWeapon)
                        usedRenderer = true;

                    if (skipTint)
                        continue;

                    if (m.HasProperty("_Color"))
                    {
                        if (!OriginalMaterialColors.TryGetValue(id, out Color original))
                        {
                            original = m.GetColor("_Color");
                            OriginalMaterialColors[id] = original;
                        }

                        // Body materials get colorMetal, weapon materials white, and everything
                        // else colorBase; the choice is made by material name and position, not by
                        // the variable names.
                        Color k = isBody ? colorMetal : (isWeapon ? alwaysMetal : colorBase);
                        m.SetColor("_Color", new Color(original.r * k.r, original.g * k.g, original.b * k.b, original.a));
                    }

                    // Ensure vanilla/enhancer HSV disabled to avoid golden/brown
                    if (m.HasProperty("_Hue"))
                        m.SetFloat("_Hue", 0f);
                    if (m.HasProperty("_Saturation"))
                        m.SetFloat("_Saturation", 0f);
                    if (m.HasProperty("_Value"))
                        m.SetFloat("_Value", 0f);

                    if (m.HasProperty("_EmissionColor"))
                    {
                        if (!OriginalMaterialEmissions.TryGetValue(id, out Color originalEmission))
                        {
                            originalEmission = m.GetColor("_EmissionColor");
                            OriginalMaterialEmissions[id] = originalEmission;
                        }
                        // A body material with an emission map gets a level colour with negative
                        // channels at levels 2 and 3, and its original colour otherwise. Weapons
                        // keep their original. Other materials go black when cool visuals are on.
                        if (isBody && hasEmissionMap)
                        {
                            Color emis = !coolEnabled ? originalEmission :
                                level == 2 ? new Color(1.2f, -0.15f, -0.85f, 1f) :
                                level == 3 ? new Color(0.8f, -0.65f, 1.45f, 1f) :
                                originalEmission;
                            m.SetColor("_EmissionColor", emis);
                        }
                        else if (isWeapon)
                        {
                            m.SetColor("_EmissionColor", originalEmission);
                        }
                        else
                        {
                            m.SetColor("_EmissionColor", coolEnabled ? new Color(0f, 0f, 0f, 0f) : originalEmission);
                        }
                    }

                    if (m.HasProperty("_NoiseGlowEnabled"))
                    {
                        // Subtle magenta outer rim only — no full-screen glow.
                        bool useGlow = coolEnabled && level >= 3 && AshlandsDvergrPlugin.Enable2StarBossEffects.Value && !isBody && !isWeapon;
                        m.SetFloat("_NoiseGlowEnabled", useGlow ? 1f : 0f);
                        if (useGlow)
                        {
                            if (m.HasProperty("_NoiseGlowColor"))
                                m.SetColor("_NoiseGlowColor", new Color(1.4f, 0.22f, 1.85f, 1f));
                            if (m.HasProperty("_NoiseGlowSize"))
                                m.SetFloat("_NoiseGlowSize", 4.5f);
                            if (m.HasProperty("_NoiseGlowEdge"))
                                m.SetFloat("_NoiseGlowEdge", 0.35f);
                        }
                    }
                }

                // Refresh instanced material properties so vanilla setColors/materialInstances (e.g. Dead tint)
                // do not leave the creature stuck orange/golden until re-equip.
                r.SetPropertyBlock(null);
                // The edited array is assigned back, since Renderer.materials returns a copy of
                // the array.
                r.materials = mats;
                if (usedRenderer)
                {
                    // A weapon-glow light under a weapon renderer is switched off on every pass.
                    Transform weaponLight = r.transform.Find("AshlandsDvergr_WeaponGlow");
                    if (weaponLight != null)
                    {
                        var glowLight = weaponLight.GetComponent<Light>();
                        if (glowLight != null)
                            glowLight.enabled = false;
                    }
                }
            }

            // With cool visuals off or a multiplier of 0 or less, the aura is turned off and the
            // base intensity stays 0.
            if (!coolEnabled || lightMult <= 0f)
            {
                if (auraLight != null)
                    auraLight.enabled = false;
                return renderers.Length;
            }

            // Made once on the root, 1.35 up and 0.2 forward, as a point light without shadows.
            if (auraLight == null)
            {
                GameObject lightGo = new GameObject("AshlandsDvergr_ForgeAura");
                lightGo.transform.SetParent(root, false);
                lightGo.transform.localPosition = new Vector3(0f, 1.35f, 0.2f);
                auraLight = lightGo.AddComponent<Light>();
                auraLight.type = LightType.Point;
                auraLight.shadows = LightShadows.None;
            }

            auraLight.enabled = true;
            auraLight.color = level == 2 ? new Color(1f, 0.68f, 0.22f) :
                level == 3 ? new Color(0.82f, 0.28f, 0.95f) :
                new Color(0.85f, 0.92f, 1f);
            auraLight.range = level == 2 ? 2.8f : (level == 3 ? 3.5f : 2.0f);
            // Base intensity by level times the multiplier: 0.3 at level 2, 0.45 at level 3, and
            // 0.12 otherwise. At level 3 with a multiplier of 2, the base is 0.9 and flicker spans
            // about 0.77 to 1.04.
            baseLightIntensity = (level == 2 ? 0.3f : (level == 3 ? 0.45f : 0.12f)) * lightMult;
            auraLight.intensity = baseLightIntensity;

            return renderers.Length;
        }
    }
}
