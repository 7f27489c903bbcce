using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace PaperPals
{
    /// <summary>A monster that looks at the player like a sprite picture (facing him) and holds conversations.
    /// The simulation (state, movement, hits) lives on the host only and is copied to the clients
    /// (NetworkObject + NetworkTransform). The pose / mouth / sounds are resolved on each machine
    /// (LateUpdate / the voice RPC).</summary>
    public class PaperPalAI : EnemyAI
    {
        /// <summary>Index of the NpcDefinition in Plugin.Defs (filled in by the EnemyType).</summary>
        public int DefIndex;

        // Behaviour states, in the same order as MakeStates.
        internal const int Normal = 0;     // Vigilar
        internal const int Panic = 1;      // Panico (meltdown: run to the ship)
        internal const int FearSneak = 2;  // Sigilo
        internal const int FearHold = 3;   // Frente
        internal const int FearRun = 4;    // Correr
        internal const int IdleCrouch = 5;
        internal const int InShip = 6;     // arrived at the ship: does not move, keeps talking

        Transform board;   // "Billboard"
        MeshRenderer rend;
        AudioSource voice; // "Voice" (positional 3D, rolloff = hearing radius)
        AudioSource[] allSources;

        Vector3 lastPos;
        Vector3 facing = Vector3.forward;

        // Sim (server)
        float nextTalkAt, busyUntil, pauseUntil, wanderDeadline, lastMovedAt;
        float nextAloneAt, cooldownUntil, hitPauseUntil;
        bool wandering;

        // Panic (meltdown)
        internal static bool PanicActive;  // set by Plugin.OnMeltdownBegin, and when meltdown lands in a late-joiner's save
        bool panicking, arrivedShip, shipTargetSet;
        float panicMoveAt, nextShoutAt, doorStartedAt;
        float nextHurtShoutAt;             // "grito de dor" cooldown
        float shipStartedAt, shipLastMovedAt;      // time and path progress on the current walk to the ship node
        Vector3 shipTarget, insideDoor, outsideDoor;
        int shipNudges;

        // Fear
        bool inFear, hasSpot, fearRunning;
        float lastThreatAt, spotPickedAt;
        Vector3 threatPos, spot;

        // Grace: no monster damage right after spawning or first getting outside.
        float graceUntil;
        bool everOutside;
        internal bool SelfKilling;  // set while the dweller kills itself after losing all HP

        float nextDebugAt;

        // Riding the ship's elevator
        bool riding;
        Vector3 rideOffset;

        /// <summary>Diagnostics: how often the sprite was found hidden (only the first reports are logged).</summary>
        int hiddenReports;

        /// <summary>
        /// Returns null for an out-of-range index. Every caller checks for null or uses ?. before
        /// touching it.
        /// </summary>
        internal NpcDefinition Def => DefIndex >= 0 && DefIndex < Plugin.Defs.Count ? Plugin.Defs[DefIndex] : null;

        internal static EnemyBehaviourState[] MakeStates() => new[] { "Normal", "Panic", "FearSneak", "FearHold", "FearRun", "IdleCrouch", "InShip" }
            .Select(n => new EnemyBehaviourState { name = n }).ToArray();

        public override void Awake()
        {
            base.Awake();
            currentSearch ??= new AISearchRoutine();
        }

        public override void Start()
        {
            // The EnemyType may come without behaviour states: make them so the base Start can index them.
            if (enemyBehaviourStates == null || enemyBehaviourStates.Length < 7)
                enemyBehaviourStates = MakeStates();

            base.Start();
            var def = Def;
            board = transform.Find("Billboard");
            rend = board != null ? board.GetComponent<MeshRenderer>() : null;
            voice = transform.Find("Voice")?.GetComponent<AudioSource>();
            // The hearing radius becomes the voice's 3D cutoff distance.
            if (voice != null) voice.maxDistance = Plugin.HearingDistance.Value;
            allSources = GetComponentsInChildren<AudioSource>(true);

            lastPos = transform.position;
            facing = Flat(transform.forward, Vector3.forward);

            Net.EnsureRegistered();
            if (def != null)
            {
                if (agent != null) agent.speed = def.WalkSpeed;   // do not touch the acceleration
                enemyHP = def.Hp;
            }
            // The grace window starts at spawn. A negative setting counts as zero.
            graceUntil = Time.time + Mathf.Max(0f, Plugin.GraceSeconds.Value);

            if (IsServer)
            {
                // The first line comes after 6–12 s, with a short 0.5–2 s rest before the first
                // wander.
                nextTalkAt = Time.time + UnityEngine.Random.Range(6f, 12f);
                pauseUntil = Time.time + UnityEngine.Random.Range(0.5f, 2f);
            }

            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"[Debug] {def?.Id} start: pos={transform.position} server={IsServer} " +
                    $"onNavMesh={agent != null && agent.isOnNavMesh} outside={isOutside}");
        }

        // Ignores switches to the current state and, unless forced, keeps a minimum dwell time between changes.
        float lastStateAt = -10f;
        void SetState(int s, bool force = false)
        {
            if (currentBehaviourStateIndex == s) return;
            // The 0.6 s minimum dwell stops states flipping back and forth on the AI interval.
            // force bypasses it.
            if (!force && Time.time - lastStateAt < 0.6f) return;
            lastStateAt = Time.time;
            SwitchToBehaviourState(s);
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            var def = Def;
            if (!IsServer || isEnemyDead || agent == null || def == null) return;

            float now = Time.time;
            DebugTick(def, now);
            // PanicActive is static and shared by every dweller. panicking stays true once set, so
            // BeginPanic runs only once per dweller.
            if (PanicActive && !panicking && Plugin.PanicEnabled.Value && def.J.features.meltdownPanic)
                BeginPanic(now);
            if (panicking)
            {
                // force is used so the panic state overrides the 0.6 s dwell guard in SetState.
                if (!arrivedShip) SetState(Panic, force: true);   // on arrival the state is InShip (below)
                PanicTick(now);
                return;
            }
            // Panic runs before this check because PanicTick also acts (door teleport, giving up)
            // when the agent is off the navmesh.
            if (!agent.enabled || !agent.isOnNavMesh) return;
            // This comes before fear, so a dweller knocked down by a hit does not start fleeing
            // until the pause ends.
            if (now < hitPauseUntil) return;   // on the floor after being hit: does not get up or wander off

            if (FearTick(def, now)) return;    // fear takes control

            if (now < busyUntil) return;       // talking: stands still

            // Talks to the closest player in hearing range and in sight; now and then he also talks alone.
            if (now >= nextTalkAt)
            {
                var listener = FindListener();
                if (listener != null && TrySpeakTo(listener)) return;
                if (listener == null) nextTalkAt = now + 2f;   // nobody in hearing range: try again soon
            }

            if (Plugin.AloneMin.Value > 0f)
            {
                // nextAloneAt <= 0 means no alone line is scheduled yet. The first pass only
                // schedules one and never speaks.
                if (nextAloneAt <= 0f) ScheduleAlone(now);
                else if (now >= nextAloneAt && now >= cooldownUntil)
                {
                    ScheduleAlone(now);
                    // ScheduleAlone runs before speaking, so a failed attempt still waits a full
                    // interval before trying again.
                    if (TrySpeakTo(null)) return;
                }
            }

            if (now < pauseUntil) return;      // resting on the spot

            if (wandering)
            {
                // A walk ends when the path is only partial, when he has not moved for 3 s, when
                // he comes within 0.4 m of the stopping distance, or when the deadline passes.
                // Only the velocity check refreshes lastMovedAt.
                bool stuck = !agent.pathPending && agent.pathStatus == NavMeshPathStatus.PathPartial;
                if (agent.velocity.sqrMagnitude > 0.04f) lastMovedAt = now;
                else if (now - lastMovedAt > 3f) stuck = true;
                if ((agent.pathPending || agent.remainingDistance > agent.stoppingDistance + 0.4f) && !stuck && now < wanderDeadline)
                    return;
                wandering = false;
                StandStill();
                pauseUntil = now + UnityEngine.Random.Range(2f, 7f);
                SetState(def.CrouchChance > 0f && UnityEngine.Random.value < def.CrouchChance ? IdleCrouch : Normal);
                return;
            }

            SetState(Normal);
            PickWanderTarget();
        }

        // ---------------------------------------------------------- Diagnostics ----------------------------------
        // Every 10 seconds: position, state, hit points, panic / fear, navmesh, the sprite's visibility switches,
        // its height and material, and the distance to the local player.
        void DebugTick(NpcDefinition def, float now)
        {
            if (!Plugin.DebugLog.Value || now < nextDebugAt) return;
            nextDebugAt = now + 10f;
            float dist = -1f;
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local != null) dist = Vector3.Distance(local.transform.position, transform.position);
            Plugin.Log.LogInfo($"[Debug] {def.Id} pos={transform.position} state={currentBehaviourStateIndex} outside={isOutside} hp={enemyHP} " +
                $"panic={panicking} fear={inFear} onNavMesh={agent.isOnNavMesh} vel={agent.velocity.magnitude:0.0} " +
                $"sprite: enabled={rend != null && rend.enabled} active={board != null && board.gameObject.activeInHierarchy} " +
                $"layer={(board != null ? board.gameObject.layer : -1)} seen={rend != null && rend.isVisible} " +
                $"h={(board != null ? board.localScale.y : 0f):0.00} mat={(shown != null ? shown.name : "none")} " +
                $"you={dist:0} m");
        }

        /// <summary>Sets the destination through the game's SetDestinationToPosition and makes sure the
        /// navmesh agent actually has the path.</summary>
        bool MoveTo(Vector3 target, bool checkForPath = false)
        {
            if (!SetDestinationToPosition(target, checkForPath)) return false;
            moveTowardsDestination = true;
            // If the path was reset meanwhile (arrival, loss of navmesh), give it again so the dweller does not
            // stay standing mid-walk.
            if (agent.enabled && agent.isOnNavMesh && !agent.pathPending)
            {
                // The path is issued again when the agent has none or its destination differs from
                // the target by more than 1 m.
                if (!agent.hasPath || (agent.destination - destination).sqrMagnitude > 1f)
                    agent.SetDestination(destination);
            }
            return true;
        }

        void StandStill()
        {
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
        }

        void PickWanderTarget()
        {
            agent.speed = Def.WalkSpeed;
            if (allAINodes == null || allAINodes.Length == 0) { pauseUntil = Time.time + 5f; return; }
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var node = allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)];
                if (node == null) continue;
                float dist = Vector3.Distance(node.transform.position, transform.position);
                // Nodes closer than 6 m or farther than 40 m are skipped. Eight random tries, then
                // a 3 s pause.
                if (dist < 6f || dist > 40f) continue;
                if (MoveTo(node.transform.position, checkForPath: true))
                {
                    moveTowardsDestination = true;
                    wandering = true;
                    // This is set one second in the future, so the "no movement for 3 s" check
                    // gives a fresh walk about 4 s to get going.
                    lastMovedAt = Time.time + 1f;
                    // The deadline allows twice the straight-line travel time plus 5 s, with speed
                    // floored at 0.5 m/s. For example, 20 m at 4 m/s gives 20 / 4 * 2 + 5 = 15 s
                    // before the walk is abandoned.
                    wanderDeadline = Time.time + dist / Mathf.Max(0.5f, agent.speed) * 2f + 5f;
                    return;
                }
            }
            pauseUntil = Time.time + 3f;   // NavMesh unreachable here: just try again in a bit
        }

        /// <summary>Player to talk to: in the dweller's area (inside / outside), within talk range and with an
        /// unblocked straight line from the dweller's eye.</summary>
        PlayerControllerB FindListener()
        {
            PlayerControllerB best = null;
            float bestDist = Plugin.TalkRange.Value;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                // isInsideFactory == isOutside means the player is in the other area, so he is
                // skipped.
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory == isOutside) continue;
                Vector3 ear = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.5f;
                float d = Vector3.Distance(eye.position, ear);
                // bestDist starts at TalkRange, so only players inside the range and closer than
                // the current best replace it.
                if (d > bestDist || Physics.Linecast(eye.position, ear, mask, QueryTriggerInteraction.Ignore)) continue;
                best = p;
                bestDist = d;
            }
            return best;
        }

        /// <summary>
        /// Taking the max means that an AloneMax below AloneMin collapses the range to AloneMin
        /// instead of inverting it.
        /// </summary>
        void ScheduleAlone(float now)
            => nextAloneAt = now + UnityEngine.Random.Range(Plugin.AloneMin.Value, Mathf.Max(Plugin.AloneMin.Value, Plugin.AloneMax.Value));

        /// <summary>Server: picks a line, plays it to everyone and holds the dweller while he talks. If no normal
        /// line is available, tries again in a minute.</summary>
        bool TrySpeakTo(PlayerControllerB p)
        {
            var clip = Def.Voice.PickNormal();
            if (clip == null) { nextTalkAt = Time.time + 60f; return false; }
            // Faces the listener. If there is no listener, or the player stands right on top of
            // him, the current facing is kept.
            float yaw = Quaternion.LookRotation(p != null ? Flat(p.transform.position - transform.position, facing) : facing).eulerAngles.y;
            StandStill();
            wandering = false;
            // The hold time is the clip length, plus 0.05 s for every 16384 bytes of PCM, plus 1.5
            // s. For example, a 4.0 s clip of 163840 bytes keeps him busy for 4.0 + 0.5 + 1.5 =
            // 6.0 s.
            busyUntil = Time.time + clip.Seconds + clip.Pcm.Length / 16384f * 0.05f + 1.5f;
            pauseUntil = busyUntil + UnityEngine.Random.Range(1f, 3f);
            nextTalkAt = busyUntil + UnityEngine.Random.Range(Plugin.CooldownMin.Value, Mathf.Max(Plugin.CooldownMin.Value, Plugin.CooldownMax.Value));
            cooldownUntil = nextTalkAt;
            // A line spoken to a player also pushes the next alone line back.
            if (p != null) ScheduleAlone(Time.time);
            Plugin.Log.LogInfo($"{Def.Id}: saying {System.IO.Path.GetFileName(clip.File)} ({clip.Seconds:0.0} s) to {(p != null ? p.playerUsername : "nobody")}.");
            StartCoroutine(Net.SendVoice(NetworkObjectId, yaw, 1f, clip));
            return true;
        }

        // ---------------------------------------------------------- Fear ------------------------------------------

        /// <summary>Control for sneaking away or holding ground while a threat is nearby. Returns true while the
        /// dweller is in fear and must not act on his own.</summary>
        bool FearTick(NpcDefinition def, float now)
        {
            if (!def.FearEnabled || def.FearRadius <= 0f)
            {
                if (inFear) EndFear();
                return false;
            }

            var threat = FindThreat(def, out float dist);
            if (threat != null)
            {
                lastThreatAt = now;
                threatPos = threat.transform.position;
                if (!inFear) StartFear(threat);
            }
            if (!inFear) return false;

            if (threat == null)
            {
                // CalmDelay counts from the last tick the threat was actually seen, not from when
                // fear started.
                if (now - lastThreatAt > def.CalmDelay) { EndFear(); return false; }
                // Lost sight: face the last direction until the threat comes back or the calm time passes.
                if (!hasSpot || Arrived(spot)) HoldFacing();
                FearShout(def, now, 0.6f);
                return true;
            }

            // Hysteresis: running starts below FearRunDistance and only stops once the threat is 1
            // m beyond it. For example, with FearRunDistance 5 he runs at 4.9 m, keeps running at
            // 5.5 m, and drops back to sneaking at 6 m. Without it he would flicker between run
            // and sneak at the border.
            fearRunning = dist < def.FearRunDistance || (fearRunning && dist < def.FearRunDistance + 1f);

            if (fearRunning)
            {
                SetState(FearRun);
                agent.speed = Mathf.Max(1f, Plugin.PanicSpeed.Value);
                // A new spot is picked when there is none and the last attempt is over 1 s old,
                // when he has reached the spot, or every 3 s regardless, because the threat keeps
                // moving.
                if ((!hasSpot && now - spotPickedAt > 1f) || (hasSpot && Arrived(spot)) || now - spotPickedAt > 3f)
                    PickSpot(threat, minGain: 6f);
                FearShout(def, now, 1f);
                return true;
            }

            // Sneak: set up out of line of sight and alert.
            if (hasSpot && Arrived(spot) && !CanSee(threat, eye.position))
            {
                HoldFacing();
            }
            else
            {
                SetState(FearSneak);
                agent.speed = Mathf.Max(0.3f, Plugin.SneakSpeed.Value);
                // When sneaking, spots are refreshed every 6 s instead of 3 s, and only need to
                // gain 2 m instead of 6 m.
                if ((!hasSpot && now - spotPickedAt > 1f) || (hasSpot && Arrived(spot)) || now - spotPickedAt > 6f)
                    PickSpot(threat, minGain: 2f);
            }
            FearShout(def, now, 0.6f);
            return true;
        }

        void StartFear(EnemyAI threat)
        {
            inFear = true;
            hasSpot = false;
            fearRunning = false;
            wandering = false;
            StandStill();
            busyUntil = 0f;
            nextShoutAt = Time.time + UnityEngine.Random.Range(0.2f, 0.8f);
            Plugin.Log.LogInfo($"{Def.Id}: scared of {threat.enemyType?.enemyName} at {Vector3.Distance(transform.position, threat.transform.position):0.0} m.");
        }

        void EndFear()
        {
            inFear = false;
            hasSpot = false;
            fearRunning = false;
            agent.speed = Def.WalkSpeed;
            StandStill();
            SetState(Normal, force: true);
            pauseUntil = Time.time + UnityEngine.Random.Range(1f, 3f);
            Plugin.Log.LogInfo($"{Def.Id}: calmed down.");
        }

        void HoldFacing()
        {
            SetState(FearHold);
            StandStill();
            var to = Flat(threatPos - transform.position, -transform.forward);
            transform.rotation = Quaternion.LookRotation(to, Vector3.up);
        }

        bool Arrived(Vector3 p) => Vector3.Distance(Flat3(transform.position), Flat3(p)) < 1.2f;

        static Vector3 Flat3(Vector3 v) { v.y = 0f; return v; }

        /// <summary>Closest living enemy in the same area, within the fear radius, in sight and not ignored.</summary>
        EnemyAI FindThreat(NpcDefinition def, out float dist)
        {
            dist = float.MaxValue;
            EnemyAI best = null;
            var rm = RoundManager.Instance;
            if (rm == null) return null;
            // Comma-separated and trimmed, with empty entries dropped. Names match
            // case-insensitively. An empty setting ignores nothing.
            string[] ignored = (Plugin.FearIgnore.Value ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            foreach (var e in rm.SpawnedEnemies)
            {
                // Other paper pals never count as threats.
                if (e == null || e == this || e.isEnemyDead || e is PaperPalAI) continue;
                if (e.isOutside != isOutside) continue;
                string name = e.enemyType != null ? e.enemyType.enemyName : "";
                if (ignored.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))) continue;
                float d = Vector3.Distance(transform.position, e.transform.position);
                // d >= dist keeps the closest visible enemy. On a tie the first one found wins.
                if (d > def.FearRadius || d >= dist) continue;
                var tgt = e.eye != null ? e.eye.position : e.transform.position + Vector3.up;
                if (Physics.Linecast(eye.position, tgt, mask, QueryTriggerInteraction.Ignore)) continue;
                best = e;
                dist = d;
            }
            return best;
        }

        bool CanSee(EnemyAI threat, Vector3 point)
            => !Physics.Linecast(threat.eye != null ? threat.eye.position : threat.transform.position + Vector3.up,
                                 point, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

        /// <summary>Flees to a mapped spot farther from the threat, preferring ones the threat cannot see.</summary>
        void PickSpot(EnemyAI threat, float minGain)
        {
            spotPickedAt = Time.time;
            if (allAINodes == null || allAINodes.Length == 0) { hasSpot = false; return; }
            float curD = Vector3.Distance(transform.position, threat.transform.position);
            // Candidates are nodes within 30 m of him that would put him at least minGain farther
            // from the threat than he is now. Only the 14 nearest to him are kept, to bound the
            // line-of-sight casts.
            var nodes = allAINodes.Where(n => n != null).Select(n => n.transform.position)
                .Where(p => Vector3.Distance(p, transform.position) < 30f && Vector3.Distance(p, threat.transform.position) > curD + minGain)
                .OrderBy(p => Vector3.Distance(p, transform.position)).Take(14).ToList();
            // The first pass tries only spots the threat cannot see, nearest first. The second
            // tries every candidate, farthest from the threat first. MoveTo with checkForPath
            // skips unreachable nodes. If nothing is reachable he stands still and hasSpot stays
            // false.
            foreach (bool hideFirst in new[] { true, false })
            {
                // The hidden check aims 1 m above the node, at roughly body height rather than at
                // the floor.
                var ordered = hideFirst
                    ? nodes.Where(c => !CanSee(threat, c + Vector3.up))
                    : nodes.OrderByDescending(c => Vector3.Distance(c, threat.transform.position));
                foreach (var c in ordered)
                {
                    if (!MoveTo(c, checkForPath: true)) continue;
                    spot = c;
                    hasSpot = true;
                    return;
                }
            }
            hasSpot = false;
            StandStill();
        }

        void FearShout(NpcDefinition def, float now, float volume)
        {
            if (now < nextShoutAt) return;
            var clip = def.Voice.PickFear();
            if (clip == null) { nextShoutAt = now + 6f; return; }
            nextShoutAt = now + clip.Seconds + UnityEngine.Random.Range(Plugin.ShoutPauseMin.Value, Mathf.Max(Plugin.ShoutPauseMin.Value, Plugin.ShoutPauseMax.Value));
            // A NaN yaw tells PlayVoice to play the line without turning him.
            StartCoroutine(Net.SendVoice(NetworkObjectId, float.NaN, volume, clip));
        }

        // ---------------------------------------------------------- Panic (meltdown) ------------------------------

        void BeginPanic(float now)
        {
            panicking = true;
            inFear = false;
            wandering = false;
            arrivedShip = false;
            shipTargetSet = false;
            busyUntil = 0f;
            // The random 0.3–1.5 s stagger keeps several dwellers from moving and shouting in
            // unison.
            panicMoveAt = now + UnityEngine.Random.Range(0.3f, 1.5f);   // not everyone takes off the exact same second
            nextShoutAt = panicMoveAt;
            doorStartedAt = now;
            insideDoor = RoundManager.FindMainEntrancePosition(true, false);
            outsideDoor = RoundManager.FindMainEntrancePosition(true, true);
            Plugin.Log.LogInfo($"{Def.Id}: panics (meltdown), outside={isOutside}.");
        }

        void PanicTick(float now)
        {
            if (now < panicMoveAt) return;
            agent.speed = Mathf.Max(1f, Plugin.PanicSpeed.Value);
            // Panic sets acceleration even though the normal walk leaves it alone.
            agent.acceleration = 14f;
            // At the ship the pause between shouts is tripled.
            if (now >= nextShoutAt) Shout(arrivedShip ? 3f : 1f);     // at the ship: insist every now and then instead of a constant scream
            if (arrivedShip) return;

            bool onNav = agent.enabled && agent.isOnNavMesh;

            if (!isOutside)
            {
                // A zero position on either side is taken as no usable entrance. He stays where he
                // is and counts as arrived.
                if (insideDoor == Vector3.zero || outsideDoor == Vector3.zero) { arrivedShip = true; StandStill(); return; }
                bool atDoor = Vector3.Distance(transform.position, insideDoor) < 1.6f;
                // The wait at the door is at least 10 s, whatever DoorTimeout says.
                bool timedOut = now - doorStartedAt > Mathf.Max(10f, Plugin.DoorTimeout.Value);
                if (atDoor || timedOut)
                {
                    if (timedOut && !atDoor) Plugin.Log.LogInfo($"{Def.Id}: could not reach the main entrance in time; using it anyway.");
                    // The door is crossed by teleport. Resetting doorStartedAt starts a fresh
                    // timeout after the jump.
                    Net.SendTeleport(NetworkObjectId, outsideDoor, true);
                    doorStartedAt = now;
                    return;
                }
                if (!onNav) return;
                MoveTo(insideDoor);
                moveTowardsDestination = true;
            }
            else
            {
                var ship = StartOfRound.Instance;
                // While the ship is leaving or away, he stands where he is and keeps shouting.
                if (ship == null || ship.shipIsLeaving || ship.inShipPhase) { StandStill(); return; }
                if (!shipTargetSet)
                {
                    shipTargetSet = true;
                    shipNudges = 0;
                    shipStartedAt = shipLastMovedAt = now;
                    shipTarget = ship.insideShipPositions != null && ship.insideShipPositions.Length > 0
                        ? ship.insideShipPositions[UnityEngine.Random.Range(0, ship.insideShipPositions.Length)].position
                        : ship.middleOfShipNode != null ? ship.middleOfShipNode.position : ship.shipLandingPosition.position;
                    // If the chosen node cannot be reached, fall back to the middle-of-ship node.
                    if (onNav && !MoveTo(shipTarget, checkForPath: true) && ship.middleOfShipNode != null)
                        shipTarget = ship.middleOfShipNode.position;
                }
                if (onNav && agent.velocity.sqrMagnitude > 0.25f) shipLastMovedAt = now;
                // Stopped on the way: try pushing past whatever blocked it.
                if (now - shipLastMovedAt > 4f && shipNudges < 3 && now - shipStartedAt <= 45f)
                {
                    shipNudges++;
                    var dir = Flat(shipTarget - transform.position, transform.forward);
                    // Each nudge shoves farther: 6, 8, then 10 m toward the target. The shoved
                    // point is snapped to the navmesh within 5 m. If no point is found, he only
                    // re-paths.
                    var shove = transform.position + dir * (4f + 2f * shipNudges);
                    Plugin.Log.LogInfo($"{Def.Id}: stuck on the way to the ship (path {agent.pathStatus}); nudging toward it (try {shipNudges}).");
                    if (NavMesh.SamplePosition(shove, out var nh, 5f, agent.areaMask))
                    {
                        agent.Warp(nh.position);
                        serverPosition = nh.position;
                    }
                    shipLastMovedAt = now;
                    MoveTo(shipTarget);
                    moveTowardsDestination = true;
                    return;
                }
                // He gives up after 45 s in total, or after 4 s stopped once the three nudges are
                // spent.
                if (now - shipStartedAt > 45f || now - shipLastMovedAt > 4f)
                {
                    arrivedShip = true;
                    StandStill();
                    Plugin.Log.LogInfo($"{Def.Id}: could not reach the ship; staying at {transform.position}.");
                    return;
                }
                if (!onNav) return;
                // Arrival counts within 1.6 m of the target, or inside the ship room within 4 m of
                // it.
                if (Vector3.Distance(transform.position, shipTarget) < 1.6f ||
                    (ship.shipInnerRoomBounds != null && ship.shipInnerRoomBounds.bounds.Contains(transform.position) &&
                     Vector3.Distance(transform.position, shipTarget) < 4f))
                {
                    arrivedShip = true;
                    // isInsidePlayerShip makes Shout muffle its noise when the hangar doors are
                    // closed.
                    isInsidePlayerShip = true;
                    StandStill();
                    SetState(InShip, force: true);
                    Plugin.Log.LogInfo($"{Def.Id}: reached the ship.");
                    return;
                }
                MoveTo(shipTarget);
                moveTowardsDestination = true;
            }
        }

        void Shout(float intervalScale)
        {
            float now = Time.time;
            var clip = Def.Voice.PickPanic();
            if (clip == null) { nextShoutAt = now + 5f; return; }
            nextShoutAt = now + clip.Seconds + UnityEngine.Random.Range(Plugin.ShoutPauseMin.Value, Mathf.Max(Plugin.ShoutPauseMin.Value, Plugin.ShoutPauseMax.Value)) * intervalScale;
            StartCoroutine(Net.SendVoice(NetworkObjectId, float.NaN, 1f, clip));
            // The noise (25 m range, 0.9 loudness) is only made outside, so panic shouts can draw
            // outdoor monsters.
            if (isOutside && RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(transform.position, 25f, 0.9f, 0, isInsidePlayerShip && StartOfRound.Instance.hangarDoorsClosed, 7531);
        }

        // ---------------------------------------------------------- Displacement (all machines) --------------------

        internal void ApplyTeleport(Vector3 pos, bool outside)
        {
            if (isEnemyDead) return;
            // The target is snapped to the navmesh within 5 m when a RoundManager exists.
            var snapped = RoundManager.Instance != null ? RoundManager.Instance.GetNavMeshPosition(pos, default(NavMeshHit), 5f, -1) : pos;
            // The owner disables the agent before moving the transform so the agent does not pull
            // him back, then re-enables it and warps if it did not land on the navmesh.
            if (IsOwner && agent != null)
            {
                agent.enabled = false;
                transform.position = snapped;
                agent.enabled = true;
                if (!agent.isOnNavMesh) agent.Warp(snapped);
                agent.ResetPath();
            }
            else
                transform.position = snapped;

            serverPosition = snapped;
            lastPos = snapped;
            SetEnemyOutside(outside);

            // The first time he gets outside, the grace window starts again from zero.
            if (outside && !everOutside)
            {
                everOutside = true;
                graceUntil = Time.time + Mathf.Max(0f, Plugin.GraceSeconds.Value);
            }

            var door = RoundManager.FindMainEntranceScript(outside);
            if (door != null && door.entrancePointAudio != null && door.doorAudios != null && door.doorAudios.Length > 0)
                door.entrancePointAudio.PlayOneShot(door.doorAudios[0]);

            // A new area means a new walk: the ship target is chosen again and the door timer
            // restarts.
            if (IsServer)
            {
                shipTargetSet = false;
                doorStartedAt = Time.time;
            }
        }

        // ---------------------------------------------------------- Damage rules ----------------------------------

        /// <summary>Monster hits only count outside, past the grace window, and with a player close by or in sight.</summary>
        internal bool MonsterDamageAllowed(out string why)
        {
            if (!isOutside) { why = "inside"; return false; }
            if (Time.time < graceUntil) { why = "grace"; return false; }
            Vector3 me = eye != null ? eye.position : transform.position + Vector3.up;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                Vector3 v = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.5f;
                float d = Vector3.Distance(v, me);
                // Within WitnessCloseRange a player counts even through walls. Farther out, up to
                // WitnessRange, a clear line of sight is needed.
                if (d <= Plugin.WitnessCloseRange.Value) { why = "close witness"; return true; }
                if (d <= Plugin.WitnessRange.Value && !Physics.Linecast(v, me, mask, QueryTriggerInteraction.Ignore)) { why = "witness in sight"; return true; }
            }
            why = "no witness";
            return false;
        }

        // ---------------------------------------------------------- Hits / death ----------------------------------

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (isEnemyDead) return;
            // Hits from a player always count. Only hits without a player are filtered.
            if (playerWhoHit == null && !MonsterDamageAllowed(out string why))
            {
                // Hits not from a player only pass under the rules of MonsterDamageAllowed.
                if (Plugin.DebugLog.Value && IsServer) Plugin.Log.LogInfo($"[Debug] {Def?.Id}: monster hit ignored ({why}).");
                return;
            }
            enemyHP -= force;
            // The crouch pose runs on every machine that gets the hit.
            hitCrouchUntil = Time.time + 1.5f;
            if (IsServer)
            {
                // Unless panicking or running in fear, the dweller stops for a moment; if the hit does not kill,
                // he lets out a pain line.
                if (!panicking && currentBehaviourStateIndex != FearRun)
                { hitPauseUntil = Time.time + 1.5f; StandStill(); }
                if (enemyHP > 0 && Time.time >= nextHurtShoutAt)
                {
                    // The 0.3 s gap stops a burst of hits from stacking pain lines.
                    nextHurtShoutAt = Time.time + 0.3f;
                    var hurt = Def?.Voice.PickHurt();
                    if (hurt != null) StartCoroutine(Net.SendVoice(NetworkObjectId, float.NaN, 1f, hurt));
                }
            }
            // Only the owner kills. finally clears SelfKilling even if the kill throws.
            if (enemyHP <= 0 && IsOwner)
            {
                SelfKilling = true;
                try { KillEnemyOnOwnerClient(); }
                finally { SelfKilling = false; }
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            // If base.KillEnemy did not mark him dead, the dweller keeps his state and says
            // nothing.
            if (!isEnemyDead) return;
            if (voice != null) voice.Stop();
            panicking = false;
            inFear = false;
            Plugin.Log.LogInfo($"{Def?.Id}: died at {transform.position}.");
            // Death scream if the feature is on and a "grito" line exists.
            if (IsServer && Def != null && Def.J.features.deathScream)
            {
                var clip = Def.Voice.Pick("grito");
                if (clip != null) StartCoroutine(Net.SendVoice(NetworkObjectId, float.NaN, 1f, clip));
            }
        }

        public override void OnCollideWithPlayer(Collider other) { }   // does not hurt players

        // ---------------------------------------------------------- Voice (local playback) ------------------------

        internal void PlayVoice(float yaw, float volume, int rate, byte[] pcm)
        {
            if (voice == null) return;
            int n = pcm.Length / 2;
            var data = new float[n];
            // Each sample is two bytes, low byte first, read as a signed 16-bit value and scaled
            // into [-1, 1). For example, bytes 0x00 0x80 give -32768, which becomes -1.0, and 0xFF
            // 0x7F give 32767, about 0.99997. An odd trailing byte is dropped because n = Length /
            // 2.
            for (int i = 0; i < n; i++) data[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f;
            var clip = AudioClip.Create("PaperPalLine", n, 1, rate, false);
            clip.SetData(data, 0);
            // Only one decoded clip is kept. The previous one is stopped and destroyed so repeated
            // lines do not accumulate clips.
            if (voice.clip != null)
            {
                voice.Stop();
                UnityEngine.Object.Destroy(voice.clip);
            }
            voice.clip = clip;
            // A volume of zero or below is taken as full volume. The result is the config volume
            // times this, capped at 1.
            voice.volume = Mathf.Clamp01(Plugin.Volume.Value * Mathf.Clamp01(volume <= 0f ? 1f : volume));
            voice.Play();
            if (float.IsNaN(yaw)) return;   // panic/fear shout: no facing change
            talkYaw = yaw;
            // He keeps facing the listener for the clip length plus 0.5 s.
            talkFaceUntil = Time.time + clip.length + 0.5f;
        }

        // ---------------------------------------------------------- Sprite (every machine) -------------------------

        readonly float[] rmsBuf = new float[256];
        float speed, stepTimer, mouthCloseAt;
        int step;
        bool walking, mouthOpen;
        Material shown;
        float talkFaceUntil, talkYaw;
        float sourcesRefreshAt;
        float hitCrouchUntil;

        // Fallback while the local player's eye height has not been measured yet
        const float DefaultPlayerEye = 2.35f;
        static float playerEyeHeight;   // measured on this machine, smoothed over time

        void LateUpdate()
        {
            var def = Def;
            if (board == null || rend == null || def == null) return;

            // Parent scale is 1: these are the dweller's real meters over the floor
            float h = SpriteHeight(def);
            // Height = player eye height / EyeLevel * HeightScale, clamped to 0.02–8. For example,
            // 2.35 / 1.0 * 0.8 = 1.88. An EyeLevel of zero gives infinity, which the clamp caps at
            // 8. Scale is uniform so the picture keeps its proportions.
            if (!Mathf.Approximately(board.localScale.y, h)) board.localScale = new Vector3(h, h, h);

            EnsureVisible();
            RideShip();

            // A dead dweller lies flat and skips the walk, mouth and facing logic.
            if (isEnemyDead) { LieDown(def, h); return; }

            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            int state = currentBehaviourStateIndex;
            Vector3 pos = transform.position;
            Vector3 vel = pos - lastPos;
            vel.y = 0f;
            lastPos = pos;
            float moveSpeed = vel.magnitude / dt;
            // At more than 20 m/s a single-frame jump is treated as a teleport (door or nudge
            // warp). It then drives neither the walk cycle nor the facing.
            if (moveSpeed > 20f) moveSpeed = 0f;          // teleport, not walking
            // Exponential smoothing that does not depend on frame rate. At 60 fps each frame moves
            // about 1 - e^(-10/60) ≈ 15% of the way toward the measured speed.
            speed = Mathf.Lerp(speed, moveSpeed, 1f - Mathf.Exp(-10f * dt));

            // Spins toward the goal and keeps spinning while it moves (it takes a while to look down the path)
            Vector3 wish = facing;
            // In FearHold, HoldFacing turns the transform toward the threat, so the sprite follows
            // transform.forward rather than the path.
            if (state == FearHold && speed < 0.4f) wish = Flat(transform.forward, facing);        // stands firm facing the threat
            else if (Time.time < talkFaceUntil) wish = Quaternion.Euler(0f, talkYaw, 0f) * Vector3.forward;
            else if (moveSpeed > 0.3f) wish = vel.normalized;
            // Turns at up to 8 rad/s, so a half turn (π) takes about 0.39 s.
            facing = Vector3.RotateTowards(facing, wish, 8f * dt, 0f);

            // Walk cycle (two frames, both directions): reset phase as soon as it starts moving again
            bool moving = speed > 0.3f;
            if (moving)
            {
                if (!walking) { step = 0; stepTimer = 0f; }
                // The step rate follows speed relative to WalkSpeed, clamped to 0.4x–2.5x. Running
                // flips frames faster and creeping never stalls the cycle entirely.
                stepTimer += dt * Mathf.Clamp(speed / Mathf.Max(0.5f, def.WalkSpeed), 0.4f, 2.5f);
                float stepTime = Mathf.Clamp(Plugin.StepTime.Value, 0.05f, 2f);
                // Subtracting instead of zeroing keeps the leftover time, so the cadence stays
                // even at low frame rates. step only alternates between 0 and 1.
                if (stepTimer >= stepTime) { stepTimer -= stepTime; step ^= 1; }
            }
            walking = moving;

            var s = def.Sprites;
            Pose pose;
            if (walking)
            {
                if (state == FearSneak)
                    pose = s.HasSneak ? (step == 0 ? Pose.Sneak1 : Pose.Sneak2) : s.HasCrouch ? Pose.Crouch : step == 0 ? Pose.Walk1 : Pose.Walk2;
                else if ((state == Panic || state == FearRun) && s.HasRun)
                    pose = step == 0 ? Pose.Run1 : Pose.Run2;
                else
                    pose = step == 0 ? Pose.Walk1 : Pose.Walk2;
            }
            else
                pose = (Time.time < hitCrouchUntil || state == FearHold || state == FearSneak || state == IdleCrouch) && s.HasCrouch
                    ? Pose.Crouch : Pose.Idle;

            // Mouth = level of whatever is playing
            if (Time.time > sourcesRefreshAt)
            {
                // Sources are rescanned every 2 s so that audio sources added to the children
                // later also move the mouth.
                allSources = GetComponentsInChildren<AudioSource>(true);
                sourcesRefreshAt = Time.time + 2f;
            }
            float level = 0f;
            foreach (var a in allSources)
            {
                if (a == null || !a.isPlaying || a.mute) continue;
                a.GetOutputData(rmsBuf, 0);
                float rms = 0f;
                for (int i = 0; i < rmsBuf.Length; i++) rms += rmsBuf[i] * rmsBuf[i];
                // The level is divided by the source volume (floored at 0.05), so the mouth
                // follows the loudness of the clip rather than the listener's volume setting. For
                // example, an RMS of 0.02 at volume 0.5 counts as 0.04.
                level = Mathf.Max(level, Mathf.Sqrt(rms / rmsBuf.Length) / Mathf.Max(0.05f, a.volume));
            }
            // The mouth stays open 0.08 s after the last loud reading, so short dips between
            // syllables do not make it flicker.
            if (level > Plugin.MouthThreshold.Value) { mouthOpen = true; mouthCloseAt = Time.time + 0.08f; }
            else if (Time.time > mouthCloseAt) mouthOpen = false;

            // Angle between the facing and the camera -> frame (0 front, 1 back, 2 left, 3 right) and its sprite
            var cam = StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null
                ? StartOfRound.Instance.activeCamera : Camera.main;
            if (cam == null) return;
            // If the camera is straight overhead, the flat offset is zero and the fallback -facing
            // applies. The angle is then 180°, which always picks the back frame.
            Vector3 toCam = Flat(cam.transform.position - pos, -facing);
            float angle = Vector3.SignedAngle(facing, toCam, Vector3.up);
            // |angle| up to 45° picks frame 0 and 135° or more picks frame 1. Otherwise positive
            // angles pick 3 and negative angles pick 2. For example, a camera exactly 90° on the
            // positive side gives frame 3. The board is then turned to look along -toCam, so it
            // stays upright and faces the viewer on the flat plane.
            int dir = Mathf.Abs(angle) <= 45f ? 0 : Mathf.Abs(angle) >= 135f ? 1 : angle > 0f ? 3 : 2;

            // Frames face the camera
            board.rotation = Quaternion.LookRotation(-toCam, Vector3.up);

            Show(s.Get(dir, pose, mouthOpen ? 1 : 0));
        }

        /// <summary>Once in the ship, the dweller follows the ship's elevator transform.</summary>
        void RideShip()
        {
            var elevator = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            // Riding starts once he is InShip and continues even after the state changes.
            if (elevator == null || (currentBehaviourStateIndex != InShip && !riding)) return;
            if (!riding)
            {
                riding = true;
                rideOffset = elevator.InverseTransformPoint(transform.position);
                // updatePosition is switched off so the agent does not fight the position written
                // from the elevator each frame.
                if (agent != null) agent.updatePosition = false;
            }
            Vector3 p = elevator.TransformPoint(rideOffset);
            transform.position = p;
            serverPosition = p;
            lastPos = p;
            // Keep the nav agent in step with the ride
            if (agent != null && agent.enabled && agent.isOnNavMesh) agent.nextPosition = p;
        }

        /// <summary>Keeps the sprite on layer 19 with its object and renderer enabled, and reports the first few
        /// times it had been hidden.</summary>
        void EnsureVisible()
        {
            bool forced = false;
            int layer = board.gameObject.layer;
            if (layer != 19)
            {
                board.gameObject.layer = 19;
                forced = true;
            }
            if (!rend.enabled)
            {
                rend.enabled = true;
                forced = true;
            }
            if (!board.gameObject.activeSelf)
            {
                board.gameObject.SetActive(true);
                forced = true;
            }
            // Only the first 5 occurrences are logged.
            if (forced && hiddenReports < 5)
            {
                hiddenReports++;
                Plugin.Log.LogInfo($"{Def?.Id}: sprite had been hidden (layer {layer}, outside={isOutside}, " +
                    $"you inside={GameNetworkManager.Instance?.localPlayerController?.isInsideFactory}); shown again.");
            }
        }

        void Show(Material m)
        {
            // Skips null and unchanged materials, so the renderer is only touched when the frame
            // changes.
            if (m == null || m == shown) return;
            rend.sharedMaterial = m;
            shown = m;
        }

        void LieDown(NpcDefinition def, float h)
        {
            // Lays the sprite flat along the facing, slightly above the floor, showing the back idle frame
            var flatDir = Flat(facing, Vector3.forward);
            // The 90° tilt about X lays the board flat along the facing.
            board.rotation = Quaternion.LookRotation(flatDir, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            // The height offset is clamped to 0–1 m. Shifting back by half the height puts the
            // middle of the picture over the body position.
            board.position = transform.position + Vector3.up * Mathf.Clamp(Plugin.LieOffset.Value, 0f, 1f) - flatDir * (h * 0.5f);
            Show(def.Sprites.Get(1, Pose.Idle, 0));
        }

        // ---------------------------------------------------------- Size ------------------------------------------

        static float SpriteHeight(NpcDefinition def)
            => Mathf.Clamp((Plugin.MatchPlayerEyes.Value ? MeasurePlayerEye() : DefaultPlayerEye) / def.EyeLevel * def.HeightScale, 0.02f, 8f);

        /// <summary>Eye height of the player running THIS machine. Sampled only while he stands still on the
        /// ground, alive, upright and outside the ship room.</summary>
        static float MeasurePlayerEye()
        {
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && local.gameplayCamera != null && !local.isPlayerDead && !local.isCrouching &&
                !local.isClimbingLadder && !local.inSpecialInteractAnimation && local.thisController != null &&
                local.thisController.isGrounded && local.thisController.velocity.sqrMagnitude < 0.01f && !local.isInHangarShipRoom)
            {
                float eye = local.gameplayCamera.transform.position.y - local.transform.position.y;
                // Readings outside 0.8–5 m are discarded as implausible, for example mid-teleport
                // or while being carried.
                if (eye > 0.8f && eye < 5f)
                {
                    // The first valid sample is taken as is. After that each sample moves the
                    // estimate only 2%, so a jump or a crouch transition barely shifts the size.
                    playerEyeHeight = playerEyeHeight <= 0f ? eye : Mathf.Lerp(playerEyeHeight, eye, 0.02f);
                    // The log is written only when the smoothed value drifts more than 0.02 from
                    // the last logged value, not on every frame.
                    if (Mathf.Abs(playerEyeHeight - loggedEye) > 0.02f)
                    {
                        loggedEye = playerEyeHeight;
                        Plugin.Log.LogInfo($"Player eye height {playerEyeHeight:0.00}.");
                    }
                }
            }
            return playerEyeHeight > 0f ? playerEyeHeight : DefaultPlayerEye;
        }
        static float loggedEye;

        static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            v.y = 0f;
            // A zero horizontal vector falls back to the flattened fallback. If that is vertical
            // too, world forward is used.
            if (v.sqrMagnitude < 1e-6f) { fallback.y = 0f; return fallback.sqrMagnitude < 1e-6f ? Vector3.forward : fallback.normalized; }
            return v.normalized;
        }

        public override void OnDestroy()
        {
            // The clip made in PlayVoice is destroyed here, since it is not freed with the object.
            if (voice != null && voice.clip != null) UnityEngine.Object.Destroy(voice.clip);
            base.OnDestroy();
        }
    }
}
