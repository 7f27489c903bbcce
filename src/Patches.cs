/*
 * Harmony hooks that add PaperPals to the round and govern how the game treats them, mostly on the
 * host. After a landing the host can spawn pals next to interior nodes, one of them possibly near
 * the main entrance. It can also arm a timer that Update later turns into panic. Pulling a docked
 * apparatus sets the same static PaperPalAI.PanicActive flag. Sand-worm hits and instant kills on
 * pals are vetoed unless the pal says monster damage is allowed. An OnlyPaperPals test mode
 * rewrites or cancels spawns and despawns any other enemy every two seconds.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using LethalLib.Modules;

namespace PaperPals
{
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// True only when a NetworkManager exists and this instance is the server; every host-only
        /// gate in this class goes through it.
        /// </summary>
        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// Time.time before which Sweep does nothing; each run pushes it two seconds ahead.
        /// </summary>
        private static float nextSweep;

        // ----------------------- guaranteed test spawn -----------------------

        /// <summary>
        /// TEST HELPER: right after a ship lands, drop PaperPals next to a
        /// random node of the interior. Every spawn is logged.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
        [HarmonyPostfix]
        private static void OnLanded()
        {
            PaperPalAI.PanicActive = false; // panic resets on each landing
            // Arms the test timer on the host only. With PanicAfterLanding 30 and a landing at
            // Time.time 500, panicTestAt becomes 530. Otherwise it is -1, which PanicTestTimer
            // reads as off.
            panicTestAt = Plugin.PanicAfterLanding.Value > 0f && IsHost ? Time.time + Plugin.PanicAfterLanding.Value : -1f;
            try {
                if (!Plugin.GuaranteedSpawn.Value || !IsHost || Plugin.Defs.Count == 0) return;
                var rm = RoundManager.Instance;
                // AINode-tagged objects serve as spawn points; an empty result is taken to mean
                // the moon has no interior.
                GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
                if (rm == null || nodes == null || nodes.Length == 0) {
                    Plugin.Log.LogInfo("No interior on this moon; no guaranteed PaperPals.");
                    return;
                }
                // A count of zero or below still spawns one pal.
                int count = Mathf.Max(1, Plugin.GuaranteedSpawnCount.Value);
                // The definitions are shuffled once, and k % order.Count cycles through them. With
                // 3 definitions and a count of 5, the shuffled entries 0, 1, 2, 0, 1 are used.
                var order = Plugin.Defs.OrderBy(_ => UnityEngine.Random.value).ToList();
                for (int k = 0; k < count; k++) {
                    NpcDefinition def = order[k % order.Count];
                    Vector3 pos = nodes[UnityEngine.Random.Range(0, nodes.Length)].transform.position;
                    // Only the first pal is moved toward the entrance; the others stay at their
                    // random nodes.
                    if (k == 0 && Plugin.SpawnNearEntrance.Value) pos = NearMainEntrance(nodes, pos);
                    // Snaps the chosen point onto the NavMesh within 5 m so the agent can start
                    // moving.
                    pos = rm.GetNavMeshPosition(pos, default, 5f);
                    // An explicit PaperPal type is passed, so this call goes through ReplaceSpawn
                    // unchanged even in OnlyPaperPals mode.
                    rm.SpawnEnemyGameObject(pos, UnityEngine.Random.Range(0f, 360f), -1, def.Type);
                    Plugin.Log.LogInfo($"Guaranteed spawn: {def.Id} at {pos}.");
                }
            } catch (Exception e) {
                Plugin.Log.LogError("Guaranteed spawn failed: " + e);
            }
        }

        /// <summary>
        /// Interior node nearest a spot just inside the main entrance
        /// (entranceId 0, isEntranceToBuilding false).
        /// </summary>
        private static Vector3 NearMainEntrance(GameObject[] nodes, Vector3 fallback)
        {
            // Looks for the teleport on the interior side of entrance 0. If none exists, the
            // random node is kept.
            var interiorEntry = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                .FirstOrDefault(t => !t.isEntranceToBuilding && t.entranceId == 0);
            if (interiorEntry == null) return fallback;
            Vector3 entry = interiorEntry.entrancePoint != null
                ? interiorEntry.entrancePoint.position : interiorEntry.transform.position;
            Vector3 best = fallback;
            float bestScore = float.MaxValue;
            // The score is horizontal distance plus six times the height difference, which favours
            // nodes on the entrance's floor. A node 5 m away and 3 m lower scores 23, so a node 12
            // m away at the same height (score 12) wins. If every node is within 2 m, the fallback
            // is returned.
            foreach (GameObject node in nodes) {
                Vector3 p = node.transform.position;
                float flat = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(entry.x, entry.z));
                if (flat < 2f) continue; // don't drop them inside the door
                float score = flat + Mathf.Abs(p.y - entry.y) * 6f;
                if (score < bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        // ---- meltdown test helper: panic N seconds after landing ----
        private static float panicTestAt = -1f;
        [HarmonyPatch(typeof(StartOfRound), "Update")]
        [HarmonyPostfix]
        private static void PanicTestTimer()
        {
            // Runs on every StartOfRound frame, so it exits at once until the armed time has
            // passed.
            if (panicTestAt < 0f || Time.time < panicTestAt) return;
            // Cleared before the other checks, so the timer fires at most once per landing even if
            // it ends up doing nothing.
            panicTestAt = -1f;
            if (!IsHost || PaperPalAI.PanicActive || Plugin.Defs.Count == 0) return;
            PaperPalAI.PanicActive = true;
            Plugin.Log.LogInfo("[Test] PanicAfterLanding: PaperPals panic (no apparatus pulled).");
        }

        // ------------------------- meltdown panic ----------------------------

        [HarmonyPatch(typeof(LungProp), "EquipItem")]
        [HarmonyPrefix]
        private static void ApparatusPulled(LungProp __instance)
        {
            try {
                // Because this is a prefix, isLungDocked still shows the state before the equip.
                // Only taking the apparatus out of its dock starts the panic, and only once.
                if (!IsHost || !__instance.isLungDocked || PaperPalAI.PanicActive || Plugin.Defs.Count == 0) return;
                PaperPalAI.PanicActive = true;
                Plugin.Log.LogInfo("Apparatus pulled: PaperPals panic.");
            } catch (Exception e) {
                Plugin.Log.LogError("Apparatus hook failed: " + e);
            }
        }

        // ----------------------- protected from monsters ---------------------

        // Sand worms: veto the collision for pals that monsters may not hurt right now.
        [HarmonyPatch(typeof(SandWormAI), "OnCollideWithEnemy")]
        [HarmonyPrefix]
        private static bool WormWitness(EnemyAI enemyScript)
        {
            // Collisions with anything other than a pal go through; returning true lets the worm's
            // own handler run.
            PaperPalAI pal = enemyScript as PaperPalAI;
            string reason;
            if (pal == null || pal.MonsterDamageAllowed(out reason)) return true;
            if (Plugin.DebugLog.Value && IsHost)
                Plugin.Log.LogInfo($"[Debug] {pal.Def?.Id}: sand worm ignored ({reason}).");
            // Returning false skips the worm's collision handler for this pal.
            return false;
        }

        // Instant kills go through KillEnemyOnOwnerClient; only PaperPals are guarded.
        [HarmonyPatch(typeof(EnemyAI), "KillEnemyOnOwnerClient")]
        [HarmonyPrefix]
        private static bool KillGuard(EnemyAI __instance)
        {
            PaperPalAI pal = __instance as PaperPalAI;
            // Kills the pal starts on itself pass through (SelfKilling), and so does anything
            // aimed at a pal that is already dead.
            if (pal == null || pal.SelfKilling || pal.isEnemyDead) return true;
            if (pal.MonsterDamageAllowed(out string reason)) return true;
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"[Debug] {pal.Def?.Id}: instant kill ignored ({reason}).");
            // Skipping the original leaves the pal alive.
            return false;
        }

        // -------------------- OnlyPaperPals (test helper) --------------------

        [HarmonyPatch(typeof(RoundManager), "SpawnEnemyGameObject")]
        [HarmonyPrefix]
        private static bool ReplaceSpawn(RoundManager __instance, ref int enemyNumber, ref EnemyType enemyType,
            ref NetworkObjectReference __result)
        {
            // Active only in test mode, on the server, and with at least one registered pal.
            if (!Plugin.OnlyPaperPals.Value || !__instance.IsServer || Plugin.Defs.Count == 0) return true;

            EnemyType original = enemyType;

            // Already a PaperPal.
            if (original != null && Plugin.Defs.Any(d => d.Type == original)) return true;

            // A null type is looked up by its index in the level's list.
            if (original == null) {
                // Index -2 or -3 leaves the type null, and the check below then cancels the spawn
                // as an outside one. An index outside the level's list is replaced with the first
                // pal's type.
                if (enemyNumber == -2 || enemyNumber == -3) original = null;
                else if (enemyNumber >= 0 && enemyNumber < __instance.currentLevel.Enemies.Count)
                    original = __instance.currentLevel.Enemies[enemyNumber].enemyType;
                else original = enemyType = Plugin.Defs[0].Type;
            }
            // Checked again because a looked-up index can resolve to a pal, and the first-pal
            // replacement above always passes here.
            if (original != null && Plugin.Defs.Any(d => d.Type == original)) return true;

            if (original == null || original.isOutsideEnemy || original.isDaytimeEnemy) {
                Plugin.Log.LogInfo($"[OnlyPaperPals] cancelled outside spawn ({original?.enemyName ?? "outside/daytime"}).");
                // The spawn is cancelled with a default reference as its result; returning false
                // skips the game's spawn.
                __result = default;
                return false;
            }

            var def = Plugin.Defs[UnityEngine.Random.Range(0, Plugin.Defs.Count)];
            Plugin.Log.LogInfo($"[OnlyPaperPals] {original.enemyName} -> {def.Id}");
            // enemyType is a ref parameter, so the game's own spawn code runs with a random pal's
            // type instead.
            enemyType = def.Type;
            return true;
        }

        /// <summary>
        /// Returning false skips the whole outside spawn pass while OnlyPaperPals is on.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnEnemiesOutside")]
        [HarmonyPrefix]
        private static bool NoOutside() => !Plugin.OnlyPaperPals.Value;

        [HarmonyPatch(typeof(RoundManager), "SpawnDaytimeEnemiesOutside")]
        [HarmonyPrefix]
        private static bool NoDaytime() => !Plugin.OnlyPaperPals.Value;

        // Final backstop: despawn anything that is not a PaperPal.
        [HarmonyPatch(typeof(RoundManager), "Update")]
        [HarmonyPostfix]
        private static void Sweep(RoundManager __instance)
        {
            if (!Plugin.OnlyPaperPals.Value || Time.time < nextSweep || !__instance.IsServer) return;
            nextSweep = Time.time + 2f;
            try {
                foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>()) {
                    // Pals, and enemies whose network object is missing or not spawned, are left
                    // alone.
                    if (enemy == null || enemy is PaperPalAI) continue;
                    var no = enemy.NetworkObject;
                    if (no == null || !no.IsSpawned) continue;
                    Plugin.Log.LogInfo($"[OnlyPaperPals] despawned {(enemy.enemyType?.enemyName ?? enemy.name)}.");
                    // Dropped from the round's spawned list before the network despawn.
                    __instance.SpawnedEnemies.Remove(enemy);
                    no.Despawn();
                }
            } catch (Exception e) {
                // A failure abandons the rest of this pass; the next attempt comes two seconds
                // later.
                Plugin.Log.LogWarning("[OnlyPaperPals] sweep: " + e.Message);
            }
        }
    }
}
