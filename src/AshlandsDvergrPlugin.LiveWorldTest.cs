/*
 * Runs a live combat self-check inside the plugin as a coroutine. It waits for the start menu
 * object, creates and saves a local profile and world, loads the main scene, and then waits until
 * the local player and the scene singletons exist. It spawns two crossbow and two mage units at
 * star levels taken from parallel arrays, plus up to three opponents. For 34 one-second ticks it
 * reads the static AOE and projectile event lists and each unit's status effects. It then takes
 * one screenshot, logs a pass predicate, and kills the process on every exit path.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;

namespace AshlandsDvergrMod {
    public partial class AshlandsDvergrPlugin : BaseUnityPlugin {
        // ══════════════════════════════════════════════════════════════════════
        // LIVE WORLD TEST — exercise the readiness verifier in a real booted
        // world. Boots FejdStartup into a temporary world via the native API,
        // waits for Player.m_localPlayer + ZNetScene.instance + ZoneSystem.instance,
        // force-spawns a Deep North Dvergr group near the player, polls
        // AOE/projectile confirmations once per second for 34s, captures a
        // screenshot of the live combat scene, verifies the readiness predicate,
        // then kills the process.
        // ══════════════════════════════════════════════════════════════════════
        private static System.Collections.IEnumerator LiveDeepNorthWorldTestCoroutine() {
            // Clearing the lists after raising the flag means every entry counted in the
            // observation loop was added during this run.
            _liveWorldTestActive = true;
            _liveAoeEvents.Clear();
            _liveProjEvents.Clear();

            // Wait for FejdStartup (MenuScene) to be available — up to 30s.
            float liveWaited = 0f;
            FejdStartup? liveFejd = null;
            // The loop polls every half second while liveWaited climbs to 30, so it makes at most
            // 60 polls. If the menu object never appears, liveFejd stays null and the else branch
            // below loads the scene by name instead.
            while ((liveFejd = UnityEngine.Object.FindFirstObjectByType<FejdStartup>()) == null && liveWaited < 30f) { liveWaited += 0.5f; yield return new UnityEngine.WaitForSeconds(0.5f); }
            yield return new UnityEngine.WaitForSeconds(2f);

            Log.LogInfo($"=== [LiveWorldTest] FejdStartup ready (waited {liveWaited:F1}s), booting temporary local world '__DNLiveWorld' ===");

            // Create a real local single-player world via the native API and load the main scene.
            try {
                // The profile is saved before Game.SetProfile is handed the same name, so that
                // name already refers to a written profile.
                var profile = new PlayerProfile("__DNLiveChar", FileHelpers.FileSource.Local);
                profile.SetName("DNLiveTest");
                profile.Save();
                Game.SetProfile("__DNLiveChar", FileHelpers.FileSource.Local);
                var world = World.GetCreateWorld("__DNLiveWorld", FileHelpers.FileSource.Local);
                // Switching to no online backend and then hosting with an empty password starts a
                // purely local server for the created world.
                ZNet.m_onlineBackend = OnlineBackendType.None;
                ZNet.SetServer(true, false, false, world.m_name, "", world);
                ZNet.ResetServerHost();
                if (liveFejd != null) {
                    // AccessTools looks the method up by name. If it returns null, the
                    // null-conditional skips the invoke and this branch loads no scene.
                    var loadMain = AccessTools.Method(typeof(FejdStartup), "LoadMainScene");
                    loadMain?.Invoke(liveFejd, null);
                } else {
                    UnityEngine.SceneManagement.SceneManager.LoadScene("main");
                }
            } catch (Exception e) {
                Log.LogError($"[LiveWorldTest] Failed to start world: {e}");
                // Any failure while setting up the world ends the process, so nothing after this
                // point runs without a world.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
                yield break;
            }

            // ── Force-drop the player in the world + wait for the scene to fully load ──
            for (float waitedForWorld = 0f; waitedForWorld < 60f && (Player.m_localPlayer == null || ZNetScene.instance == null || ZoneSystem.instance == null || Console.instance == null); waitedForWorld += 0.5f) {
                if (Valkyrie.m_instance != null) { AccessTools.Method(typeof(Valkyrie), "DropPlayer")?.Invoke(Valkyrie.m_instance, new object[] { true }); }
                yield return new UnityEngine.WaitForSeconds(0.5f);
            }
            // Only the player is checked after the loop; on timeout the process is killed.
            if (Player.m_localPlayer == null) { Log.LogError("[LiveWorldTest] Timed out waiting for Player.m_localPlayer!"); System.Diagnostics.Process.GetCurrentProcess().Kill(); yield break; }
            // One more drop request is sent after the loop, then a two-second settle.
            if (Valkyrie.m_instance != null) { AccessTools.Method(typeof(Valkyrie), "DropPlayer")?.Invoke(Valkyrie.m_instance, new object[] { true }); }
            yield return new UnityEngine.WaitForSeconds(2f);

            var localPlayer = Player.m_localPlayer;
            // God and ghost mode are both enabled before any unit is spawned.
            localPlayer.SetGodMode(true);
            localPlayer.SetGhostMode(true);
            Log.LogInfo($"[LiveWorldTest] In world at pos={localPlayer.transform.position}, biome={WorldGenerator.instance?.GetBiome(localPlayer.transform.position)}");

            // ── Force-spawn both variety modes ───────────────────
            Vector3 liveFwd = localPlayer.transform.forward; liveFwd.y = 0f;
            // A flattened facing vector shorter than 0.1 has no usable horizontal direction, so
            // world forward is used instead and Normalize gets a nonzero vector.
            if (liveFwd.sqrMagnitude < 0.01f) { liveFwd = Vector3.forward; }
            liveFwd.Normalize();
            // The group centre is 8 m ahead. If the ground sample succeeds it sits 0.5 above the
            // ground, otherwise it keeps the player's height.
            Vector3 liveCenter = localPlayer.transform.position + liveFwd * 8f;
            if (ZoneSystem.instance.GetGroundHeight(liveCenter, out float liveGroundHeight)) { liveCenter.y = liveGroundHeight + 0.5f; }

            int crossbowSpawned = 0;
            int mageSpawned = 0;
            var liveDvergrs = new List<Character>();
            // The species and stars arrays are read by the same index, giving one unit of each
            // species at level 1 and one at level 3.
            string[] species = { "DvergerDeepNorth", "DvergerMageSupport", "DvergerDeepNorth", "DvergerMageSupport" };
            int[] stars = { 1, 1, 3, 3 };
            for (int i = 0; i < species.Length; i++) {
                string speciesName = species[i];
                GameObject? prefab = ZNetScene.instance.GetPrefab(speciesName);
                if (prefab == null) { prefab = ResolvePrefabByNameOrAssetId(speciesName); }
                if (prefab == null) { continue; }
                // The offset runs along world X, not the facing direction: i=0 gives (0-1.5)*1.8 =
                // -2.7, then -0.9, 0.9 and 2.7.
                Vector3 spawnPos = liveCenter + new Vector3((i - 1.5f) * 1.8f, 0f, 0f);
                if (ZoneSystem.instance.GetGroundHeight(spawnPos, out float groundHeight)) { spawnPos.y = groundHeight + 0.2f; }
                // These three static fields are set only around the Instantiate call and reset
                // right after it, so code that runs during the object's creation sees them for
                // this single spawn.
                InsideDeepNorthSpawn = true; VarietyReplacedInCurrentSpawn = true; PendingVarietySpawnLevel = stars[i];
                GameObject instance = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.LookRotation(-liveFwd));
                InsideDeepNorthSpawn = false; VarietyReplacedInCurrentSpawn = false; PendingVarietySpawnLevel = 0;
                var ch = instance.GetComponent<Character>();
                if (ch != null) {
                    liveDvergrs.Add(ch);
                    // Units are classified by IsDvergrMage on the created character rather than by
                    // the requested species name, so the split reflects what was actually built.
                    if (IsDvergrMage(ch)) { mageSpawned++; } else { crossbowSpawned++; }
                }
            }
            // The pause gives the new units 1.5 s of frames before their inventories and child
            // objects are inspected.
            yield return new UnityEngine.WaitForSeconds(1.5f);

            // Dump live character inventories + visual state
            bool invHealFree = true;
            foreach (var ch in liveDvergrs) {
                if (ch == null) { continue; }
                var humanoid = ch as Humanoid;
                var invItems = new List<string>();
                if (humanoid?.GetInventory() != null) {
                    foreach (var item in humanoid.GetInventory().GetAllItems()) {
                        string dropName = item.m_dropPrefab?.name ?? item.m_shared?.m_name ?? "?";
                        string proj = item.m_shared?.m_attack?.m_attackProjectile?.name ?? "";
                        invItems.Add(string.IsNullOrEmpty(proj) ? dropName : dropName + "->" + proj);
                        // Any item whose drop-prefab or shared name contains "_heal", in any case,
                        // makes the heal-free check fail.
                        if (dropName.IndexOf("_heal", StringComparison.OrdinalIgnoreCase) >= 0) { invHealFree = false; }
                    }
                }
                // The true argument also returns inactive children, but the predicate requires
                // activeInHierarchy, so a named weapon that exists but is hidden counts as false.
                bool hasRightWeapon = Array.Exists(ch.GetComponentsInChildren<Transform>(true), t => t.name == "AshlandsDvergr_BloodWeapon" && t.gameObject.activeInHierarchy);
                bool hasLeftWeapon = Array.Exists(ch.GetComponentsInChildren<Transform>(true), t => t.name == "AshlandsDvergr_LeftWeapon" && t.gameObject.activeInHierarchy);
                Log.LogInfo($"[LiveWorldTest Dvergr] name={ch.name}, isDN={IsDeepNorthDvergr(ch)}, hp={ch.GetHealth():F0}/{ch.GetMaxHealth():F0}, rWep={hasRightWeapon}, lWep={hasLeftWeapon}, inv=[{string.Join(", ", invItems)}]");
            }

            // ── Spawn staggered 2-star Lox so the mages have an enemy to engage ────
            GameObject? liveLoxPrefab = ZNetScene.instance.GetPrefab("Lox") ?? ZNetScene.instance.GetPrefab("Troll") ?? ZNetScene.instance.GetPrefab("Charred_Melee");
            var liveLoxes = new List<Character>();
            if (liveLoxPrefab != null) {
                for (int loxIndex = 0; loxIndex < 3; loxIndex++) {
                    // Opponents stand 5 m beyond the group centre, 13 m from the player, at X
                    // offsets of -2, 0 and +2. If none of the three fallback prefabs exists, no
                    // opponents are spawned.
                    Vector3 loxPos = liveCenter + liveFwd * 5f + new Vector3((loxIndex - 1) * 2f, 0f, 0f);
                    if (ZoneSystem.instance.GetGroundHeight(loxPos, out float loxGroundHeight)) { loxPos.y = loxGroundHeight + 0.2f; }
                    var loxCharacter = UnityEngine.Object.Instantiate(liveLoxPrefab, loxPos, Quaternion.LookRotation(-liveFwd)).GetComponent<Character>();
                    if (loxCharacter != null) { loxCharacter.SetLevel(3); liveLoxes.Add(loxCharacter); }
                }
                Log.LogInfo($"[LiveWorldTest] Spawned {liveLoxes.Count}x 2-star {liveLoxPrefab.name} for extended live combat observation.");
            }

            // ── Observe: poll once per second for 34s ──
            var liveShieldYes = false; var liveFrostBuffYes = false; var liveHealAoeYes = false; var liveShieldAoeYes = false;
            var liveFrostOrbAoeYes = false; var liveFrostOrbProjYes = false; var liveScreenshot = false; int liveConsumedAoes = 0;
            var liveCastLog = new List<string>();
            float liveStart = Time.time;
            for (int t = 1; t <= 34; t++) {
                yield return new UnityEngine.WaitForSeconds(1f);

                // liveConsumedAoes is a cursor into the growing list, so each AOE event is
                // timestamped and logged exactly once.
                while (liveConsumedAoes < _liveAoeEvents.Count) { var e = _liveAoeEvents[liveConsumedAoes++]; liveCastLog.Add($"t={Time.time - liveStart:F1}s:{e}"); Log.LogInfo($"[LiveWorldCast] t={Time.time - liveStart:F1}s | {e}"); }

                // Gather per-Dvergr buff state
                var liveSummary = new List<string>();
                foreach (var ch in liveDvergrs) {
                    if (ch == null) { continue; }
                    var names = new List<string>();
                    foreach (var se in ch.GetSEMan().GetStatusEffects()) {
                        names.Add(se.name);
                        // The matches are case-insensitive substrings, and the flags are never
                        // reset, so one sighting on any unit in any tick is enough.
                        if (se.name.IndexOf("Staff_shield", StringComparison.OrdinalIgnoreCase) >= 0) { liveShieldYes = true; }
                        if (se.name.IndexOf("Staff_FrostOrbs", StringComparison.OrdinalIgnoreCase) >= 0) { liveFrostBuffYes = true; }
                    }
                    liveSummary.Add($"{ch.name.Replace("(Clone)", "")}[L{ch.GetLevel()}](hp={ch.GetHealth():F0}/{ch.GetMaxHealth():F0},se=[{string.Join(",", names)}])");
                }
                // The whole event list is rescanned every tick; this is harmless because the flags
                // only ever turn on.
                foreach (var ev in _liveAoeEvents) {
                    if (ev.IndexOf("staff_shield_aoe", StringComparison.OrdinalIgnoreCase) >= 0) { liveShieldAoeYes = true; }
                    if (ev.IndexOf("staff_FrostOrbs_aoe", StringComparison.OrdinalIgnoreCase) >= 0) { liveFrostOrbAoeYes = true; }
                    if (ev.IndexOf("DvergerStaffHeal_aoe", StringComparison.OrdinalIgnoreCase) >= 0) { liveHealAoeYes = true; }
                }
                foreach (var projectileEvent in _liveProjEvents) { if (projectileEvent.IndexOf("FrostOrbs", StringComparison.OrdinalIgnoreCase) >= 0) { liveFrostOrbProjYes = true; } }
                // A summary is logged at seconds 1, 2 and 3, then every fourth second: 4, 8 and so
                // on up to 32.
                if (t % 4 == 0 || t <= 3) { Log.LogInfo($"[LiveWorldTest t={t}s] {string.Join(" | ", liveSummary)} | aoes={_liveAoeEvents.Count}, projs={_liveProjEvents.Count}"); }

                // Only one screenshot is taken, at second 10 or as soon as both buffs have been
                // seen, whichever comes first.
                if (!liveScreenshot && (t == 10 || (liveShieldYes && liveFrostBuffYes))) {
                    liveScreenshot = true;
                    try {
                        var cam = UnityEngine.Camera.main;
                        if (cam != null) {
                            int w = 1280, h = 720;
                            // The camera renders once into an off-screen 1280x720 target and the
                            // pixels are read from the active render texture. The previous target
                            // is restored afterwards, because otherwise the main camera would keep
                            // drawing off screen.
                            RenderTexture? prev = cam.targetTexture;
                            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
                            cam.targetTexture = rt;
                            cam.Render();
                            RenderTexture.active = rt;
                            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                            tex.Apply();
                            RenderTexture.active = null;
                            cam.targetTexture = prev;
                            System.IO.File.WriteAllBytes("/tmp/dvergr_deepnorth_live.png", tex.EncodeToPNG());
                            Log.LogInfo("[LiveWorldTest] Captured live combat screenshot to /tmp/dvergr_deepnorth_live.png");
                        }
                    } catch (Exception screenshotError) { Log.LogWarning($"[LiveWorldTest] Screenshot failed: {screenshotError.Message}"); }
                }
            }

            Log.LogInfo($"[LiveWorldTest dvergrstats]\n{FormatWorldStatsSummary()}");
            Log.LogInfo($"[LiveWorldTest CastTimeline] [{string.Join(" | ", liveCastLog)}]");
            Log.LogInfo($"[LiveWorldTest Events] AOEs={_liveAoeEvents.Count} | Projs={_liveProjEvents.Count}");

            // A pass needs both kinds of unit, no heal items, and no heal AOE. Shield and frost
            // orbs may each be confirmed by either their AOE event or their buff. The frost-orb
            // projectile flag is logged but never affects the result.
            bool livePass = (crossbowSpawned > 0 && mageSpawned > 0) && invHealFree && !liveHealAoeYes && (liveShieldAoeYes || liveShieldYes) && (liveFrostOrbAoeYes || liveFrostBuffYes);
            Log.LogInfo($"[LiveWorldVerifyDeepNorth] PASS={livePass} | split=({crossbowSpawned} NordCrossbow, {mageSpawned} Mage) | noHealInv={invHealFree} | noHealCast={!liveHealAoeYes} | shieldAoe={liveShieldAoeYes} | shieldBuff={liveShieldYes} | frostOrbsAoe={liveFrostOrbAoeYes} | frostOrbsBuff={liveFrostBuffYes} | frostOrbProjFired={liveFrostOrbProjYes}");

            // Terminate the process once the test is done.
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // The process is killed after a half-second pause that follows the final log lines.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
