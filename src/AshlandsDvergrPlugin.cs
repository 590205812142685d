/*
 * Adds configurable strength, variety and visuals to the dwarf enemy faction, keeps those settings
 * live, and makes the server the source of truth for them in multiplayer. Awake binds every
 * setting, hooks the change and reload events, starts a watcher on the config file, optionally
 * starts a test coroutine, and then applies the Harmony patches. Edits reach one shared path from
 * three places: a local setting change, a reload of the text file from disk, or a package from the
 * server. Each path calls RefreshPrefabStats and, on the server, sends the full key/value list to
 * peers. The static _isApplyingRemoteSync flag marks values that came from the server, or that are
 * being put back to server values, so those changes are not echoed back out.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace AshlandsDvergrMod
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public partial class AshlandsDvergrPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance id and the key used to find this plugin in
        /// Chainloader.PluginInfos.
        /// </summary>
        public const string PluginGuid = "com.valheim.ashlandsdvergrmod";
        public const string PluginName = "Ashlands Dvergr Boost";
        public const string PluginVersion = "2.0.6";

        /// <summary>
        /// Set in Awake and read by the static handlers below; they check it for null because RPCs
        /// and events can run before Awake has finished.
        /// </summary>
        internal static AshlandsDvergrPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        // 1. Spawning
        internal static ConfigEntry<float> SpawnRateMultiplier;
        internal static ConfigEntry<float> CampRespawnIntervalMinutes;
        /// <summary>
        /// A percentage from 0 to 100, not a fraction; the same holds for AmbientSpawnChance,
        /// LevelUpChance and DeepNorthMageSpawnChance.
        /// </summary>
        internal static ConfigEntry<float> VarietyDvergrSpawnChance;
        internal static ConfigEntry<bool> EnableFireMageSpawns;
        internal static ConfigEntry<bool> EnableIceMageSpawns;
        internal static ConfigEntry<bool> EnableSupportMageSpawns;

        // 2. Ambient Spawns
        internal static ConfigEntry<bool> EnableAmbientAshlandsSpawns;
        internal static ConfigEntry<int> AmbientMaxSpawned;
        internal static ConfigEntry<float> AmbientSpawnInterval;
        internal static ConfigEntry<float> AmbientSpawnChance;
        internal static ConfigEntry<int> AmbientGroupMin;
        internal static ConfigEntry<int> AmbientGroupMax;
        internal static ConfigEntry<float> AmbientSpawnRadiusMin;
        internal static ConfigEntry<float> AmbientSpawnRadiusMax;

        // 3. Combat Stats
        internal static ConfigEntry<float> HealthMultiplier;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> MageHealthMultiplier;
        internal static ConfigEntry<float> MageDamageMultiplier;
        internal static ConfigEntry<bool> UseAshlandsBloodWeapons;
        internal static ConfigEntry<bool> PreventUnprovokedLightningFriendlyFire;
        internal static ConfigEntry<float> PassiveHealPercentPerTick;
        internal static ConfigEntry<float> PassiveHealIntervalSeconds;

        // 4. Stars & Levels
        internal static ConfigEntry<int> MinLevel;
        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<float> LevelUpChance;
        internal static ConfigEntry<float> VisualScale1Star;
        internal static ConfigEntry<float> VisualScale2Star;
        internal static ConfigEntry<bool> EnableCoolVisuals;
        internal static ConfigEntry<bool> Enable2StarBossEffects;
        internal static ConfigEntry<float> AuraLightIntensity;

        // 5. Deep North
        internal static ConfigEntry<bool> EnableDeepNorthBuff;
        internal static ConfigEntry<float> DeepNorthHealthMultiplier;
        internal static ConfigEntry<float> DeepNorthDamageMultiplier;
        internal static ConfigEntry<float> DeepNorthMageSpawnChance;

        private static AnimationClip? _cachedPlayerFrostShieldClip;
        private static int VarietyDeckIndex = 0;
        private static int DeepNorthDeckIndex = 0;

        /// <summary>
        /// Static flags and counters shared by every caller in the process; they start cleared
        /// (false, 0, or -1 for PendingVarietySpawnLevel).
        /// </summary>
        internal static bool InsideSpawnerSpawn = false;
        internal static bool InsideDeepNorthSpawn = false;
        internal static bool InsideConsoleSpawn = false;
        internal static bool InsideConsoleVarietySplit = false;
        internal static int ConsoleExplicitLevel = 0;
        internal static int PendingVarietySpawnLevel = -1;
        internal static bool VarietyReplacedInCurrentSpawn = false;

        /// <summary>
        /// Held in a static field so the watcher stays referenced, and so keeps raising events, for
        /// the life of the process.
        /// </summary>
        private static FileSystemWatcher? _configFileWatcher;
        private static FileSystemEventArgs? _pendingConfigFileEvent;
        /// <summary>
        /// True while values from the server are being applied, or while a local edit is being put
        /// back to its synced value. The change handlers then only refresh and never broadcast or
        /// forward the change.
        /// </summary>
        private static bool _isApplyingRemoteSync = false;
        private static bool _wasRemoteClient = false;
        private static bool _liveWorldTestActive = false;

        /// <summary>
        /// Binds all settings with their defaults and ranges before any event hooks or patches
        /// exist, so the handlers and patches only ever see bound entries.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Each Bind pre-decrements this counter, so the first setting gets Order 99, the next
            // 98, and so on. The falling values keep the configuration manager list in the same
            // order as the code.
            int order = 100;
            // AcceptableValueRange makes BepInEx clamp values read from the file. For example, a
            // SpawnRateMultiplier of 20 in the file becomes 10.
            SpawnRateMultiplier = Config.Bind("1. Spawning", "SpawnRateMultiplier", 2.0f,
                new ConfigDescription("Global multiplier for Ashlands Dvergr spawn rate, spawn chance, group sizes, and spawner weights.\nDefault: 2.0 (2x faster spawns, 2x capacity).\nRange: 0.5 to 10.0", new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { Order = --order }));
            CampRespawnIntervalMinutes = Config.Bind("1. Spawning", "CampRespawnIntervalMinutes", 6.7f,
                new ConfigDescription("Base respawn interval in minutes for Ashlands Dvergr ruin/camp spawners (divided by SpawnRateMultiplier).\nDefault: 6.7 minutes.\nRange: 0.5 to 60.0", new AcceptableValueRange<float>(0.5f, 60f), new ConfigurationManagerAttributes { Order = --order }));
            VarietyDvergrSpawnChance = Config.Bind("1. Spawning", "VarietyDvergrSpawnChance", 50f,
                new ConfigDescription("Percentage chance (0-100) for Ashlands Dvergr spawns to be a variety type (Fire Mage, Ice Mage, or Support Mage) instead of standard DvergerAshlands.\nDefault: 50% (giving a 50% Crossbow / 50% Mages split: ~16.7% Fire / 16.7% Ice / 16.7% Support).\nRange: 0.0 to 100.0", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = --order }));
            EnableFireMageSpawns = Config.Bind("1. Spawning", "EnableFireMageSpawns", true,
                new ConfigDescription("Allow Fire Mages (DvergerMageFire with Staff of Fracturing) to appear in Ashlands spawns.\nDefault: true", null, new ConfigurationManagerAttributes { Order = --order }));
            EnableIceMageSpawns = Config.Bind("1. Spawning", "EnableIceMageSpawns", true,
                new ConfigDescription("Allow Ice Mages (DvergerMageIce with Dundr) to appear in Ashlands spawns.\nDefault: true", null, new ConfigurationManagerAttributes { Order = --order }));
            EnableSupportMageSpawns = Config.Bind("1. Spawning", "EnableSupportMageSpawns", false,
                new ConfigDescription("Allow Support Mages (DvergerMageSupport with default Dvergr Staff of Healing, Heal, & Buff) to appear in Ashlands spawns.\nDefault: false", null, new ConfigurationManagerAttributes { Order = --order }));

            EnableAmbientAshlandsSpawns = Config.Bind("2. Ambient Spawns", "EnableAmbientAshlandsSpawns", true,
                new ConfigDescription("Add ambient Dvergr patrol spawns throughout the Ashlands biome in addition to camp/ruin spawners.\nSpawns are server/zone-owner authoritative outside lava.\nDefault: true", null, new ConfigurationManagerAttributes { Order = --order }));
            AmbientMaxSpawned = Config.Bind("2. Ambient Spawns", "AmbientMaxSpawned", 6,
                new ConfigDescription("Maximum active ambient Dvergrs allowed per Ashlands sector.\nDefault: 6.\nRange: 1 to 30", new AcceptableValueRange<int>(1, 30), new ConfigurationManagerAttributes { Order = --order }));
            AmbientSpawnInterval = Config.Bind("2. Ambient Spawns", "AmbientSpawnInterval", 100f,
                new ConfigDescription("Base seconds between ambient spawn checks (divided by SpawnRateMultiplier).\nDefault: 100 seconds.\nRange: 10.0 to 600.0", new AcceptableValueRange<float>(10f, 600f), new ConfigurationManagerAttributes { Order = --order }));
            AmbientSpawnChance = Config.Bind("2. Ambient Spawns", "AmbientSpawnChance", 50f,
                new ConfigDescription("Percentage chance (0-100) to spawn ambient Dvergrs each interval check.\nDefault: 50%.\nRange: 1.0 to 100.0", new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = --order }));
            AmbientGroupMin = Config.Bind("2. Ambient Spawns", "AmbientGroupMin", 2,
                new ConfigDescription("Minimum group size for ambient Ashlands Dvergr patrols.\nDefault: 2.\nRange: 1 to 10", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = --order }));
            AmbientGroupMax = Config.Bind("2. Ambient Spawns", "AmbientGroupMax", 4,
                new ConfigDescription("Maximum group size for ambient Ashlands Dvergr patrols.\nDefault: 4.\nRange: 1 to 15", new AcceptableValueRange<int>(1, 15), new ConfigurationManagerAttributes { Order = --order }));
            AmbientSpawnRadiusMin = Config.Bind("2. Ambient Spawns", "AmbientSpawnRadiusMin", 40f,
                new ConfigDescription("Minimum distance in meters from players to spawn ambient Dvergrs.\nDefault: 40 meters.\nRange: 10.0 to 100.0", new AcceptableValueRange<float>(10f, 100f), new ConfigurationManagerAttributes { Order = --order }));
            AmbientSpawnRadiusMax = Config.Bind("2. Ambient Spawns", "AmbientSpawnRadiusMax", 80f,
                new ConfigDescription("Maximum distance in meters from players to spawn ambient Dvergrs.\nDefault: 80 meters.\nRange: 40.0 to 200.0", new AcceptableValueRange<float>(40f, 200f), new ConfigurationManagerAttributes { Order = --order }));

            HealthMultiplier = Config.Bind("3. Combat Stats", "HealthMultiplier", 1.30f,
                new ConfigDescription("Base health multiplier for Dvergrs in the Ashlands (default: 1.30 = +30% base HP: 1000 -> 1300).\nStar levels add +25% HP per star (0-star: 1300 HP, 1-star: 1625 HP, 2-star: 1950 HP).\nRange: 0.5 to 3.0", new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --order }));
            DamageMultiplier = Config.Bind("3. Combat Stats", "DamageMultiplier", 1.20f,
                new ConfigDescription("Outgoing damage multiplier for Ashlands Dvergrs when UseAshlandsBloodWeapons is false (melee strikes, arbalest bolts, and magic AOEs).\nDefault: 1.20 (+20% base damage, +25% at 1-star; 2-star skips default star damage scaling due to weapon buff).\nRange: 0.5 to 3.0", new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --order }));
            MageHealthMultiplier = Config.Bind("3. Combat Stats", "MageHealthMultiplier", 1.15f,
                new ConfigDescription("Separate base health multiplier for Dvergr Mages in the Ashlands (Fire, Ice, Support).\nSet lower than warriors/crossbowmen by default to balance glass-cannon magic power (default: 1.15 = +15% base HP: 650 -> 747.5).\nRange: 0.5 to 3.0", new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --order }));
            MageDamageMultiplier = Config.Bind("3. Combat Stats", "MageDamageMultiplier", 1.10f,
                new ConfigDescription("Separate outgoing damage multiplier for Dvergr Mages in the Ashlands.\nSets lower spell/AOE scaling by default (default: 1.10 = +10% base damage, or baseline staff ratio modifier).\nRange: 0.5 to 3.0", new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --order }));
            UseAshlandsBloodWeapons = Config.Bind("3. Combat Stats", "UseAshlandsBloodWeapons", true,
                new ConfigDescription("Equip 2-star Ashlands Dvergrs with their equivalent Ashlands Blood Weapon / upgraded magic staff (Wound Ripper for crossbowmen, Staff of Fracturing / Dundr / fully upgraded Staff of Frost for mages) with Bloodstone missing-HP damage scaling (0 and 1-star Dvergrs wield default weapons).\nDefault: true", null, new ConfigurationManagerAttributes { Order = --order }));
            PreventUnprovokedLightningFriendlyFire = Config.Bind("3. Combat Stats", "PreventUnprovokedLightningFriendlyFire", true,
                new ConfigDescription("Prevent Dvergrs from taking player lightning damage (e.g. Storm weapon chain lightning) unless they have already been attacked directly by a player (aggravated).\nDefault: true", null, new ConfigurationManagerAttributes { Order = --order }));
            PassiveHealPercentPerTick = Config.Bind("3. Combat Stats", "PassiveHealPercentPerTick", 1.0f,
                new ConfigDescription("Percentage of max health regenerated per heal tick by Ashlands Dvergrs (0 = disabled).\nDefault: 1.0% every 5 seconds (~8 HP/tick at 0-star, ~15 HP/tick at 2-star).\nRange: 0.0 to 10.0", new AcceptableValueRange<float>(0.0f, 10.0f), new ConfigurationManagerAttributes { Order = --order }));
            PassiveHealIntervalSeconds = Config.Bind("3. Combat Stats", "PassiveHealIntervalSeconds", 5.0f,
                new ConfigDescription("Seconds between passive regeneration ticks for Ashlands Dvergrs.\nDefault: 5.0 seconds.\nRange: 1.0 to 60.0", new AcceptableValueRange<float>(1.0f, 60.0f), new ConfigurationManagerAttributes { Order = --order }));

            // Levels count from 1, so stars equal level minus one. For example, MaxLevel 3 allows
            // at most 2 stars.
            MinLevel = Config.Bind("4. Stars & Levels", "MinLevel", 1,
                new ConfigDescription("Minimum level for Ashlands Dvergrs (1 = 0 stars, 2 = 1 star, 3 = 2 stars).\nDefault: 1 (0 stars).\nRange: 1 to 3", new AcceptableValueRange<int>(1, 3), new ConfigurationManagerAttributes { Order = --order }));
            MaxLevel = Config.Bind("4. Stars & Levels", "MaxLevel", 3,
                new ConfigDescription("Maximum level for Ashlands Dvergrs (1 = 0 stars, 2 = 1 star, 3 = 2 stars).\nDefault: 3 (2 stars).\nRange: 1 to 3", new AcceptableValueRange<int>(1, 3), new ConfigurationManagerAttributes { Order = --order }));
            LevelUpChance = Config.Bind("4. Stars & Levels", "LevelUpChance", 50f,
                new ConfigDescription("Percentage chance (0-100) per star roll to upgrade to next rank.\nDefault: 50%.\nRange: 0.0 to 100.0", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = --order }));
            VisualScale1Star = Config.Bind("4. Stars & Levels", "VisualScale1Star", 1.05f,
                new ConfigDescription("Visual body scale multiplier for 1-star Ashlands Dvergrs.\nDefault: 1.05 (5% larger).\nRange: 1.0 to 1.5", new AcceptableValueRange<float>(1.0f, 1.5f), new ConfigurationManagerAttributes { Order = --order }));
            VisualScale2Star = Config.Bind("4. Stars & Levels", "VisualScale2Star", 1.10f,
                new ConfigDescription("Visual body scale multiplier for 2-star Ashlands Dvergrs.\nDefault: 1.10 (10% larger).\nRange: 1.0 to 2.0", new AcceptableValueRange<float>(1.0f, 2.0f), new ConfigurationManagerAttributes { Order = --order }));
            EnableCoolVisuals = Config.Bind("4. Stars & Levels", "EnableCoolVisuals", true,
                new ConfigDescription("Enhances starred Ashlands Dvergrs with subtle veteran armor shading and a soft warm rim light while preserving their original textures.\nDefault: true", null, new ConfigurationManagerAttributes { Order = --order }));
            Enable2StarBossEffects = Config.Bind("4. Stars & Levels", "Enable2StarBossEffects", true,
                new ConfigDescription("Adds boss visual effects (glowing boss aura, hand & chest boss energy particles, and arcane boss runes) to 2-star Ashlands Dvergrs.\nDefault: true", null, new ConfigurationManagerAttributes { Order = --order }));
            AuraLightIntensity = Config.Bind("4. Stars & Levels", "AuraLightIntensity", 0.6f,
                new ConfigDescription("Intensity multiplier for the subtle warm rim light on Ashlands Dvergrs (0 = disable light).\nDefault: 0.6.\nRange: 0.0 to 3.0", new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { Order = --order }));

            EnableDeepNorthBuff = Config.Bind("5. Deep North", "EnableDeepNorthBuff", true,
                new ConfigDescription("Slightly buff Deep North Dvergrs and split spawns 50/50 between Nord Crossbowmen and Protection + Northern Vengeance Mages (no healing).\nDefault: true", null, new ConfigurationManagerAttributes { Order = --order }));
            DeepNorthHealthMultiplier = Config.Bind("5. Deep North", "DeepNorthHealthMultiplier", 1.15f,
                new ConfigDescription("Base health multiplier for Deep North Dvergrs (default: 1.15 = +15% base HP: 1500 -> 1725 for Nord Crossbowman, 1100 -> 1265 for Deep North Mage).\nRange: 0.5 to 3.0", new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --order }));
            DeepNorthDamageMultiplier = Config.Bind("5. Deep North", "DeepNorthDamageMultiplier", 1.10f,
                new ConfigDescription("Outgoing damage multiplier for Deep North Dvergrs.\nDefault: 1.10 (+10% damage).\nRange: 0.5 to 3.0", new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --order }));
            DeepNorthMageSpawnChance = Config.Bind("5. Deep North", "DeepNorthMageSpawnChance", 50f,
                new ConfigDescription("Percentage chance (0-100) for Deep North Dvergr spawns to be a Staff of Protection + Northern Vengeance Mage (no healing) instead of a Nord Crossbowman.\nDefault: 50% (50/50 split).\nRange: 0.0 to 100.0", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = --order }));

            // Writes any newly bound keys and their defaults to the file. It runs before the
            // watcher is created, so this first write does not start a reload.
            Config.Save();

            // SettingChanged covers single edits made in game. ConfigReloaded covers a full reread
            // of the file, which the watcher starts.
            Config.SettingChanged += OnSettingChanged;
            Config.ConfigReloaded += OnConfigReloaded;
            SetupConfigFileWatcher();

            // Only one test mode can run: if both variables are "1", the render validation branch
            // wins. MakeAllAssetsLoadable is called before its coroutine starts.
            if (Environment.GetEnvironmentVariable("RENDER_DVERGR_VALIDATION") == "1")
            {
                SoftReferenceableAssets.Runtime.MakeAllAssetsLoadable();
                StartCoroutine(RenderDvergrValidationCoroutine());
            }
            else if (Environment.GetEnvironmentVariable("LIVE_WORLD_TEST") == "1")
            {
                StartCoroutine(LiveDeepNorthWorldTestCoroutine());
            }

            // Patching comes last, so every patched method already finds its config entries bound.
            Harmony harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(AshlandsDvergrPlugin));

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Watches only the plugin's own config file, not the whole config folder. If the path has
        /// no folder or file name, it returns without a watcher and live reload from disk is off.
        /// </summary>
        private void SetupConfigFileWatcher()
        {
            try
            {
                string configFilePath = Config.ConfigFilePath;
                string? directory = System.IO.Path.GetDirectoryName(configFilePath);
                string fileName = System.IO.Path.GetFileName(configFilePath);

                if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName)) return;

                // FileName and Size are watched along with LastWrite, and Created and Renamed are
                // handled as well as Changed. A save that replaces the file, rather than writing
                // into it, therefore still starts a reload.
                _configFileWatcher = new FileSystemWatcher(directory, fileName)
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };

                // Events arrive on a thread-pool thread, so they are only queued here and Update
                // handles them on the main thread, where game objects and the network may be used.
                _configFileWatcher.Changed += QueueConfigFileDiskChange;
                _configFileWatcher.Created += QueueConfigFileDiskChange;
                _configFileWatcher.Renamed += QueueConfigFileDiskChange;

                Log.LogInfo("Watching text config file for edits: " + configFilePath);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not set up text config file watcher: " + ex.Message);
            }
        }

        private static void QueueConfigFileDiskChange(object? sender, FileSystemEventArgs e) => _pendingConfigFileEvent = e;

        private void Update()
        {
            FileSystemEventArgs? e = Interlocked.Exchange(ref _pendingConfigFileEvent, null);
            if (e != null) OnConfigFileDiskChanged(_configFileWatcher, e);
        }

        /// <summary>
        /// Clients that are connected to a server ignore disk edits, because the server's values
        /// win. With no ZNet at all, such as in the main menu, the reload goes ahead.
        /// </summary>
        private static void OnConfigFileDiskChanged(object? sender, FileSystemEventArgs e)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
            // This is a one-second debounce. One save often raises several events: with events at
            // 0 ms and 300 ms, only the first reloads. The timestamp is stamped before the reload,
            // so events raised while reloading are dropped too.
            if ((DateTime.Now - _lastConfigReloadTime).TotalMilliseconds < 1000) return;

            _lastConfigReloadTime = DateTime.Now;

            try
            {
                Log.LogInfo("Text config file modified on disk. Reloading settings...");
                // The plugin is found through Chainloader by its GUID. If it is not registered,
                // the lookup throws, and the catch below only logs the error.
                Chainloader.PluginInfos[PluginGuid].Instance.Config.Reload();
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to reload text config file: " + ex.Message);
            }
        }

        /// <summary>
        /// Every reload refreshes prefab stats. Only the server, and only when it is not applying a
        /// sync, sends the reloaded values to all peers.
        /// </summary>
        private static void OnConfigReloaded(object? sender, EventArgs e)
        {
            RefreshPrefabStats();

            if (!_isApplyingRemoteSync && ZNet.instance != null && ZNet.instance.IsServer())
            {
                BroadcastConfigToPeers();
            }
        }

        /// <summary>
        /// There are four cases. A value applied from the server only refreshes. On the server, it
        /// refreshes and broadcasts. An admin or host client forwards the new value to the server.
        /// Any other client puts the value back to the last synced value.
        /// </summary>
        private static void OnSettingChanged(object? sender, SettingChangedEventArgs e)
        {
            if (_isApplyingRemoteSync)
            {
                RefreshPrefabStats();
                return;
            }

            // With no ZNet (single player before a world, or the menu), the edit is simply kept
            // and refreshed at the end.
            if (ZNet.instance != null)
            {
                if (ZNet.instance.IsServer())
                {
                    RefreshPrefabStats();
                    BroadcastConfigToPeers();
                    return;
                }
                else if (e?.ChangedSetting != null)
                {
                    string key = e.ChangedSetting.Definition.Key;
                    // An admin client keeps its local edit and sends the key and serialized value
                    // through the routed RPC. The server's next broadcast then becomes
                    // authoritative.
                    if (IsLocalAdminOrHost())
                    {
                        string serializedValue = e.ChangedSetting.GetSerializedValue();
                        ZRoutedRpc.instance?.InvokeRoutedRPC("AshlandsDvergrMod_SetConfig", key, serializedValue);
                    }
                    else
                    {
                        // For example, if the server sent SpawnRateMultiplier "2" and a non-admin
                        // client sets 5, the entry is set back to "2". A key the server never sent
                        // keeps the local edit.
                        if (LastSyncedValues.TryGetValue(key, out string? syncedValue))
                        {
                            // Setting the value back raises SettingChanged again. The flag sends
                            // that nested call down the refresh-only branch, so it does not loop.
                            _isApplyingRemoteSync = true;
                            try
                            {
                                e.ChangedSetting.SetSerializedValue(syncedValue);
                            }
                            finally
                            {
                                _isApplyingRemoteSync = false;
                            }
                        }
                    }
                }
            }

            // Reached by the admin forward, by the non-admin revert, and when there is no ZNet.
            // The server case has already refreshed and returned.
            RefreshPrefabStats();
        }

        /// <summary>
        /// This is true when there is no network (menu or offline) and on the server itself. If the
        /// admin check throws, the answer is false, so the client stays locked.
        /// </summary>
        internal static bool IsLocalAdminOrHost()
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
            try
            {
                return ZNet.instance.LocalPlayerIsAdminOrHost();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks every setting read-only in the configuration manager for clients that are not
        /// admin or host, and makes them editable again otherwise. It changes only the display
        /// attributes, not the values.
        /// </summary>
        private static void UpdateConfigReadOnlyState()
        {
            if (Instance == null) return;
            bool isLocked = !IsLocalAdminOrHost();

            foreach (var entry in Instance.Config)
            {
                if (entry.Value?.Description?.Tags != null)
                {
                    foreach (var tag in entry.Value.Description.Tags)
                    {
                        if (tag is ConfigurationManagerAttributes attributes)
                        {
                            attributes.ReadOnly = isLocked;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The wire format is an int count followed by that many pairs of key string and serialized
        /// value string. Only the key is written, not the section, so keys must be unique across
        /// sections: the receiver matches on the key alone.
        /// </summary>
        private static ZPackage BuildConfigPackage()
        {
            ZPackage pkg = new ZPackage();
            // With no plugin instance, the package still has a valid count of 0, so the receiver
            // reads nothing further.
            if (Instance == null)
            {
                pkg.Write(0);
                return pkg;
            }

            pkg.Write(Instance.Config.Count);
            foreach (var entry in Instance.Config)
            {
                pkg.Write(entry.Key.Key);
                pkg.Write(entry.Value.GetSerializedValue());
            }
            return pkg;
        }

        /// <summary>
        /// Runs only on the server. A target of 0, the default, sends to all peers; a non-zero id
        /// sends the same package to that one peer.
        /// </summary>
        private static void BroadcastConfigToPeers(long targetPeerId = 0L)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;

            ZPackage pkg = BuildConfigPackage();
            if (targetPeerId == 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "AshlandsDvergrMod_SyncConfig", pkg);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(targetPeerId, "AshlandsDvergrMod_SyncConfig", pkg);
            }
        }

        /// <summary>
        /// The server ignores this, because its own values are authoritative; only clients apply
        /// the package, and only when the server sent it, since any peer can route it to all.
        /// </summary>
        private static void RPC_AshlandsDvergrSyncConfig(long sender, ZPackage pkg)
        {
            if (Instance == null || pkg == null || (ZNet.instance != null && ZNet.instance.IsServer())) return;
            if (ZNet.instance != null && sender != ZNet.instance.GetServerPeerID()) return;

            int count = pkg.ReadInt();
            // Saving on each set is turned off during the apply, so the server's values change the
            // session but are not written into the client's own config file.
            bool oldSave = Instance.Config.SaveOnConfigSet;
            Instance.Config.SaveOnConfigSet = false;
            _isApplyingRemoteSync = true;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    string value = pkg.ReadString();
                    // Each value is recorded even when no local entry matches its key. The revert
                    // logic in OnSettingChanged then knows every value the server sent.
                    LastSyncedValues[key] = value;
                    var entry = FindConfigEntryByKey(key);
                    // Keys with no local entry are skipped. If the package is truncated,
                    // ReadString throws, and the finally block still clears the flag and restores
                    // saving.
                    entry?.SetSerializedValue(value);
                }
            }
            finally
            {
                _isApplyingRemoteSync = false;
                Instance.Config.SaveOnConfigSet = oldSave;
            }

            // Locking runs after the values are applied, so a client that is not admin sees the
            // server's values as read-only.
            UpdateConfigReadOnlyState();
            RefreshPrefabStats();
            Log.LogInfo($"Synced {count} Ashlands Dvergr settings from world host/server.");
        }

        /// <summary>
        /// The server answers a sync request with the full package, sent only to the peer that
        /// asked.
        /// </summary>
        private static void RPC_AshlandsDvergrRequestSync(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            BroadcastConfigToPeers(sender);
        }
    }
}
