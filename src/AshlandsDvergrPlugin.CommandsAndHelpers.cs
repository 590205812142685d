/*
 * Makes the dwarf faction's enemies tougher and more varied, and keeps every player's settings in
 * step with the host. When the network starts, the host and clients register three routed calls. A
 * client asks for a sync; the host pushes settings to each joining peer, and accepts changes only
 * from itself or an admin. The two console commands report and edit settings through
 * TryParseAndApplyConfigValue, which saves on the host and forwards to the host from a client. The
 * spawn helpers draw prefab names from two shuffled ten-slot decks so that the configured mage
 * ratio holds over each cycle of ten spawns, and a separate roll sets star levels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AshlandsDvergrMod
{
    public partial class AshlandsDvergrPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs after the network object starts on both host and client. It resets sync state,
        /// registers the RPC handlers before any are invoked, and has a client pull the host's
        /// settings.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Start")]
        [HarmonyPostfix]
        private static void ZNet_Start_Postfix(ZNet __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Remembered so that OnDestroy knows whether host-sent values must be thrown away when
            // the session ends.
            _wasRemoteClient = !__instance.IsServer();
            // Clears values cached from any earlier session, so a new connection never compares
            // against stale host data.
            LastSyncedValues.Clear();
            if (ZRoutedRpc.instance != null)
            {
                // All three handlers are registered on host and client alike, because each side
                // both sends and receives some of them.
                ZRoutedRpc.instance.Register<ZPackage>("AshlandsDvergrMod_SyncConfig", RPC_AshlandsDvergrSyncConfig);
                ZRoutedRpc.instance.Register("AshlandsDvergrMod_RequestSync", RPC_AshlandsDvergrRequestSync);
                ZRoutedRpc.instance.Register<string, string>("AshlandsDvergrMod_SetConfig", RPC_AshlandsDvergrSetConfig);
                if (!__instance.IsServer())
                {
                    // The client only asks for a sync here; the values arrive later through the
                    // sync-config handler registered above.
                    ZRoutedRpc.instance.InvokeRoutedRPC("AshlandsDvergrMod_RequestSync");
                }
            }
            // Called on every start, after the client/host role is known, so config editability
            // matches that role.
            UpdateConfigReadOnlyState();
        }

        /// <summary>
        /// Runs on the host once a peer's info has been handled, and sends the current settings to
        /// that one peer.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPostfix]
        private static void ZNet_RPC_PeerInfo_Postfix(ZNet __instance, ZRpc rpc)
        {
            if (__instance == null || !__instance.IsServer() || rpc == null)
            {
                return;
            }

            // GetPeer(ZRpc) is looked up by reflection on each call; if the lookup or the cast
            // fails, peer stays null and nothing is sent.
            var getPeerMethod = AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) });
            var peer = getPeerMethod?.Invoke(__instance, new object[] { rpc }) as ZNetPeer;
            // A uid of 0 is skipped here; 0 is also the value the set handler passes when it
            // broadcasts after a change.
            if (peer != null && peer.m_uid != 0)
            {
                BroadcastConfigToPeers(peer.m_uid);
            }
        }

        /// <summary>
        /// When a remote client leaves a session, its settings are rebuilt from its own config file
        /// so the host's values do not carry into single-player or another server.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void ZNet_OnDestroy_Postfix()
        {
            // The flag is cleared before the reload, so a second destroy call does not reload
            // again.
            if (_wasRemoteClient && Instance != null)
            {
                _wasRemoteClient = false;
                LastSyncedValues.Clear();
                // The flag is held true only while Reload runs, and the finally block clears it
                // even if Reload throws.
                _isApplyingRemoteSync = true;
                try
                {
                    Instance.Config.Reload();
                }
                finally
                {
                    _isApplyingRemoteSync = false;
                }
            }
            UpdateConfigReadOnlyState();
        }

        /// <summary>
        /// Host-side handler for a change requested by a client or by the host itself. It checks
        /// permission, applies the serialized value, saves to disk, refreshes prefabs and then
        /// pushes the new state to every peer.
        /// </summary>
        private static void RPC_AshlandsDvergrSetConfig(long sender, string key, string serializedValue)
        {
            if (Instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // A call the host makes to itself carries the host's own UID, so the host can always
            // change settings without an admin entry.
            bool senderIsLocalHost = sender == ZNet.GetUID();
            bool senderIsAdmin = false;

            if (!senderIsLocalHost)
            {
                // Admin status is looked up by the peer socket's host name; with no peer or no
                // name, senderIsAdmin stays false and the call is rejected.
                var peerName = ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName();
                if (!string.IsNullOrEmpty(peerName))
                {
                    senderIsAdmin = ZNet.instance.IsAdmin(peerName);
                }
            }

            // Rejected calls are logged and leave the config untouched.
            if (!senderIsLocalHost && !senderIsAdmin)
            {
                Log.LogWarning($"Rejected AshlandsDvergrMod_SetConfig('{key}') from non-admin peer {sender}.");
                return;
            }

            // An unknown key is dropped without a log line. The lookup ignores case, so the key a
            // client sends need not match exactly.
            var entry = FindConfigEntryByKey(key);
            if (entry == null)
            {
                return;
            }

            // The value arrives already clamped and serialized by the sender, so it is applied
            // as-is rather than parsed again.
            entry.SetSerializedValue(serializedValue);
            Instance.Config.Save();
            RefreshPrefabStats();
            // The broadcast runs after Save and RefreshPrefabStats, so peers receive the value the
            // host is already using.
            BroadcastConfigToPeers(0L);
            Log.LogInfo($"Admin peer {sender} updated '{entry.Definition.Key}' = '{entry.GetSerializedValue()}'.");
        }

        /// <summary>
        /// Returns the first entry whose key matches, ignoring case and section. When two sections
        /// hold the same key, whichever the enumeration yields first wins; a null or empty key
        /// returns null.
        /// </summary>
        internal static ConfigEntryBase FindConfigEntryByKey(string key)
        {
            if (Instance == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            foreach (var kv in Instance.Config)
            {
                // Only the key part of the definition is compared, so users type
                // "HealthMultiplier" without a section name.
                if (string.Equals(kv.Key.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Parses a text value for one entry, clamps it, and applies it. Returns false with a
        /// readable error instead of throwing. On a host or with no network it saves at once; on a
        /// client it sets the value locally and asks the host to apply it.
        /// </summary>
        internal static bool TryParseAndApplyConfigValue(ConfigEntryBase entry, string rawValue, out string error)
        {
            error = null;
            if (entry == null)
            {
                error = "Unknown config key.";
                return false;
            }

            try
            {
                object newValue;
                var settingType = entry.SettingType;

                if (settingType == typeof(bool))
                {
                    // "1", "on", "0" and "off" are accepted beyond what bool.Parse takes.
                    // bool.Parse accepts "true"/"false" in any case and throws on anything else,
                    // and the catch block below turns that into the error text.
                    if (string.Equals(rawValue, "1") || string.Equals(rawValue, "on", StringComparison.OrdinalIgnoreCase))
                        newValue = true;
                    else if (string.Equals(rawValue, "0") || string.Equals(rawValue, "off", StringComparison.OrdinalIgnoreCase))
                        newValue = false;
                    else
                        newValue = bool.Parse(rawValue);
                }
                else if (settingType == typeof(int))
                {
                    // The invariant culture keeps the meaning of input the same on every machine.
                    // "1.5" throws for an int entry.
                    newValue = int.Parse(rawValue, CultureInfo.InvariantCulture);
                }
                else if (settingType == typeof(float))
                {
                    // Invariant culture means '.' is always the decimal point, so "1.5" parses as
                    // 1.5 even on machines whose locale uses a comma.
                    newValue = float.Parse(rawValue, CultureInfo.InvariantCulture);
                }
                else
                {
                    // Other setting types go through the same converter the config file uses, so
                    // console input follows the file's syntax.
                    newValue = TomlTypeConverter.ConvertToValue(rawValue, settingType);
                }

                // Respect acceptable values (ranges) where declared.
                if (entry.Description?.AcceptableValues != null)
                {
                    // Out-of-range input is clamped rather than rejected. For example, 50 on an
                    // entry with range 0.1 to 10 is stored as 10, and the command still reports
                    // success with the clamped value.
                    newValue = entry.Description.AcceptableValues.Clamp(newValue);
                }

                // With no network instance, the game is not in a session, so the value is treated
                // like a host change and saved directly.
                if (ZNet.instance == null || ZNet.instance.IsServer())
                {
                    // Single-player or server: apply locally and persist.
                    entry.BoxedValue = newValue;
                    Instance.Config.Save();
                }
                else
                {
                    // Client: apply locally (suppressing the savePath write) and send to host.
                    bool oldSave = Instance.Config.SaveOnConfigSet;
                    Instance.Config.SaveOnConfigSet = false;
                    _isApplyingRemoteSync = true;
                    try
                    {
                        entry.BoxedValue = newValue;
                    }
                    finally
                    {
                        _isApplyingRemoteSync = false;
                        Instance.Config.SaveOnConfigSet = oldSave;
                    }
                    // The value is serialized after clamping and assignment, so the host receives
                    // what the client now shows. If no routed RPC instance exists, the value stays
                    // local only.
                    ZRoutedRpc.instance?.InvokeRoutedRPC("AshlandsDvergrMod_SetConfig", entry.Definition.Key, entry.GetSerializedValue());
                }
                return true;
            }
            catch (Exception ex)
            {
                // The message names the key and the expected type, so the console user sees why
                // the value failed.
                error = $"Invalid value '{rawValue}' for {entry.Definition.Key} ({entry.SettingType.Name}): {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Builds the multi-line text printed by dvergrstats. Health figures are fixed base values
        /// times the clamped multipliers, with 1★ and 2★ shown at ×1.25 and ×1.5.
        /// </summary>
        internal static string FormatWorldStatsSummary()
        {
            // The label reflects only the local role: no session, host, an admin client, or a
            // plain player who can only read.
            string context = ZNet.instance == null ? "Local" : (ZNet.instance.IsServer() ? "Host/Server" : (IsLocalAdminOrHost() ? "Admin" : "Player (Read-Only)"));
            // Multipliers are floored at 0.1, the same floor GetHealthMultiplierFor uses. For
            // example, a HealthMultiplier of 1.5 gives 1500 / 1875 / 2250 for 0/1/2★.
            float rangerBase = 1000f * Mathf.Max(0.1f, HealthMultiplier.Value);
            float mageBase = 650f * Mathf.Max(0.1f, MageHealthMultiplier.Value);
            float deepBase = 1500f * Mathf.Max(0.1f, DeepNorthHealthMultiplier.Value);
            float deepMageBase = 1100f * Mathf.Max(0.1f, DeepNorthHealthMultiplier.Value);
            float deepDamageBase = Mathf.Max(0.1f, DeepNorthDamageMultiplier.Value);
            // The 1★ damage figure is 1.25 times the base multiplier. For example, a Deep North
            // damage value of 2 shows 2.00x / 2.50x.
            float deepDamageMultLvl2 = deepDamageBase * 1.25f;
            string bloodLine = UseAshlandsBloodWeapons.Value ? " (0-1★=NordCrossbow, 2★=ThunderbloodCrossbow+Blood)" : "";
            // An empty list prints "None", so the line reads clearly when every mage type is off.
            List<string> enabledMages = GetEnabledVarietyMagePrefabNames();
            string enabledMagesLine = enabledMages.Count == 0 ? "None" : string.Join(", ", enabledMages);
            return $"=== {PluginName} ({PluginVersion}) [{context}] ===\n" +
                   $"Ranger (DvergerAshlands): HP={rangerBase:F0} / {rangerBase * 1.25f:F0} / {rangerBase * 1.5f:F0} (0/1/2★), Dmg={DamageMultiplier.Value:F2}x / {DamageMultiplier.Value * 1.25f:F2}x / Q2-Base (0/1/2★), BloodWeapons={UseAshlandsBloodWeapons.Value}\n" +
                   $"Mage (650 base): HP={mageBase:F0} / {mageBase * 1.25f:F0} / {mageBase * 1.5f:F0} (0/1/2★), Dmg={MageDamageMultiplier.Value:F2}x / {MageDamageMultiplier.Value * 1.25f:F2}x / Q2-Base (0/1/2★), Enabled=[{enabledMagesLine}]\n" +
                   $"Deep North Ranger (Enabled={EnableDeepNorthBuff.Value}): HP={deepBase:F0} / {deepBase * 1.25f:F0} / {deepBase * 1.5f:F0} (0/1/2★), Dmg={deepDamageBase:F2}x / {deepDamageMultLvl2:F2}x / Q2-Base{bloodLine}\n" +
                   $"Deep North Mage (no heal): HP={deepMageBase:F0} / {deepMageBase * 1.25f:F0} / {deepMageBase * 1.5f:F0} (0/1/2★), Dmg={deepDamageBase:F2}x / {deepDamageMultLvl2:F2}x / Q2-Base, 0★=Prot, 1★=Prot+Vengeance, 2★=ThunderbloodOnly, Split={DeepNorthMageSpawnChance.Value:F0}%\n" +
                   $"Spawning: Rate={SpawnRateMultiplier.Value:F2}x, Respawn={CampRespawnIntervalMinutes.Value:F1}m, MageChance={VarietyDvergrSpawnChance.Value:F0}%, Ambient={EnableAmbientAshlandsSpawns.Value} ({AmbientGroupMin.Value}-{AmbientGroupMax.Value}, max {AmbientMaxSpawned.Value})\n" +
                   $"Combat/Stars: Levels={MinLevel.Value}-{MaxLevel.Value} ({LevelUpChance.Value:F0}% up), Heal={PassiveHealPercentPerTick.Value:F1}%/{PassiveHealIntervalSeconds.Value:F1}s, NoUnprovokedLightningFF={PreventUnprovokedLightningFriendlyFire.Value}\n" +
                   $"Visuals: Scale1★={VisualScale1Star.Value:F2}x, Scale2★={VisualScale2Star.Value:F2}x, CoolVisuals={EnableCoolVisuals.Value}, 2★BossFX={Enable2StarBossEffects.Value}, Aura={AuraLightIntensity.Value:F2}\n" +
                   $"Tip: Use 'dvergrconfig' (or '/dvergrconfig' in chat) to list all keys; admins/hosts can run 'dvergrconfig <key> <value>'.";
        }

        /// <summary>
        /// Adds the two console commands each time the terminal initialises. Both run locally, and
        /// only the set and reset paths reach the network.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Terminal_InitTerminal_Postfix()
        {
            // /dvergrstats — full summary of the current world's settings.
            new Terminal.ConsoleCommand(
                "dvergrstats",
                "Show active Ashlands Dvergr Boost stats and settings for the current world.",
                args =>
                {
                    string summary = FormatWorldStatsSummary();

                    // Each line is added on its own, because the summary is a single string joined
                    // with '\n'.
                    foreach (var line in summary.Split('\n'))
                    {
                        args.Context.AddString(line);
                    }
                },
                false,
                false,
                false,
                false,
                false,
                false,
                null,
                false,
                false,
                false
            );

            // /dvergrconfig — list/view or (as admin/host) set any config value.
            new Terminal.ConsoleCommand(
                "dvergrconfig",
                "View Ashlands Dvergr Boost config (all players) or set values (admins/hosts): dvergrconfig [list|<key> [<value>]|reset]",
                args =>
                {
                    // With no plugin instance there is no config to read, so the command does
                    // nothing.
                    if (Instance == null)
                    {
                        return;
                    }

                    // dvergrconfig or dvergrconfig list -> show everything (read-only for non-admins)
                    if (args.Length <= 1 || string.Equals(args[1], "list", StringComparison.OrdinalIgnoreCase))
                    {
                        // The header shows whether this player's set commands would be accepted.
                        // Listing itself works for everyone.
                        string mode = IsLocalAdminOrHost() ? "Admin/Host - editable" : "Read-Only";
                        args.Context.AddString($"=== Ashlands Dvergr Boost Config ({mode}) ===");
                        foreach (var kv in Instance.Config)
                        {
                            // The range text is shown only for entries that declare acceptable
                            // values.
                            string range = kv.Value.Description?.AcceptableValues != null
                                ? " (" + kv.Value.Description.AcceptableValues.ToDescriptionString() + ")"
                                : string.Empty;
                            args.Context.AddString($"  {kv.Key.Key} = {kv.Value.GetSerializedValue()}{range}");
                        }
                        return;
                    }

                    // Reset is refused for non-admins before any value is touched.
                    if (string.Equals(args[1], "reset", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!IsLocalAdminOrHost())
                        {
                            args.Context.AddString("Only server hosts or admins can reset Ashlands Dvergr settings in-game.");
                            return;
                        }
                        // Reset every entry to its bundled default.
                        foreach (var kv in Instance.Config)
                        {
                            // Each default is turned into text and fed back through the normal set
                            // path. On a client this sends one RPC per entry to the host, and
                            // parse errors are discarded.
                            string defaultRaw = TomlTypeConverter.ConvertToString(kv.Value.DefaultValue, kv.Value.SettingType);
                            TryParseAndApplyConfigValue(kv.Value, defaultRaw, out _);
                        }
                        args.Context.AddString("Reset all Ashlands Dvergr settings to defaults and synced to world.");
                        return;
                    }

                    // dvergrconfig <key> -> show current value
                    var entry = FindConfigEntryByKey(args[1]);
                    // Key lookup ignores case, so "healthmultiplier" finds HealthMultiplier.
                    if (entry == null)
                    {
                        args.Context.AddString($"Unknown config key '{args[1]}'. Run 'dvergrconfig list' to see all keys.");
                        return;
                    }

                    // With only a key given, the command shows the value, default, range and
                    // description and changes nothing.
                    if (args.Length == 2)
                    {
                        string range = entry.Description?.AcceptableValues != null
                            ? " [" + entry.Description.AcceptableValues.ToDescriptionString() + "]"
                            : string.Empty;
                        // The default is printed with its own ToString, while the current value
                        // uses the config serializer, so the two can be formatted differently.
                        args.Context.AddString($"{entry.Definition.Key} = {entry.GetSerializedValue()} (default: {entry.DefaultValue}){range}");
                        if (!string.IsNullOrEmpty(entry.Description?.Description))
                        {
                            // Newlines are flattened so a multi-line description fits on one
                            // console line.
                            args.Context.AddString(entry.Description.Description.Replace("\n", " "));
                        }
                        return;
                    }

                    // dvergrconfig <key> <value> -> set (host/admin only)
                    if (!IsLocalAdminOrHost())
                    {
                        args.Context.AddString("Only server hosts or admins can modify Ashlands Dvergr settings in-game. Use 'dvergrstats' or 'dvergrconfig' to view world settings.");
                        return;
                    }

                    // Only args[2] is used as the value, so any further words are ignored.
                    if (TryParseAndApplyConfigValue(entry, args[2], out string error))
                    {
                        args.Context.AddString($"Updated {entry.Definition.Key} = {entry.GetSerializedValue()} (synced to world).");
                    }
                    else
                    {
                        args.Context.AddString(error);
                    }
                },
                false,
                false,
                false,
                false,
                false,
                false,
                new Terminal.ConsoleOptionsFetcher(() =>
                {
                    // Tab-complete keys: "list", "reset" plus every config entry key.
                    var opts = new List<string> { "list", "reset" };
                    // Completion lists only "list" and "reset" if the plugin instance is not yet
                    // set.
                    if (Instance != null)
                    {
                        foreach (var kv in Instance.Config)
                        {
                            opts.Add(kv.Key.Key);
                        }
                    }
                    return opts;
                }),
                false,
                false,
                false
            );
        }

        // ---------- Helpers ----------

        private static void RefreshPrefabStats()
        {
            // Target all known Dvergr variants explicitly.
            string[] prefabNames = new[] { "DvergerAshlands", "DvergerDeepNorth", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "Dverger" };
            // Prefabs are reachable only once the scene object exists; before that, no prefab or
            // live enemy is refreshed.
            if (ZNetScene.instance == null)
            {
                return;
            }

            foreach (var name in prefabNames)
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null)
                {
                    var ch = prefab.GetComponent<Character>();
                    if (ch != null)
                    {
                        // Only prefabs whose original health has been stored are rescaled, always
                        // from that stored value. Refreshing many times therefore never compounds
                        // the multiplier.
                        if (OriginalPrefabHealth.TryGetValue(prefab.GetInstanceID(), out float origHealth))
                        {
                            bool isDeepNorth = string.Equals(name, "DvergerDeepNorth", StringComparison.OrdinalIgnoreCase);
                            bool isMage = IsDvergrMage(ch);
                            // Mages other than the Deep North one get at least 650 base health.
                            // For example, a stored 400 becomes 650, and with a mage multiplier of
                            // 2 the prefab gets 1300.
                            float baseHealth = isDeepNorth ? origHealth : (isMage ? Mathf.Max(origHealth, 650f) : origHealth);
                            // With the Deep North buff off, that prefab gets a multiplier of 1, so
                            // it returns to its stored original health.
                            float healthMult = isDeepNorth
                                ? (EnableDeepNorthBuff.Value ? Mathf.Max(0.1f, DeepNorthHealthMultiplier.Value) : 1f)
                                : GetHealthMultiplierFor(ch);
                            ch.m_health = baseHealth * healthMult;
                            // Star scale settings are re-applied together with health, so visual
                            // config changes also reach new spawns.
                            EnsureVisualStarSetups(ch);
                            Log.LogInfo($"Refreshed {name} prefab base health to {ch.m_health} (mult={healthMult}).");
                        }
                    }
                }
            }

            // Refresh already-tagged Dvergr instances in the current world state.
            var enhancers = UnityEngine.Object.FindObjectsByType<AshlandsDvergrEnhancer>(FindObjectsSortMode.None);
            foreach (var enh in enhancers)
            {
                if (enh == null)
                {
                    continue;
                }
                // Called with false for every live tagged enemy after each refresh.
                enh.ApplyCoolVisuals(false);
            }
        }

        /// <summary>
        /// Faction is checked first; name matching also catches objects with no Character
        /// component. Matching ignores case, and a null object returns false.
        /// </summary>
        internal static bool IsDvergrPrefab(GameObject go)
        {
            // Accept anything of the Dvergr faction or with a Dvergr-like name.
            if (go == null)
            {
                return false;
            }
            var ch = go.GetComponent<Character>();
            if (ch != null && ch.m_faction == Character.Faction.Dverger)
            {
                return true;
            }
            return go.name.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0
                || go.name.IndexOf("Dvergr", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the world generator's own Ashlands test first, then the biome flags at the position
        /// as a second check.
        /// </summary>
        internal static bool IsInAshlands(Vector3 pos)
        {
            if (WorldGenerator.IsAshlands(pos.x, pos.z))
            {
                return true;
            }
            // Biome fallback: Ashlands bit.
            if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(pos) & Heightmap.Biome.AshLands) != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when no world generator exists yet, rather than guessing a region.
        /// </summary>
        internal static bool IsInDeepNorth(Vector3 pos)
        {
            if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(pos) & Heightmap.Biome.DeepNorth) != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks run from cheapest to costliest: buff setting, faction or name, spawn context
        /// flag, the tag component, the saved network flag, and finally the biome at the current
        /// position.
        /// </summary>
        internal static bool IsDeepNorthDvergr(Character ch)
        {
            // With the Deep North buff off, no enemy is ever treated as Deep North, so all of them
            // fall through to the Ashlands checks.
            if (ch == null || ch.IsPlayer() || EnableDeepNorthBuff == null || !EnableDeepNorthBuff.Value)
            {
                return false;
            }

            bool looksLikeDvergr = ch.m_faction == Character.Faction.Dverger
                || ch.gameObject.name.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0
                || ch.gameObject.name.IndexOf("Dvergr", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!looksLikeDvergr)
            {
                return false;
            }

            // InsideDeepNorthSpawn marks any enemy created during a Deep North spawn as Deep
            // North, whatever its name.
            if (ch.gameObject.name.IndexOf("DeepNorth", StringComparison.OrdinalIgnoreCase) >= 0
                || InsideDeepNorthSpawn)
            {
                return true;
            }

            var tag = ch.GetComponent<AshlandsDvergrEnhancer>();
            if (tag != null && tag.IsDeepNorth)
            {
                return true;
            }

            // The network object flag keeps the classification when the enemy is loaded again or
            // seen by another client, even if it has since walked out of the region.
            var nv = ch.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                var zdo = nv.GetZDO();
                if (zdo != null && zdo.GetBool("AshlandsDvergrMod_IsDeepNorth", false))
                {
                    return true;
                }
            }

            // Position is the last resort, so an untagged dwarf that wanders into the region
            // counts as Deep North.
            return IsInDeepNorth(ch.transform.position);
        }

        /// <summary>
        /// Deep North is tested first, so an enemy that qualifies for both regions always counts as
        /// Deep North.
        /// </summary>
        internal static bool IsAshlandsDvergr(Character ch)
        {
            if (ch == null || ch.IsPlayer() || IsDeepNorthDvergr(ch))
            {
                return false;
            }

            // Ashlands: regular Dvergrs we swap at spawners, plus Ashlands mages, stars, and rangers.
            bool looksLikeDvergr = ch.m_faction == Character.Faction.Dverger
                || ch.gameObject.name.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0
                || ch.gameObject.name.IndexOf("Dvergr", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!looksLikeDvergr)
            {
                return false;
            }

            // Any spawn context flag or a pending variety level makes a dwarf count as Ashlands
            // wherever it is, including ones made through console commands.
            if (ch.gameObject.name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0
                || InsideSpawnerSpawn
                || InsideConsoleSpawn
                || PendingVarietySpawnLevel > 0)
            {
                return true;
            }

            var nv = ch.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                var zdo = nv.GetZDO();
                if (zdo != null && zdo.GetBool("AshlandsDvergrMod_IsAshlands", false))
                {
                    return true;
                }
            }

            // With none of the markers set, the biome at the current position decides.
            return IsInAshlands(ch.transform.position);
        }

        /// <summary>
        /// Both region tests are made, so the Deep North checks may run twice for an Ashlands
        /// enemy.
        /// </summary>
        internal static bool IsModdedDvergr(Character ch)
        {
            return IsAshlandsDvergr(ch) || IsDeepNorthDvergr(ch);
        }

        internal static bool IsDvergrMage(Character ch)
        {
            if (ch == null)
            {
                return false;
            }
            // Decided by the object name alone. An instance whose name contains "Mage" counts,
            // clone suffix or not.
            return IsDvergrMageName(ch.gameObject.name);
        }

        internal static bool IsDvergrMageName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            return name.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any name containing "Support" or "Heal" also counts, not just the support mage prefab.
        /// </summary>
        internal static bool IsDvergrSupportMageName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            return name.IndexOf("MageSupport", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Support", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Heal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Deep North wins over the mage check, so a Deep North mage uses the Deep North
        /// multiplier. Every result is floored at 0.1.
        /// </summary>
        internal static float GetHealthMultiplierFor(Character ch)
        {
            if (IsDeepNorthDvergr(ch))
            {
                return Mathf.Max(0.1f, DeepNorthHealthMultiplier.Value);
            }
            return IsDvergrMage(ch)
                ? Mathf.Max(0.1f, MageHealthMultiplier.Value)
                : Mathf.Max(0.1f, HealthMultiplier.Value);
        }

        /// <summary>
        /// Chosen in the same order as health, with the same 0.1 floor.
        /// </summary>
        internal static float GetDamageMultiplierFor(Character ch)
        {
            if (IsDeepNorthDvergr(ch))
            {
                return Mathf.Max(0.1f, DeepNorthDamageMultiplier.Value);
            }
            return IsDvergrMage(ch)
                ? Mathf.Max(0.1f, MageDamageMultiplier.Value)
                : Mathf.Max(0.1f, DamageMultiplier.Value);
        }

        /// <summary>
        /// Returns a value from 0 up to but not including 100, for comparing against percentage
        /// settings.
        /// </summary>
        internal static float NextVarietyRollPercent()
        {
            return (float)(VarietyRng.NextDouble() * 100.0);
        }

        /// <summary>
        /// A config entry that is still null counts as enabled, so the pool is full before config
        /// is bound.
        /// </summary>
        internal static List<string> GetEnabledVarietyMagePrefabNames()
        {
            var names = new List<string>(3);
            if (EnableFireMageSpawns == null || EnableFireMageSpawns.Value)
            {
                names.Add("DvergerMageFire");
            }
            if (EnableIceMageSpawns == null || EnableIceMageSpawns.Value)
            {
                names.Add("DvergerMageIce");
            }
            if (EnableSupportMageSpawns == null || EnableSupportMageSpawns.Value)
            {
                names.Add("DvergerMageSupport");
            }

            return names;
        }

        /// <summary>
        /// With no mage enabled, a regular Ashlands ranger is returned instead of an empty name.
        /// </summary>
        internal static string PickRandomVarietyMagePrefabName()
        {
            var pool = GetEnabledVarietyMagePrefabNames();
            if (pool.Count == 0)
            {
                return "DvergerAshlands";
            }

            return pool[VarietyRng.Next(pool.Count)];
        }

        /// <summary>
        /// Rebuilds the ten-slot Ashlands deck, rounding the chance to whole tenths. Unused mage
        /// types still take no slots, so a 30% chance gives exactly three mages in each cycle of
        /// ten spawns.
        /// </summary>
        private static void RefillAndShuffleVarietyDeck(float varietyChance)
        {
            VarietyDeck.Clear();
            VarietyDeckIndex = 0;
            LastDeckVarietyChance = varietyChance;

            // Distribute selected mages evenly across the 10 slots, fill the rest with regular Dvergrs,
            // then shuffle.
            var magePool = GetEnabledVarietyMagePrefabNames();
            // With no enabled mage, every slot is regular. Otherwise, for example, 30 / 10 = 3
            // gives three mage slots and seven regular ones; 4% rounds to zero mages.
            int mageSlots = magePool.Count == 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt(varietyChance / 10f), 0, 10);
            int regularSlots = 10 - mageSlots;

            if (magePool.Count > 0)
            {
                // A random starting type, then rotation through the pool, spreads mages evenly.
                // For example, with Fire and Ice and start 1, three slots become Ice, Fire, Ice.
                int start = VarietyRng.Next(magePool.Count);
                for (int i = 0; i < mageSlots; i++)
                {
                    VarietyDeck.Add(magePool[(start + i) % magePool.Count]);
                }
            }

            for (int i = 0; i < regularSlots; i++)
            {
                VarietyDeck.Add("DvergerAshlands");
            }

            // Fisher-Yates shuffle for random order within the cycle.
            for (int i = VarietyDeck.Count - 1; i > 0; i--)
            {
                // Fisher-Yates needs j drawn from 0 to i inclusive, which is why the bound is i +
                // 1.
                int j = VarietyRng.Next(i + 1);
                string tmp = VarietyDeck[i];
                VarietyDeck[i] = VarietyDeck[j];
                VarietyDeck[j] = tmp;
            }

            // If the first 3 slots are all regular Dvergrs, swap the first mage into one of them.
            if (mageSlots > 0 && VarietyDeck.Count >= 3)
            {
                // After shuffling, at least one of the first three spawns is made a mage, so a
                // fresh deck shows a mage early instead of up to seven rangers first.
                bool headHasMage = false;
                for (int i = 0; i < 3; i++)
                {
                    if (!string.Equals(VarietyDeck[i], "DvergerAshlands", StringComparison.OrdinalIgnoreCase))
                    {
                        headHasMage = true;
                        break;
                    }
                }

                if (!headHasMage)
                {
                    for (int i = 3; i < VarietyDeck.Count; i++)
                    {
                        if (!string.Equals(VarietyDeck[i], "DvergerAshlands", StringComparison.OrdinalIgnoreCase))
                        {
                            // The first mage found after slot 3 swaps into a random one of the
                            // first three slots. The deck's counts do not change, only its order.
                            int j = VarietyRng.Next(3);
                            string tmp = VarietyDeck[j];
                            VarietyDeck[j] = VarietyDeck[i];
                            VarietyDeck[i] = tmp;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands out the next name from the Ashlands deck. The deck is rebuilt when it is empty or
        /// used up, or when the chance setting has moved by more than 0.5 since it was built.
        /// </summary>
        internal static string RollVarietyPrefabForSpawn()
        {
            // A 0 or negative chance skips the deck entirely and leaves its state untouched.
            float varietyChance = Mathf.Clamp(VarietyDvergrSpawnChance.Value, 0f, 100f);
            if (varietyChance <= 0f)
            {
                return "DvergerAshlands";
            }

            // The 0.5 tolerance keeps tiny float differences from rebuilding the deck on every
            // spawn.
            if (VarietyDeck.Count == 0 || VarietyDeckIndex >= VarietyDeck.Count || Mathf.Abs(varietyChance - LastDeckVarietyChance) > 0.5f)
            {
                RefillAndShuffleVarietyDeck(varietyChance);
            }

            // The index advances after the read, so the tenth call uses the last slot and the next
            // call triggers a rebuild.
            return VarietyDeck[VarietyDeckIndex++];
        }

        /// <summary>
        /// Picks between the Deep North ranger and the support mage with the same ten-slot deck
        /// approach as the Ashlands deck, but without the early-mage guarantee.
        /// </summary>
        internal static string RollDeepNorthPrefabForSpawn()
        {
            if (EnableDeepNorthBuff == null || !EnableDeepNorthBuff.Value)
            {
                return "DvergerDeepNorth";
            }

            float supportChance = Mathf.Clamp(DeepNorthMageSpawnChance.Value, 0f, 100f);
            if (supportChance <= 0f)
            {
                return "DvergerDeepNorth";
            }
            // 0% and 100% are answered directly, so the deck is only used for ratios in between.
            if (supportChance >= 100f)
            {
                return "DvergerMageSupport";
            }

            // Deterministic ratio across the Deep North swap deck (even split, then shuffle).
            if (DeepNorthDeck.Count == 0 || DeepNorthDeckIndex >= DeepNorthDeck.Count || Mathf.Abs(supportChance - LastDeepNorthMageChance) > 0.5f)
            {
                DeepNorthDeck.Clear();
                DeepNorthDeckIndex = 0;
                LastDeepNorthMageChance = supportChance;

                // For example, 40% gives four support mage slots and six rangers in each cycle of
                // ten.
                int supportSlots = Mathf.Clamp(Mathf.RoundToInt(supportChance / 10f), 0, 10);
                for (int i = 0; i < supportSlots; i++)
                {
                    DeepNorthDeck.Add("DvergerMageSupport");
                }
                for (int i = supportSlots; i < 10; i++)
                {
                    DeepNorthDeck.Add("DvergerDeepNorth");
                }

                for (int i = DeepNorthDeck.Count - 1; i > 0; i--)
                {
                    int j = VarietyRng.Next(i + 1);
                    string tmp = DeepNorthDeck[i];
                    DeepNorthDeck[i] = DeepNorthDeck[j];
                    DeepNorthDeck[j] = tmp;
                }
            }

            // The index advances after the read; once it passes the last slot, the next call
            // rebuilds and reshuffles.
            return DeepNorthDeck[DeepNorthDeckIndex++];
        }

        /// <summary>
        /// Starts at the minimum level and climbs one level per passed roll until a roll fails or
        /// the maximum is reached. For example, with levels 1 to 3 and 25%, level 2 comes up about
        /// 19% of the time and level 3 about 6%.
        /// </summary>
        internal static int RollConfiguredLevel()
        {
            // Levels are forced to at least 1, and the maximum never drops below the minimum, so
            // bad config still gives a valid range.
            int minLevel = Mathf.Max(1, MinLevel.Value);
            int maxLevel = Mathf.Max(minLevel, MaxLevel.Value);
            float levelUpChance = Mathf.Clamp(LevelUpChance.Value, 0f, 100f);
            int lvl = minLevel;
            while (lvl < maxLevel)
            {
                // Rolls lie in [0, 100), so a 100% chance always reaches the maximum level.
                if (NextVarietyRollPercent() > levelUpChance)
                {
                    break;
                }
                lvl++;
            }
            return lvl;
        }

        /// <summary>
        /// Rewrites the star level setups so that 1★ and 2★ only change size. Missing entries are
        /// added; existing entries are overwritten with the configured scales.
        /// </summary>
        internal static void EnsureVisualStarSetups(Character ch)
        {
            var levelEffects = ch.GetComponentInChildren<LevelEffects>();
            if (levelEffects == null || levelEffects.m_levelSetups == null)
            {
                return;
            }

            // With cool visuals on, the main renderer is cleared. With them off, a missing
            // renderer is restored from the first skinned mesh found in the children.
            if (EnableCoolVisuals.Value)
            {
                levelEffects.m_mainRender = null;
            }
            else if (levelEffects.m_mainRender == null)
            {
                levelEffects.m_mainRender = ch.GetComponentInChildren<SkinnedMeshRenderer>();
            }

            // 1★ and 2★ scale only — hue/saturation/value zeroed.
            float scale1 = Mathf.Max(1f, VisualScale1Star.Value);
            // Scales never shrink the model, and 2★ is never smaller than 1★. For example,
            // settings of 0.8 and 1.1 become 1.0 and 1.1.
            float scale2 = Mathf.Max(scale1, VisualScale2Star.Value);

            // Entry 0 holds the 1★ setup.
            if (levelEffects.m_levelSetups.Count == 0)
            {
                levelEffects.m_levelSetups.Add(new LevelEffects.LevelSetup
                {
                    m_scale = scale1,
                    m_hue   = 0f,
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

            // Entry 1 holds the 2★ setup; any entries past it are left as they are.
            if (levelEffects.m_levelSetups.Count == 1)
            {
                levelEffects.m_levelSetups.Add(new LevelEffects.LevelSetup
                {
                    m_scale = scale2,
                    m_hue   = 0f,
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
        /// Maps a character name to a weapon prefab name. The order of checks matters, because
        /// specific mage names must match before the generic "Mage" test.
        /// </summary>
        internal static string GetEquivalentBloodWeaponPrefabName(string characterName)
        {
            // Choose thematically closer Ashlands analogs for Dvergr types
            if (string.IsNullOrEmpty(characterName)) return "CrossbowRipperBlood";

            // Fire and ice mages are matched before the support test, so a name with both
            // "MageFire" and "Heal" still gets the fire result.
            if (characterName.IndexOf("MageFire", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "StaffClusterbomb";
            }
            if (characterName.IndexOf("MageIce", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "StaffLightning";
            }
            // Support names include anything with "Support" or "Heal", as tested by
            // IsDvergrSupportMageName.
            if (IsDvergrSupportMageName(characterName))
            {
                return "DvergerStaffHeal";
            }
            if (characterName.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "StaffClusterbomb";
            }
            // The plain "Dverger" name gets the axe. The check ignores case and requires the whole
            // name to match.
            if (string.Equals(characterName, "Dverger", StringComparison.OrdinalIgnoreCase))
            {
                return "BattleaxeSkullSplittur";
            }
            // Other dwarf names without "Ashlands" also get the axe; for example,
            // "DvergerDeepNorth" falls here, while "DvergerAshlands" falls to the crossbow below.
            if (characterName.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0 &&
                characterName.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) < 0 &&
                characterName.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // plain Dverger
                return "BattleaxeSkullSplittur";
            }
            // default for rangers
            return "CrossbowRipperBlood";
        }
    }
}
