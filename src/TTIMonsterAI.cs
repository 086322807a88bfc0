/*
 * Shared base for custom indoor monsters built on the game's EnemyAI. Start sets HP, the eye and
 * the animated transform; every Update then tethers clients to the server position, shows or hides
 * the creature for the local viewer, keeps it inside, turns measured speed into animation and
 * footsteps, and nudges it off walls. Sounds come from Pick, which builds a slot table from the
 * serialized arrays on first use, and client RPCs replay animator, audio and fear cues on every
 * client. Player damage and kills act only on the victim's client, which reports a death cause
 * through the server to all clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using TrueTerrorInside.Configuration;
using Random = System.Random;

namespace TrueTerrorInside
{
    /// <summary>
    /// Base class for the hostile entities. Inherits EnemyAI (NetworkBehaviour),
    /// so it is inside-only, multiplayer-synced, and hangs in the normal
    /// monster-score economy. Subclasses drive per-variant state machines on top
    /// of these primitives (model volume, event marks, line of sight, dual
    /// chase/roam targeting, player holds, inter-client sync).
    /// </summary>
    public abstract class TTIMonsterAI : EnemyAI
    {
        /// <summary>
        /// Start uses headPoint as the eye when no eye is assigned; chestPoint is the default
        /// origin for blood drops.
        /// </summary>
        public Transform headPoint = null!;
        public Transform chestPoint = null!;
        public Transform feetPoint = null!;
        /// <summary>
        /// Loop channel (heartbeats / dripping), a separate AudioSource from
        /// creatureSFX so SetLoop can never cannibalise a step's one-shot handle.
        /// SetLoop falls back to creatureSFX if it is missing.
        /// </summary>
        public AudioSource loopSource = null!;

        /// <summary>
        /// Cfg supplies the HP read in Start; LogTag prefixes every log line and is passed to the
        /// death-cause lookups.
        /// </summary>
        protected abstract CreatureConfig Cfg { get; }
        protected abstract string LogTag { get; }
        /// <summary>
        /// Parallel arrays read by Pick: slotNames[i] takes the next slotCounts[i] clips of
        /// slotClipsFlat, in order; slotClips is read only when that flat layout yields no slots at
        /// all.
        /// </summary>
        public string[] slotNames = Array.Empty<string>();
        public int[] slotCounts = Array.Empty<int>();
        public AudioClip[] slotClipsFlat = Array.Empty<AudioClip>();
        public AudioClipList[] slotClips = Array.Empty<AudioClipList>();
        /// <summary>
        /// Parallel arrays matched against a clip's exact name in Gain.
        /// </summary>
        public string[] soundGainNames = Array.Empty<string>();
        public float[] soundGainValues = Array.Empty<float>();
        public bool useFallbackAudio = true;
        /// <summary>
        /// Carries the fractional part of scaled damage from one hit to the next, so multipliers
        /// below 1 still add up to whole HP.
        /// </summary>
        protected float damageAccumulator;
        /// <summary>
        /// Null when the Animator sits on the root transform itself.
        /// </summary>
        protected Transform? modelTf;
        public float modelScale = 1f;
        protected Quaternion modelBaseRot = Quaternion.identity;
        /// <summary>
        /// Smoothed movement speed in metres per second; it feeds the animator, the step cadence
        /// and the drip gate.
        /// </summary>
        protected float animSpeed;
        Vector3 lastPos;

        protected readonly Random rng = new Random();
        /// <summary>
        /// Stays null until the first Pick call builds it.
        /// </summary>
        Dictionary<string, AudioClip[]>? slotMap;
        /// <summary>
        /// Makes each empty slot log only once.
        /// </summary>
        readonly HashSet<string> missingSlots = new HashSet<string>();
        /// <summary>
        /// Last index Pick returned per slot, used to avoid an immediate repeat.
        /// </summary>
        readonly Dictionary<string, int> lastPick = new Dictionary<string, int>();
        float heartbeatTimer;
        protected readonly TTIBlood.Pool blood = new TTIBlood.Pool();
        string lastTargetName = "none";
        float stepDistance;
        float dripTimer;
        string currentLoop = "";
        /// <summary>
        /// stepState is the hash of the gait state being tracked; stepPhase is its phase on the
        /// previous frame, or -1 when nothing is tracked.
        /// </summary>
        int stepState;
        float stepPhase = -1f;
        /// <summary>
        /// Roam bookkeeping: the current destination, when it was chosen, the next progress check,
        /// the distance measured at the last check, and up to six recent destinations.
        /// </summary>
        bool roaming;
        Vector3 roamDest;
        float roamPicked;
        float roamCheckAt;
        float roamCheckDist;
        readonly List<Vector3> roamHistory = new List<Vector3>();
        /// <summary>
        /// Null until PresenceGate first runs, then the last shown (true) or hidden (false) result
        /// for this client.
        /// </summary>
        bool? perceived;
        /// <summary>Lights that PresenceGate switched off on hiding, switched back on on showing.</summary>
        readonly List<Light> hiddenLights = new List<Light>();

        /// <summary>
        /// Wrapper that lets each slot's clip array be held as one element of a serialized array.
        /// </summary>
        [Serializable]
        public class AudioClipList
        {
            public AudioClip[] clips = Array.Empty<AudioClip>();
        }

        // ---- model volume -------------------------------------------------

        internal static string gs(AudioSource? a)
        {
            // One-line state summary of an AudioSource for the audio diagnostics.
            if (a == null) return "MISSING";
            string mix = a.outputAudioMixerGroup != null ? a.outputAudioMixerGroup.name : "none";
            return $"{(a.enabled ? "on" : "OFF")} vol={a.volume:0.00}{(a.mute ? " MUTED" : "")} range={a.minDistance:0}-{a.maxDistance:0} mixer={mix}";
        }

        /// <summary>Scaled step volume. Lower it when a sound's own edges are too hard.</summary>
        protected virtual float StepVolume(float speed) => 0.9f;

        protected void Log(string msg)
        {
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Logger.LogInfo($"[{LogTag}#{thisEnemyIndex}] {msg}");
        }
        /// <summary>
        /// Uniform float in [a, b), because NextDouble is in [0, 1); for example R(rng, 0.5, 1.5) *
        /// 4 gives a value from 2 up to 6.
        /// </summary>
        protected static float R(Random r, float a, float b) => a + (float)r.NextDouble() * (b - a);

        public override void Start()
        {
            base.Start();
            // Clamped to at least 1, so a config value of 0 or below cannot spawn a creature that
            // is already at zero HP.
            enemyHP = Mathf.Max(1, Cfg.HP.Value);

            // Single-root creatures: the enemy prefab is the model itself, with
            // the vanilla EnemyAI components (EnemyAI, NavMeshAgent, ScanNode,
            // AudioSources, Animator, colliders) directly on it. Eyes and the
            // animated Transform are resolved from the prefab.
            if (eye == null) eye = headPoint != null ? headPoint : transform;
            // Falls back to normal door speed when no enemy type is assigned.
            openDoorSpeedMultiplier = enemyType != null ? enemyType.doorSpeedMultiplier : 1f;
            lastPos = transform.position;

            // The controller-animated Transform. It only differs from the main
            // Transform if a child Animator were somehow added.
            var a = (creatureAnimator != null) ? creatureAnimator.transform : null;
            // Only a child Animator transform is kept, because the root transform is moved by
            // navigation and must not be reset on death.
            modelTf = (a != null && a != transform) ? a : null;
            if (modelTf != null) modelBaseRot = modelTf.localRotation;

            // Randomised so the first drop falls between half a period and one and a half periods
            // after spawn.
            dripTimer = BloodDripSeconds > 0f ? R(rng, 0.5f, 1.5f) * BloodDripSeconds : 0f;
            if (IsServer) Log($"Spawned at {V(transform.position)}. HP={enemyHP}");
            // AudioReport builds the slot table through Pick and logs what loaded.
            AudioReport();
        }

        /// <summary>
        /// Runtime diagnostics for imported sound banks. Built-in lookup failures
        /// and silent import failures otherwise present as "wrong sound".
        /// </summary>
        void AudioReport()
        {
            // Force the lookup table to build, then check what actually loaded.
            Pick("");
            // Counts clips after nulls are filtered out, so the result can be lower than the flat
            // array length.
            int loaded = 0;
            if (slotMap != null)
                foreach (var kv in slotMap) loaded += kv.Value.Length;
            string firstClip = "";
            if (slotMap != null)
                foreach (var kv in slotMap)
                {
                    // Takes the first non-null clip of the first slot that has one; its name,
                    // length and load state show whether the import worked.
                    var first = kv.Value.FirstOrDefault(c => c != null)!;
                    if (first != null)
                    {
                        firstClip = $" first={first.name} {first.length:0.0}s {first.loadState}";
                        break;
                    }
                }
            Log($"AUDIO {(slotMap != null ? slotMap.Count : 0)} slots / {loaded} clips" +
                $" (flat {slotClipsFlat.Length}, old {slotClips.Length})" +
                $"{firstClip}; voice: {gs(creatureVoice)}; sfx: {gs(creatureSFX)}; loop: {gs(loopSource)}");
        }

        /// <summary>
        /// Releases any held player first, so that player is not left locked in the special
        /// animation.
        /// </summary>
        public override void OnDestroy()
        {
            if (heldPlayer != null) EndHold(false);
            blood.Clear();
            base.OnDestroy();
        }

        /// <summary>
        /// Client-side tether to the server-synced position. >0 turns it on for
        /// monsters whose movement is too fast to recover with the default
        /// isClientCalculatingAI smoothing, which otherwise shows living
        /// creatures teleporting all over the facility on the client.
        /// </summary>
        protected virtual float ClientSnapDistance => 0f;

        public override void Update()
        {
            // A snap of 0 or less turns the tether off; the owner is skipped because its own
            // movement is the authority.
            float snap = ClientSnapDistance;
            // Squared distances avoid a square root; inSpecialAnimation is excluded so scripted
            // moves are not snapped back.
            if (snap > 0 && !IsOwner && !inSpecialAnimation
                && (serverPosition - transform.position).sqrMagnitude > snap * snap)
            {
                Log($"client snap: {Vector3.Distance(serverPosition, transform.position):0.0} m jump to {serverPosition}");
                transform.position = serverPosition;
                // lastPos moves too, so the jump is not counted as speed on the next speed
                // measurement.
                lastPos = serverPosition;
            }

            base.Update();
            float dt = Time.deltaTime;
            // A zero delta, as when the game is paused, would divide by zero in the speed
            // calculation.
            if (dt <= 0f) return;

            // The owner's periodic debug heartbeat runs only when debug logging is on.
            if (IsOwner) Heartbeat(dt);

            // Per-client presence: hide or show the creature for this client's viewer.
            PresenceGate();
            // Presence is checked before this return so a corpse still follows show and hide;
            // everything below runs only for a living creature.
            if (isEnemyDead) return;
            // Only the owner can move the creature back inside; other clients follow the synced
            // position.
            if (IsOwner) KeepInside(dt);

            var pos = transform.position;
            // Speed comes from transform movement, not from the agent, so it also works on clients
            // where the agent is not driving.
            float speed = (pos - lastPos).magnitude / dt;
            lastPos = pos;
            // Jumps above 40 m/s come from warps or snaps, so they count as standing still rather
            // than as a burst of steps.
            if (speed > 40f) speed = 0f;
            // Frame-rate independent smoothing: the blend factor is 1 - e^(-8dt), about 0.125 per
            // frame at 60 fps, which covers about 63% of a change in 1/8 s.
            animSpeed = Mathf.Lerp(animSpeed, speed, 1f - Mathf.Exp(-dt * 8f));

            if (creatureAnimator != null && HasParam("speed"))
                creatureAnimator.SetFloat("speed", animSpeed);

            if (animSpeed > 0.4f && !inSpecialAnimation)
            {
                // Prefer the walk cycle's own foot plants; the distance timer
                // stays as the fallback.
                var phases = StepPhases;
                // With phases set, steps come only from the Walk or Run clip and no other state
                // makes footsteps; without phases or an animator, the distance timer below counts
                // steps.
                if (phases != null && creatureAnimator != null)
                {
                    var st = creatureAnimator.GetCurrentAnimatorStateInfo(0);
                    if (st.IsName("Walk") || st.IsName("Run"))
                    {
                        // normalizedTime grows by 1 on each loop, so the remainder is the position
                        // inside the current cycle.
                        float t = st.normalizedTime % 1f;
                        // A new state or a first sample only records the phase, so entering the
                        // gait fires no step.
                        if (st.fullPathHash != stepState || stepPhase < 0f)
                        {
                            // Entering the gait must not fire a step.
                            stepState = st.fullPathHash;
                            stepPhase = t;
                        }
                        else
                        {
                            // At most one step fires per frame, even when a long frame crosses
                            // several plant times.
                            foreach (var phase in phases)
                                if (PhaseCrossed(stepPhase, t, phase)) { Step(); break; }
                            stepPhase = t;
                        }
                    }
                    else stepPhase = -1f;
                }
                else
                {
                    // Walked distance adds up until one stride has passed; for example a 1.4 m
                    // stride at 3.5 m/s gives 2.5 steps a second.
                    stepDistance += speed * dt;
                    if (stepDistance >= StrideLength(animSpeed))
                    {
                        stepDistance = 0f;
                        Step();
                    }
                }
            }
            else stepPhase = -1f;

            // Keep a clear body distance from any wall the nav-mesh corners
            // clip. Small servo nudges with a negligible ongoing cost.
            if (IsOwner && WallClearance > 0f && agent != null && agent.enabled
                && agent.isOnNavMesh && !inSpecialAnimation
                && agent.velocity.sqrMagnitude > 0.05f)
            {
                // The nearest nav-mesh boundary stands in for the nearest wall; pushing only acts
                // inside the clearance band.
                if (NavMesh.FindClosestEdge(transform.position, out NavMeshHit edge, agent.areaMask)
                    && edge.distance < WallClearance)
                {
                    Vector3 away = transform.position - edge.position;
                    away.y = 0f;
                    // Standing exactly on the edge point gives no direction, so the edge normal is
                    // used instead.
                    if (away.sqrMagnitude < 0.0001f) { away = edge.normal; away.y = 0f; }
                    // The push speed is the missing clearance, capped at 0.6, times 3; for example
                    // 1.0 m clearance with the edge 0.7 m away moves the agent at 0.9 m/s.
                    if (away.sqrMagnitude > 1e-6f)
                        agent.Move(away.normalized * Mathf.Min(WallClearance - edge.distance, 0.6f) * 3f * dt);
                }
            }

            // Blood drips while moving.
            if (BloodDripSeconds > 0f && animSpeed > 0.5f)
            {
                // Counts down only while moving faster than 0.5 m/s; each drop re-arms the timer
                // to between half and one and a half periods.
                dripTimer -= dt;
                if (dripTimer <= 0f)
                {
                    dripTimer = BloodDripSeconds * R(rng, 0.5f, 1.5f);
                    TTIBlood.Drop(blood, BloodDripPoint(), 1f);
                }
            }
        }

        /// <summary>
        /// Example with wrap: a = 0.9, b = 0.1 fires for x = 0.05 or 0.95 but not for 0.5; without
        /// wrap, a = 0.2, b = 0.4 fires for x = 0.4 but not for 0.2.
        /// </summary>
        static bool PhaseCrossed(float a, float b, float x)
        {
            // Non-wrapping playback crosses [a, b]; wrapping adds (a, 1) and
            // [0, b). Half-open on x so a phase sitting on a plant time fires
            // exactly once.
            return b >= a ? (a < x && x <= b) : (x > a || x <= b);
        }

        /// <summary>
        /// A null slot skips the sound but still calls OnStep, so subclasses can do their own
        /// footfall; the first footfall is at full step volume.
        /// </summary>
        void Step()
        {
            string? slot = StepSlot(animSpeed);
            if (slot == null) { OnStep(animSpeed); return; }
            float vol = StepVolume(animSpeed);
            PlayOneShot(creatureSFX, Pick(slot), vol);
            // Every footfall after the first in a volley is played by the coroutine.
            int offbeats = StepVolley - 1;
            if (offbeats > 0) StartCoroutine(StepPatter(slot, vol, offbeats));
            OnStep(animSpeed);
        }

        /// <summary>
        /// Each extra footfall follows the previous one by 0.05 to 0.11 s at 65 to 90% of the step
        /// volume, and the volley stops if the creature dies in between.
        /// </summary>
        System.Collections.IEnumerator StepPatter(string slot, float vol, int n)
        {
            for (int i = 0; i < n; i++)
            {
                yield return new WaitForSeconds(R(rng, 0.05f, 0.11f));
                if (isEnemyDead) yield break;
                PlayOneShot(creatureSFX, Pick(slot), vol * R(rng, 0.65f, 0.9f));
            }
        }

        /// <summary>Footfalls per step, the extra ones quieter and just after. 1 = a single footfall.</summary>
        protected virtual int StepVolley => 1;

        /// <summary>
        /// Plant times as fractions of one Walk or Run cycle, such as 0.0 and 0.5; null uses the
        /// distance timer.
        /// </summary>
        protected virtual float[]? StepPhases => null;

        /// <summary>
        /// Minimum distance in metres to keep from the nav-mesh edge; 0 turns the nudging off.
        /// </summary>
        protected virtual float WallClearance => 0f;

        /// <summary>Optional speed-dependent/custom clip slot for foot cadence.</summary>
        protected virtual string? StepSlot(float speed) => "step"; // null = timer only
        /// <summary>
        /// Metres travelled per footstep in distance-timer mode.
        /// </summary>
        protected virtual float StrideLength(float speed) => 1.4f;
        protected virtual void OnStep(float speed) { }
        protected virtual float BloodDripSeconds => 0f;
        /// <summary>
        /// Scatters drops up to 0.25 m on each horizontal axis around the chest.
        /// </summary>
        protected virtual Vector3 BloodDripPoint()
            => (chestPoint != null ? chestPoint.position : transform.position)
               + new Vector3(R(rng, -0.25f, 0.25f), 0f, R(rng, -0.25f, 0.25f));

        /// <summary>Extra detail appended to the heartbeat line (subclasses add their own state).</summary>
        protected virtual string HeartbeatExtra() => "";

        /// <summary>Per-variant damage scaling.</summary>
        protected virtual float DamageMultiplier() => 1f;

        /// <summary>Called on the owner after damage lands and HP is reduced.</summary>
        protected virtual void OnDamaged(int dmg, PlayerControllerB? by) { }

        /// <summary>Behaviour state name from the (server-side) state table.</summary>
        protected string StateName(int i)
            => (enemyBehaviourStates != null && i >= 0 && i < enemyBehaviourStates.Length)
                ? enemyBehaviourStates[i].name : i.ToString();

        /// <summary>
        /// Formats positions for logs with one decimal place.
        /// </summary>
        protected static string V(Vector3 v) => $"({v.x:0.0},{v.y:0.0},{v.z:0.0})";

        protected static string Who(PlayerControllerB? p)
            => p == null ? "none" : $"{p.playerUsername}#{p.playerClientId}";

        /// <summary>
        /// Asking for the current state does nothing and logs nothing; otherwise the switch goes
        /// out through the game's state RPC.
        /// </summary>
        protected void SetState(int s, string why)
        {
            if (s == currentBehaviourStateIndex) return;
            Log($"STATE {StateName(currentBehaviourStateIndex)} -> {StateName(s)} ({why})");
            SwitchToBehaviourClientRpc(s);
        }

        /// <summary>
        /// The target is always assigned, but a log line appears only when the target's name
        /// changes.
        /// </summary>
        protected void SetTarget(PlayerControllerB? p, string why)
        {
            targetPlayer = p;
            string now = Who(p);
            if (now != lastTargetName)
            { Log($"TARGET {lastTargetName} -> {now} ({why})"); lastTargetName = now; }
        }

        /// <summary>
        /// The period comes from config; the heartbeat needs debug logging and a positive period,
        /// and the first line appears on the first frame because the timer starts at zero.
        /// </summary>
        void Heartbeat(float dt)
        {
            float period = Plugin.Cfg.HeartbeatSeconds.Value;
            if (!Plugin.Cfg.DebugLogging.Value || period <= 0f) return;
            heartbeatTimer -= dt;
            if (heartbeatTimer > 0f) return;
            heartbeatTimer = period;

            string tgt = "none", dist = "-", los = "-";
            if (targetPlayer != null)
            {
                tgt = Who(targetPlayer);
                dist = Vector3.Distance(transform.position, targetPlayer.transform.position).ToString("0.0");
                // Linecast returns true when something blocks the line, so line of sight is its
                // negation.
                bool hit = Physics.Linecast(eye.position, targetPlayer.gameplayCamera.transform.position,
                                            StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                                            QueryTriggerInteraction.Ignore);
                los = (!hit).ToString();
            }
            string clip = "-";
            if (creatureAnimator != null && creatureAnimator.isActiveAndEnabled)
            {
                var clips = creatureAnimator.GetCurrentAnimatorClipInfo(0);
                if (clips.Length > 0 && clips[0].clip != null) clip = clips[0].clip.name;
            }
            float spd = (agent != null && agent.enabled) ? agent.velocity.magnitude : 0f;
            Log($"HB state={StateName(currentBehaviourStateIndex)} pos={V(transform.position)} " +
                $"speed={spd:0.0}/{(agent != null ? agent.speed : 0f):0.0} target={tgt} dist={dist} los={los} " +
                $"anim={clip} hp={enemyHP}{(isEnemyDead ? " DEAD" : "")} {HeartbeatExtra()}");
        }

        /// <summary>
        /// The base hit handling runs first; a creature that is dead after it plays no hurt cue and
        /// takes no damage here.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            // Hurt animation only outside a special animation: a second trigger
            // mid-scream restarts the clip.
            PlayOneShot(creatureVoice, Pick("hurt"), 0.8f);
            // A held player also blocks the hurt trigger, so a hold animation is not interrupted.
            if (!inSpecialAnimation && heldPlayer == null) SafeTrigger("hurt");
            // Example with a 0.5 multiplier and force 1: the first hit stores 0.5 and deals 0, the
            // second reaches 1.0 and deals 1.
            damageAccumulator += force * DamageMultiplier();
            int dmg = Mathf.FloorToInt(damageAccumulator);
            damageAccumulator -= dmg;
            enemyHP -= dmg;
            // HP drops on every client that runs this, but only the owner calls OnDamaged and
            // starts the death.
            if (IsOwner)
            {
                Log($"HIT by {Who(playerWhoHit)} force {force} x{DamageMultiplier():0.0} -> {dmg} dmg, HP left {enemyHP}");
                OnDamaged(dmg, playerWhoHit);
                if (enemyHP <= 0 && !isEnemyDead)
                {
                    Log("DEATH (HP 0)");
                    KillEnemyOnOwnerClient();
                }
            }
        }

        /// <summary>
        /// The hold is released before the base death logic so the player is freed before the
        /// creature counts as dead.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            if (heldPlayer != null) EndHold(false);
            base.KillEnemy(destroy);
            if (loopSource != null) loopSource.Stop();
            if (creatureAnimator != null)
            {
                // Speed is reset so a slowed or paused animator still plays the death pose.
                creatureAnimator.speed = 1f;
                // No controller parameter means there is nothing to clear.
                foreach (string name in new[] { "fly", "crawl", "Stunned" })
                    SafeBool(name, false);
                SafeBool("Dead", true);
            }
            // The animated child returns to its rest pose, so offsets from special moves do not
            // stay on the corpse.
            if (modelTf != null) { modelTf.localPosition = Vector3.zero; modelTf.localRotation = modelBaseRot; }
            PlayOneShot(creatureVoice, Pick("death"), 1f);

            int disabled = 0;
            // Inactive children are included, and only solid colliders are turned off, so triggers
            // keep working and players can walk through the corpse.
            foreach (var col in GetComponentsInChildren<Collider>(true))
                if (!col.isTrigger && col.enabled) { col.enabled = false; disabled++; }
            foreach (var obs in GetComponentsInChildren<NavMeshObstacle>(true))
                if (obs.enabled) { obs.enabled = false; disabled++; }
            foreach (var cc in GetComponentsInChildren<CharacterController>(true))
                if (cc.enabled) { cc.enabled = false; disabled++; }
            if (agent != null) agent.enabled = false;
            Log($"KILLED at {V(transform.position)}; corpse stays, {disabled} solid component(s) disabled (walk-through)");
        }

        protected PlayerControllerB? heldPlayer;
        protected float holdTime;

        /// <summary>
        /// The default pose is 0.8 m in front of the creature, facing back toward it; when the two
        /// points line up horizontally, the player's own rotation is kept.
        /// </summary>
        protected virtual (Vector3 pos, Quaternion rot) HoldPose(PlayerControllerB p, float t)
        {
            Vector3 chest = transform.TransformPoint(new Vector3(0f, 0f, 0.8f));
            Vector3 toBody = transform.position - chest; toBody.y = 0f;
            return (chest, toBody.sqrMagnitude > 0.001f ? Quaternion.LookRotation(toBody) : p.transform.rotation);
        }

        /// <summary>
        /// Ties both sides together: the creature records who it holds, and the player is flagged
        /// as busy with this creature and taken out of ship and elevator state.
        /// </summary>
        protected void BeginHold(PlayerControllerB p, bool muffleVoice)
        {
            heldPlayer = p;
            holdTime = 0f;
            inSpecialAnimationWithPlayer = p;
            p.inSpecialInteractAnimation = true;
            p.inAnimationWithEnemy = this;
            p.isInElevator = false;
            p.isInHangarShipRoom = false;
            // Only the held player's own client cancels the interaction animation it was already
            // in.
            if (p.inSpecialInteractAnimation && p.currentTriggerInAnimationWith != null
                && p == GameNetworkManager.Instance.localPlayerController)
                p.currentTriggerInAnimationWith.CancelAnimationExternally();
            if (muffleVoice)
            {
                p.voiceMuffledByEnemy = true;
                if (StartOfRound.Instance != null) StartOfRound.Instance.UpdatePlayerVoiceEffects();
            }
        }

        /// <summary>
        /// The player's flags are cleared only if they still point at this creature, so a hold
        /// started by another creature is not undone; keepMuffled leaves the voice effect in place
        /// for the caller.
        /// </summary>
        protected void EndHold(bool keepMuffled)
        {
            var p = heldPlayer;
            heldPlayer = null;
            if (p != null)
            {
                if (p.inAnimationWithEnemy == this)
                {
                    p.inSpecialInteractAnimation = false;
                    p.inAnimationWithEnemy = null;
                }
                if (!keepMuffled && p.voiceMuffledByEnemy)
                {
                    p.voiceMuffledByEnemy = false;
                    if (StartOfRound.Instance != null) StartOfRound.Instance.UpdatePlayerVoiceEffects();
                }
            }
            if (inSpecialAnimationWithPlayer == p) inSpecialAnimationWithPlayer = null;
        }

        /// <summary>
        /// Runs after animation each frame so the hold pose overrides it, and fall values are
        /// zeroed so the pinned player takes no fall damage on release.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (heldPlayer == null) return;
            // A dead or no longer controlled player ends the hold on its own.
            if (heldPlayer.isPlayerDead || !heldPlayer.isPlayerControlled)
            { EndHold(false); return; }
            holdTime += Time.deltaTime;
            var (pos, rot) = HoldPose(heldPlayer, holdTime);
            heldPlayer.fallValue = 0f;
            heldPlayer.fallValueUncapped = 0f;
            heldPlayer.takingFallDamage = false;
            heldPlayer.transform.position = pos;
            heldPlayer.transform.rotation = rot;
        }

        /// <summary>
        /// Broadcast to all clients, but only the victim's own client applies the damage, and only
        /// if that player is alive and not spared.
        /// </summary>
        [ClientRpc]
        public void DamagePlayerClientRpc(int playerId, int damage,
            Vector3 force, int cause, bool neverKillFromFull)
        {
            var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp == null || (int)lp.playerClientId != playerId || lp.isPlayerDead) return;
            if (Spared(lp))
            {
                Log($"DAMAGE {damage} skipped on this client: wrapped / just freed (Hung to Dry)");
                return;
            }
            // At full health the hit is capped at 99; for example 120 damage on 100 health leaves
            // 1 HP.
            if (neverKillFromFull && lp.health >= 100)
                damage = Mathf.Min(damage, 99);
            lp.DamagePlayer(damage, true, true, (CauseOfDeath)cause, 0, false, force);
            // A force stronger than about 0.1 m/s also becomes a push that fades by itself.
            if (force.sqrMagnitude > 0.01f)
                lp.externalForceAutoFade += force;
            ReportIfKilled(lp, (CauseOfDeath)cause, true, force);
        }

        [ClientRpc]
        public void KillPlayerClientRpc(int playerId, bool spawnBody, int cause, int deathAnimation, Vector3 bodyVelocity)
        {
            var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp == null || (int)lp.playerClientId != playerId || lp.isPlayerDead) return;
            if (Spared(lp))
            {
                Log("KILL skipped on this client: wrapped / just freed (Hung to Dry)");
                return;
            }
            lp.KillPlayer(bodyVelocity, spawnBody, (CauseOfDeath)cause, deathAnimation);
            ReportIfKilled(lp, (CauseOfDeath)cause, spawnBody, bodyVelocity);
        }

        /// <summary>
        /// Runs on the victim's client after damage or a kill; a negative variant from PickIfKilled
        /// means there is nothing to report.
        /// </summary>
        protected void ReportIfKilled(PlayerControllerB? p, CauseOfDeath cause,
                                      bool spawnBody, Vector3 bodyVelocity)
        {
            string kind = TTIDeathCause.Kind(LogTag, cause, spawnBody, bodyVelocity);
            int variant = TTIDeathCause.PickIfKilled(p, LogTag, kind);
            if (variant < 0 || p == null) return;
            DeathCauseServerRpc((int)p.playerClientId, TTIDeathCause.KindId(kind), variant);
        }

        /// <summary>
        /// Ownership is not required because the reporting victim's client is usually not the
        /// creature's owner; the server logs the report and relays it to every client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void DeathCauseServerRpc(int playerId, int kind, int variant)
        {
            Log($"DEATH CAUSE: player {playerId} reports {TTIDeathCause.KindName(kind)} variant {variant}");
            DeathCauseClientRpc(playerId, kind, variant);
        }

        [ClientRpc]
        public void DeathCauseClientRpc(int playerId, int kind, int variant)
        {
            TTIDeathCause.Apply(playerId, LogTag, TTIDeathCause.KindName(kind), variant);
        }

        /// <summary>
        /// Indexes the round's player array by id and returns null for any id outside it.
        /// </summary>
        protected PlayerControllerB? PlayerById(int id)
        {
            var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            return (all != null && id >= 0 && id < all.Length) ? all[id] : null;
        }

        /// <summary>
        /// The first call builds the table: with names [step, hurt], counts [3, 2] and 5 flat
        /// clips, step gets clips 0 to 2 and hurt gets 3 to 4; the clamp keeps counts inside the
        /// array, and nulls are dropped after slicing, so a null still uses up its position.
        /// </summary>
        protected AudioClip? Pick(string slot)
        {
            if (slotMap == null)
            {
                slotMap = new Dictionary<string, AudioClip[]>();
                int cursor = 0;
                for (int i = 0; i < slotNames.Length && i < slotCounts.Length; i++)
                {
                    int count = Mathf.Clamp(slotCounts[i], 0, slotClipsFlat.Length - cursor);
                    slotMap[slotNames[i]] = System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Where(System.Linq.Enumerable.Take(
                            System.Linq.Enumerable.Skip(slotClipsFlat, cursor), count), c => c != null));
                    cursor += count;
                }
                if (slotMap.Count == 0)
                {
                    for (int i = 0; i < slotNames.Length && i < slotClips.Length; i++)
                        if (slotClips[i] != null)
                            slotMap[slotNames[i]] = slotClips[i].clips;
                }
            }
            // An empty slot name only builds the table, which is how AudioReport uses it.
            if (slot.Length == 0) return null;
            if (!slotMap.TryGetValue(slot, out var arr) || arr == null || arr.Length == 0)
            {
                if (missingSlots.Add(slot)) Log($"SOUND slot '{slot}' has no clips");
                return null;
            }
            // On a repeat the index shifts by 1 to length-1, so it always differs; for example
            // with 4 clips and last index 2, a roll of 2 becomes 3, 0 or 1.
            int i2 = rng.Next(0, arr.Length);
            if (arr.Length > 1 && lastPick.TryGetValue(slot, out int last) && last == i2)
                i2 = (i2 + 1 + rng.Next(0, arr.Length - 1)) % arr.Length;
            lastPick[slot] = i2;
            return arr[i2];
        }

        /// <summary>
        /// Returns the gain of the first matching name, with negatives raised to 0; unknown clips
        /// keep 1.
        /// </summary>
        protected float Gain(AudioClip? clip)
        {
            if (clip == null || soundGainNames == null) return 1f;
            for (int i = 0; i < soundGainNames.Length && i < soundGainValues.Length; i++)
                if (soundGainNames[i] == clip.name) return Mathf.Max(0f, soundGainValues[i]);
            return 1f;
        }

        /// <summary>
        /// Each one-shot is scaled by its clip gain and also relayed through the presence helper's
        /// walkie relay with the same clip and volume.
        /// </summary>
        protected void PlayOneShot(AudioSource? src, AudioClip? clip, float vol)
        {
            if (src == null || clip == null) return;
            vol *= Gain(clip);
            src.PlayOneShot(clip, vol);
            TTIPresence.RelayWalkie(src, clip, vol);
        }

        /// <summary>
        /// Turning off stops only the named loop, or whatever is playing when the slot is empty, so
        /// an older request cannot stop a newer loop.
        /// </summary>
        protected void SetLoop(string slot, bool on)
        {
            var dst = loopSource != null ? loopSource : creatureSFX;
            if (dst == null) return;
            if (!on)
            {
                if (slot == "" || slot == currentLoop) { dst.Stop(); dst.clip = null; currentLoop = ""; }
                return;
            }
            var clip = Pick(slot);
            if (clip == null) return;
            // With more than one clip in a slot, Pick avoids the previous index, so a repeated
            // call usually switches clips instead of returning here.
            if (dst.clip == clip && dst.isPlaying) return;
            dst.clip = clip;
            dst.loop = true;
            // The loop volume is set to the clip gain outright, not scaled on top of the source's
            // earlier volume.
            dst.volume = Gain(clip);
            dst.Play();
            currentLoop = slot;
        }

        protected void SafeTrigger(string name)
        { if (creatureAnimator != null && HasParam(name)) creatureAnimator.SetTrigger(name); }

        protected void SafeBool(string name, bool v)
        { if (creatureAnimator != null && HasParam(name)) creatureAnimator.SetBool(name, v); }

        /// <summary>
        /// Linear scan of the controller parameters on each call; a missing parameter makes the
        /// Safe helpers do nothing.
        /// </summary>
        protected bool HasParam(string name)
        {
            if (creatureAnimator == null) return false;
            foreach (var p in creatureAnimator.parameters) if (p.name == name) return true;
            return false;
        }

        /// <summary>
        /// The animator and audio RPCs replay the same safe local call on every client, so missing
        /// parameters or clips do nothing there too.
        /// </summary>
        [ClientRpc]
        public void TriggerClientRpc(string trigger)
        {
            SafeTrigger(trigger);
        }

        [ClientRpc]
        public void BoolClientRpc(string name, bool v)
        {
            SafeBool(name, v);
        }

        [ClientRpc]
        public void VoiceClientRpc(string slot)
        {
            PlayOneShot(creatureVoice, Pick(slot), 1f);
        }

        [ClientRpc]
        public void SfxClientRpc(string slot)
        {
            PlayOneShot(creatureSFX, Pick(slot), 1f);
        }

        [ClientRpc]
        public void LoopClientRpc(string slot, bool on)
        {
            SetLoop(slot, on);
        }

        [ClientRpc]
        public void FearClientRpc(float fearLevel, float maxDistance,
                                  bool requireLineOfSight)
        {
            ApplyLocalFear(fearLevel, maxDistance, requireLineOfSight);
        }

        /// <summary>
        /// Distance is measured from the creature's root, while sight is tested toward the eye, or
        /// 1.5 m above the root without one, with a 70 degree cone and the range rounded up; it
        /// returns true only when fear was applied.
        /// </summary>
        protected bool ApplyLocalFear(float fearLevel, float maxDistance,
                                      bool requireLineOfSight)
        {
            if (fearLevel <= 0f) return false;
            var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp == null || lp.isPlayerDead || !lp.isPlayerControlled || !Affects(lp))
                return false;
            Vector3 observer = eye != null ? eye.position : transform.position + Vector3.up * 1.5f;
            if (Vector3.Distance(lp.transform.position, transform.position) > maxDistance)
                return false;
            if (requireLineOfSight && !lp.HasLineOfSightToPosition(observer, 70f,
                Mathf.CeilToInt(maxDistance), -1f))
                return false;
            lp.JumpToFearLevel(Mathf.Clamp01(fearLevel), true);
            return true;
        }

        /// <summary>
        /// Call this each AI tick while wandering; it keeps one destination until it is reached,
        /// times out, stalls or is blocked by a player, and any running search is stopped first.
        /// </summary>
        protected void Roam(float speed, bool avoidPlayers = false)
        {
            agent.speed = speed;
            movingTowardsTargetPlayer = false;
            if (currentSearch != null && currentSearch.inProgress)
                StopSearch(currentSearch, true);

            Vector3 pos = transform.position;
            string? why = null;
            PlayerControllerB? inWay = null;
            if (!roaming) why = "start";
            else if (Vector3.Distance(pos, roamDest) < 2.5f) why = "arrived";
            else if (Time.time - roamPicked > RoamMaxSeconds) why = "took too long";
            else if (Time.time >= roamCheckAt)
            {
                // Every 5 s the creature must be at least 1 m closer than at the last check; for
                // example 30 m and then 29.5 m counts as stuck.
                float d = Vector3.Distance(pos, roamDest);
                if (d > roamCheckDist - 1f) why = "stuck";
                roamCheckDist = d;
                roamCheckAt = Time.time + 5f;
            }

            // After a 1.5 s grace on a new pick, a player within 7 m blocks the route if closer
            // than 3 m or inside a cone ahead of the movement (dot above 0.35, about 70 degrees).
            if (why == null && avoidPlayers && Time.time - roamPicked > 1.5f)
                foreach (var p in InsidePlayers())
                {
                    Vector3 to = p.transform.position - pos; to.y = 0f;
                    if (to.magnitude > 7f) continue;
                    Vector3 ahead = agent.desiredVelocity; ahead.y = 0f;
                    if (to.magnitude < 3f
                        || (ahead.sqrMagnitude > 0.01f
                            && Vector3.Dot(ahead.normalized, to.normalized) > 0.35f))
                    { why = Who(p) + " in the way"; inWay = p; break; }
                }

            // Without a reason to re-pick, the destination is set again only if the agent's own
            // destination drifted more than 1.5 m.
            if (why != null) PickRoam(why, inWay);
            else if (Vector3.Distance(agent.destination, roamDest) > 1.5f)
                SetDestinationToPosition(roamDest, false);
        }

        /// <summary>
        /// Clearing roaming makes the next Roam call choose a fresh destination with the reason
        /// "start".
        /// </summary>
        protected void StopRoam()
        {
            if (currentSearch != null && currentSearch.inProgress) StopSearch(currentSearch);
            roaming = false;
        }

        protected virtual float RoamMinDistance => 15f;
        protected virtual float RoamMaxDistance => 70f;
        protected virtual float RoamMaxSeconds => 60f;

        /// <summary>
        /// Scores AI nodes in the allowed distance band with a random value, takes 0.6 off for each
        /// of the last six destinations within 15 m, and walks the best first.
        /// </summary>
        void PickRoam(string why, PlayerControllerB? avoid)
        {
            if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
            Vector3 pos = transform.position;
            Vector3 avoidPos = avoid != null ? avoid.transform.position : Vector3.zero;

            var scored = new List<(float score, Vector3 pos)>();
            if (allAINodes != null)
                foreach (var n in allAINodes)
                {
                    if (n == null) continue;
                    Vector3 np = n.transform.position;
                    float d = Vector3.Distance(pos, np);
                    // When fleeing a player, the minimum distance drops to 6 m so nearby escape
                    // nodes qualify.
                    if (d < (avoid != null ? 6f : RoamMinDistance) || d > RoamMaxDistance) continue;
                    // Keeps only nodes whose direction points at least slightly away from the
                    // player, with a dot product of -0.1 or less.
                    if (avoid != null
                        && Vector3.Dot((np - pos).normalized, (avoidPos - pos).normalized) > -0.1f)
                        continue;
                    float s = R(rng, 0f, 1f);
                    foreach (var h in roamHistory)
                        if (Vector3.Distance(h, np) < 15f) s -= 0.6f;
                    scored.Add((s, np));
                }
            scored.Sort((a, b) => b.score.CompareTo(a.score));

            void Go(Vector3 p, string note)
            {
                roaming = true;
                roamDest = p;
                roamPicked = Time.time;
                roamCheckAt = Time.time + 5f;
                roamCheckDist = Vector3.Distance(pos, p);
                roamHistory.Add(p);
                if (roamHistory.Count > 6) roamHistory.RemoveAt(0);
                SetDestinationToPosition(p);
                Log($"ROAM -> {V(p)} {Vector3.Distance(pos, p):0} m ({note})");
            }

            var path = new NavMeshPath();
            int tries = 0;
            foreach (var (score, np) in scored)
            {
                // At most twelve full path calculations per pick limit the cost on large maps.
                if (++tries > 12) break;
                if (agent.CalculatePath(np, path) && path.status == NavMeshPathStatus.PathComplete)
                { Go(np, $"{why}; {scored.Count} candidates, try {tries}"); return; }
            }

            // The fallback point within 25 m is used without a path check.
            var fallback = RoundManager.Instance.GetRandomNavMeshPositionInRadius(pos, 25f);
            Go(fallback, $"{why}; fallback random point ({scored.Count} candidates, none reachable)");
        }

        protected bool Affects(PlayerControllerB p) => TTIPresence.MayAffect(p, transform.position);

        /// <summary>
        /// A player also has to pass the presence rule and must not be spared before base targeting
        /// accepts them.
        /// </summary>
        public override bool PlayerIsTargetable(PlayerControllerB playerScript,
            bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false,
            bool checkForMineshaftStartTile = true)
            => base.PlayerIsTargetable(playerScript, cannotBeInShip,
                                       overrideInsideFactoryCheck, checkForMineshaftStartTile)
               && Affects(playerScript) && !Spared(playerScript);

        /// <summary>
        /// Shakes only the local camera, and only for a player this creature may affect.
        /// </summary>
        protected void Shake(ScreenShakeType t)
        {
            var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp != null && Affects(lp)) HUDManager.Instance.ShakeCamera(t);
        }

        /// <summary>
        /// True before the first presence check, so the creature counts as perceived until proven
        /// otherwise.
        /// </summary>
        protected bool LocalPerceives => perceived != false;

        /// <summary>
        /// Runs on every client each frame but does work only when the local viewer's result
        /// changes.
        /// </summary>
        void PresenceGate()
        {
            bool now = Affects(TTIPresence.Viewer());
            if (perceived == now) return;
            bool first = perceived == null;
            perceived = now;

            // First evaluation is only interesting when it hides.
            if (first && now) return;
            EnableEnemyMesh(now, false, false);
            foreach (var s in GetComponentsInChildren<AudioSource>(true)) s.mute = !now;
            foreach (var r in GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = now;
            foreach (var l in GetComponentsInChildren<Light>(true)) if (!now && l.enabled) { l.enabled = false; hiddenLights.Add(l); }
            if (now) { foreach (var l in hiddenLights) if (l != null) l.enabled = true; hiddenLights.Clear(); }
            Log("presence: " + (now ? "shown to" : "HIDDEN from") + " this client (" + (TTIPresence.InsidePos(transform.position) ? "creature inside" : "creature OUTSIDE") + ")");
        }

        float outsideFor;

        /// <summary>
        /// Owner only: after one second in a row outside, the creature warps to the nearest inside
        /// AI node, and the timer is reset so a failed search retries a second later.
        /// </summary>
        void KeepInside(float dt)
        {
            if (TTIPresence.InsidePos(transform.position)) { outsideFor = 0f; return; }
            if ((outsideFor += dt) < 1f) return;
            outsideFor = 0f;
            if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
            Vector3? best = null;
            float bestD = float.MaxValue;
            foreach (var n in allAINodes)
            {
                if (n == null || !TTIPresence.InsidePos(n.transform.position)) continue;
                float d = Vector3.Distance(n.transform.position, transform.position);
                if (d < bestD) { bestD = d; best = n.transform.position; }
            }
            if (best == null)
            {
                Plugin.Logger.LogWarning($"[{LogTag}#{thisEnemyIndex}] OUTSIDE the facility at {V(transform.position)} and no inside node to return to");
                return;
            }
            Plugin.Logger.LogWarning($"[{LogTag}#{thisEnemyIndex}] was OUTSIDE the facility at {V(transform.position)}: sent back inside to {V(best.Value)} (rule 10)");
            // Any hold and target are dropped before the move so no player is dragged along.
            if (heldPlayer != null) EndHold(false);
            SetTarget(null, "was outside");
            // Warp keeps an enabled agent on the nav mesh; setting the transform directly covers a
            // disabled agent.
            if (agent != null && agent.enabled) agent.Warp(best.Value); else transform.position = best.Value;
        }

        protected static bool Spared(PlayerControllerB p) => HungToDryCompat.Spared(p);

        /// <summary>
        /// Lazily yields living, controlled, unspared players who are inside the facility.
        /// </summary>
        protected IEnumerable<PlayerControllerB> InsidePlayers()
        {
            var sor = StartOfRound.Instance;
            if (sor == null) yield break;
            foreach (var p in sor.allPlayerScripts)
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory && !Spared(p))
                    yield return p;
        }

        /// <summary>
        /// Line of sight to the player's camera, with the range rounded up to whole metres for the
        /// base check.
        /// </summary>
        protected bool CanSee(PlayerControllerB p, float range, float width = 140f)
            => p != null && CheckLineOfSightForPosition(p.gameplayCamera.transform.position, width,
                                                        Mathf.CeilToInt(range), 2f);
    }
}
