/*
 * Lets a host test the mod's creatures from the keyboard, and also runs three optional helpers
 * that change the ship and the round. Each frame, Update first runs the config-gated helpers: test
 * items in orbit, blocking natural spawns and topping up credits. It then reads at most one debug
 * key, guarded by a shared cooldown. A key press either edits the local player's health or
 * position, or drives the first Pratfall that FindObjectOfType returns, or resolves an enemy type.
 * For a spawn it picks an interior AI node by distance and line of sight, snaps that point to the
 * navmesh and spawns there through RoundManager. Only the host can spawn, drive or remove
 * creatures.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace TrueTerrorInside
{
    /// <summary>
    /// Debug-only spawner, driven by keys while the debug key option is on.
    /// - F6: spawns a Pratfall (host, needs to be in a round); Alt+digits pick other creatures.
    /// - F11: lowers YOUR OWN health to 10.
    /// - F2: moves your character into the facility through the main entrance
    ///   (falls back to a local-only move when no outside door is usable).
    /// </summary>
    public class DebugSpawner : MonoBehaviour
    {
        /// <summary>
        /// Seconds left before Update reads keys again. Every handled key sets it to 0.5 or 1, and
        /// Time.deltaTime counts it down.
        /// </summary>
        private float cooldown;
        /// <summary>
        /// Limits the spawn-block log to once per landing. BlockNaturalSpawns sets it back to false
        /// whenever it is not active, so the next moon logs again.
        /// </summary>
        private bool spawnsBlockedLogged;
        /// <summary>
        /// The orbit state from the previous frame, so TestItemsInOrbit arms its timer only on the
        /// frame orbit begins.
        /// </summary>
        private bool wasInOrbit;
        private const string SpiderName = "Bunker Spider"; // vanilla enemy, resolved at press time

        /// <summary>
        /// Text shown by ShowKeys. It repeats the bindings in Update by hand, so if a key changes
        /// without this text changing, the tip is out of date.
        /// </summary>
        private const string PratfallKeys =
            "F3 trip  F4 balloon  F5 footsteps\n"
            + "F7 laugh  F8 closer  F9 flashlight\n"
            + "Shift+ F3 friend  F4 horn  F5 applause\n"
            + "Shift+F7 next in order  F10 trip kill  Shift+F10 rush kill\n"
            + "Shift+F8 trip kill interrupted after the first eye\n"
            + "F2 inside  F1 heal  F11 10 HP  Shift+F6 keys\n"
            + "Alt+ 1 Pianist 2 Wick 3 Caregiver 4 Grinner 5 Wisp 6 Pratfall\n"
            + "Alt+7 Bunker Spider near you  Alt+8 Pratfall: next target  Alt+0 remove ours";

        /// <summary>
        /// Lowers the local player to 10 HP by dealing the difference as damage. At 10 HP or less
        /// it does nothing, so this key never kills the player.
        /// </summary>
        private void LowerOwnHealth()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead)
            {
                Plugin.Logger.LogInfo("[DebugSpawner] F11: no living local player.");
                return;
            }
            int before = player.health;
            if (before <= 10)
            {
                Plugin.Logger.LogInfo($"[DebugSpawner] F11: already at {before} HP.");
                return;
            }
            // The amount is health minus 10. For example, 73 HP takes 63 damage, and the log then
            // shows the health the game reports after the hit.
            player.DamagePlayer(before - 10, false, true, CauseOfDeath.Unknown, 0, false, default(Vector3));
            Plugin.Logger.LogInfo($"[DebugSpawner] F11: {player.playerUsername} health {before} -> {player.health} HP.");
        }

        // F1: debug-only heal to full HP. Visuals and desync instantly, server state with an RPC.
        private void HealOwnHealth()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead)
            {
                Plugin.Logger.LogInfo("[DebugSpawner] F1: no living local player.");
                return;
            }
            int before = player.health;
            // The local state and HUD are set first so the change shows at once. The RPC below
            // then passes zero damage and the new health of 100.
            player.health = 100;
            // Clears the critically injured state that low health can leave behind, which the
            // health field alone does not undo.
            player.MakeCriticallyInjured(false);
            HUDManager.Instance?.UpdateHealthUI(100, false);
            player.DamagePlayerServerRpc(0, 100);
            Plugin.Logger.LogInfo($"[DebugSpawner] F1: {player.playerUsername} health {before} -> 100 HP.");
        }

        // "Enemy spawning" config toggle OFF = natural rounds never spawn anything. The flow
        // otherwise works normally. Marking spawning as begun keeps the round from starting it;
        // emptying vents covers anything already queued.
        private void BlockNaturalSpawns()
        {
            RoundManager rm = RoundManager.Instance;
            // Runs only on the host while landed. In orbit, or on a client, it just re-arms the
            // log flag and leaves the round alone.
            if (rm == null || !rm.IsServer || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                spawnsBlockedLogged = false;
                return;
            }
            // Reapplied every frame on the moon, so the round never gets to start or resume
            // spawning while the option is on.
            rm.begunSpawningEnemies = true;
            rm.isSpawningEnemies = false;
            int cleared = 0;
            if (rm.allEnemyVents != null)
                foreach (var vent in rm.allEnemyVents)
                    if (vent != null && vent.occupied)
                    {
                        vent.occupied = false;
                        cleared++;
                    }
            // Logs on the first blocked frame of a landing, and again on any frame that had to
            // empty occupied vents.
            if (!spawnsBlockedLogged || cleared > 0)
            {
                spawnsBlockedLogged = true;
                Plugin.Logger.LogInfo("[DebugSpawner] natural enemy spawns blocked on this moon "
                    + $"(DebugNoNaturalSpawns){(cleared > 0 ? $"; emptied {cleared} queued vent(s)" : "")}");
            }
        }

        // Shortly after reaching orbit: put the configured test items into the ship once.
        private float orbitTimer = -1f;

        /// <summary>
        /// The three config helpers run before the debug-key check and before the cooldown, so they
        /// work even when keys are off or cooling down.
        /// </summary>
        private void Update()
        {
            if (Plugin.Cfg.DebugTestItems.Value) TestItemsInOrbit();
            if (Plugin.Cfg.DebugNoNaturalSpawns.Value) BlockNaturalSpawns();
            if (Plugin.Cfg.DebugCredits.Value > 0) CreditsInOrbit();
            if (!Plugin.Cfg.DebugSpawnKeyEnabled.Value) return;
            // While cooling down, no key is read. A press in this window is lost, because
            // wasPressedThisFrame is true only on its own frame.
            if (cooldown > 0f) { cooldown -= Time.deltaTime; return; }

            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            // F11, F1 and F2 are checked before Shift is read, so Shift makes no difference for
            // them. Only one action runs per frame.
            if (kb.f11Key.wasPressedThisFrame) { cooldown = 0.5f; LowerOwnHealth(); return; }
            if (kb.f1Key.wasPressedThisFrame) { cooldown = 0.5f; HealOwnHealth(); return; }
            if (kb.f2Key.wasPressedThisFrame) { cooldown = 1f; TeleportInside(); return; }

            bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            // Shift+F6 is handled before the Pratfall block and the F6 spawn, so it shows the key
            // tip instead of spawning.
            if (kb.f6Key.wasPressedThisFrame && shift) { cooldown = 0.5f; ShowKeys(); return; }

            // Pratfall creatures: F3 trip taunt, F4 balloon, F5 footsteps, F6 spawn
            PratfallAI.TauntKind taunt = PratfallAI.TauntKind.None;
            bool nextTaunt = false, debugKill = false, interruptedKill = false;
            // In this else-if chain only the first pressed key counts, in order F3 to F10. Shift
            // picks the alternate taunt.
            if (kb.f3Key.wasPressedThisFrame) taunt = shift ? PratfallAI.TauntKind.Friend : PratfallAI.TauntKind.Trip;
            else if (kb.f4Key.wasPressedThisFrame) taunt = shift ? PratfallAI.TauntKind.Horn : PratfallAI.TauntKind.Balloon;
            else if (kb.f5Key.wasPressedThisFrame) taunt = shift ? PratfallAI.TauntKind.Applause : PratfallAI.TauntKind.Footsteps;
            else if (kb.f7Key.wasPressedThisFrame)
            {
                if (shift) nextTaunt = true; else taunt = PratfallAI.TauntKind.Laugh;
            }
            else if (kb.f8Key.wasPressedThisFrame)
            {
                // Shift+F8 is a kill with the interrupted flag set. Plain F8 is the Closer taunt.
                if (shift) { debugKill = true; interruptedKill = true; } else taunt = PratfallAI.TauntKind.Closer;
            }
            else if (kb.f9Key.wasPressedThisFrame) taunt = PratfallAI.TauntKind.Flashlight;
            else if (kb.f10Key.wasPressedThisFrame) debugKill = true;
            // Every Pratfall action passes through here and applies a 1 s cooldown, even when no
            // Pratfall exists.
            if (taunt != PratfallAI.TauntKind.None || nextTaunt || debugKill)
            {
                cooldown = 1f;
                // With several Pratfalls present, this drives whichever one Unity returns first.
                PratfallAI pf = UnityEngine.Object.FindObjectOfType<PratfallAI>();
                if (pf == null || pf.isEnemyDead)
                {
                    Plugin.Logger.LogWarning("[DebugSpawner] no living Pratfall (F6 spawns one).");
                    HUDManager.Instance?.DisplayTip("Pratfall debug", "No Pratfall yet: F6 spawns one.");
                    return;
                }
                if (!pf.IsServer)
                {
                    Plugin.Logger.LogWarning("[DebugSpawner] Only the host can drive the Pratfall.");
                    return;
                }
                // The horn taunt needs a clown horn nearby, so one is placed before the taunt when
                // none is found.
                if (taunt == PratfallAI.TauntKind.Horn) EnsureHornNear(pf);
                // The first argument is true only for Shift+F10 (rush kill). Shift+F8 passes
                // (false, true) and plain F10 passes (false, false).
                if (debugKill) pf.DebugKillNow(shift && !interruptedKill, interruptedKill);
                else if (nextTaunt) pf.DebugNextTaunt();
                else pf.DebugTaunt(taunt);
                return;
            }

            // Shift+F6 has already returned above, so F6 here means a plain press. The Alt digits
            // are read only when F6 was not pressed.
            string enemy = kb.f6Key.wasPressedThisFrame ? "Pratfall" : "";
            bool alt = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
            if (enemy == "" && alt)
            {
                // Alt+0 (remove) and Alt+8 (switch target) are handled before any enemy name is
                // chosen.
                if (kb.digit0Key.wasPressedThisFrame) { cooldown = 1f; RemoveCreatures(); return; }
                if (kb.digit8Key.wasPressedThisFrame)
                {
                    cooldown = 1f;
                    PratfallAI pf = UnityEngine.Object.FindObjectOfType<PratfallAI>();
                    if (pf == null || pf.isEnemyDead || !pf.IsServer)
                    { HUDManager.Instance?.DisplayTip("Pratfall debug", "No Pratfall yet (F6), or you are not the host."); return; }
                    pf.DebugSwitchTarget();
                    return;
                }
                // These names must match keys in Plugin.Types. Alt+7 instead yields the vanilla
                // spider name, which is looked up separately below.
                enemy = kb.digit1Key.wasPressedThisFrame ? "Pianist"
                     : kb.digit2Key.wasPressedThisFrame ? "Wick"
                     : kb.digit3Key.wasPressedThisFrame ? "Caregiver"
                     : kb.digit4Key.wasPressedThisFrame ? "Grinner"
                     : kb.digit5Key.wasPressedThisFrame ? "GutterWisp"
                     : kb.digit6Key.wasPressedThisFrame ? "Pratfall"
                     : kb.digit7Key.wasPressedThisFrame ? SpiderName
                     : "";
            }
            // When no spawn key was pressed, Update returns without setting a cooldown.
            if (enemy == "") return;
            // The cooldown is set before any checks, so a failed spawn attempt also waits 1 s.
            cooldown = 1f;

            bool spiderRequest = enemy == SpiderName;
            EnemyType type;
            if (spiderRequest)
            {
                // The spider is not one of the mod's own types, so it is found among all loaded
                // EnemyType assets.
                type = FindVanilla(SpiderName);
                if (type == null) { Plugin.Logger.LogWarning("[DebugSpawner] no 'Bunker Spider' enemy type found."); return; }
            }
            else if (!Plugin.Types.TryGetValue(enemy, out type))
            { Plugin.Logger.LogWarning($"[DebugSpawner] {enemy} is not loaded."); return; }
            RoundManager rm = RoundManager.Instance;
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (rm == null || sor == null || player == null)
            {
                Plugin.Logger.LogWarning("[DebugSpawner] Not in a round.");
                return;
            }
            if (!rm.IsServer)
            {
                Plugin.Logger.LogWarning("[DebugSpawner] Only the host can spawn enemies.");
                return;
            }

            // Interior AI nodes exist only after the facility has been generated. An empty result
            // ends the spawn.
            GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
            if (nodes.Length == 0)
            {
                Plugin.Logger.LogWarning("[DebugSpawner] No inside AI nodes found. Land on a moon first.");
                return;
            }

            // The node is chosen in stages: the nearest node as a fallback, then a visible node
            // near 20 m if one exists, and for the spider a node near 8 m.
            Vector3 pos = player.transform.position;
            Vector3 eye = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position : pos + Vector3.up;
            int mask = sor.collidersAndRoomMaskAndDefault;
            GameObject best = null;
            float bestDist = float.MaxValue;
            float bestScore = float.MaxValue;
            // The first pass always sets best, because the node list is not empty. This guarantees
            // a fallback when no node passes the visibility test.
            foreach (GameObject n in nodes)
            {
                float d = Vector3.Distance(pos, n.transform.position);
                if (d < bestDist) { bestDist = d; best = n; }
            }
            GameObject visible = null;
            float visibleScore = 0f;
            foreach (GameObject n in nodes)
            {
                float d = Vector3.Distance(pos, n.transform.position);
                // Only nodes between 12 m and 35 m from the player's feet are considered visible
                // candidates.
                if (d < 12f || d > 35f) continue;
                // The ray runs from the camera to 1.5 m above the node. Any hit on the round's
                // collider mask counts as blocked, and the node is skipped.
                if (Physics.Linecast(eye, n.transform.position + Vector3.up * 1.5f, mask,
                        QueryTriggerInteraction.Ignore)) continue;
                // The score is the distance from 20 m. For example, a node at 18 m scores 2 and
                // beats one at 25 m, which scores 5.
                float s = Mathf.Abs(d - 20f);
                if (s < bestScore) { bestScore = s; visible = n; visibleScore = d; }
            }
            // A visible node replaces the nearest one, and bestDist takes its distance for the log
            // line.
            if (visible != null) { best = visible; bestDist = visibleScore; }
            // The spider ignores line of sight. It takes any node at least 4 m away, closest to 8
            // m: a node at 7 m (score 1) beats one at 10 m (score 2), and one at 3 m is skipped.
            // If every node is under 4 m, the earlier choice stays.
            if (spiderRequest)
            {
                float far = float.MaxValue;
                foreach (GameObject n in nodes)
                {
                    float d = Vector3.Distance(pos, n.transform.position);
                    if (d < 4f) continue;
                    float s = Mathf.Abs(d - 8f);
                    if (s < far) { far = s; best = n; bestDist = d; }
                }
            }
            if (best == null) return;
            // Moves the node position onto the navmesh within 5 m, so the enemy spawns on walkable
            // ground.
            Vector3 spawnPos = rm.GetNavMeshPosition(best.transform.position, default(NavMeshHit), 5f, -1);
            rm.SpawnEnemyGameObject(spawnPos, 0f, -1, type);
            // Both F6 and Alt+6 show the key tip after spawning a Pratfall.
            if (enemy == "Pratfall") ShowKeys();
            Plugin.Logger.LogInfo(
                $"[DebugSpawner] Spawned a {enemy} at {spawnPos} ({bestDist:0.0} m from you). "
                + $"Inside nodes: {nodes.Length}. Player movementSpeed={player.movementSpeed} (sprint = x2.25 / carryWeight).");
        }

        // --- Shared: remove our creatures, the keys tip, inside-teleport helper ---

        // Any loaded EnemyType with a prefab whose enemyName matches (vanilla types such as the Bunker Spider).
        private static EnemyType FindVanilla(string name)
        {
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. The first
            // type with a prefab and an exact name match wins.
            foreach (EnemyType t in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (t != null && t.enemyPrefab != null && t.enemyName == name) return t;
            return null;
        }

        private void RemoveCreatures()
        {
            RoundManager rm = RoundManager.Instance;
            // Removal needs the host and a RoundManager. Clients only see the warning.
            if (rm == null || !rm.IsServer)
            { Plugin.Logger.LogWarning("[DebugSpawner] Alt+0: only the host, in a round."); return; }
            int removed = 0;
            foreach (EnemyAI e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (e == null) continue;
                // Only the mod's creatures (TTIMonsterAI subclasses and PianistAI) are removed.
                // Vanilla enemies, including a debug spider, stay.
                if (!(e is TTIMonsterAI) && !(e is PianistAI)) continue;
                // Takes the creature out of the round's spawned-enemy list as well as out of the
                // scene.
                rm.SpawnedEnemies.Remove(e);
                // A networked, spawned object is despawned so every client loses it. Anything else
                // is just destroyed locally.
                if (e.NetworkObject != null && e.NetworkObject.IsSpawned)
                    e.NetworkObject.Despawn();
                else
                    UnityEngine.Object.Destroy(e.gameObject);
                removed++;
            }
            Plugin.Logger.LogInfo($"[DebugSpawner] Alt+0: removed {removed} creature(s).");
            HUDManager.Instance?.DisplayTip("Debug", $"Removed {removed} creature(s).");
        }

        private void ShowKeys()
        {
            HUDManager.Instance?.DisplayTip("Pratfall keys", PratfallKeys);
            // The newlines are swapped for " | " so the key list fits on one log line.
            Plugin.Logger.LogInfo("[DebugSpawner] keys: " + PratfallKeys.Replace("\n", " | "));
        }

        // Keep a clown horn near the Pratfall so the horn taunt has something to play.
        private void EnsureHornNear(PratfallAI pf)
        {
            // An existing horn counts only if it is in the facility, loose (not held, pocketed or
            // in the ship) and within the configured search range of the Pratfall. Then nothing
            // new is placed.
            foreach (NoisemakerProp existing in UnityEngine.Object.FindObjectsOfType<NoisemakerProp>())
                if (existing != null && existing.itemProperties != null
                    && existing.itemProperties.itemName.ToLowerInvariant().Contains("clown horn")
                    && existing.isInFactory && !existing.isHeld && !existing.isPocketed && !existing.isInShipRoom
                    && Vector3.Distance(existing.transform.position, pf.transform.position) < Plugin.Cfg.Pratfall.HornSearchRange.Value)
                    return;

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            Item horn = null;
            // Picks the first item in the game's list whose name contains "clown horn", ignoring
            // case.
            foreach (Item i in sor.allItemsList.itemsList)
                if (i != null && i.itemName.ToLowerInvariant().Contains("clown horn")) { horn = i; break; }
            if (horn == null || horn.spawnPrefab == null)
            { Plugin.Logger.LogWarning("[DebugSpawner] no Clown horn item found"); return; }

            // The spot is 2 m to the Pratfall's right, snapped to the navmesh within 3 m and
            // raised 0.3 m.
            Vector3 p = RoundManager.Instance.GetNavMeshPosition(
                pf.transform.position + pf.transform.right * 2f, default(NavMeshHit), 3f, -1) + Vector3.up * 0.3f;
            // The horn is made a child of the round's scrap container, like other scrap placed in
            // the facility.
            GameObject obj = UnityEngine.Object.Instantiate(horn.spawnPrefab, p, Quaternion.identity,
                RoundManager.Instance.spawnedScrapContainer);
            GrabbableObject grab = obj.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            grab.isInFactory = true;
            grab.scrapValue = 0; // never counts toward quota
            // Its fields are set before Spawn so the networked object starts with them.
            grab.NetworkObject.Spawn();
            Plugin.Logger.LogInfo($"[DebugSpawner] dropped a Clown horn for the horn taunt at {p}");
        }

        private void CreditsInOrbit()
        {
            StartOfRound sor = StartOfRound.Instance;
            // Runs at most once per StartOfRound instance, and only on the host while in orbit and
            // not travelling.
            if (sor == null || sor == creditsGivenFor || !sor.IsServer || !sor.inShipPhase || sor.travellingToNewLevel)
                return;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null)
                return;
            // It is marked as done before the comparison, so when credits already meet the target
            // it does not check again for this instance.
            creditsGivenFor = sor;
            int before = terminal.groupCredits;
            int target = Plugin.Cfg.DebugCredits.Value;
            // Credits are only raised, never lowered. With a target of 1000, a balance of 300
            // becomes 1000, while 1500 stays 1500.
            if (before >= target)
                return;
            terminal.groupCredits = target;
            // The client RPC sends the new total along with the current dropship item count.
            terminal.SyncGroupCreditsClientRpc(target, terminal.numberOfItemsInDropship);
            Plugin.Logger.LogInfo($"[DebugCredits] group credits {before} -> {target} (once, on load).");
        }

        /// <summary>
        /// The StartOfRound the top-up last ran for. A different instance allows one more top-up.
        /// </summary>
        private StartOfRound creditsGivenFor;

        private void TestItemsInOrbit()
        {
            StartOfRound sor = StartOfRound.Instance;
            // Orbit here means host, ship phase, not landed and not travelling. Only the change
            // into this state arms the timer.
            bool inOrbit = sor != null && sor.IsServer && sor.inShipPhase && !sor.shipHasLanded && !sor.travellingToNewLevel;
            if (inOrbit && !wasInOrbit) orbitTimer = 3f;
            wasInOrbit = inOrbit;
            // Leaving orbit before the 3 s are up pauses the timer, and the next entry into orbit
            // restarts it at 3 s.
            if (!inOrbit || orbitTimer < 0f) return;
            orbitTimer -= Time.deltaTime;
            if (orbitTimer > 0f) return;
            // Disarms the timer, so the items are placed once per entry into orbit.
            orbitTimer = -1f;

            // Counts items by name, ignoring case, that are in the ship room, in the elevator or
            // held by anyone. These count toward the wanted amounts.
            Dictionary<string, int> present = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                if (g != null && g.itemProperties != null && (g.isInShipRoom || g.isInElevator || g.isHeld))
                {
                    int n;
                    present.TryGetValue(g.itemProperties.itemName, out n);
                    present[g.itemProperties.itemName] = n + 1;
                }

            Vector3 pos = sor.playerSpawnPositions.Length > 0 ? sor.playerSpawnPositions[0].position : sor.elevatorTransform.position;
            int offset = 0;
            // Entries are separated by commas and written "Name" or "Name*count". "Flashlight*3"
            // wants 3. The count is clamped to 1..12, so "*0" gives 1 and "*50" gives 12. A count
            // that does not parse leaves the whole entry as the name.
            foreach (string raw in Plugin.Cfg.DebugTestItemNames.Value.Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                int wanted = 1;
                int star = name.LastIndexOf('*');
                int n2;
                if (star > 0 && int.TryParse(name.Substring(star + 1).Trim(), out n2))
                {
                    wanted = Mathf.Clamp(n2, 1, 12);
                    name = name.Substring(0, star).Trim();
                }
                int have;
                present.TryGetValue(name, out have);
                // Only the shortfall is spawned. With 1 present and 3 wanted, 2 are added.
                if (have >= wanted)
                {
                    Plugin.Logger.LogInfo($"[DebugItems] {have} x {name} already in the ship.");
                    continue;
                }
                Item item = null;
                // Unlike the horn search, this needs an exact name match, ignoring case.
                foreach (Item it in sor.allItemsList.itemsList)
                    if (it != null && string.Equals(it.itemName, name, StringComparison.OrdinalIgnoreCase)) { item = it; break; }
                if (item == null || item.spawnPrefab == null) { Plugin.Logger.LogWarning($"[DebugItems] No item named '{name}'."); continue; }
                for (int k = have; k < wanted; k++)
                {
                    // Items are laid out in rows of 6, spaced 0.6 m across the elevator from -1.5
                    // m to +1.5 m, with rows 0.5 m apart going forward. For offset 7: column 1 at
                    // -0.9 m, row 1 at 0.5 m. The offset is shared by every entry.
                    Vector3 p = pos + sor.elevatorTransform.right * (0.6f * (offset % 6) - 1.5f)
                              + sor.elevatorTransform.forward * (0.5f * (offset / 6)) + Vector3.up * 0.5f;
                    // Items are children of the elevator transform and flagged as in the ship
                    // before Spawn.
                    GameObject obj = UnityEngine.Object.Instantiate(item.spawnPrefab, p, Quaternion.identity, sor.elevatorTransform);
                    GrabbableObject grab = obj.GetComponent<GrabbableObject>();
                    grab.fallTime = 0f;
                    grab.isInElevator = true;
                    grab.isInShipRoom = true;
                    grab.NetworkObject.Spawn();
                    offset++;
                }
                Plugin.Logger.LogInfo($"[DebugItems] Put {wanted - have} x {item.itemName} in the ship ({wanted} wanted).");
            }
        }

        // Teleports your character to the facility entrance so inside-spawning monsters can find you.
        private void TeleportInside()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            StartOfRound sor = StartOfRound.Instance;
            if (player == null || player.isPlayerDead || sor == null) return;
            if (sor.inShipPhase)
            {
                HUDManager.Instance?.DisplayTip("Debug", "Land on a moon first.");
                return;
            }
            // Prefer the main entrance (entranceId 0) when the moon has a broken second one.
            EntranceTeleport fallback = null;
            // Takes the inside-side teleports that have an entrance point. The first found is kept
            // unless one with entranceId 0 appears, which wins and ends the search.
            foreach (EntranceTeleport tp in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (tp == null || tp.isEntranceToBuilding || tp.entrancePoint == null) continue;
                if (fallback == null || tp.entranceId == 0) { fallback = tp; if (tp.entranceId == 0) break; }
            }
            EntranceTeleport entrance = fallback;
            if (entrance == null)
            {
                Plugin.Logger.LogWarning("[DebugTeleport] no inside entrance found (facility not generated yet?)");
                return;
            }
            EntranceTeleport exit = null;
            // Finds the outside door with the same id. Its TeleportPlayer does the move that other
            // players also see.
            foreach (EntranceTeleport tp in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            { if (tp != null && tp.isEntranceToBuilding && tp.entranceId == entrance.entranceId) { exit = tp; break; } }
            // Both a matching outside door and a found exit point are needed. Otherwise the move
            // falls back to local-only.
            if (exit != null && exit.FindExitPoint())
            {
                // Normal vanilla door path: moves the local character AND syncs it to other players.
                exit.TeleportPlayer();
                Plugin.Logger.LogInfo($"[DebugTeleport] you -> inside the facility through entrance {exit.entranceId} (vanilla teleport, synced to everyone)");
                return;
            }
            Plugin.Logger.LogWarning("[DebugTeleport] no usable outside door: local-only teleport (other players will not count you as inside)");
            // The inside flags are set by hand here, because this path skips the door teleport
            // that would set them.
            player.isInsideFactory = true;
            player.isInElevator = false;
            player.isInHangarShipRoom = false;
            player.TeleportPlayer(entrance.entrancePoint.position, true,
                entrance.entrancePoint.eulerAngles.y, false, true);
            Plugin.Logger.LogInfo($"[DebugTeleport] you -> inside the facility at entrance {entrance.entranceId} {entrance.entrancePoint.position}");
        }
    }
}
