/*
 * Boosts Dvergr enemies in the Ashlands biome through BepInEx configuration and Harmony patches on
 * the game's spawners, characters, console and combat code. Spawner, spawn-area and spawn-system
 * patches scale rates, counts and level ranges once per object. They either swap a creature prefab
 * for a variant drawn from a shuffled ten-slot deck or add weighted mage entries. Static flags set
 * in spawn and console prefixes let the character Awake and SetLevel patches recognise the new
 * creature, tag its network ZDO and assign its level and scaled health once. Attack and AOE
 * postfixes rescale outgoing damage by star level and weapon tier. Config edits from the settings
 * UI or the file on disk re-apply prefab health and visuals; an environment variable instead runs
 * a validation render that, unless it exits early, ends the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AshlandsDvergrMod
{
    /// <summary>
    /// BepInEx loads this class as the plugin; its Awake binds every setting and installs all the
    /// Harmony patch methods declared below, and Update drains file-change events from the config
    /// watcher.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class AshlandsDvergrPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID also serves as the Harmony instance id and as the key used to find this plugin
        /// in the chainloader when the config file is reloaded, so all three uses depend on it
        /// staying the same string.
        /// </summary>
        public const string PluginGuid = "com.valheim.ashlandsdvergrmod";
        public const string PluginName = "Ashlands Dvergr Boost";
        public const string PluginVersion = "2.0.3";

        /// <summary>
        /// Set in Awake; the static helpers and patches log through it, so they rely on Awake
        /// having run before the game calls any patched method.
        /// </summary>
        internal static ManualLogSource Log;

        // Configuration Entries
        internal static ConfigEntry<float> SpawnRateMultiplier;
        /// <summary>
        /// Entries are read through .Value at each use, so later calls see edited values. Spawner,
        /// spawn-area and spawn-system objects are patched only once each, so they keep the values
        /// that applied when they woke.
        /// </summary>
        internal static ConfigEntry<float> CampRespawnIntervalMinutes;
        internal static ConfigEntry<float> VarietyDvergrSpawnChance;
        internal static ConfigEntry<bool> EnableFireMageSpawns;
        internal static ConfigEntry<bool> EnableIceMageSpawns;
        internal static ConfigEntry<bool> EnableSupportMageSpawns;
        internal static ConfigEntry<bool> EnableAmbientAshlandsSpawns;
        internal static ConfigEntry<int> AmbientMaxSpawned;
        internal static ConfigEntry<float> AmbientSpawnInterval;
        internal static ConfigEntry<float> AmbientSpawnChance;
        internal static ConfigEntry<int> AmbientGroupMin;
        internal static ConfigEntry<int> AmbientGroupMax;
        internal static ConfigEntry<float> AmbientSpawnRadiusMin;
        internal static ConfigEntry<float> AmbientSpawnRadiusMax;
        internal static ConfigEntry<float> HealthMultiplier;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> MageHealthMultiplier;
        internal static ConfigEntry<float> MageDamageMultiplier;
        internal static ConfigEntry<bool> UseAshlandsBloodWeapons;
        internal static ConfigEntry<float> PassiveHealPercentPerTick;
        internal static ConfigEntry<float> PassiveHealIntervalSeconds;
        internal static ConfigEntry<int> MinLevel;
        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<float> LevelUpChance;
        internal static ConfigEntry<float> VisualScale1Star;
        internal static ConfigEntry<float> VisualScale2Star;
        internal static ConfigEntry<bool> EnableCoolVisuals;
        internal static ConfigEntry<bool> Enable2StarBossEffects;
        internal static ConfigEntry<float> AuraLightIntensity;

        /// <summary>
        /// The three mage variant names, in the same order that GetEnabledVarietyMagePrefabNames
        /// adds them when their toggles are on.
        /// </summary>
        internal static readonly string[] VarietyDvergrPrefabNames = new string[] { "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport" };
        /// <summary>
        /// These sets hold Unity instance IDs of spawn lists, creature spawners and spawn areas
        /// that have already been scaled. Each patch multiplies fields in place, so a second pass
        /// on the same object would compound the multiplier; the ID check stops that.
        /// </summary>
        private static readonly HashSet<int> PatchedSpawnLists = new HashSet<int>();
        private static readonly HashSet<int> PatchedCreatureSpawners = new HashSet<int>();
        private static readonly HashSet<int> PatchedSpawnAreas = new HashSet<int>();
        /// <summary>
        /// Maps a prefab's instance ID to its health before any multiplier was applied. Both the
        /// scene postfix and RefreshPrefabStats compute from this stored value, so changing the
        /// multiplier replaces the old scaling instead of stacking on it.
        /// </summary>
        private static readonly Dictionary<int, float> OriginalPrefabHealth = new Dictionary<int, float>();
        /// <summary>
        /// Holds prefabs loaded through soft references, with case-insensitive keys, so repeat
        /// lookups skip the asset load. Only successful loads are stored.
        /// </summary>
        private static readonly Dictionary<string, GameObject> CachedSoftRefPrefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One generator shared by the deck shuffle, mage picks and level rolls.
        /// </summary>
        private static readonly System.Random VarietyRng = new System.Random();
        /// <summary>
        /// The current ten-slot deck of spawn names. Each roll consumes the slot at
        /// VarietyDeckIndex, and the deck is rebuilt once all ten are used.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> VarietyDeck = new System.Collections.Generic.List<string>(10);
        private static int VarietyDeckIndex = 0;
        /// <summary>
        /// A negative sentinel, so the first roll with any positive chance differs by more than 0.5
        /// and builds a deck.
        /// </summary>
        private static float LastDeckVarietyChance = -1f;

        /// <summary>
        /// Ambient flags that a prefix sets around a spawn call and a postfix clears. Character
        /// patches that run during the spawn read them to tell that the new creature came from an
        /// Ashlands spawner or a console command.
        /// </summary>
        internal static bool InsideSpawnerSpawn;
        internal static bool InsideConsoleSpawn;
        internal static bool InsideConsoleVarietySplit;
        /// <summary>
        /// A level parsed from the fourth console argument. It takes effect only while
        /// InsideConsoleSpawn is set, and zero means the level is rolled instead.
        /// </summary>
        internal static int ConsoleExplicitLevel = 0;
        /// <summary>
        /// A level handed in for the next variety spawn. When it is positive it counts as an
        /// Ashlands spawn, marks the enhancer as spawner-made, and takes priority over the console
        /// level and the random roll.
        /// </summary>
        internal static int PendingVarietySpawnLevel;
        /// <summary>
        /// Set while a spawner or console command is producing a rolled variant. Initialization
        /// copies it into the enhancer's WasSpawnedBySpawner and into the ZDO's VarietyChecked
        /// flag.
        /// </summary>
        internal static bool VarietyReplacedInCurrentSpawn = false;

        /// <summary>
        /// The watcher raises events on thread-pool threads. The handler only stores the latest
        /// event in _pendingConfigFileEvent, and Update consumes it on the main thread, where
        /// touching game objects is allowed.
        /// </summary>
        private static FileSystemWatcher _configFileWatcher;
        private static FileSystemEventArgs _pendingConfigFileEvent;
        private static DateTime _lastConfigReloadTime = DateTime.MinValue;

        private void Awake()
        {
            // Assigned before any Bind call so that anything logging during setup has a logger.
            Log = Logger;

            // Descending order values control the ConfigurationManager UI order
            int sectionOrder = 100;

            // 1. Spawning
            SpawnRateMultiplier = Config.Bind("1. Spawning", "SpawnRateMultiplier", 3.0f,
                new ConfigDescription("Global multiplier for Ashlands Dvergr spawn rate, spawn chance, group sizes, and spawner weights.\nDefault: 3.0 (3x faster spawns, 3x capacity).\nRange: 0.5 to 10.0",
                new AcceptableValueRange<float>(0.5f, 10.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // Each Bind uses --sectionOrder, so the values count down from 99 (99, 98, 97 and so
            // on). The settings UI shows higher orders first, which keeps the entries in
            // declaration order.
            CampRespawnIntervalMinutes = Config.Bind("1. Spawning", "CampRespawnIntervalMinutes", 6.7f,
                new ConfigDescription("Base respawn interval in minutes for Ashlands Dvergr ruin/camp spawners (divided by SpawnRateMultiplier).\nDefault: 6.7 minutes.\nRange: 0.5 to 60.0",
                new AcceptableValueRange<float>(0.5f, 60.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // The deck turns this percentage into a whole number of mage slots out of ten. For
            // example, 33 rounds to 3 mages and 7 crossbowmen per ten spawns, and 50 gives 5 and
            // 5.
            VarietyDvergrSpawnChance = Config.Bind("1. Spawning", "VarietyDvergrSpawnChance", 50.0f,
                new ConfigDescription("Percentage chance (0-100) for Ashlands Dvergr spawns to be a variety type (Fire Mage, Ice Mage, or Support Mage) instead of standard DvergerAshlands.\nDefault: 50% (giving a 50% Crossbow / 50% Mages split: ~16.7% Fire / 16.7% Ice / 16.7% Support).\nRange: 0.0 to 100.0",
                new AcceptableValueRange<float>(0.0f, 100.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            EnableFireMageSpawns = Config.Bind("1. Spawning", "EnableFireMageSpawns", true,
                new ConfigDescription("Allow Fire Mages (DvergerMageFire with Staff of Fracturing) to appear in Ashlands spawns.\nDefault: true",
                null, new ConfigurationManagerAttributes { Order = --sectionOrder }));

            EnableIceMageSpawns = Config.Bind("1. Spawning", "EnableIceMageSpawns", true,
                new ConfigDescription("Allow Ice Mages (DvergerMageIce with Dundr) to appear in Ashlands spawns.\nDefault: true",
                null, new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // Off by default, so with stock settings the deck and the added ambient and spawn-area
            // entries draw only from the fire and ice mages.
            EnableSupportMageSpawns = Config.Bind("1. Spawning", "EnableSupportMageSpawns", false,
                new ConfigDescription("Allow Support Mages (DvergerMageSupport with default Dvergr Staff of Healing, Heal, & Buff) to appear in Ashlands spawns.\nDefault: false",
                null, new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // 2. Ambient Spawns
            EnableAmbientAshlandsSpawns = Config.Bind("2. Ambient Spawns", "EnableAmbientAshlandsSpawns", true,
                new ConfigDescription("Add ambient Dvergr patrol spawns throughout the Ashlands biome in addition to camp/ruin spawners.\nSpawns are server/zone-owner authoritative outside lava.\nDefault: true",
                null, new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // Caps the ambient DvergerAshlands entry directly. Each added mage entry gets half of
            // it, rounded down and at least 1: the default 6 gives 3 per mage type.
            AmbientMaxSpawned = Config.Bind("2. Ambient Spawns", "AmbientMaxSpawned", 6,
                new ConfigDescription("Maximum active ambient Dvergrs allowed per Ashlands sector.\nDefault: 6.\nRange: 1 to 30",
                new AcceptableValueRange<int>(1, 30), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            AmbientSpawnInterval = Config.Bind("2. Ambient Spawns", "AmbientSpawnInterval", 100.0f,
                new ConfigDescription("Base seconds between ambient spawn checks (divided by SpawnRateMultiplier).\nDefault: 100 seconds.\nRange: 10.0 to 600.0",
                new AcceptableValueRange<float>(10.0f, 600.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            AmbientSpawnChance = Config.Bind("2. Ambient Spawns", "AmbientSpawnChance", 50.0f,
                new ConfigDescription("Percentage chance (0-100) to spawn ambient Dvergrs each interval check.\nDefault: 50%.\nRange: 1.0 to 100.0",
                new AcceptableValueRange<float>(1.0f, 100.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            AmbientGroupMin = Config.Bind("2. Ambient Spawns", "AmbientGroupMin", 2,
                new ConfigDescription("Minimum group size for ambient Ashlands Dvergr patrols.\nDefault: 2.\nRange: 1 to 10",
                new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            AmbientGroupMax = Config.Bind("2. Ambient Spawns", "AmbientGroupMax", 4,
                new ConfigDescription("Maximum group size for ambient Ashlands Dvergr patrols.\nDefault: 4.\nRange: 1 to 15",
                new AcceptableValueRange<int>(1, 15), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            AmbientSpawnRadiusMin = Config.Bind("2. Ambient Spawns", "AmbientSpawnRadiusMin", 40.0f,
                new ConfigDescription("Minimum distance in meters from players to spawn ambient Dvergrs.\nDefault: 40 meters.\nRange: 10.0 to 100.0",
                new AcceptableValueRange<float>(10.0f, 100.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // The spawn-system patch forces the maximum to be at least the minimum plus 5 m, so a
            // 60 m minimum with a 40 m maximum spawns between 60 and 65 m.
            AmbientSpawnRadiusMax = Config.Bind("2. Ambient Spawns", "AmbientSpawnRadiusMax", 80.0f,
                new ConfigDescription("Maximum distance in meters from players to spawn ambient Dvergrs.\nDefault: 80 meters.\nRange: 40.0 to 200.0",
                new AcceptableValueRange<float>(40.0f, 200.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // 3. Combat Stats
            HealthMultiplier = Config.Bind("3. Combat Stats", "HealthMultiplier", 1.2f,
                new ConfigDescription("Base health multiplier for Dvergrs in the Ashlands (default: 1.20 = +20% base HP: 600 -> 720).\nStar levels add +25% HP per star (0-star: 720 HP, 1-star: 900 HP, 2-star: 1080 HP).\nRange: 0.5 to 3.0",
                new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // Used for 0-star and 1-star Dvergrs, and for 2-star ones when blood weapons are off.
            // The blood-weapon formula divides this value by 1.25, so raising it also scales
            // 2-star damage proportionally.
            DamageMultiplier = Config.Bind("3. Combat Stats", "DamageMultiplier", 1.25f,
                new ConfigDescription("Outgoing damage multiplier for Ashlands Dvergrs when UseAshlandsBloodWeapons is false (melee strikes, arbalest bolts, and magic AOEs).\nDefault: 1.25 (+25% base damage, +25% at 1-star; 2-star skips default star damage scaling due to weapon buff).\nRange: 0.5 to 3.0",
                new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // Applied on top of a 650 health floor for mage prefabs. A mage prefab whose original
            // health is below 650 is first lifted to 650, then multiplied: 650 × 1.08 = 702.
            MageHealthMultiplier = Config.Bind("3. Combat Stats", "MageHealthMultiplier", 1.08f,
                new ConfigDescription("Separate base health multiplier for Dvergr Mages in the Ashlands (Fire, Ice, Support).\nSet lower than warriors/crossbowmen by default to balance glass-cannon magic power (default: 1.08 = +8% base HP: 450 -> 486).\nRange: 0.5 to 3.0",
                new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            MageDamageMultiplier = Config.Bind("3. Combat Stats", "MageDamageMultiplier", 1.1f,
                new ConfigDescription("Separate outgoing damage multiplier for Dvergr Mages in the Ashlands.\nSets lower spell/AOE scaling by default (default: 1.10 = +10% base damage, or baseline staff ratio modifier).\nRange: 0.5 to 3.0",
                new AcceptableValueRange<float>(0.5f, 3.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // Checked by the damage patches only at character level 3 or higher (two stars and
            // up), where it switches to the missing-health blood formula.
            UseAshlandsBloodWeapons = Config.Bind("3. Combat Stats", "UseAshlandsBloodWeapons", true,
                new ConfigDescription("Equip 2-star Ashlands Dvergrs with their equivalent Ashlands Blood Weapon / upgraded magic staff (Wound Ripper for crossbowmen, Staff of Fracturing / Dundr / fully upgraded Staff of Frost for mages) with Bloodstone missing-HP damage scaling (0 and 1-star Dvergrs wield default weapons).\nDefault: true",
                null, new ConfigurationManagerAttributes { Order = --sectionOrder }));

            PassiveHealPercentPerTick = Config.Bind("3. Combat Stats", "PassiveHealPercentPerTick", 1.0f,
                new ConfigDescription("Percentage of max health regenerated per heal tick by Ashlands Dvergrs (0 = disabled).\nDefault: 1.0% every 5 seconds (~8 HP/tick at 0-star, ~15 HP/tick at 2-star).\nRange: 0.0 to 10.0",
                new AcceptableValueRange<float>(0.0f, 10.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            PassiveHealIntervalSeconds = Config.Bind("3. Combat Stats", "PassiveHealIntervalSeconds", 5.0f,
                new ConfigDescription("Seconds between passive regeneration ticks for Ashlands Dvergrs.\nDefault: 5.0 seconds.\nRange: 1.0 to 60.0",
                new AcceptableValueRange<float>(1.0f, 60.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // 4. Stars & Levels
            MinLevel = Config.Bind("4. Stars & Levels", "MinLevel", 1,
                new ConfigDescription("Minimum level for Ashlands Dvergrs (1 = 0 stars, 2 = 1 star, 3 = 2 stars).\nDefault: 1 (0 stars).\nRange: 1 to 3",
                new AcceptableValueRange<int>(1, 3), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // RollConfiguredLevel and the spawner patches treat this as at least MinLevel, so
            // setting it below the minimum just pins the level to the minimum.
            MaxLevel = Config.Bind("4. Stars & Levels", "MaxLevel", 3,
                new ConfigDescription("Maximum level for Ashlands Dvergrs (1 = 0 stars, 2 = 1 star, 3 = 2 stars).\nDefault: 3 (2 stars).\nRange: 1 to 3",
                new AcceptableValueRange<int>(1, 3), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // Each step from the minimum level toward the maximum succeeds with this chance. With
            // defaults 1, 3 and 50, levels 1, 2 and 3 come out about 50%, 25% and 25% of the time.
            LevelUpChance = Config.Bind("4. Stars & Levels", "LevelUpChance", 50.0f,
                new ConfigDescription("Percentage chance (0-100) per star roll to upgrade to next rank.\nDefault: 50%.\nRange: 0.0 to 100.0",
                new AcceptableValueRange<float>(0.0f, 100.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            VisualScale1Star = Config.Bind("4. Stars & Levels", "VisualScale1Star", 1.05f,
                new ConfigDescription("Visual body scale multiplier for 1-star Ashlands Dvergrs.\nDefault: 1.05 (5% larger).\nRange: 1.0 to 1.5",
                new AcceptableValueRange<float>(1.0f, 1.5f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // EnsureVisualStarSetups never lets the 2-star scale fall below the 1-star scale. With
            // 1-star at 1.05 and this at 1.03, both end up at 1.05.
            VisualScale2Star = Config.Bind("4. Stars & Levels", "VisualScale2Star", 1.10f,
                new ConfigDescription("Visual body scale multiplier for 2-star Ashlands Dvergrs.\nDefault: 1.10 (10% larger).\nRange: 1.0 to 2.0",
                new AcceptableValueRange<float>(1.0f, 2.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            EnableCoolVisuals = Config.Bind("4. Stars & Levels", "EnableCoolVisuals", true,
                new ConfigDescription("Enhances starred Ashlands Dvergrs with subtle veteran armor shading and a soft warm rim light while preserving their original textures.\nDefault: true",
                null, new ConfigurationManagerAttributes { Order = --sectionOrder }));

            Enable2StarBossEffects = Config.Bind("4. Stars & Levels", "Enable2StarBossEffects", true,
                new ConfigDescription("Adds boss visual effects (glowing boss aura, hand & chest boss energy particles, and arcane boss runes) to 2-star Ashlands Dvergrs.\nDefault: true",
                null, new ConfigurationManagerAttributes { Order = --sectionOrder }));

            AuraLightIntensity = Config.Bind("4. Stars & Levels", "AuraLightIntensity", 0.6f,
                new ConfigDescription("Intensity multiplier for the subtle warm rim light on Ashlands Dvergrs (0 = disable light).\nDefault: 0.6.\nRange: 0.0 to 3.0",
                new AcceptableValueRange<float>(0.0f, 3.0f), new ConfigurationManagerAttributes { Order = --sectionOrder }));

            // Save config immediately on boot to ensure Config Manager shows it
            Config.Save();
            // Edits in the settings UI raise SettingChanged, and a file reload raises
            // ConfigReloaded. Both re-run RefreshPrefabStats, so prefab health follows the new
            // multipliers without a restart.
            Config.SettingChanged += OnSettingChanged;
            Config.ConfigReloaded += OnConfigReloaded;

            // Runs after Config.Save so that the file being watched already exists on first
            // launch.
            SetupConfigFileWatcher();

            // The validation path runs only when this variable is exactly "1". It makes every
            // soft-referenced asset loadable, then starts a coroutine that renders a snapshot and
            // ends the process.
            if (Environment.GetEnvironmentVariable("RENDER_DVERGR_VALIDATION") == "1")
            {
                SoftReferenceableAssets.Runtime.MakeAllAssetsLoadable();
                StartCoroutine(RenderDvergrValidationCoroutine());
            }

            var harmony = new Harmony(PluginGuid);
            // Passing the type applies only the patch methods with Harmony attributes declared in
            // this class.
            harmony.PatchAll(typeof(AshlandsDvergrPlugin));

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Watches only this plugin's config file, not the folder. Any failure is logged as a
        /// warning, and the plugin keeps working without live file reloads.
        /// </summary>
        private void SetupConfigFileWatcher()
        {
            try
            {
                string configPath = Config.ConfigFilePath;
                string dir = System.IO.Path.GetDirectoryName(configPath);
                string file = System.IO.Path.GetFileName(configPath);

                // A path without a directory or file name part cannot be watched, so setup stops
                // quietly.
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file)) return;

                _configFileWatcher = new FileSystemWatcher(dir, file);
                // Size and LastWrite catch in-place edits, and FileName catches editors that save
                // by writing a new file and renaming it over the old one.
                _configFileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
                _configFileWatcher.IncludeSubdirectories = false;
                _configFileWatcher.EnableRaisingEvents = true;
                // Queued from the watcher's thread-pool thread, handled on the main thread in Update
                _configFileWatcher.Changed += QueueConfigFileDiskChange;
                _configFileWatcher.Created += QueueConfigFileDiskChange;
                _configFileWatcher.Renamed += QueueConfigFileDiskChange;

                Log.LogInfo($"Watching text config file for edits: {configPath}");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not set up text config file watcher: {ex.Message}");
            }
        }

        /// <summary>
        /// Overwrites any event not yet handled. A burst of disk events therefore collapses into
        /// one reload on the next frame.
        /// </summary>
        private static void QueueConfigFileDiskChange(object sender, FileSystemEventArgs e) => _pendingConfigFileEvent = e;

        /// <summary>
        /// Unity calls this every frame on the main thread, which is where the reload and its
        /// prefab changes must happen.
        /// </summary>
        private void Update()
        {
            // The atomic exchange takes the pending event and clears the slot in one step. An
            // event stored by the watcher thread during the call is kept for the next frame
            // instead of being lost.
            FileSystemEventArgs e = System.Threading.Interlocked.Exchange(ref _pendingConfigFileEvent, null);
            if (e != null) OnConfigFileDiskChanged(_configFileWatcher, e);
        }

        private static void OnConfigFileDiskChanged(object sender, FileSystemEventArgs e)
        {
            // Debounce rapid duplicate disk write events
            if ((DateTime.Now - _lastConfigReloadTime).TotalMilliseconds < 1000) return;
            // The timestamp only advances when a reload goes ahead, so any event within 1000 ms of
            // the last reload is dropped rather than postponed. An edit saved twice within one
            // second reloads only the first state seen.
            _lastConfigReloadTime = DateTime.Now;

            // Force BepInEx to reload config file and trigger ConfigReloaded / SettingChanged callbacks
            try
            {
                Log.LogInfo("Text config file modified on disk. Reloading settings...");
                // Reload re-reads the file into the bound entries and raises ConfigReloaded, which
                // calls RefreshPrefabStats. A failure, such as the file being locked mid-write, is
                // logged and the old values stay.
                BepInEx.Bootstrap.Chainloader.PluginInfos[PluginGuid].Instance.Config.Reload();
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to reload text config file: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles a full file reload the same way as a single setting change.
        /// </summary>
        private static void OnConfigReloaded(object sender, EventArgs e)
        {
            RefreshPrefabStats();
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            RefreshPrefabStats();
        }

        /// <summary>
        /// Re-applies health to the five Dvergr prefabs from their recorded original values, then
        /// refreshes visuals on every live enhancer. It does nothing before the network scene
        /// exists, and it skips any prefab whose original health the scene postfix never recorded.
        /// Already spawned creatures keep their current health; only prefabs and visuals change.
        /// </summary>
        private static void RefreshPrefabStats()
        {
            if (ZNetScene.instance == null) return;

            string[] dverjarPrefabNames = { "DvergerAshlands", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "Dverger" };
            foreach (var name in dverjarPrefabNames)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) continue;

                Character ch = prefab.GetComponent<Character>();
                if (ch != null && OriginalPrefabHealth.TryGetValue(prefab.GetInstanceID(), out float origHealth))
                {
                    // Mages are lifted to at least 650 before scaling, just as in the scene
                    // postfix, so both paths give the same number for the same settings.
                    float minHealth = IsDvergrMage(ch) ? Mathf.Max(origHealth, 650f) : origHealth;
                    float newMult = GetHealthMultiplierFor(ch);
                    ch.m_health = minHealth * newMult;
                    EnsureVisualStarSetups(ch);
                    Log.LogInfo($"Refreshed {name} prefab base health to {ch.m_health} (mult={newMult}).");
                }
            }

            // Refresh visual scales for all active instances
            AshlandsDvergrEnhancer[] enhancers = UnityEngine.Object.FindObjectsByType<AshlandsDvergrEnhancer>(FindObjectsSortMode.None);
            // Existing creatures get their scale and shading redone, so visual settings take
            // effect right away.
            foreach (AshlandsDvergrEnhancer enh in enhancers)
            {
                if (enh != null)
                {
                    enh.ApplyCoolVisuals(false);
                }
            }
        }

        /// <summary>
        /// Matches by Dverger faction first, then by name. Any object whose name contains "Dverger"
        /// or "Dvergr", in any letter case, counts, whatever its faction.
        /// </summary>
        internal static bool IsDvergrPrefab(GameObject go)
        {
            if (go == null) return false;

            Character ch = go.GetComponent<Character>();
            if (ch != null && ch.m_faction == Character.Faction.Dverger) return true;

            string name = go.name;
            if (name.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Dvergr", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        /// <summary>
        /// Tries the world generator's Ashlands test first, then checks whether the biome flags at
        /// the position include AshLands. It returns false when neither test matches or no world
        /// generator instance exists.
        /// </summary>
        internal static bool IsInAshlands(Vector3 pos)
        {
            if (WorldGenerator.IsAshlands(pos.x, pos.z)) return true;
            if (WorldGenerator.instance != null)
            {
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos);
                if ((biome & Heightmap.Biome.AshLands) != 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a character gets the Ashlands treatment. Players and anything that is
        /// not Dvergr by faction or name are rejected. A Dvergr then qualifies if its name contains
        /// "Ashlands", if it is being created inside a flagged spawner or console spawn, if its ZDO
        /// was tagged earlier, or finally if it stands in the Ashlands.
        /// </summary>
        internal static bool IsAshlandsDvergr(Character ch)
        {
            if (ch == null || ch.IsPlayer()) return false;
            if (ch.m_faction != Character.Faction.Dverger && 
                ch.gameObject.name.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) < 0 &&
                ch.gameObject.name.IndexOf("Dvergr", StringComparison.OrdinalIgnoreCase) < 0) return false;

            if (ch.gameObject.name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // During a flagged spawn, a Dvergr is accepted wherever it stands, so console spawns
            // in other biomes are boosted too.
            if (InsideSpawnerSpawn || InsideConsoleSpawn || PendingVarietySpawnLevel > 0) return true;

            ZNetView nview = ch.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                ZDO zdo = nview.GetZDO();
                // This flag is written by the owner at initialization and travels with the ZDO. A
                // tagged Dvergr keeps its status after a reload, on other clients, or after
                // walking out of the biome.
                if (zdo != null && zdo.GetBool("AshlandsDvergrMod_IsAshlands", false)) return true;
            }

            return IsInAshlands(ch.transform.position);
        }

        internal static bool IsDvergrMage(Character ch)
        {
            if (ch == null) return false;
            return IsDvergrMageName(ch.gameObject.name);
        }

        /// <summary>
        /// Any name containing "Mage" counts, including clone suffixes, so "DvergerMageIce(Clone)"
        /// is treated as a mage.
        /// </summary>
        internal static bool IsDvergrMageName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches broadly. Any name containing "Support" or "Heal" counts, not only the support
        /// mage prefab.
        /// </summary>
        internal static bool IsDvergrSupportMageName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("MageSupport", StringComparison.OrdinalIgnoreCase) >= 0 || 
                   name.IndexOf("Support", StringComparison.OrdinalIgnoreCase) >= 0 || 
                   name.IndexOf("Heal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The 0.1 floor keeps a zero or negative value from wiping out health. The config range
        /// already starts at 0.5.
        /// </summary>
        internal static float GetHealthMultiplierFor(Character ch)
        {
            if (IsDvergrMage(ch))
            {
                return Mathf.Max(0.1f, MageHealthMultiplier.Value);
            }
            return Mathf.Max(0.1f, HealthMultiplier.Value);
        }

        internal static float GetDamageMultiplierFor(Character ch)
        {
            if (IsDvergrMage(ch))
            {
                return Mathf.Max(0.1f, MageDamageMultiplier.Value);
            }
            return Mathf.Max(0.1f, DamageMultiplier.Value);
        }

        /// <summary>
        /// Returns a value in [0, 100), in the same percent units as the chance settings.
        /// </summary>
        internal static float NextVarietyRollPercent()
        {
            return (float)(VarietyRng.NextDouble() * 100.0);
        }

        /// <summary>
        /// A toggle that has not been bound yet (null) counts as enabled, so calls made before
        /// Awake finishes still return all three mages.
        /// </summary>
        internal static List<string> GetEnabledVarietyMagePrefabNames()
        {
            var list = new List<string>(3);
            if (EnableFireMageSpawns == null || EnableFireMageSpawns.Value) list.Add("DvergerMageFire");
            if (EnableIceMageSpawns == null || EnableIceMageSpawns.Value) list.Add("DvergerMageIce");
            if (EnableSupportMageSpawns == null || EnableSupportMageSpawns.Value) list.Add("DvergerMageSupport");
            return list;
        }

        /// <summary>
        /// Picks uniformly among the enabled mages. If every mage toggle is off, it falls back to
        /// the crossbow DvergerAshlands.
        /// </summary>
        internal static string PickRandomVarietyMagePrefabName()
        {
            var list = GetEnabledVarietyMagePrefabNames();
            if (list.Count == 0) return "DvergerAshlands";
            int idx = VarietyRng.Next(list.Count);
            return list[idx];
        }

        /// <summary>
        /// Builds a ten-slot deck so that each run of ten spawns matches the configured ratio,
        /// instead of relying on independent random rolls. For example, chance 50 with fire and ice
        /// enabled gives 5 mage tokens, alternating from a random starting type (Ice, Fire, Ice,
        /// Fire, Ice), plus 5 DvergerAshlands. These are then shuffled, and a mage is moved into
        /// the first three slots if none landed there.
        /// </summary>
        private static void RefillAndShuffleVarietyDeck(float varietyChance)
        {
            VarietyDeck.Clear();
            VarietyDeckIndex = 0;
            LastDeckVarietyChance = varietyChance;

            var enabledMages = GetEnabledVarietyMagePrefabNames();
            // Divides by ten and rounds to a count of mage slots out of ten, clamped to 0..10.
            // With no mages enabled the count is forced to 0, so the deck becomes ten crossbowmen.
            int varietyCount = enabledMages.Count == 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt(varietyChance / 10.0f), 0, 10);
            int crossbowCount = 10 - varietyCount;

            // 1. Generate variety mage tokens evenly across 10-spawn piece
            if (enabledMages.Count > 0)
            {
                // Cycling from a random start spreads the tokens across mage types. With 3 enabled
                // types and 5 tokens, the counts are 2, 2 and 1, and which type gets only one
                // changes from deck to deck.
                int startMageIdx = VarietyRng.Next(enabledMages.Count);
                for (int v = 0; v < varietyCount; v++)
                {
                    VarietyDeck.Add(enabledMages[(startMageIdx + v) % enabledMages.Count]);
                }
            }

            // 2. Fill crossbowman slots
            for (int c = 0; c < crossbowCount; c++)
            {
                VarietyDeck.Add("DvergerAshlands");
            }

            // 3. Fisher-Yates full shuffle the 10-slot piece
            for (int i = VarietyDeck.Count - 1; i > 0; i--)
            {
                // Fisher–Yates shuffle. Slot i swaps with a random slot in 0..i, which makes every
                // order of the ten tokens equally likely.
                int j = VarietyRng.Next(i + 1);
                string temp = VarietyDeck[i];
                VarietyDeck[i] = VarietyDeck[j];
                VarietyDeck[j] = temp;
            }

            // 4. Guarantee at least one mage in the first 3 scattered positions!
            if (varietyCount > 0 && VarietyDeck.Count >= 3)
            {
                // Only runs when the deck holds at least one mage. Even a fresh deck that is
                // consumed only briefly then yields a mage early.
                bool foundMageInFirst3 = false;
                for (int p = 0; p < 3; p++)
                {
                    if (!string.Equals(VarietyDeck[p], "DvergerAshlands", StringComparison.OrdinalIgnoreCase))
                    {
                        foundMageInFirst3 = true;
                        break;
                    }
                }

                if (!foundMageInFirst3)
                {
                    // Swap a random slot among the first three with the first mage found after them
                    for (int p = 3; p < VarietyDeck.Count; p++)
                    {
                        if (!string.Equals(VarietyDeck[p], "DvergerAshlands", StringComparison.OrdinalIgnoreCase))
                        {
                            // The mage found after slot 2 swaps into a random one of the first
                            // three slots, and the crossbow token that was there moves back to the
                            // mage's old place, so the counts stay the same.
                            int target = VarietyRng.Next(3);
                            string tmp = VarietyDeck[target];
                            VarietyDeck[target] = VarietyDeck[p];
                            VarietyDeck[p] = tmp;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands out deck tokens one at a time. A chance of 0 returns the crossbow without touching
        /// the deck. The deck is rebuilt when it is empty, fully used, or when the setting has
        /// moved by more than 0.5 since it was built. That means a config change takes effect on
        /// the next roll instead of after the current ten.
        /// </summary>
        internal static string RollVarietyPrefabForSpawn()
        {
            float varietyChance = Mathf.Clamp(VarietyDvergrSpawnChance.Value, 0.0f, 100.0f);
            if (varietyChance <= 0.0f) return "DvergerAshlands";

            // Automatically refill and shuffle a new 10-spawn piece if deck is empty, consumed, or chance config was changed
            if (VarietyDeck.Count == 0 || VarietyDeckIndex >= VarietyDeck.Count || Mathf.Abs(varietyChance - LastDeckVarietyChance) > 0.5f)
            {
                RefillAndShuffleVarietyDeck(varietyChance);
            }

            // The rebuild above guarantees the index is inside the ten-slot deck here.
            string selected = VarietyDeck[VarietyDeckIndex];
            VarietyDeckIndex++;
            return selected;
        }

        /// <summary>
        /// Starts at max(1, MinLevel) and climbs one level per successful roll, stopping at the
        /// first failure or at the maximum. With MinLevel 2, MaxLevel 3 and chance 50, the result
        /// is level 2 or 3 with equal odds.
        /// </summary>
        internal static int RollConfiguredLevel()
        {
            int start = Mathf.Max(1, MinLevel.Value);
            int max = Mathf.Max(start, MaxLevel.Value);
            float chance = Mathf.Clamp(LevelUpChance.Value, 0.0f, 100.0f);
            int level = start;

            // Uses ≤, so a chance of 100 always climbs to the maximum.
            while (level < max && NextVarietyRollPercent() <= chance)
            {
                level++;
            }

            return level;
        }

        /// <summary>
        /// Rewrites the first two LevelEffects setups: the first gets the 1-star scale and the
        /// second the 2-star scale. Hue, saturation and value shifts are zeroed and emissive colour
        /// is turned off. Missing setups are added. Setups beyond the second are left as they are.
        /// Characters without a LevelEffects component or setup list are skipped.
        /// </summary>
        internal static void EnsureVisualStarSetups(Character ch)
        {
            LevelEffects levelEffects = ch.GetComponentInChildren<LevelEffects>();
            if (levelEffects == null || levelEffects.m_levelSetups == null) return;

            if (EnableCoolVisuals.Value)
            {
                // With the enhanced visuals on, the main renderer reference is cleared. The
                // existing comment explains that this keeps the original textures and materials,
                // and the enhancer does its own shading instead.
                levelEffects.m_mainRender = null; // Do not interfere: keep original textures and materials
            }
            else
            {
                if (levelEffects.m_mainRender == null)
                {
                    levelEffects.m_mainRender = ch.GetComponentInChildren<SkinnedMeshRenderer>();
                }
            }

            // The 1-star scale is at least 1 and the 2-star scale at least the 1-star scale, so a
            // 2-star is never drawn smaller than a 1-star.
            float scale1 = Mathf.Max(1.0f, VisualScale1Star.Value);
            float scale2 = Mathf.Max(scale1, VisualScale2Star.Value);

            // An empty list gets a new first setup, so the second block below then sees a count of
            // 1 and appends the second one.
            if (levelEffects.m_levelSetups.Count == 0)
            {
                levelEffects.m_levelSetups.Add(new LevelEffects.LevelSetup
                {
                    m_scale = scale1,
                    m_hue = 0f,
                    m_saturation = 0f,
                    m_value = 0f,
                    m_setEmissiveColor = false
                });
            }
            else
            {
                levelEffects.m_levelSetups[0].m_scale = scale1;
                levelEffects.m_levelSetups[0].m_hue = 0f;
                levelEffects.m_levelSetups[0].m_saturation = 0f;
                levelEffects.m_levelSetups[0].m_value = 0f;
                levelEffects.m_levelSetups[0].m_setEmissiveColor = false;
            }

            if (levelEffects.m_levelSetups.Count == 1)
            {
                levelEffects.m_levelSetups.Add(new LevelEffects.LevelSetup
                {
                    m_scale = scale2,
                    m_hue = 0f,
                    m_saturation = 0f,
                    m_value = 0f,
                    m_setEmissiveColor = false
                });
            }
            else if (levelEffects.m_levelSetups.Count >= 2)
            {
                levelEffects.m_levelSetups[1].m_scale = scale2;
                levelEffects.m_levelSetups[1].m_hue = 0f;
                levelEffects.m_levelSetups[1].m_saturation = 0f;
                levelEffects.m_levelSetups[1].m_value = 0f;
                levelEffects.m_levelSetups[1].m_setEmissiveColor = false;
            }
        }

        /// <summary>
        /// Maps a character name to the weapon prefab it should carry at two stars. Order matters:
        /// fire and ice are checked before the general support and mage tests.
        /// "DvergerMageFire(Clone)" gives StaffClusterbomb, "DvergerMageIce" gives StaffLightning,
        /// and an empty name or "DvergerAshlands" falls through to CrossbowRipperBlood.
        /// </summary>
        internal static string GetEquivalentBloodWeaponPrefabName(string characterName)
        {
            if (string.IsNullOrEmpty(characterName)) return "CrossbowRipperBlood";
            
            if (characterName.IndexOf("MageFire", StringComparison.OrdinalIgnoreCase) >= 0) return "StaffClusterbomb";
            if (characterName.IndexOf("MageIce", StringComparison.OrdinalIgnoreCase) >= 0) return "StaffLightning";
            if (IsDvergrSupportMageName(characterName)) return "DvergerStaffHeal";
            if (characterName.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) >= 0) return "StaffClusterbomb";
            
            // Plain Dvergr names, meaning those without "Ashlands" or "Mage" in them, get a
            // battleaxe. Names that only contain "Dvergr" without "Dverger" skip this test and get
            // the crossbow.
            if (string.Equals(characterName, "Dverger", StringComparison.OrdinalIgnoreCase) || 
                (characterName.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0 && characterName.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) < 0 && characterName.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) < 0))
                return "BattleaxeSkullSplittur";
            
            return "CrossbowRipperBlood";
        }

        /// <summary>
        /// Looks a prefab up in the network scene, then the item database, then the soft-reference
        /// cache, and last loads it from an asset ID. Returns null when every step fails. A
        /// successful asset load is cached under the requested name, so later calls return at the
        /// cache step.
        /// </summary>
        internal static GameObject ResolvePrefabByNameOrAssetId(string prefabName, string assetIdHex = null)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;

            if (ZNetScene.instance != null)
            {
                GameObject byName = ZNetScene.instance.GetPrefab(prefabName);
                if (byName != null) return byName;
            }
            if (ObjectDB.instance != null)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (itemPrefab != null) return itemPrefab;
            }

            // The cache uses case-insensitive keys, but the built-in ID table below uses an exact,
            // case-sensitive switch, so a differently cased name finds no built-in ID.
            if (CachedSoftRefPrefabs.TryGetValue(prefabName, out GameObject cached) && cached != null) return cached;

            // A caller-supplied ID wins. Otherwise only names in this table can be loaded through
            // a soft reference.
            if (string.IsNullOrEmpty(assetIdHex))
            {
                switch (prefabName)
                {
                    case "DvergerAshlands": assetIdHex = "2ece1cf15f2885a4da6da84af9d5c542"; break;
                    case "DvergerMage": assetIdHex = "8c3b1095f7874dc469e0e324a6fb82d7"; break;
                    case "DvergerMageFire": assetIdHex = "1ed38d388ceda5f4e89f5be4d1768fab"; break;
                    case "DvergerMageIce": assetIdHex = "8ad104a536dd94d4bb764f8a9f3d8ee7"; break;
                    case "DvergerMageSupport": assetIdHex = "c0e85e3d180619047bdf97cd98271a4d"; break;
                    case "Dverger": assetIdHex = "b780f1078c33d2344836ccefd3bf9352"; break;
                    case "CrossbowRipperBlood": assetIdHex = "483a950c53776e74ea40aef310fefbb2"; break;
                    case "StaffClusterbomb": assetIdHex = "d4812897e4412e540b7fa649d25b99d5"; break;
                    case "StaffLightning": assetIdHex = "90f15fa074aa08a478750566117d84d0"; break;
                    case "StaffRedTroll": assetIdHex = "87eebe8749379744eacfa37ea818aeab"; break;
                    case "StaffIceShards": assetIdHex = "d268d47613aec2963b1878ed2a224e1e"; break;
                    case "StaffShield": assetIdHex = "2ac6892f975d1667f96a24586cd6b976"; break;
                    case "BattleaxeSkullSplittur": assetIdHex = "131b6e64eaee51547a0b76f472190581"; break;
                    case "fx_fader_chestfire": assetIdHex = "affcfc1b631dafe4ba5eb9388ec6196a"; break;
                    case "fx_goblinking_nova_hand": assetIdHex = "ebf058290cad64993843155e16b4b6f6"; break;
                    case "fx_DvergerMage_Nova_ring": assetIdHex = "c1b9194e4cba6e648aacfd970dd12da9"; break;
                    case "vfx_crossbow_blood_fire": assetIdHex = "50280cda7c9d5f64b96020f59ae3f945"; break;
                    default: assetIdHex = null; break;
                }
            }

            // Load errors are swallowed, so a bad or unavailable asset ID simply returns null.
            // Callers then keep their current prefab.
            if (!string.IsNullOrEmpty(assetIdHex) && SoftReferenceableAssets.AssetID.TryParse(assetIdHex, out SoftReferenceableAssets.AssetID assetId))
            {
                try
                {
                    var softRef = new SoftReferenceableAssets.SoftReference<GameObject>(assetId);
                    softRef.Load();
                    if (softRef.Asset != null)
                    {
                        CachedSoftRefPrefabs[prefabName] = softRef.Asset;
                        return softRef.Asset;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Runs once the network scene has registered its prefabs. It records each Dvergr prefab's
        /// original health the first time it is seen, then sets health to that value times the
        /// current multiplier, with mages floored at 650. Because the original is stored, a second
        /// scene Awake recomputes from it and does not multiply twice.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void ZNetScene_Awake_Postfix(ZNetScene __instance)
        {
            if (__instance == null) return;

            string[] dverjarPrefabNames = { "DvergerAshlands", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "Dverger" };
            foreach (var name in dverjarPrefabNames)
            {
                GameObject prefab = __instance.GetPrefab(name);
                if (prefab != null)
                {
                    Character ch = prefab.GetComponent<Character>();
                    if (ch != null)
                    {
                        int instanceId = prefab.GetInstanceID();
                        // Keyed by instance ID, so the same prefab object keeps its first recorded
                        // health for the whole session.
                        if (!OriginalPrefabHealth.TryGetValue(instanceId, out float origHealth))
                        {
                            origHealth = ch.m_health;
                            OriginalPrefabHealth[instanceId] = origHealth;
                        }
                        
                        // With an original mage health of 450 and the default 1.08, the result is
                        // max(450, 650) × 1.08 = 702.
                        float minHealth = IsDvergrMage(ch) ? Mathf.Max(origHealth, 650f) : origHealth;
                        float newMult = GetHealthMultiplierFor(ch);
                        ch.m_health = minHealth * newMult;
                        EnsureVisualStarSetups(ch);
                        Log.LogInfo($"Configured {name} prefab base health: {origHealth} -> {ch.m_health} (mult={newMult})");
                    }
                }
            }
        }

        /// <summary>
        /// Raises a character's base health to at least 1000 for fighters or 650 for mages, times
        /// the matching multiplier. It never lowers it, so a prefab already above the floor keeps
        /// its value. With defaults the floors are 1200 and 702.
        /// </summary>
        internal static void ApplyAshlandsDvergrBaseHealth(Character ch)
        {
            if (ch == null) return;
            EnsureVisualStarSetups(ch);
            float baseHealthDefault = IsDvergrMage(ch) ? 650f : 1000f;
            float healthMult = GetHealthMultiplierFor(ch);
            float desiredHealth = baseHealthDefault * healthMult;
            if (ch.m_health < desiredHealth)
            {
                ch.m_health = desiredHealth;
            }
        }

        /// <summary>
        /// Tags and levels an Ashlands Dvergr. Every qualifying instance gets the health floor and
        /// an enhancer component. Only the ZDO owner writes the Ashlands and variety flags. The
        /// one-time Initialized block sets the level, with priority pending level, then console
        /// level, then random roll, and restores full scaled health.
        /// </summary>
        internal static void EnsureAshlandsDvergrInitialized(Character ch, ZNetView nview)
        {
            if (ch == null || !IsAshlandsDvergr(ch)) return;

            ApplyAshlandsDvergrBaseHealth(ch);

            AshlandsDvergrEnhancer enhancer = ch.GetComponent<AshlandsDvergrEnhancer>();
            if (enhancer == null)
            {
                enhancer = ch.gameObject.AddComponent<AshlandsDvergrEnhancer>();
                // A new enhancer records whether this creature came from a rolled variety spawn.
                // An existing enhancer is only ever switched to true, never back to false.
                enhancer.WasSpawnedBySpawner = VarietyReplacedInCurrentSpawn || PendingVarietySpawnLevel > 0;
            }
            else if (VarietyReplacedInCurrentSpawn || PendingVarietySpawnLevel > 0)
            {
                enhancer.WasSpawnedBySpawner = true;
            }

            if (nview == null)
            {
                nview = ch.GetComponent<ZNetView>();
            }
            // Non-owners stop here, so only one peer writes the ZDO and picks the level.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;

            // Written on every owner pass. Later IsAshlandsDvergr checks find it even when no
            // spawn flag is set and the creature is outside the biome.
            zdo.Set("AshlandsDvergrMod_IsAshlands", true);
            
            if (VarietyReplacedInCurrentSpawn || PendingVarietySpawnLevel > 0)
            {
                zdo.Set("AshlandsDvergrMod_VarietyChecked", true);
            }

            // The flag is set before SetLevel is called below. The SetLevel postfix calls back
            // into this method, and this ordering makes that nested call skip this block instead
            // of rolling a second time.
            if (!zdo.GetBool("AshlandsDvergrMod_Initialized", false))
            {
                zdo.Set("AshlandsDvergrMod_Initialized", true);

                // For example, "spawn Dverger 1 3" with no pending level sets the console level to
                // 3, so the creature becomes level 3 without a roll.
                int assignedLevel = 0;
                if (PendingVarietySpawnLevel > 0)
                {
                    assignedLevel = PendingVarietySpawnLevel;
                }
                else if (InsideConsoleSpawn && ConsoleExplicitLevel > 0)
                {
                    assignedLevel = ConsoleExplicitLevel;
                }
                else
                {
                    assignedLevel = RollConfiguredLevel();
                }

                // The level only goes up. A creature that already woke at a higher level keeps it.
                if (assignedLevel > ch.GetLevel()) ch.SetLevel(assignedLevel);
                
                // Level 3 doubles nothing: it multiplies base max health by 1.5. A 1200 base gives
                // 1800, which becomes both max and current health.
                float maxHealth = CalculateScaledMaxHealth(ch);
                ch.SetMaxHealth(maxHealth);
                ch.SetHealth(maxHealth);
            }
        }

        /// <summary>
        /// Rewrites console spawn commands for the plain Dvergr names so they follow the variety
        /// deck. A single spawn has its unit name replaced in place. A count above 1 rolls each
        /// creature and runs one spawn command per resulting prefab, then skips the original. Other
        /// Dvergr names only set the console flags, which the postfix clears.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        [HarmonyPrefix]
        private static bool Terminal_TryRunCommand_Prefix(Terminal __instance, ref string text, bool silentFail, bool skipAllowedCheck)
        {
            if (string.IsNullOrEmpty(text)) return true;

            string trimmedText = text.Trim();
            if (trimmedText.StartsWith("spawn ", System.StringComparison.OrdinalIgnoreCase))
            {
                // Splits on spaces with empty parts removed. "spawn  Dverger   5" gives three
                // parts, so parts[2] is "5" no matter how many spaces the user typed.
                string[] parts = trimmedText.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    string targetUnit = parts[1];

                    bool isDvergrName = targetUnit.IndexOf("Dverger", System.StringComparison.OrdinalIgnoreCase) >= 0 || 
                                        targetUnit.IndexOf("Dvergr", System.StringComparison.OrdinalIgnoreCase) >= 0;

                    if (isDvergrName)
                    {
                        InsideConsoleSpawn = true;

                        // Parse explicit level if specified: "spawn Dverger 5 1 3"
                        if (parts.Length >= 4 && int.TryParse(parts[3], out int explicitLevel) && explicitLevel > 0)
                        {
                            // The fourth token is treated as the level. In "spawn Dverger 5 1 3"
                            // that is "1", giving level 1; tokens that are zero, negative or not
                            // numbers leave the level at 0 so it is rolled.
                            ConsoleExplicitLevel = explicitLevel;
                        }
                        else
                        {
                            ConsoleExplicitLevel = 0;
                        }

                        // Only exact names are rerolled. "DvergerMageFire" or "DvergerAshlandsX"
                        // pass through unchanged apart from the flags.
                        bool isMage = string.Equals(targetUnit, "DvergerMage", System.StringComparison.OrdinalIgnoreCase) || 
                                      string.Equals(targetUnit, "DvergrMage", System.StringComparison.OrdinalIgnoreCase);
                        bool isDvergr = string.Equals(targetUnit, "DvergerAshlands", System.StringComparison.OrdinalIgnoreCase) || 
                                        string.Equals(targetUnit, "Dverger", System.StringComparison.OrdinalIgnoreCase) || 
                                        string.Equals(targetUnit, "Dvergr", System.StringComparison.OrdinalIgnoreCase);

                        // If mage console spawn OR base Dverger console spawn (which can roll mage variants), intercept it!
                        if ((isMage || isDvergr) && !InsideConsoleVarietySplit)
                        {
                            // A count of 0, 1, or a non-numeric token all stay at 1 and take the
                            // single-spawn branch.
                            int count = 1;
                            if (parts.Length >= 3 && int.TryParse(parts[2], out int parsedCount) && parsedCount > 1)
                            {
                                count = parsedCount;
                            }

                            // Everything from the fourth token on is kept, so level and other
                            // trailing arguments are passed along to every rewritten command.
                            string extraText = parts.Length > 3 ? " " + string.Join(" ", parts, 3, parts.Length - 3) : string.Empty;

                            // If 1 variant, just swap it in the string
                            if (count <= 1)
                            {
                                // "DvergerMage" picks uniformly among enabled mages, while the
                                // base names consume the deck and can come back as a crossbow or a
                                // mage.
                                string variantName = isMage ? PickRandomVarietyMagePrefabName() : RollVarietyPrefabForSpawn();
                                string qty = parts.Length >= 3 ? " " + parts[2] : string.Empty;
                                // For "spawn Dverger 1 3" this might become "spawn DvergerMageIce
                                // 1 3". The original command then runs with the rewritten text
                                // while InsideConsoleSpawn is still set.
                                text = $"spawn {variantName}{qty}{extraText}";
                                
                                VarietyReplacedInCurrentSpawn = true;
                                Log.LogInfo($"[Console Variety Spawn] Rolled '{variantName}' for '{trimmedText}'");
                                return true;
                            }

                            // If N > 1, split into per-variety spawn batches
                            var varietyGroups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                            // For example, count 5 might roll three DvergerAshlands and two
                            // DvergerMageIce, giving "spawn DvergerAshlands 3" and "spawn
                            // DvergerMageIce 2", each followed by the kept extra arguments.
                            for (int i = 0; i < count; i++)
                            {
                                string variantName = isMage ? PickRandomVarietyMagePrefabName() : RollVarietyPrefabForSpawn();
                                if (!varietyGroups.ContainsKey(variantName)) varietyGroups[variantName] = 0;
                                varietyGroups[variantName]++;
                            }

                            // While this is set, the nested TryRunCommand calls skip the
                            // interception above (so they are not split again), and the postfix
                            // leaves the flags alone until the whole batch has finished.
                            InsideConsoleVarietySplit = true;
                            VarietyReplacedInCurrentSpawn = true;
                            try
                            {
                                foreach (var kvp in varietyGroups)
                                {
                                    string groupCmd = $"spawn {kvp.Key} {kvp.Value}{extraText}";
                                    Log.LogInfo($"[Console Variety Spawn] Executing batch split: '{groupCmd}'");
                                    // Runs back through the patched command, so each batch reaches
                                    // the game's spawn command with the console flags and explicit
                                    // level active.
                                    __instance.TryRunCommand(groupCmd, silentFail, skipAllowedCheck);
                                }
                            }
                            finally
                            {
                                // The finally block clears the shared flags even if a batch
                                // command throws, so later spawns are not treated as console
                                // spawns.
                                InsideConsoleVarietySplit = false;
                                InsideConsoleSpawn = false; // Reset flag for subsequent commands
                                VarietyReplacedInCurrentSpawn = false;
                                ConsoleExplicitLevel = 0;
                            }

                            // Returning false skips the game's handling of the original command.
                            // Harmony still runs the postfix, which clears any flags left set.
                            return false; // Intercept original 'spawn Dverger N ...' command entirely (we executed the split ones)
                        }

                        // Other Dvergr console spawns: flags are reset in the Postfix
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the console flags after each command, once the spawned creatures have run Awake.
        /// During a batch split it leaves them set, so the outer prefix's finally block resets them
        /// instead.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        [HarmonyPostfix]
        private static void Terminal_TryRunCommand_Postfix()
        {
            if (!InsideConsoleVarietySplit)
            {
                InsideConsoleSpawn = false;
                VarietyReplacedInCurrentSpawn = false;
                ConsoleExplicitLevel = 0;
            }
        }

        /// <summary>
        /// Runs before the game's own Awake, so the raised base health is already on the character
        /// while Awake runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPrefix]
        private static void Character_Awake_Prefix(Character __instance)
        {
            if (!IsAshlandsDvergr(__instance)) return;
            ApplyAshlandsDvergrBaseHealth(__instance);
        }

        /// <summary>
        /// Harmony injects the private m_nview field. The initializer fetches the component itself
        /// if this is null.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void Character_Awake_Postfix(Character __instance, ZNetView ___m_nview)
        {
            EnsureAshlandsDvergrInitialized(__instance, ___m_nview);
        }

        /// <summary>
        /// Adds 25% per star on top of the base max health. Level 1 gives ×1.0, level 2 gives
        /// ×1.25, and level 3 gives ×1.5, so a 720 base gives 720, 900 and 1080.
        /// </summary>
        private static float CalculateScaledMaxHealth(Character ch)
        {
            int level = Mathf.Max(0, ch.GetLevel() - 1);
            float scale = 1.0f + (level * 0.25f);
            return ch.GetMaxHealthBase() * scale;
        }

        /// <summary>
        /// Any level change on an Ashlands Dvergr re-runs initialization. On the owner it then
        /// resets max health to the star-scaled value and heals to full, and it refreshes visuals
        /// so the new star scale shows right away.
        /// </summary>
        [HarmonyPatch(typeof(Character), "SetLevel")]
        [HarmonyPostfix]
        private static void Character_SetLevel_Postfix(Character __instance, ZNetView ___m_nview)
        {
            if (!IsAshlandsDvergr(__instance)) return;
            
            EnsureAshlandsDvergrInitialized(__instance, ___m_nview);

            // Only the owner writes health, because it holds the networked value. Other peers just
            // refresh visuals.
            if (__instance.IsOwner())
            {
                float maxHealth = CalculateScaledMaxHealth(__instance);
                __instance.SetMaxHealth(maxHealth);
                __instance.SetHealth(maxHealth);
            }

            // Update visual styling to match new level instantly
            AshlandsDvergrEnhancer enhancer = __instance.GetComponent<AshlandsDvergrEnhancer>();
            if (enhancer != null)
            {
                enhancer.ApplyCoolVisuals(false);
            }
        }

        /// <summary>
        /// After the game applies level visuals, the enhancer re-applies its own styling on top so
        /// the game's pass does not overwrite it.
        /// </summary>
        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
        [HarmonyPostfix]
        private static void LevelEffects_SetupLevelVisualization_Postfix(LevelEffects __instance)
        {
            if (__instance == null) return;
            Character ch = __instance.GetComponentInParent<Character>();
            if (ch != null)
            {
                AshlandsDvergrEnhancer enhancer = ch.GetComponent<AshlandsDvergrEnhancer>();
                if (enhancer != null)
                {
                    enhancer.ApplyCoolVisuals(true);
                }
            }
        }

        /// <summary>
        /// Scales Ashlands Dvergr camp spawners once each, before they start. A spawner matches if
        /// its object name contains "DvergerAshlands", or if it spawns a Dvergr prefab that is
        /// named Ashlands or stands in the biome. Level settings only ever raise the spawner's own
        /// values.
        /// </summary>
        [HarmonyPatch(typeof(CreatureSpawner), "Awake")]
        [HarmonyPrefix]
        private static void CreatureSpawner_Awake_Prefix(CreatureSpawner __instance)
        {
            if (__instance == null || __instance.m_creaturePrefab == null) return;

            int id = __instance.GetInstanceID();
            // Checked before matching, so a spawner woken again is not scaled a second time.
            if (PatchedCreatureSpawners.Contains(id)) return;

            if (__instance.gameObject.name.IndexOf("DvergerAshlands", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (IsDvergrPrefab(__instance.m_creaturePrefab) && (__instance.m_creaturePrefab.name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0 || IsInAshlands(__instance.transform.position))))
            {
                PatchedCreatureSpawners.Add(id);

                float mult = Mathf.Max(0.1f, SpawnRateMultiplier.Value);

                // Using Max keeps a tougher spawner's stronger levels. A spawner with max level 3
                // stays at 3 even when the config max is 2.
                __instance.m_minLevel = Mathf.Max(__instance.m_minLevel, MinLevel.Value);
                __instance.m_maxLevel = Mathf.Max(__instance.m_maxLevel, MaxLevel.Value);
                __instance.m_levelupChance = Mathf.Max(__instance.m_levelupChance, LevelUpChance.Value);

                float baseRespawn = Mathf.Max(0.5f, CampRespawnIntervalMinutes.Value);
                // With defaults this is 6.7 / 3 ≈ 2.23 minutes. The 0.2-minute floor holds even at
                // the highest multiplier.
                __instance.m_respawnTimeMinuts = Mathf.Max(0.2f, baseRespawn / mult);
                __instance.m_spawnInterval = Mathf.Max(1, Mathf.RoundToInt(__instance.m_spawnInterval / mult));

                if (__instance.m_maxGroupSpawned > 0)
                {
                    // A group cap of 2 with multiplier 3 becomes 6. A cap of 0 is left alone
                    // rather than raised.
                    __instance.m_maxGroupSpawned = Mathf.CeilToInt(__instance.m_maxGroupSpawned * mult);
                }
                __instance.m_spawnerWeight *= mult;
            }
        }

        /// <summary>
        /// Swaps in a deck-rolled variant for this one spawn and stores the original prefab in
        /// Harmony's __state so the postfix can put it back. It also raises any active location
        /// level overrides, where a value of 0 or above means the override is in use, and sets
        /// InsideSpawnerSpawn so the creature created during Spawn is treated as an Ashlands
        /// Dvergr.
        /// </summary>
        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        [HarmonyPrefix]
        private static void CreatureSpawner_Spawn_Prefix(CreatureSpawner __instance, Location ___m_location, out GameObject __state)
        {
            __state = null;
            if (__instance == null || __instance.m_creaturePrefab == null) return;

            if (IsDvergrPrefab(__instance.m_creaturePrefab) && (__instance.m_creaturePrefab.name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0 || IsInAshlands(__instance.transform.position)))
            {
                InsideSpawnerSpawn = true;

                if (___m_location != null)
                {
                    // These writes change the shared Location fields in place, so the raised
                    // overrides remain for every later spawn from that location.
                    if (___m_location.m_enemyMinLevelOverride >= 0) ___m_location.m_enemyMinLevelOverride = Mathf.Max(___m_location.m_enemyMinLevelOverride, MinLevel.Value);
                    if (___m_location.m_enemyMaxLevelOverride >= 0) ___m_location.m_enemyMaxLevelOverride = Mathf.Max(___m_location.m_enemyMaxLevelOverride, MaxLevel.Value);
                    if (___m_location.m_enemyLevelUpOverride >= 0) ___m_location.m_enemyLevelUpOverride = Mathf.Max(___m_location.m_enemyLevelUpOverride, LevelUpChance.Value);
                }

                // Consumes one deck token on every matching spawn, including spawns where the roll
                // equals the current prefab.
                string variant = RollVarietyPrefabForSpawn();
                if (!string.Equals(variant, __instance.m_creaturePrefab.name, StringComparison.OrdinalIgnoreCase))
                {
                    GameObject variantPrefab = ResolvePrefabByNameOrAssetId(variant);
                    if (variantPrefab != null)
                    {
                        // When the variant cannot be resolved, none of this runs: the original
                        // prefab spawns and VarietyReplacedInCurrentSpawn stays false.
                        __state = __instance.m_creaturePrefab;
                        __instance.m_creaturePrefab = variantPrefab;
                        VarietyReplacedInCurrentSpawn = true;
                        return;
                    }
                }
                else
                {
                    VarietyReplacedInCurrentSpawn = true;
                }
            }
        }

        /// <summary>
        /// Clears the spawn flags and restores the original prefab, so the spawner's configured
        /// creature is unchanged between spawns. __state is null when no swap happened.
        /// </summary>
        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        [HarmonyPostfix]
        private static void CreatureSpawner_Spawn_Postfix(CreatureSpawner __instance, GameObject __state)
        {
            InsideSpawnerSpawn = false;
            VarietyReplacedInCurrentSpawn = false;
            if (__instance != null && __state != null)
            {
                __instance.m_creaturePrefab = __state;
            }
        }

        /// <summary>
        /// Raises the appearance chance of Dvergr random spawns placed in the Ashlands. The object
        /// counts as a Dvergr spawn if its name contains "Dverg" or any child spawner (inactive
        /// ones included) creates a Dvergr prefab.
        /// </summary>
        [HarmonyPatch(typeof(RandomSpawn), "Randomize")]
        [HarmonyPrefix]
        private static void RandomSpawn_Randomize_Prefix(RandomSpawn __instance, Vector3 pos)
        {
            if (__instance == null) return;
            bool isDvergrSpawn = __instance.gameObject.name.IndexOf("Dverg", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isDvergrSpawn)
            {
                CreatureSpawner cs = __instance.GetComponentInChildren<CreatureSpawner>(true);
                if (cs != null && IsDvergrPrefab(cs.m_creaturePrefab)) isDvergrSpawn = true;
            }

            if (isDvergrSpawn && IsInAshlands(pos))
            {
                float mult = Mathf.Max(1.0f, SpawnRateMultiplier.Value);
                // The multiplier is at least 1, so the chance can only rise. A 40% chance with
                // multiplier 3 becomes 120, which is capped at 100.
                __instance.m_chanceToSpawn = Mathf.Min(100f, __instance.m_chanceToSpawn * mult);
            }
        }

        /// <summary>
        /// Scales Dvergr spawn areas in or made for the Ashlands once each, then adds one weighted
        /// entry per enabled mage prefab. Areas with no matching entries are not marked, so they
        /// are checked again if they wake again.
        /// </summary>
        [HarmonyPatch(typeof(SpawnArea), "Awake")]
        [HarmonyPostfix]
        private static void SpawnArea_Awake_Postfix(SpawnArea __instance)
        {
            if (__instance == null || __instance.m_prefabs == null) return;
            int id = __instance.GetInstanceID();
            if (PatchedSpawnAreas.Contains(id)) return;

            bool hasDvergr = false;
            // Starts at 1 so the mage weight below has a baseline even when every Dvergr weight is
            // smaller.
            float maxWeight = 1.0f;
            foreach (var sd in __instance.m_prefabs)
            {
                if (sd != null && IsDvergrPrefab(sd.m_prefab))
                {
                    if (sd.m_prefab.name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0 || IsInAshlands(__instance.transform.position))
                    {
                        hasDvergr = true;
                        sd.m_minLevel = Mathf.Max(sd.m_minLevel, MinLevel.Value);
                        sd.m_maxLevel = Mathf.Max(sd.m_maxLevel, MaxLevel.Value);
                        // A weight of 1 with multiplier 3 becomes 3. Multipliers below 1 leave
                        // weights unchanged instead of lowering them.
                        sd.m_weight *= Mathf.Max(1.0f, SpawnRateMultiplier.Value);
                        maxWeight = Mathf.Max(maxWeight, sd.m_weight);
                    }
                }
            }

            if (hasDvergr)
            {
                PatchedSpawnAreas.Add(id);
                float mult = Mathf.Max(0.1f, SpawnRateMultiplier.Value);
                __instance.m_levelupChance = Mathf.Max(__instance.m_levelupChance, LevelUpChance.Value);
                // Divides the interval but keeps at least one second. A 30-second interval with
                // multiplier 3 becomes 10 seconds.
                __instance.m_spawnIntervalSec = Mathf.Max(1.0f, __instance.m_spawnIntervalSec / mult);
                __instance.m_maxNear = Mathf.CeilToInt(__instance.m_maxNear * mult);
                __instance.m_maxTotal = Mathf.CeilToInt(__instance.m_maxTotal * mult);

                // Safely add explicitly enabled variety mage prefabs to this spawn area's spawnlist at configured variety ratio
                float varietyChance = Mathf.Clamp(VarietyDvergrSpawnChance.Value, 0f, 100f);
                var enabledMages = GetEnabledVarietyMagePrefabNames();
                if (varietyChance > 0.0f && enabledMages.Count > 0 && ZNetScene.instance != null)
                {
                    // Spreads the variety share of the strongest Dvergr weight across the enabled
                    // mages. A top weight of 3, chance 50 and two mages gives 3 × 0.5 / 2 = 0.75
                    // each. The floor is 0.05.
                    float mageWeight = Mathf.Max(0.05f, maxWeight * (varietyChance / 100.0f) / enabledMages.Count);
                    foreach (string magePrefabName in enabledMages)
                    {
                        GameObject magePrefab = ZNetScene.instance.GetPrefab(magePrefabName);
                        if (magePrefab != null)
                        {
                            __instance.m_prefabs.Add(new SpawnArea.SpawnData
                            {
                                m_prefab = magePrefab,
                                m_weight = mageWeight,
                                m_minLevel = Mathf.Max(1, MinLevel.Value),
                                m_maxLevel = Mathf.Max(MinLevel.Value, MaxLevel.Value)
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scales existing Ashlands Dvergr entries in each world spawn list once. A list with no
        /// such entry instead gets an ambient DvergerAshlands patrol entry plus one entry per
        /// enabled mage prefab, provided ambient spawns are on, the prefab exists and the list is
        /// not empty.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "Awake")]
        [HarmonyPostfix]
        private static void SpawnSystem_Awake_Postfix(SpawnSystem __instance)
        {
            if (__instance == null || __instance.m_spawnLists == null || ZNetScene.instance == null) return;
            
            float mult = Mathf.Max(0.1f, SpawnRateMultiplier.Value);
            GameObject dvergerAshlandsPrefab = ZNetScene.instance.GetPrefab("DvergerAshlands");

            foreach (SpawnSystemList list in __instance.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;

                int listId = list.GetInstanceID();
                if (PatchedSpawnLists.Contains(listId)) continue;
                // Marked before scanning, so every list is handled once whether or not it holds a
                // Dvergr entry.
                PatchedSpawnLists.Add(listId);
                
                bool hasDvergr = false;

                foreach (SpawnSystem.SpawnData sd in list.m_spawners)
                {
                    if (sd == null || sd.m_prefab == null) continue;

                    // Only entries whose biome flags include AshLands count. A Dvergr entry for
                    // other biomes keeps its values.
                    if (IsDvergrPrefab(sd.m_prefab) && ((sd.m_biome & Heightmap.Biome.AshLands) != 0))
                    {
                        hasDvergr = true;
                        sd.m_enabled = true;
                        // Rounds up, so small counts still grow. A cap of 1 with multiplier 1.5
                        // becomes 2.
                        sd.m_maxSpawned = Mathf.Max(1, Mathf.CeilToInt(sd.m_maxSpawned * mult));
                        sd.m_spawnInterval = Mathf.Max(5f, sd.m_spawnInterval / mult);
                        sd.m_spawnChance = Mathf.Min(100f, sd.m_spawnChance * mult);
                        // Group sizes of 1–2 with multiplier 3 become 3–6. The maximum is never
                        // left below the new minimum.
                        sd.m_groupSizeMin = Mathf.Max(1, Mathf.CeilToInt(sd.m_groupSizeMin * mult));
                        sd.m_groupSizeMax = Mathf.Max(sd.m_groupSizeMin, Mathf.CeilToInt(sd.m_groupSizeMax * mult));
                        sd.m_minLevel = Mathf.Max(sd.m_minLevel, MinLevel.Value);
                        sd.m_maxLevel = Mathf.Max(sd.m_maxLevel, MaxLevel.Value);
                        sd.m_overrideLevelupChance = Mathf.Max(sd.m_overrideLevelupChance, LevelUpChance.Value);
                    }
                }

                // Checked per list, so every list without an Ashlands Dvergr entry gets its own
                // ambient entries.
                if (!hasDvergr && EnableAmbientAshlandsSpawns.Value && dvergerAshlandsPrefab != null && list.m_spawners.Count > 0)
                {
                    float ambientRadiusMin = Mathf.Max(10.0f, AmbientSpawnRadiusMin.Value);
                    // With defaults the radius is 40–80 m. A minimum of 60 with a maximum of 40
                    // becomes 60–65 m.
                    float ambientRadiusMax = Mathf.Max(ambientRadiusMin + 5.0f, AmbientSpawnRadiusMax.Value);

                    // Defaults give a cap of 6, a 100 / 3 ≈ 33.3-second interval and a 50% chance.
                    // Spawns happen outside lava only, at any time of day, on slopes up to 35°.
                    SpawnSystem.SpawnData ambientSpawnData = new SpawnSystem.SpawnData
                    {
                        m_name = "Ashlands_Dvergr_Ambient",
                        m_enabled = true,
                        m_prefab = dvergerAshlandsPrefab,
                        m_biome = Heightmap.Biome.AshLands,
                        m_biomeArea = Heightmap.BiomeArea.Everything,
                        m_maxSpawned = Mathf.Max(1, AmbientMaxSpawned.Value),
                        m_spawnInterval = Mathf.Max(5f, AmbientSpawnInterval.Value / mult),
                        m_spawnChance = Mathf.Clamp(AmbientSpawnChance.Value, 0f, 100f),
                        m_spawnDistance = 15f,
                        m_spawnRadiusMin = ambientRadiusMin,
                        m_spawnRadiusMax = ambientRadiusMax,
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
                        m_overrideLevelupChance = Mathf.Clamp(LevelUpChance.Value, 0f, 100f)
                    };

                    list.m_spawners.Add(ambientSpawnData);
                    Log.LogInfo($"Added ambient DvergerAshlands SpawnData (max={ambientSpawnData.m_maxSpawned}, interval={ambientSpawnData.m_spawnInterval}s, chance={ambientSpawnData.m_spawnChance}%, levels={ambientSpawnData.m_minLevel}-{ambientSpawnData.m_maxLevel}).");

                    // Ashlands variety spawns (Fire Mage, Ice Mage, Support Mage)
                    float varietyChance = Mathf.Clamp(VarietyDvergrSpawnChance.Value, 0f, 100f);
                    var enabledMages = GetEnabledVarietyMagePrefabNames();
                    if (varietyChance > 0.0f && enabledMages.Count > 0)
                    {
                        // Each enabled mage type gets the ambient chance scaled by the variety ratio
                        float magePerTypeChance = Mathf.Clamp(AmbientSpawnChance.Value * (varietyChance / 100.0f), 1f, 100f);
                        // Integer division: the default 6 gives 3 per mage type, and a cap of 1
                        // still gives 1. With defaults each mage type rolls at 50 × 0.5 = 25%
                        // every max(10, 150 / 3) = 50 seconds, in groups of 1 to 2.
                        int magePerTypeMax = Mathf.Max(1, AmbientMaxSpawned.Value / 2);
                        
                        foreach (string magePrefabName in enabledMages)
                        {
                            GameObject magePrefab = ZNetScene.instance.GetPrefab(magePrefabName);
                            if (magePrefab == null) continue;

                            // Names each entry after its prefab so the added mage entries can be
                            // told apart in spawn data.
                            SpawnSystem.SpawnData mageAmbientData = new SpawnSystem.SpawnData
                            {
                                m_name = "Ashlands_Dvergr_Variety_" + magePrefabName,
                                m_enabled = true,
                                m_prefab = magePrefab,
                                m_biome = Heightmap.Biome.AshLands,
                                m_biomeArea = Heightmap.BiomeArea.Everything,
                                m_maxSpawned = magePerTypeMax,
                                m_spawnInterval = Mathf.Max(10f, (AmbientSpawnInterval.Value * 1.5f) / mult),
                                m_spawnChance = magePerTypeChance,
                                m_spawnDistance = 18f,
                                m_spawnRadiusMin = ambientRadiusMin,
                                m_spawnRadiusMax = ambientRadiusMax,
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
                                m_overrideLevelupChance = Mathf.Clamp(LevelUpChance.Value, 0f, 100f)
                            };

                            list.m_spawners.Add(mageAmbientData);
                        }
                        Log.LogInfo($"Added Ashlands variety Dvergr ambient spawns ({string.Join(", ", enabledMages)}) with {varietyChance}% variety ratio.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the 2-star blood-weapon multiplier from a tier base: 1.35 for fighters and 1.20
        /// for mages, each scaled by its damage setting relative to its default. This is multiplied
        /// by 1 plus half the fraction of health missing. A fighter at full health gets 1.35, and
        /// at half health 1.35 × 1.25 = 1.6875. A null character counts as unhurt.
        /// </summary>
        private static float CalculateBloodWeaponDamageMultiplier(Character ch)
        {
            float baseDamageMult = IsDvergrMage(ch) ? 1.20f * (MageDamageMultiplier.Value / 1.10f) : 1.35f * (DamageMultiplier.Value / 1.25f);
            float missingHealthPercent = ch != null ? Mathf.Clamp01(1.0f - ch.GetHealthPercentage()) : 0f;
            float cappedMissingHealthMult = 1.0f + (missingHealthPercent * 0.5f);
            return baseDamageMult * cappedMissingHealthMult;
        }

        /// <summary>
        /// Rescales every outgoing hit from an Ashlands Dvergr. Star count is level minus 1. The
        /// hit is multiplied by a weapon factor and by a star factor: 1 plus 0.25 for the first
        /// star only, divided by 1 plus 0.5 per star.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        [HarmonyPostfix]
        private static void SEMan_ModifyAttack_Postfix(Character ___m_character, ref HitData hitData)
        {
            if (hitData != null && IsAshlandsDvergr(___m_character))
            {
                int level = Mathf.Max(0, ___m_character.GetLevel() - 1);
                int starLevel = Mathf.Min(level, 1);
                float starMultiplier = 1f + (level * 0.5f);
                float starDamageMultiplier = 1f + (starLevel * 0.25f);
                // Per star count: 0 stars gives 1, 1 star gives 1.25 / 1.5 ≈ 0.833, and 2 stars
                // gives 1.25 / 2 = 0.625.
                float extraStarMultiplier = starDamageMultiplier / starMultiplier;
                float weaponMultiplier = (UseAshlandsBloodWeapons.Value && level >= 2)
                    ? CalculateBloodWeaponDamageMultiplier(___m_character)
                    : GetDamageMultiplierFor(___m_character);
                // With defaults, a 0-star fighter hits ×1.25 and a 1-star ×1.25 × 0.833 ≈ 1.04. A
                // 2-star with blood weapons hits ×1.35 × 0.625 ≈ 0.84 at full health, rising with
                // missing health.
                hitData.m_damage.Modify(weaponMultiplier * extraStarMultiplier);
            }
        }

        /// <summary>
        /// Scales AOE damage from Ashlands Dvergrs, but only for areas that do not use attack
        /// settings or that come without hit data. Unlike the hit patch, it multiplies by the star
        /// factor directly and does not divide anything out.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "Setup")]
        [HarmonyPostfix]
        private static void Aoe_Setup_Postfix(Aoe __instance, Character owner, HitData hitData)
        {
            if (__instance == null || !IsAshlandsDvergr(owner)) return;

            // Only override damage for custom AOE configurations (overriding attack settings) or direct Aoe prefabs.
            // If m_useAttackSettings is true and hitData has settings, SEMan_ModifyAttack handles scaling the total hit.
            if (hitData == null || !__instance.m_useAttackSettings)
            {
                // A 2-star owner with blood weapons at full health gets 1.35 × 1.25 = 1.6875. A
                // 0-star fighter gets the plain damage multiplier, 1.25 by default.
                int level = Mathf.Max(0, owner.GetLevel() - 1);
                int starLevel = Mathf.Min(level, 1);
                float weaponMultiplier = (UseAshlandsBloodWeapons.Value && level >= 2)
                    ? CalculateBloodWeaponDamageMultiplier(owner)
                    : GetDamageMultiplierFor(owner);
                float starDamageMultiplier = 1f + (starLevel * 0.25f);
                __instance.m_damage.Modify(weaponMultiplier * starDamageMultiplier);
            }
        }

        /// <summary>
        /// Only characters that carry the enhancer react, so other humanoids pass through
        /// unchanged.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        [HarmonyPostfix]
        private static void VisEquipment_UpdateEquipmentVisuals_Postfix(VisEquipment __instance)
        {
            if (__instance == null) return;
            AshlandsDvergrEnhancer enhancer = __instance.GetComponent<AshlandsDvergrEnhancer>();
            if (enhancer != null)
            {
                enhancer.CheckEquipmentVisualsChanged();
            }
        }

        /// <summary>
        /// Runs after the game hands out default items, so the combat inventory change sees the
        /// full starting kit.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
        [HarmonyPostfix]
        private static void Humanoid_GiveDefaultItems_Postfix(Humanoid __instance)
        {
            if (__instance == null || !IsAshlandsDvergr(__instance)) return;
            AshlandsDvergrEnhancer.ConfigureAshlandsCombatInventory(__instance);
        }

        /// <summary>
        /// Validation test coroutine. Loads DvergerAshlands prefab as a soft reference, tests all console spawn alias variants,
        /// instantiates them with MakeAllAssetsLoadable active, and renders a visual validation snapshot.
        /// </summary>
        private static IEnumerator RenderDvergrValidationCoroutine()
        {
            // The first log line marks the start of the run in the log.
            Log.LogInfo("=== Starting DvergerAshlands Visual Validation Render ===");
            // The one-second wait lets the game finish its startup frame before prefabs are
            // loaded.
            yield return new UnityEngine.WaitForSeconds(1.0f);

            Vector3 stagingPos = new Vector3(0f, 500f, 0f);
            GameObject stage = null;
            try
            {
                // 1. Load DvergerAshlands as a soft reference
                SoftReferenceableAssets.AssetID dvergerId;
                // Loads the crossbow prefab straight from its built-in asset ID, not through
                // ResolvePrefabByNameOrAssetId, so this works before the network scene exists.
                if (!SoftReferenceableAssets.AssetID.TryParse("2ece1cf15f2885a4da6da84af9d5c542", out dvergerId))
                {
                    Log.LogError("Failed to parse DvergerAshlands AssetID");
                    yield break;
                }

                SoftReferenceableAssets.SoftReference<GameObject> dvergerSr = new SoftReferenceableAssets.SoftReference<GameObject>(dvergerId);
                SoftReferenceableAssets.LoadResult loadResult = dvergerSr.Load();
                Log.LogInfo($"Loaded DvergerAshlands SoftReference: {loadResult}");
                
                GameObject dvergerPrefab = dvergerSr.Asset;
                if (dvergerPrefab == null)
                {
                    Log.LogError("DvergerAshlands prefab is null");
                    yield break;
                }

                // Diagnostic: All renderers and materials in prefab
                foreach (var r in dvergerPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    // Logs each material's shader property names and types, so the shading code
                    // can be matched against what the prefab actually uses.
                    foreach (var mat in r.sharedMaterials)
                    {
                        if (mat == null) continue;
                        int propCount = mat.shader != null ? mat.shader.GetPropertyCount() : 0;
                        List<string> props = new List<string>();
                        for (int pi = 0; pi < propCount; pi++) props.Add($"{mat.shader.GetPropertyName(pi)}({mat.shader.GetPropertyType(pi)})");
                        Log.LogInfo($"[Prefab Renderer] {r.name} (active={r.gameObject.activeInHierarchy}, enabled={r.enabled}, {r.GetType().Name}) | Mat={mat.name} | Shader={mat.shader?.name} | Props=[{string.Join(", ", props)}]");
                    }
                }

                // Diagnostic: Equipment items
                List<GameObject> equipItems = new List<GameObject>();
                // Collects default items, the first random armor piece and the first random set's
                // items. The same choice is used later to dress the staged models.
                var humanoid = dvergerPrefab.GetComponent<Humanoid>();
                if (humanoid != null)
                {
                    if (humanoid.m_defaultItems != null)
                    {
                        foreach (var item in humanoid.m_defaultItems)
                        {
                            if (item != null) { Log.LogInfo($"[Humanoid defaultItem] {item.name}"); equipItems.Add(item); }
                        }
                    }
                    if (humanoid.m_randomArmor != null && humanoid.m_randomArmor.Length > 0)
                    {
                        foreach (var item in humanoid.m_randomArmor) if (item != null) Log.LogInfo($"[Humanoid randomArmor] {item.name}");
                        // Only the first random armor entry is kept for the hierarchy dump,
                        // although all of them are logged.
                        if (humanoid.m_randomArmor[0] != null) equipItems.Add(humanoid.m_randomArmor[0]);
                    }
                    if (humanoid.m_randomSets != null && humanoid.m_randomSets.Length > 0)
                    {
                        foreach (var set in humanoid.m_randomSets)
                            if (set?.m_items != null) foreach (var item in set.m_items) if (item != null) Log.LogInfo($"[Humanoid randomSet {set.m_name}] {item.name}");
                        if (humanoid.m_randomSets[0]?.m_items != null)
                            foreach (var item in humanoid.m_randomSets[0].m_items) if (item != null) equipItems.Add(item);
                    }
                }

                // Diagnostic: LevelEffects
                var levelEffects = dvergerPrefab.GetComponentInChildren<LevelEffects>(true);
                if (levelEffects != null && levelEffects.m_levelSetups != null)
                {
                    for (int lvl = 0; lvl < levelEffects.m_levelSetups.Count; lvl++)
                    {
                        var setup = levelEffects.m_levelSetups[lvl];
                        Log.LogInfo($"[Prefab LevelSetup {lvl}] scale={setup.m_scale}, hue={setup.m_hue}, sat={setup.m_saturation}, val={setup.m_value}, setEmissive={setup.m_setEmissiveColor}, emissive={setup.m_emissiveColor}, enableObj={setup.m_enableObject?.name}");
                    }
                }

                // Diagnostic: VisEquipment
                var prefabVisEquipment = dvergerPrefab.GetComponent<VisEquipment>();
                if (prefabVisEquipment != null)
                {
                    Log.LogInfo($"[Prefab VisEquipment] rightHand={prefabVisEquipment.m_rightHand?.name}, leftHand={prefabVisEquipment.m_leftHand?.name}, helmet={prefabVisEquipment.m_helmet?.name}, backBow={prefabVisEquipment.m_backBow?.name}");
                }

                // Hierarchy dump for equipped items
                foreach (var itemPrefab in equipItems)
                {
                    List<string> paths = new List<string>();
                    foreach (var tr in itemPrefab.GetComponentsInChildren<Transform>(true)) paths.Add(tr.name);
                    Log.LogInfo($"[EquipItem {itemPrefab.name}] children=[{string.Join(", ", paths)}]");
                }

                // 2. Runtime test of EXACT console variety aliases, levels, and time-critical budget
                var consoleVarieties = new List<string>();
                // Sends five single spawns through the console prefix and postfix, so each call
                // consumes one deck token and logs the rewritten command.
                for (int v = 0; v < 5; v++)
                {
                    string testCmd = "spawn DvergerAshlands";
                    AshlandsDvergrPlugin.Terminal_TryRunCommand_Prefix(null, ref testCmd, true, true);
                    AshlandsDvergrPlugin.Terminal_TryRunCommand_Postfix();
                    consoleVarieties.Add(testCmd);
                }
                // Test "spawn DvergerMage 1 3" specific sample
                string testMageCmd = "spawn DvergerMage 1 3";
                // "spawn DvergerMage 1 3" has count 1, so it takes the single-swap branch and
                // keeps " 1 3". The prefix never touches the null terminal instance on this path.
                AshlandsDvergrPlugin.Terminal_TryRunCommand_Prefix(null, ref testMageCmd, true, true);
                AshlandsDvergrPlugin.Terminal_TryRunCommand_Postfix();

                // Simulate 100 spawner evaluations to check statistical balance
                var splitStats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Earlier console rolls may have used part of the deck, so these hundred rolls can
                // span a partly used deck. The counts follow the ten-slot ratio rather than exact
                // multiples of ten.
                for (int sim = 0; sim < 100; sim++)
                {
                    string rolled = AshlandsDvergrPlugin.RollVarietyPrefabForSpawn();
                    if (!splitStats.ContainsKey(rolled)) splitStats[rolled] = 0;
                    splitStats[rolled]++;
                }
                var statsSb = new List<string>();
                // With exactly one hundred rolls, each count equals its percentage, which is why
                // the values are labelled with %.
                foreach (var kvp in splitStats) statsSb.Add($"{kvp.Key}={kvp.Value}%");
                Log.LogInfo($"[RuntimeTest] First 5 console spawns: [{string.Join(" | ", consoleVarieties)}], 'spawn DvergerMage 1 3' -> '{testMageCmd}', 100-roll split: [{string.Join(", ", statsSb)}]");

                // Resolve all 4 Ashlands Dvergr variants for validation render and attack test
                string[] variantTypes = { "DvergerAshlands", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport" };
                foreach (var variant in variantTypes)
                {
                    // Variants that cannot be resolved are skipped, so the attack log covers only
                    // the prefabs that load.
                    GameObject spawnPrefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(variant);
                    if (spawnPrefab == null) continue;

                    // Instantiate test instance of prefab to verify attack settings and damage scaling math
                    bool prev = ZNetView.m_forceDisableInit;
                    // Turns off network view setup for the throwaway instances. The previous value
                    // is put back in the finally block.
                    ZNetView.m_forceDisableInit = true;
                    GameObject testInstance = null;
                    try
                    {
                        // With these flags set, the Awake patches treat each instance as a
                        // console-spawned Ashlands Dvergr at level 3.
                        AshlandsDvergrPlugin.InsideConsoleSpawn = true;
                        AshlandsDvergrPlugin.ConsoleExplicitLevel = 3; // test at 2 star
                        testInstance = UnityEngine.Object.Instantiate(spawnPrefab, stagingPos + new Vector3(0, 20, 0), Quaternion.identity);
                        Character ch = testInstance.GetComponent<Character>();
                        Humanoid hum = testInstance.GetComponent<Humanoid>();
                        if (ch != null)
                        {
                            AshlandsDvergrPlugin.ApplyAshlandsDvergrBaseHealth(ch);
                            // Force level assignment
                            var field = typeof(Character).GetField("m_level", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            // Writes the private level field directly, so the damage patch reads
                            // level 3 (two stars) without going through SetLevel and its health
                            // reset.
                            field?.SetValue(ch, 3);
                        }
                        if (hum != null && hum.m_defaultItems != null)
                        {
                            Inventory inv = hum.GetInventory();
                            foreach (var itemPrefab in hum.m_defaultItems)
                            {
                                if (itemPrefab != null) inv.AddItem(itemPrefab, 1);
                            }
                            // Applies the same Ashlands loadout changes a live 2-star spawn would
                            // get, so the logged attacks reflect that loadout.
                            AshlandsDvergrEnhancer.ConfigureAshlandsCombatInventory(hum);

                            float baseHealth = ch.m_health;
                            float scaledMaxHealth = AshlandsDvergrPlugin.CalculateScaledMaxHealth(ch);

                            foreach (var evaluatedItem in inv.GetAllItems())
                            {
                                if (evaluatedItem?.m_shared?.m_attack == null) continue;
                                var shared = evaluatedItem.m_shared;
                                var atk = shared.m_attack;
                                if (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                                {
                                    // Evaluate SEMan.ModifyAttack modifier on a cloned baseline hit
                                    HitData testHit = new HitData { m_damage = shared.m_damages.Clone() };
                                    // Doubles the base damage before calling the patch. At level 3
                                    // the patch applies weapon × 0.625, so the logged damage works
                                    // out to base × weapon × 1.25.
                                    testHit.m_damage.Modify(2.0f);
                                    AshlandsDvergrPlugin.SEMan_ModifyAttack_Postfix(ch, ref testHit);

                                    Log.LogInfo($"[RuntimeVerifyAttack {variant}] hp0Star={baseHealth}, hp2Star={scaledMaxHealth} | item={evaluatedItem.m_dropPrefab?.name ?? shared.m_name} | atkAnim={atk.m_attackAnimation} | proj={atk.m_attackProjectile?.name} | bursts={atk.m_projectiles}/{atk.m_burstInterval}s | eitr={atk.m_attackEitr} | aiRange={shared.m_aiAttackRange}m | aiInterval={shared.m_aiAttackInterval}s | final2StarDmg=(pierce={testHit.m_damage.m_pierce:F1}, fire={testHit.m_damage.m_fire:F1}, frost={testHit.m_damage.m_frost:F1}, lightning={testHit.m_damage.m_lightning:F1}, blunt={testHit.m_damage.m_blunt:F1})");
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Each test instance is destroyed right away, and the shared console flags
                        // are cleared so no later spawn inherits them.
                        if (testInstance != null) UnityEngine.Object.DestroyImmediate(testInstance);
                        AshlandsDvergrPlugin.InsideConsoleSpawn = false;
                        AshlandsDvergrPlugin.ConsoleExplicitLevel = 0;
                        ZNetView.m_forceDisableInit = prev;
                    }
                }

                // 3. Create staging
                stage = new GameObject("DvergrValidationStage");
                // Builds the scene high above the world origin, away from terrain, with the four
                // variants side by side at 1.8 m spacing.
                stage.transform.position = stagingPos;

                float[] spacingX = { -2.7f, -0.9f, 0.9f, 2.7f };
                int[] levels = { 3, 3, 3, 3 };
                string[] variants = { "DvergerAshlands", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport" };

                // Resolve all 4 Ashlands Dvergr variants for validation render
                for (int v = 0; v < 4; v++)
                {
                    int lvl = levels[v];
                    string variantName = variants[v];

                    // Copies only the "Visual" child when there is one, so the staged figures have
                    // no AI, physics or network parts. A variant that fails to resolve is drawn
                    // with the crossbow prefab.
                    GameObject variantPrefab = AshlandsDvergrPlugin.ResolvePrefabByNameOrAssetId(variantName) ?? dvergerPrefab;
                    GameObject visualInstance = UnityEngine.Object.Instantiate(
                        ((variantPrefab.transform.Find("Visual") ?? variantPrefab.transform).gameObject),
                        stage.transform);
                    visualInstance.name = variantName;
                    visualInstance.transform.localPosition = new Vector3(spacingX[v], 0f, 0f);
                    visualInstance.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

                    // Level 1 gives scale 1, level 2 the 1-star scale and anything else the 2-star
                    // scale. Every entry here is level 3, so all four use the 2-star scale.
                    float scale = (lvl == 2) ? AshlandsDvergrPlugin.VisualScale1Star.Value : (lvl == 1 ? 1f : AshlandsDvergrPlugin.VisualScale2Star.Value);
                    visualInstance.transform.localScale = Vector3.one * scale;

                    VisEquipment variantVe = variantPrefab.GetComponent<VisEquipment>();
                    string rightHandName = variantVe?.m_rightHand != null ? variantVe.m_rightHand.name : "RightHand_Attach";

                    List<GameObject> equipList = new List<GameObject>();
                    Humanoid hum = variantPrefab.GetComponent<Humanoid>();
                    if (hum != null)
                    {
                        if (hum.m_defaultItems != null) foreach (var it in hum.m_defaultItems) if (it != null) equipList.Add(it);
                        if (hum.m_randomArmor != null && hum.m_randomArmor.Length > 0 && hum.m_randomArmor[0] != null) equipList.Add(hum.m_randomArmor[0]);
                        if (hum.m_randomSets != null && hum.m_randomSets.Length > 0) if (hum.m_randomSets[0]?.m_items != null) foreach (var it in hum.m_randomSets[0].m_items) if (it != null) equipList.Add(it);
                    }

                    SkinnedMeshRenderer smr = visualInstance.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (smr != null)
                    {
                        Transform rightHandParent = null;
                        foreach (var child in visualInstance.GetComponentsInChildren<Transform>(true))
                        {
                            // Prefers an exact match to the prefab's right-hand name. Until one is
                            // found, the first transform containing "Hand" is kept as a fallback.
                            if (string.Equals(child.name, rightHandName, System.StringComparison.OrdinalIgnoreCase) || (rightHandParent == null && child.name.IndexOf("Hand", System.StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                rightHandParent = child;
                                if (string.Equals(child.name, rightHandName, System.StringComparison.OrdinalIgnoreCase)) break;
                            }
                        }

                        foreach (var itemPrefab in equipList)
                        {
                            // Skinned armor is bound to the body's root bone and bone list, so it
                            // deforms with the staged skeleton.
                            var skinTransform = itemPrefab.transform.Find("attach_skin");
                            if (skinTransform != null)
                            {
                                GameObject skinInstance = UnityEngine.Object.Instantiate(skinTransform.gameObject, smr.transform.parent);
                                skinInstance.SetActive(true);
                                foreach (var inner in skinInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                                {
                                    inner.rootBone = smr.rootBone;
                                    inner.bones = smr.bones;
                                }
                            }

                            // Held items are attached under the chosen hand at a zero local offset
                            // and rotation.
                            var itemAttach = itemPrefab.transform.Find("attach") ?? itemPrefab.transform.Find("attach_r.hand");
                            if (itemAttach != null && rightHandParent != null)
                            {
                                GameObject attachInstance = UnityEngine.Object.Instantiate(itemAttach.gameObject);
                                attachInstance.name = $"attach_{itemPrefab.name}";
                                attachInstance.transform.SetParent(rightHandParent, true);
                                attachInstance.transform.localPosition = Vector3.zero;
                                attachInstance.transform.localRotation = Quaternion.identity;
                                attachInstance.SetActive(true);

                                var cube = attachInstance.transform.Find("Cube");
                                // The "Cube" child of held items is hidden so it does not show in
                                // the render.
                                if (cube != null) cube.gameObject.SetActive(false);
                            }
                        }
                    }

                    Light dynamicEmberLight = null;
                    float validationDummyMult;
                    // Applies the same per-level styling the enhancer uses in game. The light and
                    // multiplier outputs are not used here.
                    AshlandsDvergrEnhancer.ApplyStyleToHierarchy(visualInstance.transform, lvl, ref dynamicEmberLight, out validationDummyMult);
                }

                foreach (var ps in stage.GetComponentsInChildren<ParticleSystem>(false))
                {
                    // Only top-level particle systems are simulated, because each call with
                    // children included also advances the nested systems.
                    if (ps.transform.parent == null || ps.transform.parent.GetComponentInParent<ParticleSystem>() == null)
                    {
                        ps.Simulate(0.05f, true, true);
                        // One restarting step plus fifty more of 0.05 s advances each effect by
                        // 2.55 seconds, so the snapshot shows it mid-play instead of empty.
                        for (int i = 0; i < 50; i++) ps.Simulate(0.05f, true, false);
                    }
                }

                // 4. Export rendering snapshot
                GameObject lightVal = new GameObject("KeyLight");
                lightVal.transform.SetParent(stage.transform, false);
                lightVal.transform.localPosition = new Vector3(1.5f, 3.2f, -3.5f);
                lightVal.transform.LookAt(stagingPos + new Vector3(0, 1.1f, 0));
                Light kl = lightVal.AddComponent<Light>();
                kl.type = LightType.Directional;
                kl.color = new Color(1.0f, 0.96f, 0.90f);
                kl.intensity = 1.1f;

                GameObject camObj = new GameObject("ValidationCamera");
                camObj.transform.SetParent(stage.transform, false);
                camObj.transform.localPosition = new Vector3(0f, 1.15f, -3.7f);
                camObj.transform.LookAt(stagingPos + new Vector3(0f, 1.05f, 0f));
                Camera cam = camObj.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.11f, 0.10f, 0.12f, 1.0f);
                cam.fieldOfView = 42f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 50f;

                int width = 1600, height = 900;
                RenderTexture rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                // Renders once into the off-screen texture. The camera sits 3.7 m in front of the
                // row, looking at chest height.
                cam.Render();

                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false);
                // ReadPixels copies from the active render texture, which is why it is set just
                // above and cleared right after.
                tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                tex.Apply();
                RenderTexture.active = null;

                byte[] bytes = tex.EncodeToPNG();
                string outPath = "/tmp/dvergr_render_validation.png";
                // Writes the PNG to a fixed absolute path, and the log line records its size in
                // bytes.
                File.WriteAllBytes(outPath, bytes);
                Log.LogInfo($"=== Saved validation render ({bytes.Length} bytes) to {outPath} ===");
            }
            catch (System.Exception e)
            {
                Log.LogError($"Validation render failed: {e}");
            }

            // Reached after a successful render or a caught exception, and ends the game process.
            // The two early yield break exits return before this line.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
