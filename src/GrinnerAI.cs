/*
 * The Grinner's behaviour runs as a state machine on the owner. DoAIInterval dispatches on
 * currentBehaviourStateIndex into Wander, Roar, Hunt, Charge, Slam, Devour or Stunned, and each
 * state moves to the next through Enter, which stamps stateStart for the InState phase timers. At
 * Start the server copies config values into NetworkVariables so each client can work out sight
 * fear, shakes, ram damage and slam damage for its own local player. The owner's devour fields
 * (devourVictim, devourPhase, rescueHits) drive ClientRpcs that set inMouth on every client, and
 * the held victim is posed through HoldPose. LateUpdate turns the head and neck toward the
 * replicated LookTargetId after animation.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using TrueTerrorInside.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace TrueTerrorInside
{
    /// <summary>
    /// The Grinner: a quadruped that hunts the players inside the facility. Behaviour:
    ///
    ///   Wander   - It roams slowly and investigates loud noises nearby; a visible player within sight range, or a
    ///              player hitting it, makes it roar and switch to hunting.
    ///   Hunt     - It runs after a target player. Without sight it keeps going to the player's last known
    ///              position, switches to another visible player, and gives up on a lost player after a delay.
    ///   Charge   - At charge range with a clear line it rams. Anyone it hits takes heavy damage; running into a
    ///              wall stuns it for a few seconds.
    ///   Slam     - A player within slam range makes it rear up and come down; everyone in the slam radius is hurt.
    ///   Devour   - A player its face touches, or one standing still near it, is bitten, held in its mouth and
    ///              swallowed a few seconds later, unless it is hit often enough to drop them.
    /// </summary>
    public class GrinnerAI : TTIMonsterAI
    {
        /// <summary>
        /// C returns the Grinner section of the plugin config, and every tuning value below is read
        /// through it; the Cfg override hands the same object to the base class.
        /// </summary>
        private GrinnerConfig C => Plugin.Cfg.Grinner;
        protected override CreatureConfig Cfg => C;
        protected override string LogTag => "Grinner";

        /// <summary>
        /// These values are cast to int and stored in currentBehaviourStateIndex. DoAIInterval,
        /// Voice, DamageMultiplier and the RPC checks compare against those ints, so reordering the
        /// members changes every stored index.
        /// </summary>
        public enum State
        {
            Wander,
            Hunt,
            Charge,
            Slam,
            Devour,
            Stunned,
            Roar,
        }
        // ------------------------------------------------------------------
        private float stateStart;
        /// <summary>
        /// A Time.time deadline: while the current time is before it, DoWander walks to
        /// investigatePos, and arriving there sets it back to 0.
        /// </summary>
        private float investigateUntil;
        /// <summary>
        /// Starts far in the past, so until a sighting sets it, Time.time - lastSeenTime already
        /// exceeds any LoseTargetSeconds under 100 s.
        /// </summary>
        private float lastSeenTime = -100f;

        // The gait-sound a stride uses, by how hard it's moving.
        protected override string StepSlot(float speed) => speed > 5f ? "run" : "step";

        // Its stride length scales with its size; running strides are longer.
        protected override float StrideLength(float speed) => (speed > 5f ? 2.0f : 1.2f) * modelScale;

        protected override int StepVolley => 3;

        protected override float WallClearance => 1.2f;

        /// <summary>
        /// Hard time cap for a charge: DoCharge ends the charge at this time even if chargeEndPos
        /// was never reached.
        /// </summary>
        private float chargeEnd;
        /// <summary>
        /// The cooldowns are absolute Time.time values, and an ability is ready once Time.time
        /// &gt;= the value; they start at 0, so every ability is ready at spawn.
        /// </summary>
        private float chargeCooldownUntil;
        private float slamCooldownUntil;
        private float devourCooldownUntil;
        /// <summary>
        /// Time at which DoStunned lets it recover.
        /// </summary>
        private float stunEnd;
        /// <summary>
        /// Its usual turn speed: the 300 default is replaced in Start by the agent's own
        /// angularSpeed and restored after a charge changes the turning.
        /// </summary>
        private float normalAngular = 300f;

        /// <summary>
        /// Where Hunt runs to while the target is out of sight; it is refreshed on every tick the
        /// target is seen.
        /// </summary>
        private Vector3 lastSeenPos;
        private Vector3 investigatePos;
        /// <summary>
        /// Where the current charge aims: past the target, clipped to the navmesh edge.
        /// </summary>
        private Vector3 chargeEndPos;
        /// <summary>
        /// 0 = rearing up, 1 = slam animation triggered, 2 = impact applied.
        /// </summary>
        private int slamPhase;

        // Devour
        private int devourPhase;
        /// <summary>
        /// Owner-side victim of the current devour; it is cleared when the state exits and in
        /// KillEnemy.
        /// </summary>
        private PlayerControllerB devourVictim;
        /// <summary>
        /// Counted by OnDamaged only while devourPhase is 1 (the victim is held), and compared
        /// against RescueHits in DoDevour.
        /// </summary>
        private int rescueHits;
        /// <summary>
        /// Created lazily by MouthGrip on each machine the first time it is needed.
        /// </summary>
        private Transform mouthGrip;
        /// <summary>
        /// Per-client record of who is held in the mouth; it drives chewing sounds and decides
        /// whose screen is faded.
        /// </summary>
        private PlayerControllerB inMouth;
        /// <summary>
        /// Seconds until the next chew sound while someone is in the mouth.
        /// </summary>
        private float chewTimer;

        // The target's client id, replicated so each client can swivel the head toward the right player.
        // -1 = nothing to look at.
        public NetworkVariable<int> LookTargetId = new(-1, NetworkVariableReadPermission.Everyone);

        // ---------------------------------------------------------------------
        // Start
        // ---------------------------------------------------------------------
        float timeSinceHitLocal = 10f;
        /// <summary>
        /// Keyed by player client id: the position each nearby player was anchored at, and the time
        /// they were last seen moving more than 0.35 m from it. Entries are pruned when players
        /// leave DevourRange.
        /// </summary>
        private readonly Dictionary<int, (Vector3 pos, float since)> still = new();
        private Transform headBone, neckBone, jawBone;      // skeleton bones (see Start)
        float swivel, swivelVel;                            // eased yaw offset onto the neck / head
        /// <summary>
        /// Cooldown between neck creak sounds, reset to 2.5 s after each creak.
        /// </summary>
        float neckCreakTimer;
        // Fear on sight is checked a few times a second, not every frame.
        float sightCheckTimer;
        /// <summary>
        /// Time before which the local player cannot be frightened again by seeing it.
        /// </summary>
        float nextSightFear;

        /// <summary>
        /// While a victim is held, a hit only counts toward the rescue and returns early, so the
        /// hit cannot retarget it. While wandering, a hit from a living, non-spared player makes
        /// that player the target and starts a roar. In every other state this override does
        /// nothing.
        /// </summary>
        protected override void OnDamaged(int dmg, PlayerControllerB by)
        {
            if (currentBehaviourStateIndex == (int)State.Devour && devourPhase == 1)
            {
                rescueHits++;
                Log($"RESCUE hit {rescueHits}/{C.RescueHits.Value:0} by {Who(by)}");
                return;
            }
            if (currentBehaviourStateIndex == (int)State.Wander && by != null && !by.isPlayerDead && !Spared(by))
            {
                SetTarget(by, "hit me");
                lastSeenTime = Time.time;
                lastSeenPos = by.transform.position;
                StartRoar();
            }
        }
        /// <summary>
        /// The first idle vocalisation waits 3 s after spawn.
        /// </summary>
        float gruntTimer = 3f;

        /// <summary>
        /// Phase times in seconds of InState during Devour: the bite lands at 0.3 and the swallow
        /// at 4.7, and DoDevour exits at 6. Setting stateStart to Time.time - SwallowAt therefore
        /// leaves exactly 1.3 s until the exit.
        /// </summary>
        const float BiteAt = 0.3f;
        const float SwallowAt = 4.7f;
        /// <summary>
        /// Runs on every machine: the bones and the normal turn speed are needed by all clients for
        /// presentation, while the config copies and the initial state are server-only.
        /// </summary>
        public override void Start()
        {
            base.Start();

            // Head + Neck take a swivel to follow the player (LateUpdate); the Jaw places the mouth grip.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                // The search includes inactive children; if several transforms share a name, the
                // last one visited wins.
                if (t.name == "Head") headBone = t;
                else if (t.name == "Neck") neckBone = t;
                else if (t.name == "Jaw") jawBone = t;
            }
            // normalAngular keeps its 300 default only when there is no agent.
            if (agent != null) normalAngular = agent.angularSpeed;

            // Only the server writes these NetworkVariables; clients read them later in Update,
            // OnStep, SlamClientRpc and OnCollideWithPlayer.
            if (IsServer)
            {
                // Mirror config into synced vars so clients can do their own presentation (shakes, sight fear)
                SyncFearOnSight.Value = C.FearOnSight.Value;
                SyncFearSightCooldown.Value = C.FearOnSightCooldown.Value;
                SyncShakeRange.Value = C.CameraShakeRange.Value;
                SyncDevourSeconds.Value = C.DevourSeconds.Value;
                SyncChargeDamage.Value = C.ChargeDamage.Value;

                // stateStart is still 0 here, so the first Wander is not timed.
                SwitchToBehaviourStateOnLocalClient((int)State.Wander);
                LoopClientRpc("breath_loop", true);
                Log($"Ready: wandering. Head bone {(headBone != null ? "found" : "MISSING")}, neck bone {(neckBone != null ? "found" : "MISSING")}");
            }
        }
        /// <summary>
        /// Cooldowns are shown as seconds remaining, clamped at 0 once the ability is ready.
        /// </summary>
        protected override string HeartbeatExtra() =>
            $"look={LookTargetId.Value} cdCharge={Mathf.Max(0f, chargeCooldownUntil - Time.time):0} cdSlam={Mathf.Max(0f, slamCooldownUntil - Time.time):0} cdDevour={Mathf.Max(0f, devourCooldownUntil - Time.time):0} stillWatch={still.Count} swivel={swivel:0}";

        // Hits taken while it is devouring or roaring use the mouth damage multiplier.
        protected override float DamageMultiplier()
        {
            // Devour and Roar get the mouth multiplier; every other state uses 1.
            int s = currentBehaviourStateIndex;
            return (s == (int)State.Devour || s == (int)State.Roar) ? C.MouthDamageMultiplier.Value : 1f;
        }
        // ---------------------------------------------------------------------
        void Enter(State s, string why)
        {
            // stateStart is stamped before SetState so that InState restarts at 0 for the roar,
            // slam and devour timelines.
            stateStart = Time.time;
            SetState((int)s, why);
        }
        float InState => Time.time - stateStart;

        /// <summary>
        /// Writes the replicated value only when it changes; -1 means no target, and LateUpdate
        /// then eases the head back to centre.
        /// </summary>
        void Look(PlayerControllerB p)
        {
            int id = p != null ? (int)p.playerClientId : -1;
            if (LookTargetId.Value != id) LookTargetId.Value = id;
        }
        // ---------------------------------------------------------------------
        // AI tick
        // ---------------------------------------------------------------------
        public override void DoAIInterval()
        {
            // The base tick always runs; the state logic below runs only on the owner while it is
            // alive and at least one player is alive.
            base.DoAIInterval();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead || !IsOwner) return;

            switch ((State)currentBehaviourStateIndex)
            {
                case State.Wander: DoWander(); break;
                case State.Roar: DoRoar(); break;
                case State.Hunt: DoHunt(); break;
                case State.Charge: DoCharge(); break;
                case State.Slam: DoSlam(); break;
                case State.Devour: DoDevour(); break;
                case State.Stunned: DoStunned(); break;
            }
        }

        /// <summary>
        /// Returns the nearest inside player within range that CanSee accepts with a 160 value, or
        /// null if there is none. A player counts only if they are both closer than the best so far
        /// and visible.
        /// </summary>
        PlayerControllerB ClosestVisible(float range)
        {
            PlayerControllerB best = null;
            float bestD = float.MaxValue;
            foreach (PlayerControllerB p in InsidePlayers())
            {
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < bestD && d <= range && CanSee(p, range, 160f)) { bestD = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Priority is fixed: a visible player beats a noise, and a noise beats roaming.
        /// </summary>
        void DoWander()
        {
            // Hunt and Charge raise the door speed, so wandering resets it to the enemy type's
            // value, or 1 if no type is set.
            openDoorSpeedMultiplier = enemyType != null ? enemyType.doorSpeedMultiplier : 1f;
            agent.angularSpeed = normalAngular;

            // Someone came within sight range - roar and start hunting.
            PlayerControllerB near = ClosestVisible(C.SightRange.Value);
            if (near != null)
            {
                SetTarget(near, $"spotted at {Vector3.Distance(near.transform.position, transform.position):0.0} m");
                lastSeenTime = Time.time;
                lastSeenPos = near.transform.position;
                StartRoar();
                return;
            }

            // Or a noise nearby: it goes to investigate what it heard.
            if (Time.time < investigateUntil)
            {
                // Investigating moves at 1.4 times walk speed, and getting within 2 m of the spot
                // ends it, so the next tick falls through to roaming.
                StopRoam();
                agent.speed = C.WalkSpeed.Value * 1.4f;
                SetDestinationToPosition(investigatePos);
                if (Vector3.Distance(transform.position, investigatePos) < 2f) investigateUntil = 0f;
                return;
            }

            Look(null);
            Roam(C.WalkSpeed.Value, false);
        }

        // ---------------------------------------------------------------------
        // Hearing
        // ---------------------------------------------------------------------
        // While wandering, a loud enough noise within 25 m inside the facility is investigated for up to 10 s.
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            // A noise counts only on the owner, only while alive and wandering, and only if its
            // loudness is at least 0.35, it is within 25 m and it is inside the facility. A newer
            // qualifying noise replaces the spot and restarts the 10 s window.
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            if (!IsOwner || isEnemyDead || currentBehaviourStateIndex != (int)State.Wander) return;
            float d = Vector3.Distance(noisePosition, transform.position);
            if (noiseLoudness < 0.35f || d > 25f || !TTIPresence.InsidePos(noisePosition)) return;
            investigatePos = noisePosition;
            investigateUntil = Time.time + 10f;
            Log($"HEARD noise {noiseLoudness:0.00} at {d:0.0} m, investigating {V(noisePosition)}");
        }
        // ---------------------------------------------------------------------
        // Roar
        // ---------------------------------------------------------------------
        void StartRoar()
        {
            // Stops all movement and fixes the look on the target before entering Roar; DoRoar
            // keeps it still for 1.5 s and then switches to Hunt.
            StopRoam();
            movingTowardsTargetPlayer = false;
            agent.speed = 0f;
            Look(targetPlayer);
            Enter(State.Roar, "spotted a player");
            TriggerClientRpc("roar");
            VoiceClientRpc("roar");
            FearClientRpc(C.FearOnRoar.Value, 35f, false);
            Log("ROAR");
        }

        /// <summary>
        /// On each AI tick during the roar it turns a quarter of the remaining way toward the
        /// target, flattened to yaw.
        /// </summary>
        void DoRoar()
        {
            agent.speed = 0f;
            if (targetPlayer != null) FaceFlat(targetPlayer.transform.position, 0.25f);
            if (InState >= 1.5f) Enter(State.Hunt, "roar done");
        }

        // ---------------------------------------------------------------------
        // Hunt
        // ---------------------------------------------------------------------
        void DoHunt()
        {
            // Each tick re-applies the hunting door speed and the normal turn speed, since a
            // charge changes the turning.
            openDoorSpeedMultiplier = C.DoorSpeedMultiplier.Value;
            agent.angularSpeed = normalAngular;

            PlayerControllerB t = targetPlayer;
            // An invalid target (missing, dead, not controlled, outside the facility or spared) is
            // swapped for the nearest visible player; if there is none, it stops looking and goes
            // back to Wander.
            if (t == null || t.isPlayerDead || !t.isPlayerControlled || !t.isInsideFactory || Spared(t))
            {
                PlayerControllerB alt = ClosestVisible(C.SightRange.Value);
                if (alt != null) { SetTarget(alt, "previous target gone"); t = alt; }
                else { SetTarget(null, "target gone"); Look(null); Enter(State.Wander, "nobody to hunt"); return; }
            }
            Look(t);

            float dist = Vector3.Distance(transform.position, t.transform.position);
            // The current target stays visible out to SightRange + 10 m, while a new player is
            // only spotted within SightRange, so a chase does not flicker at the edge of sight.
            bool los = CanSee(t, C.SightRange.Value + 10f, 160f);

            if (los) { lastSeenTime = Time.time; lastSeenPos = t.transform.position; }
            else
            {
                // switch targets if someone else is visible
                PlayerControllerB alt = ClosestVisible(C.SightRange.Value);
                // Switching target returns without moving this tick; the next tick refreshes
                // lastSeenTime from the new target's sight check.
                if (alt != null && alt != t) { SetTarget(alt, "lost sight of target, sees another"); return; }
                // nothing seen: give up after a while
                if (Time.time - lastSeenTime > C.LoseTargetSeconds.Value)
                {
                    SetTarget(null, "lost for too long"); Look(null); Enter(State.Wander, "lost the target"); return;
                }
            }

            // Devour takes precedence over charging / slamming: its face touching someone, or someone standing
            // still in range, gets bitten.
            PlayerControllerB touching = FaceTouching();
            // Checks run in priority order, face touch, then stillness, then slam, then charge,
            // and the first one that fires ends the tick.
            if (touching != null) { Log("FACE touched " + Who(touching)); StartDevour(touching, "its face touched them"); return; }

            PlayerControllerB held = CheckStillPlayers();
            if (held != null) { StartDevour(held, $"stood still {C.DevourStillSeconds.Value:0} s in range"); return; }

            // A player within slam range gets slammed.
            if (Time.time >= slamCooldownUntil)
            {
                // Any inside player can trigger the slam, not only the target. A wider 220 cone
                // value and 2 m of slack are allowed, and the first qualifying player in iteration
                // order is used.
                foreach (PlayerControllerB p in InsidePlayers())
                {
                    if (Vector3.Distance(p.transform.position, transform.position) <= C.SlamRange.Value && CanSee(p, C.SlamRange.Value + 2f, 220f))
                    { StartSlam(p); return; }
                }
            }

            // No one in melee: close the gap with a charge when the line is clear.
            if (los && Time.time >= chargeCooldownUntil && dist >= C.ChargeMinDistance.Value && dist <= C.ChargeMaxDistance.Value && ClearLine(t))
            { StartCharge(t, dist); return; }

            // run the target down - the last known position if it lost line of sight
            StopRoam();
            // Without sight it stops tracking the player and runs to lastSeenPos instead.
            agent.speed = C.RunSpeed.Value;
            if (los) SetMovingTowardsTargetPlayer(t);
            else { movingTowardsTargetPlayer = false; SetDestinationToPosition(lastSeenPos); }
        }

        // A player whose body (feet to head) is within touch range of its mouth.
        PlayerControllerB FaceTouching()
        {
            if (Time.time < devourCooldownUntil) return null;
            Vector3 mouth = MouthGrip().position;
            foreach (PlayerControllerB p in InsidePlayers())
            {
                if (p.inAnimationWithEnemy != null) continue;
                Vector3 feet = p.transform.position, head = feet + Vector3.up * 2.4f;
                float v = Vector3.Dot(mouth - feet, head - feet) / (head - feet).sqrMagnitude;        // height along the body
                if (Vector3.Distance(mouth, feet + (head - feet) * Mathf.Clamp01(v)) <= C.FaceTouchRange.Value) return p;
            }
            return null;
        }

        // A player who stays still within devour range long enough, and can be seen, gets bitten.
        PlayerControllerB CheckStillPlayers()
        {
            var seen = new HashSet<int>();
            PlayerControllerB bite = null;
            foreach (PlayerControllerB p in InsidePlayers())
            {
                int id = (int)p.playerClientId;
                if (Vector3.Distance(p.transform.position, transform.position) > C.DevourRange.Value) continue;
                seen.Add(id);
                if (!still.TryGetValue(id, out var rec) || Vector3.Distance(rec.pos, p.transform.position) > 0.35f)
                    still[id] = (p.transform.position, Time.time);
                else if (bite == null && Time.time - rec.since >= C.DevourStillSeconds.Value && Time.time >= devourCooldownUntil
                    && p.inAnimationWithEnemy == null && CanSee(p, C.DevourRange.Value + 2f, 220f))
                    bite = p;
            }
            // Keys are gathered first and removed after the loop, because the dictionary cannot be
            // changed while its keys are being enumerated. A player who leaves range starts from
            // zero when they come back.
            var gone = new List<int>();
            foreach (int id in still.Keys) if (!seen.Contains(id)) gone.Add(id);
            foreach (int id in gone) still.Remove(id);
            return bite;
        }

        /// <summary>
        /// Both checks must pass: a physics linecast between points 1.2 m up that ignores triggers,
        /// and a navmesh raycast, which reports a hit when a navmesh edge lies between the two
        /// points.
        /// </summary>
        bool ClearLine(PlayerControllerB t)
        {
            Vector3 from = transform.position + Vector3.up * 1.2f, at = t.transform.position + Vector3.up * 1.2f;
            if (Physics.Linecast(from, at, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
            // the navmesh must also run straight through to them
            return !NavMesh.Raycast(transform.position, t.transform.position, out _, NavMesh.AllAreas);
        }

        /// <summary>
        /// Rotates about yaw only, by fraction k of the remaining angle. Targets within 0.1 m are
        /// ignored, since LookRotation of a near-zero vector has no direction.
        /// </summary>
        void FaceFlat(Vector3 target, float k)
        {
            Vector3 d = target - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), k);
        }

        // ---------------------------------------------------------------------
        // Charge: heavy damage to whoever it touches on the way; wall = stun
        // ---------------------------------------------------------------------
        void StartCharge(PlayerControllerB t, float d)
        {
            Vector3 dir = (t.transform.position - transform.position); dir.y = 0f; dir.Normalize();
            Vector3 raw = transform.position + dir * (d + 8f);
            chargeEndPos = NavMesh.Raycast(transform.position, raw, out var hit, NavMesh.AllAreas) ? hit.position : raw;

            StopRoam();
            movingTowardsTargetPlayer = false;
            SetDestinationToPosition(chargeEndPos);
            agent.speed = C.ChargeSpeed.Value;
            agent.angularSpeed = C.ChargeTurnSpeed.Value;
            // Raised for the run-up; EndCharge sets the acceleration to 30.
            agent.acceleration = 40f;
            chargeEnd = Time.time + C.ChargeMaxSeconds.Value;
            openDoorSpeedMultiplier = C.DoorSpeedMultiplier.Value;
            Enter(State.Charge, $"charging {Who(t)} from {d:0.0} m");
            Log("CHARGE toward " + V(chargeEndPos));
        }

        /// <summary>
        /// Crash detection waits 0.35 s into the charge and needs more than 40% of charge speed
        /// (for example over 8 m/s at ChargeSpeed 20), so a slow start is not mistaken for hitting
        /// a wall. The ray is cast forward from 1.1 times scale height for 2.4 times scale.
        /// </summary>
        void DoCharge()
        {
            agent.speed = C.ChargeSpeed.Value;
            float speed = agent.velocity.magnitude;
            Vector3 mid = transform.position + Vector3.up * (1.1f * modelScale);
            if (InState > 0.35f && speed > C.ChargeSpeed.Value * 0.4f
                && Physics.Raycast(mid, transform.forward, out RaycastHit hit, 2.4f * modelScale,
                                   StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
            {
                Log($"CRASH into {hit.collider.name} at {speed:0.0} m/s -> stunned {C.StunSeconds.Value:0.0} s");
                SfxClientRpc("crash");                                          // wall impact
                ShakeClientRpc(transform.position, 8f, 20f);                    // camera shake around the crash
                agent.speed = 0f;
                agent.velocity = Vector3.zero;
                stunEnd = Time.time + C.StunSeconds.Value;
                BoolClientRpc("Stunned", true);
                VoiceClientRpc("stun");
                Enter(State.Stunned, "charged into a wall");
                return;
            }
            // The charge also ends normally on the time cap or within 1.5 m of its end point.
            if (Time.time >= chargeEnd || Vector3.Distance(transform.position, chargeEndPos) < 1.5f)
                EndCharge("charge finished");
        }

        /// <summary>
        /// The shared exit for a finished charge, a player hit and stun recovery: it restores
        /// turning, starts the charge cooldown and goes back to Hunt.
        /// </summary>
        void EndCharge(string why)
        {
            agent.angularSpeed = normalAngular;
            agent.acceleration = 30f;
            chargeCooldownUntil = Time.time + C.ChargeCooldown.Value;
            Enter(State.Hunt, why);
        }

        // Crashing into a player: extra hurt. (Collisions fire often while running; timeSinceHitLocal debounces)
        public override void OnCollideWithPlayer(Collider other)
        {
            // Works only during a charge and at most once a second on this client;
            // timeSinceHitLocal is advanced in Update.
            base.OnCollideWithPlayer(other);
            if (currentBehaviourStateIndex != (int)State.Charge || timeSinceHitLocal < 1.0f) return;
            PlayerControllerB p = MeetsStandardPlayerCollisionConditions(other);
            if (p == null || Spared(p)) return;
            timeSinceHitLocal = 0f;
            int dmg = Harmless.Value ? 0 : Mathf.RoundToInt(SyncChargeDamage.Value);
            // A player at full health is capped at 99 damage so a single ram cannot kill them.
            // Example: ChargeDamage 120 against 100 HP deals 99 and leaves 1.
            if (p.health >= 100) dmg = Mathf.Min(dmg, 99);
            Vector3 push = transform.forward * 22f + Vector3.up * 7f;
            if (dmg > 0) p.DamagePlayer(dmg, hasDamageSFX: true, callRPC: true, causeOfDeath: CauseOfDeath.Mauling, force: push);
            // The push is applied even when Harmless makes the damage 0.
            p.externalForceAutoFade += push;
            ReportIfKilled(p, CauseOfDeath.Mauling, spawnBody: true, bodyVelocity: push);
            Shake(ScreenShakeType.Big);
            // Reports to the server, which logs the hit, plays the impact sound and ends the
            // charge.
            ChargeHitServerRpc((int)p.playerClientId, dmg);
        }

        /// <summary>
        /// Any client may call this, since the colliding player's client detects the hit. The
        /// charge ends only if it is still charging, so a second report after the return to Hunt
        /// does not restart the cooldown.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void ChargeHitServerRpc(int playerId, int dmg)
        {
            PlayerControllerB p = PlayerById(playerId);
            Log($"CHARGE HIT {Who(p)} for {dmg} (HP now {(p != null ? p.health : -1)})");
            SfxClientRpc("impact");
            // Hitting a player ends the charge.
            if (currentBehaviourStateIndex == (int)State.Charge) EndCharge("hit a player");
        }

        // ---------------------------------------------------------------------
        // Stunned
        // ---------------------------------------------------------------------
        void DoStunned()
        {
            // Holds still until stunEnd, then clears the stun animation and goes through
            // EndCharge, so the charge cooldown starts at recovery.
            agent.speed = 0f;
            if (Time.time >= stunEnd)
            {
                BoolClientRpc("Stunned", false);
                EndCharge("recovered from stun");
            }
        }

        // ---------------------------------------------------------------------
        // Slam: rear up and come down on them
        // ---------------------------------------------------------------------
        void StartSlam(PlayerControllerB p)
        {
            // Only the phase is reset here; DoSlam faces targetPlayer, which may not be the player
            // who triggered the slam.
            StopRoam();
            movingTowardsTargetPlayer = false;
            agent.speed = 0f;
            slamPhase = 0;
            Enter(State.Slam, $"{Who(p)} within {C.SlamRange.Value:0} m");
            TriggerClientRpc("rearUp");
            Log("SLAM: rearing up");
        }

        /// <summary>
        /// Timeline in InState seconds: it rears up and faces the target until 0.9, triggers the
        /// slam at 0.9, applies the impact at 1.3 and returns to Hunt at 2.1. The checks run in
        /// sequence, so a late AI tick can advance through several phases in one call.
        /// </summary>
        void DoSlam()
        {
            agent.speed = 0f;
            if (targetPlayer != null && slamPhase == 0) FaceFlat(targetPlayer.transform.position, 0.2f);

            if (slamPhase == 0 && InState >= 0.9f)
            {
                slamPhase = 1;
                TriggerClientRpc("slam");
            }
            if (slamPhase == 1 && InState >= 1.3f)
            {
                slamPhase = 2;
                // The impact point sits 1.6 times scale ahead of its origin. The count is only
                // logged; each client decides its own damage in SlamClientRpc.
                Vector3 center = transform.TransformPoint(new Vector3(0f, 0f, 1.6f * modelScale));   // scales with the Grinner
                int hit = 0;
                foreach (PlayerControllerB p in InsidePlayers())
                    if (Vector3.Distance(p.transform.position, center) <= C.SlamRadius.Value) hit++;
                Log($"SLAM impact at {V(center)}: {hit} player(s) in {C.SlamRadius.Value:0} m");
                SlamClientRpc(center, C.SlamRadius.Value, Mathf.RoundToInt(C.SlamDamage.Value));
            }
            if (InState >= 2.1f)
            {
                slamCooldownUntil = Time.time + C.SlamCooldown.Value;
                Enter(State.Hunt, "slam done");
            }
        }

        // Each client judges the slam for its own local player: hurt and thrown inside the radius, shaken near it.
        [ClientRpc]
        public void SlamClientRpc(Vector3 center, float radius, int damage)
        {
            PlayOneShot(creatureSFX, Pick("slam"), 1f);

            PlayerControllerB l = GameNetworkManager.Instance.localPlayerController;
            if (l == null || l.isPlayerDead) return;
            float dist = Vector3.Distance(l.transform.position, center);
            if (!Affects(l) || Spared(l)) return;
            if (dist <= radius && !l.isInHangarShipRoom)
            {
                // As with the ram, full health caps the slam at 99 damage, and Harmless makes it
                // 0.
                int dmg = Harmless.Value ? 0 : (l.health >= 100 ? Mathf.Min(damage, 99) : damage);
                Vector3 fromEpi = l.transform.position - center; fromEpi.y = 0f;
                // Players are pushed outward from the centre; one standing within 0.1 m of it is
                // pushed along the Grinner's facing instead.
                Vector3 dir = fromEpi.sqrMagnitude > 0.01f ? fromEpi.normalized : transform.forward;
                Vector3 push = dir * 18f + Vector3.up * 9f;
                if (dmg > 0)
                    l.DamagePlayer(dmg, hasDamageSFX: true, callRPC: true, causeOfDeath: CauseOfDeath.Crushing, force: push);
                l.externalForceAutoFade += push;
                ReportIfKilled(l, CauseOfDeath.Crushing, spawnBody: true, bodyVelocity: push);
                Shake(ScreenShakeType.VeryStrong);
            }
            else if (dist <= radius + 10f) Shake(ScreenShakeType.Big);
        }

        /// <summary>
        /// Two tiers for the local player: a Big shake within bigRange, a Small shake within
        /// smallRange; the wall crash uses 8 and 20 m.
        /// </summary>
        [ClientRpc]
        public void ShakeClientRpc(Vector3 at, float bigRange, float smallRange)
        {
            PlayerControllerB l = GameNetworkManager.Instance.localPlayerController;
            if (l == null || l.isPlayerDead) return;
            float d = Vector3.Distance(l.transform.position, at);
            if (d <= bigRange) Shake(ScreenShakeType.Big);
            else if (d <= smallRange) Shake(ScreenShakeType.Small);
        }

        // ---------------------------------------------------------------------
        // Devour: the head attack on a close player
        // ---------------------------------------------------------------------
        // It turns to the victim, bites (they're held in its mouth and the local victim's screen goes black),
        // and a few seconds later swallows them. Enough hits while they're in its mouth make it drop them,
        // hurt, instead.
        // ---------------------------------------------------------------------

        public NetworkVariable<float> SyncFearOnSight = new(0.6f, NetworkVariableReadPermission.Everyone);
        /// <summary>
        /// Server-written copies of config values that every client reads: the sight fear cooldown,
        /// the footstep shake range and the ram damage applied on the colliding client.
        /// </summary>
        public NetworkVariable<float> SyncFearSightCooldown = new(30f, NetworkVariableReadPermission.Everyone);
        public NetworkVariable<float> SyncShakeRange = new(12f, NetworkVariableReadPermission.Everyone);
        public NetworkVariable<float> SyncChargeDamage = new(40f, NetworkVariableReadPermission.Everyone);
        /// <summary>
        /// When true, ram, slam and rescue damage become 0, and a swallow is replaced by spitting
        /// the victim out unhurt.
        /// </summary>
        public NetworkVariable<bool> Harmless = new(false, NetworkVariableReadPermission.Everyone);
        public NetworkVariable<float> SyncDevourSeconds = new(5f, NetworkVariableReadPermission.Everyone);
        /// <summary>
        /// Resets the devour bookkeeping and clears the stillness records, so stillness timers
        /// restart after the attack. It stops looking, since LateUpdate also stops the head swivel
        /// during Devour, and it tells every client to turn toward the victim and play the bite
        /// animation.
        /// </summary>
        void StartDevour(PlayerControllerB p, string why)
        {
            StopRoam();
            movingTowardsTargetPlayer = false;
            agent.speed = 0f;
            devourVictim = p;
            devourPhase = 0;
            rescueHits = 0;
            still.Clear();
            SetTarget(p, "eat");
            Look(null);
            Enter(State.Devour, Who(p) + ": " + why);
            Log($"EAT begins on {Who(p)} ({p.health} HP, {Vector3.Distance(p.transform.position, transform.position):0.0} m); {C.RescueHits.Value:0} hits before the swallow free them");
            DevourBeginClientRpc((int)p.playerClientId);
        }

        /// <summary>
        /// Phases: 0 = closing jaws, 1 = victim held, 2 = swallowed, 3 = ended without a kill. The
        /// victim counts as gone if missing, dead or not controlled; being spared counts only
        /// before the swallow.
        /// </summary>
        void DoDevour()
        {
            agent.speed = 0f;
            PlayerControllerB v = devourVictim;
            bool gone = v == null || v.isPlayerDead || !v.isPlayerControlled || (devourPhase < 2 && Spared(v));

            if (devourPhase == 0 && InState >= BiteAt)
            {
                devourPhase = 1;
                if (gone)
                {
                    Log("EAT missed (victim gone)");
                    devourPhase = 3;
                    // Rewinds stateStart so InState reads 4.7: a miss at InState 0.3 exits 1.3 s
                    // later instead of 5.7 s later.
                    stateStart = Time.time - SwallowAt;  // straight down to the exit window below
                }
                else
                {
                    Log("BITE: " + Who(v) + " is in its mouth");
                    BiteClientRpc((int)v.playerClientId);
                }
            }

            if (devourPhase == 1)
            {
                if (gone)
                {
                    Log("EAT: victim gone from the mouth");
                    DevourEndClientRpc(false);
                    devourPhase = 3;
                    stateStart = Time.time - SwallowAt;
                }
                else if (rescueHits >= Mathf.RoundToInt(C.RescueHits.Value))
                {
                    devourPhase = 3;
                    int dmg = Harmless.Value ? 0 : Mathf.Max(0, v.health - Mathf.RoundToInt(C.RescueHealthLeft.Value));
                    Log($"RESCUE after {rescueHits} hits: drops {Who(v)} ({v.health} HP -> {v.health - dmg})");
                    DevourEndClientRpc(true);
                    DamagePlayerClientRpc((int)v.playerClientId, dmg, transform.forward * 9f + Vector3.up * 5f, (int)CauseOfDeath.Mauling, false);
                    stateStart = Time.time - SwallowAt;   // straight down to the exit window below, same step
                }
                else if (InState >= SwallowAt && Harmless.Value)
                {
                    // Harmless: the victim is spat out unhurt instead of being swallowed.
                    devourPhase = 3;
                    Log("HARMLESS (debug F9): spits " + Who(v) + " out unhurt instead of swallowing");
                    DevourEndClientRpc(true);
                    stateStart = Time.time - SwallowAt;
                }
                else if (InState >= SwallowAt)
                {
                    // Phase 2 is not revisited, because every branch here requires phase 1; the
                    // victim stays swallowed until the 6 s exit.
                    devourPhase = 2;
                    Log("KILL " + Who(v) + ": swallowed whole");
                    KillPlayerClientRpc((int)v.playerClientId, false, (int)CauseOfDeath.Crushing, 0, Vector3.zero);
                    SwallowClientRpc(C.FearOnKill.Value);
                }
            }

            // Clearing the target lets Hunt choose the nearest visible player or go back to
            // wandering, and the devour cooldown blocks an immediate second bite.
            if (InState >= 6f)
            {
                devourVictim = null;
                devourCooldownUntil = Time.time + C.DevourCooldown.Value;
                SetTarget(null, devourPhase == 2 ? "ate" : "lost its meal");
                Enter(State.Hunt, devourPhase == 2 ? "ate" : "dropped / lost the victim");
            }
        }

        /// <summary>
        /// It is placed from the jaw bone if one was found, otherwise from a point 1.5 scale up and
        /// 1.4 scale forward, then nudged 0.4 scale forward and 0.07 scale down. It is parented to
        /// the head with its world position kept, so it follows animation and swivel from the pose
        /// at its first call.
        /// </summary>
        UnityEngine.Transform MouthGrip()           // on the head bone, at the jaw; the victim is held here in the mouth
        {
            if (mouthGrip == null)
            {
                Transform g = new GameObject("MouthGrip").transform;
                Transform parent = headBone != null ? headBone : transform;
                Vector3 at = jawBone != null ? jawBone.position : transform.TransformPoint(new Vector3(0f, 1.5f * modelScale, 1.4f * modelScale));
                g.position = at + transform.forward * (0.4f * modelScale) - Vector3.up * (0.07f * modelScale);
                g.SetParent(parent, true);
                mouthGrip = g;
            }
            return mouthGrip;
        }

        // ---- client side ----

        [ClientRpc]
        public void DevourBeginClientRpc(int playerId)
        {
            // Every client snaps straight to facing the victim on the horizontal plane, with no
            // easing.
            PlayerControllerB p = PlayerById(playerId);
            if (p == null) return;
            Vector3 face = p.transform.position - transform.position; face.y = 0f;
            if (face.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(face);
            SafeTrigger("devour");
            PlayOneShot(creatureVoice, Pick("jaw"), 1f);
        }

        [ClientRpc]
        public void BiteClientRpc(int playerId)
        {
            // A client that cannot find the player skips everything, including setting inMouth.
            // The local victim's screen fades to black over 0.35 s, and the first chew plays 0.5 s
            // after the bite.
            PlayerControllerB p = PlayerById(playerId);
            if (p == null) return;
            PlayOneShot(creatureSFX, Pick("impact"), 0.8f);
            TTIBlood.Splash(MouthGrip().position, 1);
            inMouth = p;
            BeginHold(p, true);
            if (IsLocal(p)) TTIScreen.FadeTo(1f, 0.35f);   // the jaws close: straight to black
            chewTimer = 0.5f;
        }

        [ClientRpc]
        public void SwallowClientRpc(float fear)
        {
            // Releases the hold and plays the swallow effects. Unlike DevourEndClientRpc, it does
            // not fade the victim's screen back.
            Vector3 gripPos = MouthGrip().position;
            EndHold(false);
            inMouth = null;
            PlayOneShot(creatureVoice, Pick("swallow"), 1f);
            TTIBlood.GoreSound(creatureSFX, 0.8f);
            TTIBlood.Splash(gripPos, 2);
            TTIBlood.Ring(blood, transform.TransformPoint(new Vector3(0f, 0f, 1.4f * modelScale)), 5, 1f, 1f);
            ApplyLocalFear(fear, 30f, true);
        }

        [ClientRpc]
        public void DevourEndClientRpc(bool rescued)
        {
            // rescued is true for a rescue or a harmless spit and false when the victim vanished.
            // Only rescued plays the drop animation, but both fade the local victim's black screen
            // back over 0.6 s.
            if (IsLocal(inMouth)) TTIScreen.FadeTo(0f, 0.6f);   // clear the black the bite put on
            EndHold(false);
            inMouth = null;
            if (rescued)
            {
                SafeTrigger("drop");           // spits them out
                PlayOneShot(creatureVoice, Pick("drop"), 1f);
                TTIBlood.Splash(MouthGrip().position, 1);
            }
        }

        // ---------------------------------------------------------------------------------------------------
        // The victim held in the mouth: their eyes at the mouth grip, eased in over the first 0.25 s, facing
        // the Grinner. `t` = seconds held.
        // ---------------------------------------------------------------------------------------------------
        protected override System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion> HoldPose(PlayerControllerB p, float t)
        {
            float eyeHeight = p.gameplayCamera != null ? p.gameplayCamera.transform.position.y - p.transform.position.y : 2.3f;
            Vector3 holdPos = MouthGrip().position - Vector3.up * eyeHeight;
            Vector3 pos = t < 0.25f ? Vector3.Lerp(p.transform.position, holdPos, t / 0.25f) : holdPos;
            Vector3 look = transform.position - pos; look.y = 0f;
            return (pos, look.sqrMagnitude > 0.001f ? Quaternion.LookRotation(look) : p.transform.rotation);
        }

        /// <summary>
        /// Releases the held player and clears the local victim's black screen; KillEnemy uses it
        /// so a dead Grinner never keeps holding anyone.
        /// </summary>
        void DropCarried()
        {
            if (inMouth != null)
            {
                if (IsLocal(inMouth)) TTIScreen.FadeTo(0f, 0.6f);
                EndHold(false);
                inMouth = null;
            }
        }

        static bool IsLocal(PlayerControllerB p)
            => p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;

        // ---------------------------------------------------------------------
        // Voice: chewing with someone in its mouth, idle grunts while wandering, growls while hunting
        // ---------------------------------------------------------------------
        private void Voice(float dt)
        {
            if (inMouth != null)
            {
                chewTimer -= dt;
                if (chewTimer <= 0f)
                {
                    chewTimer = R(rng, 0.65f, 1.1f);
                    PlayOneShot(creatureSFX, Pick("chew"), 1f);
                    if (rng.NextDouble() < 0.35) PlayOneShot(creatureVoice, Pick("growl"), 0.9f);
                }
                return;
            }
            gruntTimer -= dt;
            if (gruntTimer > 0f || (creatureVoice != null && creatureVoice.isPlaying)) return;

            switch ((State)currentBehaviourStateIndex)
            {
                case State.Wander:
                    if (animSpeed > 0.5f) { PlayOneShot(creatureVoice, Pick("grunt"), 0.75f); gruntTimer = R(rng, 4f, 8f); }
                    else { PlayOneShot(creatureVoice, Pick("growl"), 0.8f); gruntTimer = R(rng, 6f, 11f); }
                    break;
                case State.Hunt:
                    PlayOneShot(creatureVoice, Pick(rng.NextDouble() < 0.6 ? "grunt" : "growl"), 1f);
                    gruntTimer = R(rng, 1.8f, 3.5f);
                    break;
                case State.Stunned:
                    PlayOneShot(creatureVoice, Pick("stunsnarl"), 1f);
                    gruntTimer = R(rng, 1.0f, 1.7f);
                    break;
                default:
                    gruntTimer = 1f;
                    break;
            }
        }

        public override void Update()
        {
            base.Update();
            // Advanced before the death check so the ram debounce keeps counting.
            timeSinceHitLocal += Time.deltaTime;

            if (isEnemyDead) return;
            Voice(Time.deltaTime);

            // Fear on sight - checked a few times a second, and every client judges for its own local player.
            sightCheckTimer -= Time.deltaTime;
            // Every client checks for its own local player every 0.25 s. Fear triggers only if the
            // synced fear is above 0, the cooldown has passed, and the local player is alive,
            // controlled, affected and has line of sight to the head (or to 1.6 m above the origin
            // if no head bone was found). The call passes 60 and 30. With a cooldown of 30, a
            // player is frightened by sight at most once every 30 s.
            if (sightCheckTimer <= 0f)
            {
                sightCheckTimer = 0.25f;
                if (Time.time >= nextSightFear && SyncFearOnSight.Value > 0f)
                {
                    PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
                    Vector3 eyes = headBone != null ? headBone.position : transform.position + Vector3.up * 1.6f;
                    if (local != null && !local.isPlayerDead && local.isPlayerControlled && Affects(local)
                        && local.HasLineOfSightToPosition(eyes, 60f, 30, -1f, -1))
                    {
                        local.JumpToFearLevel(Mathf.Clamp01(SyncFearOnSight.Value), true);
                        nextSightFear = Time.time + SyncFearSightCooldown.Value;
                        Log($"FEAR on sight for the local player ({SyncFearOnSight.Value:0.00})");
                    }
                }
            }
        }

        // Running footsteps shake the camera of a local player close enough.
        protected override void OnStep(float speed)
        {
            // Only running strides (speed above 5) shake the camera, and only for a living local
            // player within SyncShakeRange.
            if (speed <= 5f) return;
            PlayerControllerB l = GameNetworkManager.Instance.localPlayerController;
            if (l == null || l.isPlayerDead) return;
            if (Vector3.Distance(l.transform.position, transform.position) <= SyncShakeRange.Value)
                Shake(ScreenShakeType.Small);
        }

        // ---------------------------------------------------------------------
        // Head/neck swivel toward the target - presentation only.
        // ---------------------------------------------------------------------
        protected override void LateUpdate()            // after the Animator writes: the look stacks over whatever pose the state is playing
        {
            base.LateUpdate();
            if (headBone == null || isEnemyDead) return;
            float dt = Time.deltaTime; if (dt <= 0f) return;
            float target = 0f;
            PlayerControllerB tp = PlayerById(LookTargetId.Value);
            if (tp != null && !tp.isPlayerDead && currentBehaviourStateIndex != (int)State.Devour)
            {
                Vector3 to = tp.gameplayCamera.transform.position - headBone.position; to.y = 0f;
                if (to.sqrMagnitude > 0.01f) target = Mathf.Clamp(Vector3.SignedAngle(transform.forward, to, Vector3.up), -120f, 120f);
            }
            float prev = swivel;
            swivel = Mathf.SmoothDamp(swivel, target, ref swivelVel, 0.18f, 360f, dt);
            float rate = Mathf.Abs(swivel - prev) / dt;
            neckCreakTimer -= dt;
            if (rate > 120f && neckCreakTimer <= 0f) { neckCreakTimer = 2.5f; PlayOneShot(creatureSFX, Pick("neck"), 0.9f); }
            // neck takes part of the turn, head the rest.
            if (neckBone != null) neckBone.rotation = Quaternion.AngleAxis(swivel * 0.4f, Vector3.up) * neckBone.rotation;
            headBone.rotation = Quaternion.AngleAxis(swivel * (neckBone != null ? 0.6f : 1f), Vector3.up) * headBone.rotation;
        }

        /// <summary>
        /// After the base death handling it forgets the victim, releases anyone held and resets the
        /// swivel; LateUpdate stops turning the bones once it is dead.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            devourVictim = null;
            DropCarried();
            swivel = 0f;
        }
    }
}
