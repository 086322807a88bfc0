/*
 * Runs one enemy through a four-state loop, Reset, Stalk, Enraged and Retreat. DoAIInterval sends
 * each AI tick to the matching Do method, while Update does per-frame client work plus owner-only
 * freezing and twitching. Each client measures how much of its view the creature fills and reports
 * it through ReportRageServerRpc. That report raises the networked Rage and a per-player
 * contribution ledger, and HostCheckWarnings turns threshold crossings into warnings and the
 * build-up. At 100 rage EnterEnraged picks a charge target from the ledger, and a kill reported
 * through KilledPlayerServerRpc leads to Retreat and then a calm Reset. Watch spots come from the
 * FindSpot coroutine, and a static list of started instances keeps pianists off each other's spots
 * and staring players.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TrueTerrorInside.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TrueTerrorInside
{
    // The Pianist: stalks a target from watch spots a few dozen metres away and freezes while anyone sees it. It may play a
    // piano note when a peek finds the target. Rage rises while it fills a player's screen. At the first threshold a warning
    // plays; at the second, while in sight, a build-up fills rage to 100%. Then it screams and charges the player who raised
    // the most rage. A kill sends it into retreat; losing everyone sends it back to a calm reset.
    // Movement and the rage ledger are kept by the host; screen checks, posing and audio run on each client.
    public class PianistAI : EnemyAI
    {
        /// <summary>
        /// Stored as an int in currentBehaviourStateIndex and switched with
        /// SwitchToBehaviourClientRpc. The shown transitions are Reset to Stalk (EnterStalk), Stalk
        /// to Enraged (EnterEnraged), Enraged to Retreat after a kill or a charge timeout, and
        /// Retreat or a failed rage search back to Reset (ResetCalm).
        /// </summary>
        public enum State { Reset, Stalk, Enraged, Retreat }

        // ---------- config ----------
        private static PluginConfig C => Plugin.Cfg;

        /// <summary>
        /// Prefixes each line with the instance index so several pianists can be told apart, and
        /// writes nothing unless DebugLogging is on. Every config use in this class goes through C
        /// and reads .Value at that moment.
        /// </summary>
        private void Log(string msg)
        {
            if (C.DebugLogging.Value) Plugin.Logger.LogInfo($"[Pianist#{thisEnemyIndex}] {msg}");
        }

        // ---------- model points ----------
        public Transform headPoint;
        /// <summary>
        /// Optional model points for ClientScreenCheck. When missing, the chest falls back to 1.2 m
        /// above the root and the feet to the root itself. headPoint, when set, also drives EyePos
        /// and EyeH.
        /// </summary>
        public Transform chestPoint;
        public Transform feetPoint;
        /// <summary>
        /// Prop parented to the killed player's head bone in AttachKeyHead. When null, a scaled
        /// cube with a plain material is built instead.
        /// </summary>
        public GameObject keyHeadPropPrefab;

        // ---------- rage ----------
        public NetworkVariable<float> Rage = new NetworkVariable<float>(
            0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // ---------- freeze (hard freeze while someone watches) ----------
        public NetworkVariable<bool> Frozen = new NetworkVariable<bool>(
            false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // ---------- sounds ----------
        public AudioClip[] noteClips = new AudioClip[0];
        // Per-clip gains, matched by clip name. Read with Gain().
        public string[] soundGainNames = new string[0];
        /// <summary>
        /// Matched to soundGainNames by index. Gain stops at the shorter of the two arrays and
        /// treats negative values as 0.
        /// </summary>
        public float[] soundGainValues = new float[0];
        public AudioClip[] ambienceClips = new AudioClip[0];
        public AudioClip[] stompClips = new AudioClip[0];
        public AudioClip screamClip;
        public AudioClip mashLoopClip;
        public AudioClip[] hurtClips = new AudioClip[0];
        public AudioClip stompClip;
        /// <summary>
        /// A variant array wins over the matching single clip: Pick draws a random variant when the
        /// array has entries and uses the single clip only when it is empty.
        /// </summary>
        public AudioClip[] warning1Clips = new AudioClip[0];
        public AudioClip warning1Clip;
        public AudioClip[] warning2Clips = new AudioClip[0];
        public AudioClip warning2Clip;
        public AudioClip hurtClip;
        public AudioClip killClip;
        public AudioClip deathClip;
        public AudioClip killStingClip;       // plays to the killed player only
        public AudioClip doorSmashClip;
        public AudioSource loopSource;        // mash loop while charging
        /// <summary>
        /// When true, FB builds a clip from PlaceholderAudio for any sound whose asset is missing.
        /// When false those sounds are skipped, because PlayOneShot returns on a null clip.
        /// </summary>
        public bool useFallbackAudio = true;

        // Linear rolloff distance clients use for piano notes, set from config by the host.
        public NetworkVariable<float> SyncNoteMaxDistance = new NetworkVariable<float>(
            120f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // ---------- test mode (debug panel) ----------
        // While set, every peek that sees the target plays a note and the charge does not kill.
        public NetworkVariable<bool> TestMode = new NetworkVariable<bool>(
            false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private float damageAccumulator;   // fractional hit damage kept between hits
        // ---------- timers ----------
        private float timeSinceHitLocalPlayer = 10f;
        /// <summary>
        /// Starts high so the first note is not blocked by NoteMinGapSeconds or by the one-second
        /// test-mode gap.
        /// </summary>
        private float timeSinceLastNote = 999f;
        /// <summary>
        /// Volume the loop source had at Start. SetLoopClientRpc multiplies the mash loop's gain
        /// onto this saved value, not onto whatever volume the source holds later.
        /// </summary>
        private float loopBaseVolume = 1f;

        // ---------- sight tracking (server) ----------
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Time of the last client report that saw the creature unobstructed. It starts at -10 so
        /// the creature counts as unseen at spawn. Several checks treat "within 0.5 s of this" as
        /// currently seen.
        /// </summary>
        private float lastSeenByClientTime = -10f;
        /// <summary>
        /// Rage each player added, keyed by playerClientId. TopContributor uses the key as an index
        /// into allPlayerScripts to pick the charge target. Cleared whenever rage restarts.
        /// </summary>
        private readonly Dictionary<int, float> contributionByPlayer = new Dictionary<int, float>();
        /// <summary>
        /// Time of each player's previous report, so ReportRageServerRpc can scale gain by the real
        /// gap between that player's reports.
        /// </summary>
        private readonly Dictionary<int, float> lastReportTime = new Dictionary<int, float>();
        /// <summary>
        /// Target distance at the previous Stalk tick, or -1 when there is none, used to measure
        /// how fast the target closes in.
        /// </summary>
        private float lastTargetDist = -1f;
        /// <summary>
        /// Rage as of the last warning check. Comparing against it makes warning 1 fire only on an
        /// upward crossing, not on every tick spent above the threshold.
        /// </summary>
        private float hostPrevRage;

        private bool provoked;        // hit: the build-up runs to the end even while unseen
        /// <summary>
        /// Seconds until the next high-rage twitch while frozen in Stalk.
        /// </summary>
        private float twitchTimer;
        /// <summary>
        /// False during the scream and true once the charge starts. Collisions kill only while it
        /// is true.
        /// </summary>
        private bool charging;
        /// <summary>
        /// Set by KilledPlayerServerRpc. The next Enraged tick turns it into a retreat.
        /// </summary>
        private bool killedSomeone;

        // ---------- build-up ----------
        private bool buildingUp;      // rage is filling to 100% while it is seen
        private float buildUpTimer;   // remaining build-up seconds, counts down while seen
        private float buildUpLength;  // seconds the build-up was counting down from when it started
        private float buildUpUnseen;  // seconds continuously unseen while building up, to abort
        /// <summary>
        /// Blocks a new back-off for 4 s after one starts, so one approach does not trigger a chain
        /// of searches.
        /// </summary>
        private float backOffCooldown;
        private Vector3 lastPos;
        private float animSpeed;
        private PlayerControllerB chargeTarget;
        private float screenCheckTimer;
        private bool loopPlaying;
        private float stompTimer;

        private int cornerSide;
        private bool atSpot;
        private float timeAtSpot;
        /// <summary>
        /// Watch-spot phases. DoStalk starts each arrival at Settle and moves to Holding once the
        /// eye has sight of the target; any other value is sent back to Settle.
        /// </summary>
        private enum Peek { Settle, Leaning, Holding, PullingBack, Hidden }
        private Peek peek = Peek.Settle;
        private float peekTimer;
        private bool peekSawTarget;
        private int peeksFromThisSpot;
        private bool noteRolled;   // one note roll per watch spot
        /// <summary>
        /// Child named Model, found on first use by ClientLean. Its local position at that moment
        /// is the rest pose that the lean offsets from and that KillEnemy restores.
        /// </summary>
        private Transform modelTf;
        private Vector3 modelBasePos;
        /// <summary>
        /// Eased lean in metres on this client. It also shifts EyePos sideways, so sight checks
        /// start where the head is drawn.
        /// </summary>
        private float leanVisual;

        /// <summary>
        /// Target sideways model offset in metres, written by the server. Clients ease leanVisual
        /// toward it in ClientLean.
        /// </summary>
        public NetworkVariable<float> LeanMeters = new NetworkVariable<float>(
            0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // ---------- Stalk ----------
        private const float CreepStep = 3f;       // metres closer each time it is seen or finishes watching
        private float heartbeatTimer;
        /// <summary>
        /// Shared by every instance: Start adds to it and OnDestroy removes from it.
        /// NearOtherPianist reads it to keep watch spots 5 m apart, and FindCoilStare reads it to
        /// keep two pianists off the same staring player.
        /// </summary>
        private static readonly List<PianistAI> all = new List<PianistAI>();

        /// <summary>
        /// Countdown reused per state: the cooldown in Reset, the scream length in Enraged and the
        /// time limit in Retreat.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Seconds since the last RequestSpot. With no spot, a new search waits until this passes 1
        /// s.
        /// </summary>
        private float timeSinceSpotSearch;
        /// <summary>
        /// True while FindSpot runs. RequestSpot refuses to start a second search while it is set.
        /// </summary>
        private bool searchingForSpot;
        private Coroutine spotSearch;
        /// <summary>
        /// Spots that failed, with the time they failed. FindSpot drops entries older than
        /// FailedSpotMemorySeconds and skips candidates within 3 m of the rest.
        /// </summary>
        private readonly List<(Vector3 pos, float t)> failedSpots = new List<(Vector3, float)>();
        private Vector3? spot;                    // current watch location
        private bool spotOpen;
        /// <summary>
        /// Consecutive failed checks. It is shared by the walking recheck, which gives up at 2, and
        /// the settle sight check, which gives up at 3. A passing check or a finished FindSpot
        /// resets it.
        /// </summary>
        private int spotFails;
        private float spotCheckTimer;
        /// <summary>
        /// Wanted watch distance in metres. Each Stalk starts at 34, bounded by MinPeekDistance and
        /// StalkRange, and Closer cuts it by CreepStep down to MinPeekDistance: with a floor of 20
        /// it goes 34, 31, 28 and so on until 20.
        /// </summary>
        private float prefDistance = 34f;
        private float unseenFor;                  // seconds since anyone last saw it
        /// <summary>
        /// Set when the creature is seen while standing at a spot. Once set, more than 0.35 s
        /// unseen makes it leave the spot.
        /// </summary>
        private bool seenThisPeek;

        // ---------- Coil-Head sandwich (a player stares at a Coil-Head: walk in between) ----------
        private bool sandwich;
        private bool sandwichInPlace;
        private PlayerControllerB sandwichPlayer;
        private EnemyAI sandwichCoil;
        private float sandwichTimer;
        private float sandwichCooldown;    // seconds before another one can start
        /// <summary>
        /// Seconds until the next FindCoilStare scan, so scans run at most every 0.5 s.
        /// </summary>
        private float sandwichScan;
        private float sandwichLookAway;    // seconds since they last looked, continuous

        // ---------- Enraged ----------
        private float chargeFor;
        /// <summary>
        /// chargeFor counts seconds spent charging a seen player, against ChargeMaxSeconds.
        /// rageSearchFor counts seconds with nobody in sight, against RageSearchSeconds; 0 marks
        /// the start of a search.
        /// </summary>
        private float rageSearchFor;
        /// <summary>
        /// Seconds until a new random search node is picked; set to 8 after each pick.
        /// </summary>
        private float wanderRepick;
        private Vector3? lastSeenPos;

        // ---------- presence ----------
        private bool? perceived;
        /// <summary>
        /// Seconds spent continuously outside the facility. KeepInside warps the creature back
        /// after 1 s.
        /// </summary>
        private float outsideCheck;

        private readonly TTIBlood.Pool bloodPool = new TTIBlood.Pool();
        /// <summary>
        /// Animator parameter names already found missing, so HasParam does not rescan for them.
        /// </summary>
        private readonly HashSet<string> missingParams = new HashSet<string>();

        public override void Start()
        {
            base.Start();
            if (!all.Contains(this)) all.Add(this);

            // HP is at least 1 whatever the config says. eye falls back to the root so Heartbeat's
            // sight linecast has a start point. Speed starts at 0 because each state sets its own
            // speed.
            enemyHP = Mathf.Max(1, C.Health.Value);
            if (eye == null) eye = transform;
            agent.speed = 0f;
            agent.angularSpeed = 300f;
            openDoorSpeedMultiplier = enemyType != null ? enemyType.doorSpeedMultiplier : 1f;

            // Clients follow the networked flag through these callbacks, so frozen posing matches
            // the server. OnDestroy removes them.
            Frozen.OnValueChanged += OnFrozenChanged;
            Rage.OnValueChanged += OnRageChanged;

            // Saves the inspector volume of the loop source, or creatureSFX when there is none,
            // before SetLoopClientRpc changes it.
            AudioSource voiceSrc = loopSource ?? creatureSFX;
            if (voiceSrc != null) loopBaseVolume = voiceSrc.volume;

            // Only the server writes the networked values. The first Reset lasts at most 5 s even
            // when ResetCooldownSeconds is longer: a 30 s cooldown still gives a 5 s first wait.
            if (IsServer)
            {
                Rage.Value = 0f;
                SyncNoteMaxDistance.Value = C.NoteMaxDistance.Value;
                SwitchToBehaviourStateOnLocalClient((int)State.Reset);
                stateTimer = Mathf.Min(5f, C.ResetCooldownSeconds.Value);
                Log($"Spawned. HP={enemyHP}. Reset for {stateTimer:0}s then stalk.");
            }
        }

        public override void OnDestroy()
        {
            // Leaves the shared list first, so other instances stop checking its position and
            // spot.
            all.Remove(this);
            bloodPool.Clear();
            Frozen.OnValueChanged -= OnFrozenChanged;
            Rage.OnValueChanged -= OnRageChanged;
            base.OnDestroy();
        }

        /// <summary>
        /// Pauses the animator while frozen so the pose holds mid-motion. TwitchRoutine briefly
        /// overrides this.
        /// </summary>
        private void OnFrozenChanged(bool prev, bool now)
        {
            if (creatureAnimator != null) creatureAnimator.speed = now ? 0f : 1f;
        }

        private void OnRageChanged(float prev, float now)
        {
        }

        private void HostCheckWarnings()
        {
            // prev is read before hostPrevRage updates. With threshold 40, rage going 38 then 41
            // plays warning 1 once, and staying at 45 plays nothing. Draining below 40 and rising
            // again plays it again.
            float rage = Rage.Value;
            float prev = hostPrevRage;
            hostPrevRage = rage;
            if (prev < C.WarningThreshold1.Value && rage >= C.WarningThreshold1.Value)
                WarningClientRpc(1);
            // Rage at the second threshold while it is directly sighted starts the build-up.
            if (!buildingUp && rage >= C.WarningThreshold2.Value && currentBehaviourStateIndex == (int)State.Stalk
                && Time.time - lastSeenByClientTime < 0.5f)
                StartBuildUp();
        }

        private void StartBuildUp()
        {
            buildingUp = true;
            buildUpUnseen = 0f;
            // buildUpLength comes from the first warning 2 variant, else the single clip, else 4.1
            // s. Rage therefore reaches 100 as that warning sound ends, since clients start the
            // same clip in BuildUpClientRpc.
            var c = warning2Clips != null && warning2Clips.Length > 0 ? warning2Clips[0] : warning2Clip;
            buildUpLength = c != null ? c.length : 4.1f;
            buildUpTimer = buildUpLength;
            BuildUpClientRpc(true);
            Log($"Rage build-up started ({buildUpLength:0.0}s to enrage)");
        }

        // -- build-up state (host authority) --

        private bool HostBuildUp(float dt, bool seen)
        {
            // Returns true only when this tick enraged the creature, so DoStalk stops its other
            // work. A hit (provoked) counts as seen, so a provoked build-up never builds unseen
            // time and runs to the end.
            if (!buildingUp) return false;
            if (provoked) seen = true;
            if (seen) buildUpUnseen = 0f;
            else buildUpUnseen += dt;
            // Went unseen too long: abort and drop rage below the second threshold.
            if (buildUpUnseen > C.BuildUpAbortSeconds.Value)
            {
                buildingUp = false;
                BuildUpClientRpc(false);
                // Setting rage 12 below the second threshold keeps the next check from restarting
                // the build-up at once. hostPrevRage is set to match, so the drop itself is not
                // read as a crossing.
                Rage.Value = Mathf.Max(0f, C.WarningThreshold2.Value - 12f);
                hostPrevRage = Rage.Value;
                Log($"Rage build-up aborted (nobody looking), rage back to {Rage.Value:0}");
                return false;
            }
            if (seen)
            {
                buildUpTimer -= dt;
                float span = C.WarningThreshold2.Value;
                // Rage rises linearly from the second threshold to 100 over buildUpLength seconds
                // of being seen. With threshold 70 and a 4 s clip, after 1 s seen the timer is 3,
                // so rage = 70 + 30 × (1 − 3/4) = 77.5. The 0.01 floor guards a zero-length clip.
                Rage.Value = Mathf.Clamp(span + (100f - span) * (1f - buildUpTimer / Mathf.Max(0.01f, buildUpLength)), 0f, 100f);
                hostPrevRage = Rage.Value;
                if (buildUpTimer <= 0f)
                {
                    Rage.Value = 100f;
                    EnterEnraged();
                    return true;           // enraged now, stop this tick's other work
                }
            }
            // Unseen but still short of the abort deadline: hold, neither advance nor drain.
            return false;
        }

        [ClientRpc]
        public void BuildUpClientRpc(bool on)
        {
            // Uses the same clip choice as StartBuildUp, so the sound and the rage fill end
            // together. When no asset exists, FB may supply one from PlaceholderAudio.
            var clip = warning2Clips != null && warning2Clips.Length > 0 ? warning2Clips[0] : warning2Clip;
            if (clip == null) clip = FB(() => PlaceholderAudio.Warning(2));
            var src = creatureVoice;
            if (src == null) return;
            if (on)
            {
                if (clip == null) return;
                // Start at the clip's own gain, no fade-in.
                src.Stop();
                src.loop = false;
                src.clip = clip;
                src.volume = Gain(clip);
                src.Play();
                TTIPresence.RelayWalkie(src, clip, Gain(clip));
            }
            else
            {
                // Touches the voice only while its clip is still the build-up clip. Volume returns
                // to 1 because the build-up had set it to the clip's gain.
                if (src.clip == clip && src.isPlaying) src.Stop();
                src.clip = null;
                src.volume = 1f;
            }
        }

        // ---------- server: AI tick ----------

        public override void Update()
        {
            // Runs on every peer. The owner alone does the debug heartbeat, the inside check, and
            // agent halting and twitch timing while frozen in Stalk. The screen check, loop audio,
            // animation speed and lean run on each client. The dead check follows PresenceGate, so
            // a corpse is still hidden or shown per viewer.
            base.Update();
            if (IsOwner) Heartbeat();
            PresenceGate();
            if (isEnemyDead) { StopLoop(); return; }
            if (IsOwner) KeepInside();

            // timeSinceHitLocalPlayer limits collision kills to one per second. timeSinceLastNote
            // spaces out notes.
            timeSinceHitLocalPlayer += Time.deltaTime;
            timeSinceLastNote += Time.deltaTime;
            ClientScreenCheck();
            ClientLoopAudio();
            ClientAnimSpeed();
            ClientLean();
            if (!IsOwner) return;

            if (currentBehaviourStateIndex == (int)State.Stalk && Frozen.Value)
            {
                // Velocity is zeroed as well as stopping the agent, so it halts on the spot
                // instead of coasting.
                if (agent.enabled && agent.isOnNavMesh) { agent.isStopped = true; agent.velocity = Vector3.zero; }
                if (C.HighRageTwitch.Value && Rage.Value >= C.WarningThreshold2.Value)
                {
                    twitchTimer -= Time.deltaTime;
                    if (twitchTimer <= 0f)
                    {
                        // The next twitch comes in 2 to 5 s, drawn from the instance's own
                        // System.Random.
                        twitchTimer = 2f + (float)rng.NextDouble() * 3f;
                        TwitchClientRpc();
                    }
                }
            }
        }

        public override void DoAIInterval()
        {
            // Rage bookkeeping runs before the state handler, so the handler sees this tick's
            // drain and warnings. dt is the AI interval, not the frame time, so every countdown in
            // the Do methods steps by it.
            base.DoAIInterval();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead) return;
            float dt = AIIntervalTime;
            HostUpdateRage(dt);
            switch ((State)currentBehaviourStateIndex)
            {
                case State.Reset: DoReset(dt); break;
                case State.Stalk: DoStalk(dt); break;
                case State.Enraged: DoEnraged(dt); break;
                case State.Retreat: DoRetreat(dt); break;
            }
        }

        // ---------- Reset ----------

        private void DoReset(float dt)
        {
            // Counts down standing still and unfrozen. EnterStalk then clears all stalking state.
            Frozen.Value = false;
            agent.speed = 0f;
            stateTimer -= dt;
            if (stateTimer <= 0f) EnterStalk();
        }

        private void EnterStalk()
        {
            // Clears rage, the ledger, any build-up (clients are told to stop its sound), the
            // sandwich, the spot and the failure memory, so every Stalk starts fresh.
            Rage.Value = 0f;
            hostPrevRage = 0f;
            provoked = false;
            contributionByPlayer.Clear();
            lastReportTime.Clear();
            if (buildingUp) { buildingUp = false; BuildUpClientRpc(false); }
            sandwich = false; sandwichInPlace = false; sandwichPlayer = null; sandwichCoil = null;
            lastTargetDist = -1f;
            backOffCooldown = 0f;
            spot = null; atSpot = false; timeAtSpot = 0f; spotFails = 0;
            LeanMeters.Value = 0f;
            failedSpots.Clear();
            // Example: MinPeekDistance 20 and StalkRange 40 give max(20, min(40, 34)) = 34;
            // StalkRange 25 gives 25.
            prefDistance = Mathf.Max(C.MinPeekDistance.Value, Mathf.Min(C.StalkRange.Value, 34f));
            SwitchToBehaviourClientRpc((int)State.Stalk);
            Log($"-> Stalk (watches from about {prefDistance:0} m, {CreepStep:0} m closer each time it is seen or finds its target, floor {C.MinPeekDistance.Value:0} m)");
        }

        // Hands the search to a coroutine unless one is already running.
        private void RequestSpot(float minDistanceOverride, string why)
        {
            // Skipped when a search is already running or there is no target. The coroutine handle
            // is kept so a sandwich or death can stop the search. The lean resets before the new
            // search starts.
            if (searchingForSpot || targetPlayer == null) return;
            timeSinceSpotSearch = 0f;
            if (LeanMeters.Value != 0f) LeanMeters.Value = 0f;
            spotSearch = StartCoroutine(FindSpot(targetPlayer, minDistanceOverride, why));
        }

        private void FailSpot(string why)
        {
            // Remembers the spot with its failure time, so FindSpot avoids points within 3 m of it
            // until FailedSpotMemorySeconds pass.
            if (spot == null) return;
            failedSpots.Add((spot.Value, Time.time));
            Log($"Spot {V(spot.Value)} failed ({why}), avoided for {C.FailedSpotMemorySeconds.Value:0} s");
            spot = null;
            atSpot = false;
        }

        private static string V(Vector3 v) => $"({v.x:0.0},{v.y:0.0},{v.z:0.0})";

        private void Closer(string why)
        {
            // With a floor of 20: 34 becomes 31, then 28, and never drops below 20.
            prefDistance = Mathf.Max(C.MinPeekDistance.Value, prefDistance - CreepStep);
            Log($"{why} (next spot about {prefDistance:0} m)");
        }

        // ---------- Stalk ----------

        private void DoStalk(float dt)
        {
            // Order matters. Sight and the sandwich decide freezing first, then the build-up may
            // enrage, then a running sandwich skips normal stalking. Only while unseen does the
            // creature vanish, back off, search or walk to its spot. At a spot it runs the Settle
            // and Holding peek phases.
            bool seen = AnyPlayerSeesMe();
            int sandwichMode = SandwichUpdate(dt, seen);   // 0 none, 1 walking in between, 2 standing in between
            // While walking in between for a sandwich (mode 1), it keeps moving even when seen.
            // Standing in place, or normal stalking, freezes it while seen.
            bool freeze = seen && sandwichMode != 1;
            if (freeze != Frozen.Value) Frozen.Value = freeze;
            if (seen)
            {
                unseenFor = 0f;
                if (atSpot) seenThisPeek = true;
            }
            else unseenFor += dt;

            if (HostBuildUp(dt, seen)) return;
            // Rage can reach 100 without a build-up, for example from a hit jump, and that also
            // enrages at once.
            if (Rage.Value >= 100f && !buildingUp) { EnterEnraged(); return; }
            if (sandwichMode != 0) return;

            // A new target drops the old spot, since that spot was chosen for a different player.
            if (targetPlayer == null || !PlayerIsTargetable(targetPlayer))
            {
                targetPlayer = GetClosestPlayer();
                if (targetPlayer == null) { agent.speed = 0f; return; }
                spot = null;
                atSpot = false;
                Log("Target " + targetPlayer.playerUsername);
            }

            if (seen)
            {
                agent.speed = 0f;
                if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                return;
            }
            if (agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
            timeSinceSpotSearch += dt;

            // Seen at the spot, then unseen for more than 0.35 s: it sets a closer distance and
            // leaves at once, so it is gone when the player looks back.
            if (atSpot && seenThisPeek && unseenFor > 0.35f)
            {
                seenThisPeek = false;
                Closer("Seen watching; gone the moment they looked away");
                spot = null;
                atSpot = false;
                RequestSpot(0f, "vanish");
                return;
            }

            float dist = Vector3.Distance(transform.position, targetPlayer.transform.position);
            // Closing speed in m/s across two AI ticks: dt 0.2 with distance 12.0 then 11.7 gives
            // 0.3 / 0.2 = 1.5 m/s. The 0.6 to 15 window ignores drift and sudden jumps. A back-off
            // asks FindSpot for spots at least the current distance plus BackOffExtra away.
            float closing = lastTargetDist >= 0f ? (lastTargetDist - dist) / Mathf.Max(0.01f, dt) : 0f;
            lastTargetDist = dist;
            backOffCooldown -= dt;
            if (closing > 0.6f && closing < 15f && dist < C.KeepDistance.Value && backOffCooldown <= 0f && !searchingForSpot)
            {
                backOffCooldown = 4f;
                Log($"Back off: target {dist:0.0} m and closing at {closing:0.0} m/s");
                spot = null;
                atSpot = false;
                RequestSpot(dist + C.BackOffExtra.Value, "back off");
                return;
            }

            // With no spot it waits in place, and searches again once a second has passed since
            // the last request.
            if (spot == null)
            {
                agent.speed = 0f;
                if (!searchingForSpot && timeSinceSpotSearch > 1f) RequestSpot(0f, "no spot");
                return;
            }

            Vector3 q = spot.Value;
            Vector3 cam = targetPlayer.gameplayCamera.transform.position;
            if (!atSpot)
            {
                agent.speed = C.StalkWalkSpeed.Value;
                SetDestinationToPosition(q, false);
                // While walking, every 2 s it checks that the spot still suits the moving target.
                // The spot must be 0.7 × MinPeekDistance to StalkRange + 12 m from the target,
                // with a clear view of the camera. Two failures in a row drop the spot.
                spotCheckTimer -= dt;
                if (spotCheckTimer <= 0f)
                {
                    spotCheckTimer = 2f;
                    float d = Vector3.Distance(q, targetPlayer.transform.position);
                    bool ok = d >= C.MinPeekDistance.Value * 0.7f && d <= C.StalkRange.Value + 12f && WatchTest(q, cam);
                    spotFails = ok ? 0 : spotFails + 1;
                    if (spotFails >= 2)
                    {
                        Log($"Spot no longer sees the target ({d:0.0} m away now), searching again");
                        spot = null;
                        spotFails = 0;
                        RequestSpot(0f, "target moved");
                        return;
                    }
                }
                // Arrival within 0.7 m starts the peek cycle fresh and re-arms the single note
                // roll for this spot.
                if (Vector3.Distance(transform.position, q) < 0.7f)
                {
                    atSpot = true;
                    timeAtSpot = 0f;
                    agent.speed = 0f;
                    FaceTarget(targetPlayer);
                    peek = Peek.Settle;
                    peekTimer = C.PeekSettleSeconds.Value;
                    seenThisPeek = false;
                    noteRolled = false;
                    Log($"At watch spot {V(q)}, {Vector3.Distance(q, targetPlayer.transform.position):0.0} m from target");
                }
                return;
            }

            timeAtSpot += dt;
            agent.speed = 0f;
            FaceTarget(targetPlayer);
            peekTimer -= dt;
            // Settle waits PeekSettleSeconds and then needs a clear line from the eye. A failure
            // retries every 0.5 s, and reaching 3 failures marks the spot failed. Holding lasts a
            // random PeekHoldMin to PeekHoldMax span; if it ends without the creature being seen,
            // it moves closer, and losing sight returns it to Settle.
            switch (peek)
            {
                case Peek.Settle:
                    if (peekTimer > 0f) break;
                    if (!HasLosFromEye(targetPlayer))
                    {
                        spotFails++;
                        if (spotFails >= 3)
                        {
                            FailSpot("no sight of the target");
                            RequestSpot(0f, "no sight");
                            return;
                        }
                        peekTimer = 0.5f;
                        return;
                    }
                    spotFails = 0;
                    peek = Peek.Holding;
                    peekTimer = UnityEngine.Random.Range(C.PeekHoldMinSeconds.Value, C.PeekHoldMaxSeconds.Value);
                    if (!noteRolled)
                    {
                        noteRolled = true;
                        OnPeekSawTarget();
                    }
                    Log($"Watching {targetPlayer.playerUsername} for {peekTimer:0.0} s");
                    return;
                case Peek.Holding:
                    if (peekTimer <= 0f)
                    {
                        Closer($"Watched {timeAtSpot:0} s unnoticed, moving");
                        spot = null;
                        atSpot = false;
                        RequestSpot(0f, "watched long enough");
                        return;
                    }
                    if (!HasLosFromEye(targetPlayer))
                    {
                        peek = Peek.Settle;
                        peekTimer = 0.5f;
                        return;
                    }
                    break;
                default:
                    peek = Peek.Settle;
                    peekTimer = 0.3f;
                    break;
            }
        }

        // ---------- Coil-Head sandwich ----------

        private int SandwichUpdate(float dt, bool seen)
        {
            // Returns 0 when no sandwich runs and normal stalking continues, 1 while walking to
            // the point between player and Coil-Head, and 2 while standing there. Starting one
            // needs the config switch, no build-up and an expired cooldown, with scans every 0.5
            // s.
            sandwichCooldown -= dt;
            if (!sandwich)
            {
                if (!C.CoilSandwich.Value || buildingUp || sandwichCooldown > 0f) return 0;
                sandwichScan -= dt;
                if (sandwichScan > 0f) return 0;
                sandwichScan = 0.5f;
                if (!FindCoilStare(out PlayerControllerB starer, out EnemyAI coil, out Vector3 between)) return 0;
                sandwich = true;
                sandwichInPlace = false;
                sandwichPlayer = starer;
                sandwichCoil = coil;
                sandwichTimer = C.CoilSandwichMaxSeconds.Value;
                sandwichLookAway = 0f;
                // The search is stopped here and searchingForSpot cleared by hand, because a
                // stopped coroutine never reaches its own last line that clears the flag.
                if (spotSearch != null)
                {
                    StopCoroutine(spotSearch);
                    spotSearch = null;
                }
                searchingForSpot = false;
                spot = null;
                atSpot = false;
                if (LeanMeters.Value != 0f) LeanMeters.Value = 0f;
                targetPlayer = starer;
                Log($"ACTION coil sandwich: {starer.playerUsername} is staring at a Coil-Head {Vector3.Distance(starer.transform.position, coil.transform.position):0.0} m away; walking in between to {V(between)} ({Vector3.Distance(transform.position, between):0.0} m from here)");
            }

            PlayerControllerB p = sandwichPlayer;
            EnemyAI c = sandwichCoil;
            string end = null;
            // End checks run in order: the player unusable or outside, the Coil-Head dead or gone,
            // the time limit, then looking away.
            if (p == null || !PlayerIsTargetable(p) || !p.isInsideFactory) end = "player gone";
            else if (c == null || c.isEnemyDead) end = "Coil-Head gone";
            else if ((sandwichTimer -= dt) <= 0f) end = "timed out";
            else
            {
                // While walking in, looking at the Coil-Head within 68 degrees still counts as
                // watching. Once in place, only seeing the pianist counts. Each non-watching tick
                // adds to a continuous look-away time, and any watching tick resets it.
                bool watching = sandwichInPlace ? seen : seen || LooksAtCoil(p, c, 68f);
                sandwichLookAway = watching ? 0f : sandwichLookAway + dt;
                if (sandwichLookAway > C.CoilSandwichLookAwaySeconds.Value) end = "they looked away";
            }
            Vector3 point = default;
            // The point is recomputed every tick because the player and the Coil-Head move.
            if (end == null && !SandwichPoint(p, c, out point)) end = "no floor in between";
            if (end != null)
            {
                EndSandwich(end);
                return 0;
            }

            Vector3 toPoint = point - transform.position;
            toPoint.y = 0f;
            float gap = toPoint.magnitude;
            // Within 0.8 m it locks in place and faces the player. If the point later drifts more
            // than 2.5 m away, it walks again. The gap between the two values keeps it from
            // flipping back and forth on small moves.
            if (!sandwichInPlace)
            {
                if (gap < 0.8f)
                {
                    sandwichInPlace = true;
                    sandwichLookAway = 0f;
                    agent.speed = 0f;
                    if (agent.enabled && agent.isOnNavMesh) { agent.isStopped = true; agent.velocity = Vector3.zero; }
                    FaceTarget(p);
                    Log($"ACTION coil sandwich: in place, {Vector3.Distance(transform.position, p.transform.position):0.0} m from {p.playerUsername}, Coil-Head {Vector3.Distance(transform.position, c.transform.position):0.0} m behind; staring");
                    return 2;
                }
                if (agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
                agent.speed = C.CoilSandwichWalkSpeed.Value;
                SetDestinationToPosition(point, false);
                return 1;
            }
            if (gap > 2.5f)
            {
                sandwichInPlace = false;
                Log("Coil sandwich: " + p.playerUsername + " moved, stepping back in between");
                return 1;
            }
            agent.speed = 0f;
            if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
            // Facing is updated only while unseen, so it never visibly turns while watched.
            if (!seen) FaceTarget(p);
            return 2;
        }

        private void EndSandwich(string why)
        {
            // Returns at once when no sandwich runs. Otherwise it clears the sandwich and starts
            // CoilSandwichCooldown before the next one can begin.
            if (!sandwich) return;
            sandwich = false;
            sandwichInPlace = false;
            sandwichPlayer = null;
            sandwichCoil = null;
            sandwichCooldown = C.CoilSandwichCooldown.Value;
            Log($"Coil sandwich over ({why}); back to stalking, next one in {sandwichCooldown:0} s at the earliest");
        }

        /// <summary>
        /// Tests the Coil-Head's upper and lower body, at 1.6 m and 0.6 m, within 40 m and the
        /// given cone. Either point visible is enough, so partial cover still counts.
        /// </summary>
        private static bool LooksAtCoil(PlayerControllerB p, EnemyAI coil, float cone)
            => p.HasLineOfSightToPosition(coil.transform.position + Vector3.up * 1.6f, cone, 40, -1f, -1)
            || p.HasLineOfSightToPosition(coil.transform.position + Vector3.up * 0.6f, cone, 40, -1f, -1);

        /// <summary>
        /// Needs the Coil-Head at least 3.5 m away horizontally. With standoff 3: at 10 m, away =
        /// min(max(4, 3), 8.5) = 4; at 4 m, away = min(max(1.6, 3), 2.5) = 2.5, leaving 1.5 m to
        /// the Coil-Head. The point is snapped to the navmesh within 2 m.
        /// </summary>
        private bool SandwichPoint(PlayerControllerB p, EnemyAI coil, out Vector3 where)
        {
            where = default;
            Vector3 tp = p.transform.position;
            Vector3 dir = coil.transform.position - tp; dir.y = 0f;
            float dist = dir.magnitude;
            if (dist < 3.5f) return false;
            dir /= dist;
            // Out along the line from the player toward the Coil-Head, never past it.
            float away = Mathf.Min(Mathf.Max(dist * 0.4f, C.CoilSandwichStandOff.Value), dist - 1.5f);
            if (!NavMesh.SamplePosition(tp + dir * away, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return false;
            where = hit.position;
            return true;
        }

        // The nearest player within range who stares at a live Coil-Head, with a reachable point in between.
        private bool FindCoilStare(out PlayerControllerB player, out EnemyAI coil, out Vector3 where)
        {
            // Pairs every live inside SpringManAI with every targetable inside player and keeps
            // the player nearest to this pianist. A pair counts when the player is within
            // CoilSandwichSearchRange, 4 to 25 m from the Coil-Head, looking at it within 45
            // degrees, not taken by another pianist, and the in-between point has a complete path.
            player = null;
            coil = null;
            where = default;
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null || !agent.enabled || !agent.isOnNavMesh) return false;
            float bestDist = float.MaxValue;
            var path = new NavMeshPath();
            foreach (EnemyAI e in rm.SpawnedEnemies)
            {
                if (!(e is SpringManAI) || e.isEnemyDead || e.isOutside) continue;
                foreach (PlayerControllerB pl in StartOfRound.Instance.allPlayerScripts)
                {
                    if (pl == null || !PlayerIsTargetable(pl) || !pl.isInsideFactory) continue;
                    float d = Vector3.Distance(transform.position, pl.transform.position);
                    if (d > C.CoilSandwichSearchRange.Value || d >= bestDist) continue;
                    float toCoil = Vector3.Distance(pl.transform.position, e.transform.position);
                    if (toCoil < 4f || toCoil > 25f || !LooksAtCoil(pl, e, 45f)) continue;
                    bool taken = false;
                    foreach (PianistAI other in all)
                    {
                        if (other != null && other != this && other.sandwich && other.sandwichPlayer == pl) { taken = true; break; }
                    }
                    if (!taken && SandwichPoint(pl, e, out Vector3 point)
                        && agent.CalculatePath(point, path) && path.status == NavMeshPathStatus.PathComplete)
                    {
                        bestDist = d;
                        player = pl;
                        coil = e;
                        where = point;
                    }
                }
            }
            return player != null;
        }

        // ---------- peeks and notes ----------

        private void OnPeekSawTarget()
        {
            // Runs once per watch spot. Outside test mode, a note needs NoteMinGapSeconds since
            // the last one and a NoteChancePerPeek roll. With no note clips, the variant is drawn
            // from 0 to 4 for PlaceholderAudio.Note.
            float d = Vector3.Distance(EyePos(), targetPlayer.gameplayCamera.transform.position);
            if (TestMode.Value)
            {
                PlayTestNote($"peek at {d:0.0} m");
                return;
            }
            if (timeSinceLastNote >= C.NoteMinGapSeconds.Value && rng.NextDouble() < C.NoteChancePerPeek.Value)
            {
                timeSinceLastNote = 0f;
                int variant = rng.Next(0, Mathf.Max(1, noteClips.Length != 0 ? noteClips.Length : 5));
                PlayNoteClientRpc(variant);
                Log($"Peek at {d:0.0} m: played piano note variant {variant}");
                return;
            }
            Log($"Peek at {d:0.0} m: saw the target, no note");
        }

        /// <summary>
        /// Test mode plays on every sighting, with a 1 s floor between notes instead of the config
        /// gap.
        /// </summary>
        private void PlayTestNote(string why)
        {
            if (timeSinceLastNote < 1f) return;
            timeSinceLastNote = 0f;
            int variant = rng.Next(0, Mathf.Max(1, noteClips.Length != 0 ? noteClips.Length : 5));
            PlayNoteClientRpc(variant);
            Log($"[test mode] note {variant} on {why}");
        }

        /// <summary>
        /// Turns instantly on the horizontal plane toward the player's camera. It is skipped when
        /// the camera is within 0.1 m horizontally, where the direction is undefined.
        /// </summary>
        private void FaceTarget(PlayerControllerB p)
        {
            Vector3 dir = p.gameplayCamera.transform.position - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        // ---------- sight ----------

        private bool AnyPlayerSeesMe()
        {
            // A client report within the last 0.5 s counts as seen. Otherwise the server tests
            // each living inside player's view of two points, 0.6 m up and at eye height (at least
            // 1.5 m), within SeenViewAngle and 80 m. Either point visible is enough.
            if (Time.time - lastSeenByClientTime < 0.5f) return true;
            var sor = StartOfRound.Instance;
            float eye = Mathf.Max(1.5f, EyeH);
            Vector3 t = transform.position + Vector3.up * 0.6f;
            Vector3 h = transform.position + Vector3.up * eye;
            float ang = C.SeenViewAngle.Value;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                var p = sor.allPlayerScripts[i];
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) continue;
                if (p.HasLineOfSightToPosition(t, ang, 80, -1f, -1) || p.HasLineOfSightToPosition(h, ang, 80, -1f, -1))
                    return true;
            }
            return false;
        }

        private bool HasLosFromEye(PlayerControllerB p)
        {
            // Sight runs from the drawn head to the camera, capped at 1.5 × StalkRange: 60 m for a
            // 40 m range.
            Vector3 from = EyePos();
            Vector3 to = p.gameplayCamera.transform.position;
            if (Vector3.Distance(from, to) > C.StalkRange.Value * 1.5f) return false;
            return !Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        private Vector3 EyePos()
            => (headPoint != null ? headPoint.position : transform.position + Vector3.up * C.EyeHeight.Value) + transform.right * leanVisual;

        // Standing eye height on this model, with the config value as fallback
        private float EyeH
        {
            get
            {
                // Measured on each call from the head point and floored at 1 m.
                if (headPoint == null) return C.EyeHeight.Value;
                return Mathf.Max(1f, headPoint.position.y - transform.position.y);
            }
        }

        // Whether a point would see the camera at eye height and at mid height.
        private bool WatchTest(Vector3 q, Vector3 cam)
        {
            // Lines from eye height and from 55% of it must both be clear. A spot behind low cover
            // that only the head sees over therefore fails.
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            float h = EyeH;
            Vector3 top = q + Vector3.up * h;
            Vector3 mid = q + Vector3.up * (h * 0.55f);
            return !Physics.Linecast(top, cam, mask, QueryTriggerInteraction.Ignore)
                && !Physics.Linecast(mid, cam, mask, QueryTriggerInteraction.Ignore);
        }

        // How many sample points along a route the target would see (in front of them, within 50 m),
        // and how close the route comes to them.
        private (int exposed, float closest) PathExposure(NavMeshPath path, Vector3 cam, Vector3 fwd, Vector3 tpos)
        {
            // Samples each leg about every 1.5 m: a 6 m leg gives 4 steps and 5 points, both
            // corners included. Every sample updates the closest distance, but samples within 2.5
            // m of the destination are never counted as exposed. A sample counts when a head 1.6 m
            // up is within 50 m of the camera, within 80 degrees of the horizontal facing, and
            // unobstructed.
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            int exposed = 0;
            float closest = float.MaxValue;
            Vector3[] corners = path.corners;
            if (corners.Length == 0) return (0, float.MaxValue);
            Vector3 end = corners[corners.Length - 1];
            for (int i = 0; i + 1 < corners.Length; i++)
            {
                float len = Vector3.Distance(corners[i], corners[i + 1]);
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 1.5f));
                for (int s = 0; s <= steps; s++)
                {
                    Vector3 pt = Vector3.Lerp(corners[i], corners[i + 1], (float)s / steps);
                    closest = Mathf.Min(closest, Vector3.Distance(pt, tpos));
                    if (Vector3.Distance(pt, end) < 2.5f) continue;
                    Vector3 head = pt + Vector3.up * 1.6f;
                    Vector3 toHead = head - cam;
                    if (toHead.magnitude > 50f) continue;
                    Vector3 flat = toHead;
                    flat.y = 0f;
                    if (flat.sqrMagnitude > 0.01f && Vector3.Angle(fwd, flat) > 80f) continue;
                    if (!Physics.Linecast(cam, head, mask, QueryTriggerInteraction.Ignore)) exposed++;
                }
            }
            return (exposed, closest);
        }

        private bool NearOtherPianist(Vector3 q)
        {
            // A point is taken when it is within 5 m of another live pianist's body or of its
            // chosen spot.
            foreach (PianistAI other in all)
            {
                if (other == null || other == this || other.isEnemyDead) continue;
                if (Vector3.Distance(other.transform.position, q) < 5f) return true;
                if (other.spot.HasValue && Vector3.Distance(other.spot.Value, q) < 5f) return true;
            }
            return false;
        }

        // Picks a watch spot: AI nodes and random samples (mostly in front of the target) in the distance band that
        // see the target's camera, scored by closeness to the wanted distance and being in front; the best few get a
        // route check, and routes the target would see too much of or that pass too close are rejected.
        private IEnumerator FindSpot(PlayerControllerB target, float minDistanceOverride, string why)
        {
            // Runs as a coroutine and yields every 20 samples, every 12 candidates and after each
            // accepted route, so a search spreads over frames. The target's camera, position and
            // facing are captured once here, and the whole search scores against where the target
            // was at the start.
            searchingForSpot = true;
            if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
            Vector3 cam = target.gameplayCamera.transform.position;
            Vector3 tpos = target.transform.position;
            Vector3 fwd = target.gameplayCamera.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            float minD = Mathf.Max(C.MinPeekDistance.Value, minDistanceOverride);
            // The band is at least 10 m wide. For example, a back-off at 14 m with BackOffExtra 6
            // and MinPeekDistance 12 gives minD 20 and maxD max(StalkRange, 30). pref is
            // prefDistance pulled into the band.
            float maxD = Mathf.Max(C.StalkRange.Value, minD + 10f);
            float pref = Mathf.Clamp(Mathf.Max(prefDistance, minD), minD, maxD);
            float forget = C.FailedSpotMemorySeconds.Value;
            failedSpots.RemoveAll(failed => Time.time - failed.t > forget);

            var pts = new List<Vector3>();
            foreach (GameObject node in allAINodes)
            {
                if (node == null) continue;
                float nd = Vector3.Distance(node.transform.position, tpos);
                // AI nodes are kept from 0.85 × minD, giving a little slack under the band.
                if (nd >= minD * 0.85f && nd <= maxD) pts.Add(node.transform.position);
            }
            // Takes 70 navmesh samples: the first 50 within 60 degrees either side of the target's
            // facing and the last 20 in any direction, at radii from minD up to pref + 10, capped
            // at maxD.
            for (int i = 0; i < 70; i++)
            {
                float angle = i < 50 ? UnityEngine.Random.Range(-60f, 60f) : UnityEngine.Random.Range(0f, 360f);
                Vector3 dir = Quaternion.AngleAxis(angle, Vector3.up) * fwd;
                float r = UnityEngine.Random.Range(minD, Mathf.Min(maxD, pref + 10f));
                if (NavMesh.SamplePosition(tpos + dir * r, out NavMeshHit hit, 4f, NavMesh.AllAreas)) pts.Add(hit.position);
                if (i % 20 == 19) yield return null;
            }

            var cands = new List<(Vector3 pos, float score)>();
            int work = 0;
            int inView = 0;
            foreach (Vector3 q in pts)
            {
                if (++work % 12 == 0) yield return null;
                if (target == null || target.isPlayerDead) break;
                bool failedBefore = false;
                foreach (var old in failedSpots)
                {
                    if (Vector3.Distance(old.pos, q) < 3f) { failedBefore = true; break; }
                }
                if (failedBefore || NearOtherPianist(q)) continue;
                float d = Vector3.Distance(q, tpos);
                if (d < minD * 0.85f || d > maxD + 5f || !WatchTest(q, cam)) continue;
                inView++;
                Vector3 off = q - tpos;
                off.y = 0f;
                // With pref 34, a spot 30 m away straight ahead scores −4/4 + 1.5 × 1 = 0.5, plus
                // up to 0.4 random. One at 34 m straight behind scores only the random part.
                // Distance error costs 1 point per 4 m, and being in front earns up to 1.5.
                float s = -Mathf.Abs(d - pref) / 4f + 1.5f * Mathf.Max(0f, Vector3.Dot(fwd, off.normalized)) + (float)rng.NextDouble() * 0.4f;
                cands.Add((q, s));
            }
            // Sorted best first, and only the top 16 get a path query.
            cands.Sort((x, y) => y.score.CompareTo(x.score));

            var path = new NavMeshPath();
            (Vector3 pos, float score)? best = null;
            float bestScore = float.MinValue;
            int bestExposed = 0;
            int tried = 0;
            int tooSeen = 0;
            int tooClose = 0;
            foreach (var cand in cands)
            {
                if (++tried > 16) break;
                if (!agent.enabled || !agent.isOnNavMesh || !agent.CalculatePath(cand.pos, path)
                    || path.status != NavMeshPathStatus.PathComplete) continue;
                // Routes passing within 6 m of the target, or seen at more than 3 samples, are
                // rejected. Others lose 1 point per exposed sample, so a spot with a hidden route
                // can beat a slightly higher-scored one.
                var (exposed, closest) = PathExposure(path, cam, fwd, tpos);
                if (closest < 6f) tooClose++;
                else if (exposed > 3) tooSeen++;
                else
                {
                    float total = cand.score - exposed * 1f;
                    if (total > bestScore)
                    {
                        bestScore = total;
                        best = cand;
                        bestExposed = exposed;
                    }
                    yield return null;
                }
            }

            // Arrival state and the walking recheck reset whether or not a spot was found. With
            // none, DoStalk waits and asks again after a second.
            atSpot = false;
            timeAtSpot = 0f;
            spotCheckTimer = 2f;
            spotFails = 0;
            if (best.HasValue)
            {
                spot = best.Value.pos;
                spotOpen = true;
                Log($"Spot ({why}): {V(spot.Value)} {Vector3.Distance(spot.Value, tpos):0.0} m from target (wanted ~{pref:0}), route seen at {bestExposed} points; {pts.Count} points, {inView} in view, {tried} routes checked ({tooSeen} too visible, {tooClose} too close)");
            }
            else
            {
                spot = null;
                Log($"Spot ({why}): nothing usable ({pts.Count} points, {inView} in view, {tried} routes checked: {tooSeen} too visible, {tooClose} too close); waiting out of sight");
            }
            searchingForSpot = false;
        }

        // ---------- rage ----------

        private void HostUpdateRage(float dt)
        {
            // Works only in Stalk and pauses during a build-up, which sets rage itself. Unseen
            // rage drains at RageDrainRate per second, floored at 0: 5 per second over a 0.2 s
            // tick takes 1 point. A provoked creature does not drain. The warning check runs even
            // while unseen, so the tracked previous rage follows the drain.
            if (currentBehaviourStateIndex != (int)State.Stalk || buildingUp) return;
            bool seen = Time.time - lastSeenByClientTime < 0.5f;
            if (!seen && !provoked) Rage.Value = Mathf.Max(0f, Rage.Value - C.RageDrainRate.Value * dt);
            HostCheckWarnings();
        }

        [ServerRpc(RequireOwnership = false)]
        public void ReportRageServerRpc(int playerId, float screenFraction, bool approaching, bool visible)
        {
            // Any client may call this. A visible report refreshes lastSeenByClientTime in every
            // state, but rage grows only in Stalk outside a build-up. A player's first report
            // counts as one ScreenCheckInterval; later ones use the real gap capped at 0.5 s, so a
            // client that reports rarely gains at most 0.5 s worth per report.
            float now = Time.time;
            if (visible) lastSeenByClientTime = now;
            lastReportTime.TryGetValue(playerId, out float prevReport);
            lastReportTime[playerId] = now;
            if (currentBehaviourStateIndex != (int)State.Stalk || !visible || screenFraction <= 0f || buildingUp) return;
            float span = prevReport <= 0f ? Mathf.Max(0.05f, C.ScreenCheckInterval.Value) : Mathf.Clamp(now - prevReport, 0f, 0.5f);
            // With RageBuildRate 20, fraction 0.3, approaching with ApproachBonus 1.5 and a 0.25 s
            // gap: 20 × 0.3 × 1.5 × 0.25 = 2.25 rage, also added to that player's contribution.
            float gain = C.RageBuildRate.Value * Mathf.Clamp01(screenFraction) * (approaching ? C.ApproachBonus.Value : 1f) * span;
            if (gain <= 0f) return;
            Rage.Value = Mathf.Clamp(Rage.Value + gain, 0f, 100f);
            contributionByPlayer.TryGetValue(playerId, out float had);
            contributionByPlayer[playerId] = had + gain;
            HostCheckWarnings();
        }

        // Each client reports how much of its screen the pianist fills while it is unobstructed.
        private void ClientScreenCheck()
        {
            // Runs on every client at ScreenCheckInterval (at least 0.05 s), only in Stalk and
            // only for a living, controlled local player inside. Head, chest or feet must be in
            // the viewport, with a clear line to the head or chest. Otherwise it sends nothing, so
            // the server only ever hears visible reports.
            screenCheckTimer -= Time.deltaTime;
            if (screenCheckTimer > 0f) return;
            screenCheckTimer = Mathf.Max(0.05f, C.ScreenCheckInterval.Value);
            if (currentBehaviourStateIndex != (int)State.Stalk) return;
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || local.isPlayerDead || !local.isPlayerControlled || !local.isInsideFactory) return;
            Camera cam = local.gameplayCamera;
            if (cam == null) return;
            Vector3 head = EyePos();
            Vector3 chest = chestPoint != null ? chestPoint.position : transform.position + Vector3.up * 1.2f;
            Vector3 feet = feetPoint != null ? feetPoint.position : transform.position;
            Vector3 vHead = cam.WorldToViewportPoint(head);
            Vector3 vChest = cam.WorldToViewportPoint(chest);
            Vector3 vFeet = cam.WorldToViewportPoint(feet);
            if (!InView(vHead) && !InView(vChest) && !InView(vFeet)) return;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 camPos = cam.transform.position;
            bool clear = !Physics.Linecast(camPos, head, mask, QueryTriggerInteraction.Ignore)
                || !Physics.Linecast(camPos, chest, mask, QueryTriggerInteraction.Ignore);
            if (!clear) return;
            // Screen fraction is the vertical viewport span from head to feet: head at 0.8 and
            // feet at 0.3 give 0.5, whatever the width.
            float fraction = Mathf.Clamp01(Mathf.Abs(vHead.y - vFeet.y));
            Vector3 toMe = transform.position - local.transform.position;
            toMe.y = 0f;
            // Horizontal movement toward the creature faster than 0.5 m/s flags approaching, which
            // applies ApproachBonus on the server.
            float approach = local.thisController != null ? Vector3.Dot(local.thisController.velocity, toMe.normalized) : 0f;
            ReportRageServerRpc((int)local.playerClientId, fraction, approach > 0.5f, true);
        }

        /// <summary>
        /// z &gt; 0 rejects points behind the camera, which the viewport maths can otherwise map
        /// into the 0 to 1 range.
        /// </summary>
        private static bool InView(Vector3 v) => v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;

        // ---------- Enraged ----------

        private void EnterEnraged()
        {
            // Charge target priority: the sandwich player if still targetable, then the top rage
            // contributor, then the current target, then the closest player. The scream lasts
            // ScreamDuration when positive, else the scream clip's length, else 2.7 s.
            Frozen.Value = false;
            if (agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
            charging = false;
            killedSomeone = false;
            PlayerControllerB starer = sandwich && sandwichPlayer != null && PlayerIsTargetable(sandwichPlayer) ? sandwichPlayer : null;
            if (sandwich) EndSandwich(starer != null ? "enraged at " + starer.playerUsername : "enraged");
            chargeTarget = starer ?? TopContributor() ?? targetPlayer ?? GetClosestPlayer();
            stateTimer = C.ScreamDuration.Value > 0f ? C.ScreamDuration.Value : screamClip != null ? screamClip.length : 2.7f;
            buildingUp = false;
            provoked = false;
            agent.speed = 0f;
            SwitchToBehaviourClientRpc((int)State.Enraged);
            ScreamClientRpc(C.FearOnScream.Value);
            Log($"-> Enraged. Screaming {stateTimer:0.0}s, then charging {(chargeTarget != null ? chargeTarget.playerUsername : "nobody")}");
        }

        private PlayerControllerB TopContributor()
        {
            // Ids outside allPlayerScripts are skipped, and untargetable players are passed over,
            // so a dead top contributor hands the charge to the next. On a tie, the first entry
            // reached is kept.
            PlayerControllerB top = null;
            float most = -1f;
            foreach (KeyValuePair<int, float> kv in contributionByPlayer)
            {
                if (kv.Key < 0 || kv.Key >= StartOfRound.Instance.allPlayerScripts.Length) continue;
                PlayerControllerB p = StartOfRound.Instance.allPlayerScripts[kv.Key];
                if (p != null && PlayerIsTargetable(p) && kv.Value > most)
                {
                    most = kv.Value;
                    top = p;
                }
            }
            return top;
        }

        private void DoEnraged(float dt)
        {
            // The scream phase comes first. The creature stands still and turns to the target only
            // when it has a clear line in any direction. When the timer runs out, the charge
            // begins with charge door speed and the looping sound.
            stateTimer -= dt;
            if (!charging)
            {
                agent.speed = 0f;
                if (chargeTarget != null && RageSees(chargeTarget, true)) FaceTarget(chargeTarget);
                if (stateTimer <= 0f)
                {
                    charging = true;
                    chargeFor = 0f;
                    rageSearchFor = 0f;
                    wanderRepick = 0f;
                    lastSeenPos = null;
                    openDoorSpeedMultiplier = C.ChargeDoorSpeedMultiplier.Value;
                    SetLoopClientRpc(true);
                    Log("Charging! (only at a player it can see; otherwise it searches)");
                }
                return;
            }
            if (killedSomeone)
            {
                EnterRetreat();
                return;
            }

            // It charges only a player it sees within its view cone: the chosen target first,
            // otherwise the nearest visible player, who becomes the new target. chargeFor counts
            // only time spent seeing someone, so searching does not use up ChargeMaxSeconds.
            PlayerControllerB victim = chargeTarget != null && PlayerIsTargetable(chargeTarget) && RageSees(chargeTarget, false)
                ? chargeTarget : NearestRageVisible();
            if (victim != null)
            {
                if (victim != chargeTarget || rageSearchFor > 0f) Log("Rage: sees " + victim.playerUsername + ", charging");
                chargeTarget = victim;
                lastSeenPos = victim.transform.position;
                rageSearchFor = 0f;
                chargeFor += dt;
                if (chargeFor > C.ChargeMaxSeconds.Value)
                {
                    Log("Charge timed out");
                    EnterRetreat();
                    return;
                }
                agent.speed = C.ChargeSpeed.Value;
                targetPlayer = victim;
                SetMovingTowardsTargetPlayer(victim);
                return;
            }

            // rageSearchFor is 0 only on the first unseen tick after seeing someone, so this logs
            // once per search.
            if (rageSearchFor == 0f)
                Log("Rage: nobody in sight, searching" + (lastSeenPos.HasValue ? " (last seen spot first)" : ""));
            rageSearchFor += dt;
            if (rageSearchFor > C.RageSearchSeconds.Value)
            {
                ResetCalm($"rage search found nobody in {C.RageSearchSeconds.Value:0}s");
                return;
            }
            movingTowardsTargetPlayer = false;
            targetPlayer = null;
            agent.speed = C.RageSearchSpeed.Value;
            // The search goes to the last seen position first. Within 2 m that position is cleared
            // and wandering takes over on the same tick, picking a random node every 8 s or on
            // arrival within 1.5 m.
            if (lastSeenPos.HasValue)
            {
                if (Vector3.Distance(transform.position, lastSeenPos.Value) < 2f)
                {
                    lastSeenPos = null;
                    wanderRepick = 0f;
                }
                else
                {
                    SetDestinationToPosition(lastSeenPos.Value, false);
                    return;
                }
            }
            wanderRepick -= dt;
            if (wanderRepick <= 0f || (agent.enabled && !agent.pathPending && agent.remainingDistance < 1.5f))
            {
                Transform node = RandomSearchNode();
                if (node != null)
                {
                    SetDestinationToPosition(node.position, false);
                    Log("Rage search -> " + node.name);
                }
                wanderRepick = 8f;
            }
        }

        private bool RageSees(PlayerControllerB p, bool anyDirection)
        {
            // Range is RageSightRange from the drawn eye to the camera. Unless anyDirection is
            // set, players beyond 5 m must also be within half of RageViewAngle of its facing: 60
            // degrees either side for 120. Closer players are seen in any direction.
            if (p == null || p.gameplayCamera == null) return false;
            Vector3 from = EyePos();
            Vector3 to = p.gameplayCamera.transform.position;
            float d = Vector3.Distance(from, to);
            if (d > C.RageSightRange.Value) return false;
            if (!anyDirection && d > 5f)
            {
                Vector3 dir = to - transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, dir) > C.RageViewAngle.Value * 0.5f) return false;
            }
            return !Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        private PlayerControllerB NearestRageVisible()
        {
            // Nearest by body distance among targetable players who pass the cone check.
            PlayerControllerB nearest = null;
            float best = float.MaxValue;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !PlayerIsTargetable(p) || !RageSees(p, false)) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d < best)
                {
                    best = d;
                    nearest = p;
                }
            }
            return nearest;
        }

        private Transform RandomSearchNode()
        {
            // Makes up to 12 random draws, and a node must be 8 to 40 m away with a complete path.
            // When the agent cannot query paths, the first drawn node in range is taken unchecked.
            // Returns null when every draw fails, and the caller picks again after 8 s.
            if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
            if (allAINodes == null || allAINodes.Length == 0) return null;
            var path = new NavMeshPath();
            for (int i = 0; i < 12; i++)
            {
                GameObject node = allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)];
                if (node == null) continue;
                float d = Vector3.Distance(transform.position, node.transform.position);
                if (d < 8f || d > 40f) continue;
                if (!agent.enabled || !agent.isOnNavMesh
                    || (agent.CalculatePath(node.transform.position, path) && path.status == NavMeshPathStatus.PathComplete))
                    return node.transform;
            }
            return null;
        }

        private void ResetCalm(string why)
        {
            // Stops the charge loop on clients, restores normal door speed, and clears rage and
            // the ledger. EnterStalk clears the rest when the ResetCooldownSeconds countdown ends.
            charging = false;
            SetLoopClientRpc(false);
            openDoorSpeedMultiplier = enemyType != null ? enemyType.doorSpeedMultiplier : 1f;
            Rage.Value = 0f;
            contributionByPlayer.Clear();
            movingTowardsTargetPlayer = false;
            targetPlayer = null;
            stateTimer = C.ResetCooldownSeconds.Value;
            agent.speed = 0f;
            SwitchToBehaviourClientRpc((int)State.Reset);
            Log($"-> Reset ({why}), cooldown {stateTimer:0}s");
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            // Kills only during the charge (whose loop every client plays), outside test mode, and
            // at most once a second. The kill happens on the peer where this collision runs, then
            // server RPCs let the server start the retreat, the key head, fear and the death
            // cause for all clients.
            base.OnCollideWithPlayer(other);
            if (isEnemyDead || currentBehaviourStateIndex != (int)State.Enraged || !loopPlaying) return;
            if (TestMode.Value) return;
            if (timeSinceHitLocalPlayer < 1f) return;
            PlayerControllerB victim = MeetsStandardPlayerCollisionConditions(other, false, false);
            if (victim == null || HungToDryCompat.Spared(victim)) return;
            timeSinceHitLocalPlayer = 0f;
            // Ragdoll push of 8 units away from the creature plus 6 upward.
            Vector3 push = (victim.transform.position - transform.position).normalized * 8f + Vector3.up * 6f;
            victim.KillPlayer(push, true, CauseOfDeath.Strangulation, 2, default(Vector3), false);
            KilledPlayerServerRpc((int)victim.playerClientId);
            int variant = TTIDeathCause.PickIfKilled(victim, "Pianist", "charge");
            if (variant >= 0) DeathCauseServerRpc((int)victim.playerClientId, variant);
        }

        [ServerRpc(RequireOwnership = false)]
        public void DeathCauseServerRpc(int playerId, int variant)
        {
            // Relays the variant chosen on the killing client to every client.
            Log($"DEATH CAUSE: player {playerId} reports variant {variant}");
            DeathCauseClientRpc(playerId, variant);
        }

        [ClientRpc]
        public void DeathCauseClientRpc(int playerId, int variant)
        {
            TTIDeathCause.Apply(playerId, "Pianist", "charge", variant);
        }

        [ServerRpc(RequireOwnership = false)]
        public void KilledPlayerServerRpc(int playerId)
        {
            // killedSomeone makes the next Enraged tick retreat. Fear reaches players within 30 m
            // who can see the creature.
            Log($"Killed player {playerId}");
            killedSomeone = true;
            AttachKeyHeadClientRpc(playerId);
            FearClientRpc(C.FearOnKill.Value, 30f, true);
        }

        // ---------- Retreat ----------

        private void EnterRetreat()
        {
            // The farthest reachable node becomes favoriteSpot, which DoRetreat uses as its goal.
            // Charge door speed stays on during the retreat.
            charging = false;
            SwitchToBehaviourClientRpc((int)State.Retreat);
            stateTimer = C.RetreatMaxSeconds.Value;
            openDoorSpeedMultiplier = C.ChargeDoorSpeedMultiplier.Value;
            Transform away = NodeFarthestFromAllPlayers();
            favoriteSpot = away;
            if (away != null) SetDestinationToPosition(away.position, true);
            movingTowardsTargetPlayer = false;
            targetPlayer = null;
            Log("-> Retreat to " + (away != null ? away.name : "nowhere"));
        }

        private void DoRetreat(float dt)
        {
            // Ends in a calm Reset on arrival within 2 m, at RetreatMaxSeconds, or at once when no
            // node was found.
            stateTimer -= dt;
            agent.speed = C.RetreatSpeed.Value;
            bool arrived = favoriteSpot != null && Vector3.Distance(transform.position, favoriteSpot.position) < 2f;
            if (arrived || stateTimer <= 0f || favoriteSpot == null) ResetCalm(arrived ? "arrived" : "timed out");
        }

        private Transform NodeFarthestFromAllPlayers()
        {
            // Scores each node by its distance to the nearest living inside player, or by its
            // distance from the creature when there are none. Only a node that would beat the
            // current best is path checked, and at most 25 checks run. After that, better nodes
            // are taken without a check.
            if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
            StartOfRound sor = StartOfRound.Instance;
            Transform bestNode = null;
            float best = -1f;
            var path = new NavMeshPath();
            int pathChecks = 0;
            foreach (GameObject node in allAINodes)
            {
                if (node == null) continue;
                float nearest = float.MaxValue;
                for (int i = 0; i < sor.allPlayerScripts.Length; i++)
                {
                    PlayerControllerB p = sor.allPlayerScripts[i];
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) continue;
                    nearest = Mathf.Min(nearest, Vector3.Distance(node.transform.position, p.transform.position));
                }
                if (nearest == float.MaxValue) nearest = Vector3.Distance(node.transform.position, transform.position);
                if (nearest > best)
                {
                    if (pathChecks < 25 && agent.enabled && agent.isOnNavMesh)
                    {
                        pathChecks++;
                        if (!agent.CalculatePath(node.transform.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                    }
                    best = nearest;
                    bestNode = node.transform;
                }
            }
            return bestNode;
        }

        // ---------- damage and death ----------

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // HP changes on each peer where this runs. Rage, the ledger and provoking change only
            // on the owner.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            PlayOneShot(creatureVoice, Pick(hurtClips, hurtClip) ?? FB(PlaceholderAudio.Hurt), 0.7f);
            // Fractional damage carries over: with multiplier 0.5, the first hit of force 1 deals
            // 0 and keeps 0.5, and the second deals 1.
            damageAccumulator += force * Mathf.Max(0f, C.DamageTakenMultiplier.Value);
            int damage = Mathf.FloorToInt(damageAccumulator);
            damageAccumulator -= damage;
            enemyHP -= damage;
            if (!IsOwner) return;

            if (currentBehaviourStateIndex == (int)State.Stalk)
            {
                // In Stalk a hit raises rage by RageJumpOnHit and credits the hitter, making them
                // the likely charge target. With HitProvokes the build-up starts or carries on,
                // and it then neither aborts nor drains.
                Rage.Value = Mathf.Clamp(Rage.Value + C.RageJumpOnHit.Value, 0f, 100f);
                if (playerWhoHit != null)
                {
                    contributionByPlayer.TryGetValue((int)playerWhoHit.playerClientId, out float had);
                    contributionByPlayer[(int)playerWhoHit.playerClientId] = had + C.RageJumpOnHit.Value;
                }
                HostCheckWarnings();
                if (C.HitProvokes.Value && !isEnemyDead && currentBehaviourStateIndex == (int)State.Stalk)
                {
                    provoked = true;
                    if (!buildingUp) StartBuildUp();
                    Log("Provoked by a hit: build-up locked in, enrages when the warning ends");
                }
            }
            Log($"Hit for {force} (x{C.DamageTakenMultiplier.Value}) -> HP {enemyHP}, rage {Rage.Value:0}");
            if (enemyHP <= 0 && !isEnemyDead)
            {
                // The spot search is stopped before death, so it stops choosing spots for a dead
                // creature.
                if (spotSearch != null) StopCoroutine(spotSearch);
                KillEnemyOnOwnerClient(false);
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            // Restores animator speed and the model's rest position so the corpse is not left
            // paused or leaning. It then disables solid colliders, navmesh obstacles and character
            // controllers, and trigger colliders stay on.
            base.KillEnemy(destroy);
            StopLoop();
            if (creatureAnimator != null) creatureAnimator.speed = 1f;
            PlayOneShot(creatureVoice, deathClip ?? FB(PlaceholderAudio.DeathCrash), 1f);
            if (modelTf != null) modelTf.localPosition = modelBasePos;
            // The corpse stays but can be walked through.
            int disabled = 0;
            foreach (Collider col in GetComponentsInChildren<Collider>(true))
            {
                if (!col.isTrigger && col.enabled) { col.enabled = false; disabled++; }
            }
            foreach (NavMeshObstacle obstacle in GetComponentsInChildren<NavMeshObstacle>(true))
            {
                if (obstacle.enabled) { obstacle.enabled = false; disabled++; }
            }
            foreach (CharacterController cc in GetComponentsInChildren<CharacterController>(true))
            {
                if (cc.enabled) { cc.enabled = false; disabled++; }
            }
            Log($"KILLED at {transform.position}; corpse stays, {disabled} solid component(s) disabled (walk-through)");
        }

        private void Heartbeat()
        {
            // Owner-only status line every HeartbeatSeconds while debug logging is on. los is a
            // plain linecast from eye to the target's camera.
            float every = C.HeartbeatSeconds.Value;
            if (!C.DebugLogging.Value || every <= 0f) return;
            heartbeatTimer -= Time.deltaTime;
            if (heartbeatTimer > 0f) return;
            heartbeatTimer = every;
            PlayerControllerB t = chargeTarget ?? targetPlayer;
            string who = t != null ? $"{t.playerUsername}#{t.playerClientId}" : "none";
            string dist = t != null ? Vector3.Distance(transform.position, t.transform.position).ToString("0.0") : "-";
            string los = t != null
                ? (!Physics.Linecast(eye.position, t.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)).ToString()
                : "-";
            string anim = "-";
            if (creatureAnimator != null && creatureAnimator.isActiveAndEnabled)
            {
                AnimatorClipInfo[] clips = creatureAnimator.GetCurrentAnimatorClipInfo(0);
                if (clips.Length != 0 && clips[0].clip != null) anim = clips[0].clip.name;
            }
            Vector3 pos = transform.position;
            float speed = agent != null && agent.enabled ? agent.velocity.magnitude : 0f;
            string coil = sandwich
                ? " coilSandwich=" + (sandwichInPlace ? "holding" : "walking") + ":" + (sandwichPlayer != null ? sandwichPlayer.playerUsername : "?")
                : "";
            Log($"HB state={(State)currentBehaviourStateIndex} pos=({pos.x:0.0},{pos.y:0.0},{pos.z:0.0}) speed={speed:0.0} target={who} dist={dist} los={los} anim={anim} hp={enemyHP}{(isEnemyDead ? " DEAD" : "")} rage={Rage.Value:0} frozen={Frozen.Value} lean={LeanMeters.Value:0.0}{coil}");
        }

        // ---------- client RPCs ----------

        [ClientRpc]
        public void PeekClientRpc(int side)
        {
            SafeTrigger(side > 0 ? "peekRight" : "peekLeft");
        }

        [ClientRpc]
        public void PullBackClientRpc()
        {
            SafeTrigger("pullBack");
        }

        [ClientRpc]
        public void TwitchClientRpc()
        {
            StartCoroutine(TwitchRoutine());
        }

        private IEnumerator TwitchRoutine()
        {
            // Unpauses the animator for 0.15 s so the twitch trigger can play, then pauses it
            // again only if the creature is still frozen.
            if (creatureAnimator == null) yield break;
            creatureAnimator.speed = 1f;
            SafeTrigger("twitch");
            yield return new WaitForSeconds(0.15f);
            if (Frozen.Value) creatureAnimator.speed = 0f;
        }

        [ClientRpc]
        public void PlayNoteClientRpc(int variant)
        {
            // Abs and modulo keep any variant inside the clip array. Linear rolloff and the
            // networked max distance are set on creatureVoice itself, so they stay for later
            // sounds on that source.
            AudioClip clip = noteClips.Length != 0
                ? noteClips[Mathf.Abs(variant) % noteClips.Length]
                : FB(() => PlaceholderAudio.Note(variant));
            if (creatureVoice != null)
            {
                creatureVoice.maxDistance = SyncNoteMaxDistance.Value;
                creatureVoice.rolloffMode = AudioRolloffMode.Linear;
            }
            PlayOneShot(creatureVoice, clip, 1f);
        }

        [ClientRpc]
        public void ScreamClientRpc(float fearLevel)
        {
            // Animator speed is forced to 1 because the creature may have been frozen. Fear
            // reaches local players within 40 m without needing sight.
            if (creatureAnimator != null) creatureAnimator.speed = 1f;
            SafeTrigger("scream");
            PlayOneShot(creatureVoice, screamClip ?? FB(PlaceholderAudio.Scream), 1f);
            ApplyLocalFear(fearLevel, 40f, false);
        }

        [ClientRpc]
        public void WarningClientRpc(int which)
        {
            // Level 1 plays at 0.8 volume and anything higher at full. The build-up plays its
            // second warning through BuildUpClientRpc instead.
            if (which <= 1)
            {
                PlayOneShot(creatureVoice, Pick(warning1Clips, warning1Clip) ?? FB(() => PlaceholderAudio.Warning(1)), 0.8f);
                return;
            }
            PlayOneShot(creatureVoice, Pick(warning2Clips, warning2Clip) ?? FB(() => PlaceholderAudio.Warning(2)), 1f);
        }

        [ClientRpc]
        public void FearClientRpc(float fearLevel, float maxDistance, bool requireLineOfSight)
        {
            ApplyLocalFear(fearLevel, maxDistance, requireLineOfSight);
        }

        private void ApplyLocalFear(float fearLevel, float maxDistance, bool requireLineOfSight)
        {
            // A level of 0 or less does nothing. The local player must be alive, controlled,
            // allowed by TTIPresence.MayAffect and within maxDistance. With requireLineOfSight, a
            // point 1.5 m up the creature must also be in a 70 degree view within that range. The
            // level is clamped to 0..1.
            if (fearLevel <= 0f) return;
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || local.isPlayerDead || !local.isPlayerControlled || !TTIPresence.MayAffect(local, transform.position)) return;
            if (Vector3.Distance(local.transform.position, transform.position) > maxDistance) return;
            if (requireLineOfSight
                && !local.HasLineOfSightToPosition(transform.position + Vector3.up * 1.5f, 70f, Mathf.CeilToInt(maxDistance), -1f, -1)) return;
            local.JumpToFearLevel(Mathf.Clamp01(fearLevel), true);
        }

        [ClientRpc]
        public void SetLoopClientRpc(bool on)
        {
            // loopPlaying drives the stomp timer in ClientLoopAudio. Volume is the saved base
            // volume times the loop clip's gain, and Play is skipped when the source is already
            // playing.
            loopPlaying = on;
            SafeBool("charging", on);
            if (on) SafeTrigger("charge");
            AudioSource src = loopSource ?? creatureSFX;
            if (src == null) return;
            if (on)
            {
                src.clip = mashLoopClip ?? FB(PlaceholderAudio.MashLoop);
                src.loop = true;
                src.volume = loopBaseVolume * Gain(src.clip);
                if (!src.isPlaying) src.Play();
            }
            else
            {
                StopLoop();
            }
        }

        private void StopLoop()
        {
            // Clears only a looping source, so a source used just for one-shots is left alone.
            loopPlaying = false;
            AudioSource src = loopSource ?? creatureSFX;
            if (src != null && src.loop)
            {
                src.Stop();
                src.loop = false;
                src.clip = null;
            }
        }

        private void ClientLean()
        {
            // The Model child and its rest position are looked up once. The lean eases at 1.4 m/s,
            // so 0.7 m takes half a second, and it holds its value while frozen.
            if (modelTf == null)
            {
                modelTf = transform.Find("Model");
                if (modelTf == null) return;
                modelBasePos = modelTf.localPosition;
            }
            if (!Frozen.Value) leanVisual = Mathf.MoveTowards(leanVisual, LeanMeters.Value, Time.deltaTime * 1.4f);
            modelTf.localPosition = modelBasePos + Vector3.right * leanVisual;
        }

        private bool LeanReached() => Mathf.Abs(leanVisual - LeanMeters.Value) < 0.03f;

        private void ClientAnimSpeed()
        {
            // Speed comes from position change between frames, so it needs no agent data on
            // clients. At 60 fps the blend factor is 1 − e^(−8 × 0.0167) ≈ 0.125 per frame. Speed
            // is capped at 20 m/s and forced to 0 while frozen.
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            Vector3 pos = transform.position;
            float speed = (pos - lastPos).magnitude / dt;
            lastPos = pos;
            animSpeed = Mathf.Lerp(animSpeed, Mathf.Min(speed, 20f), 1f - Mathf.Exp(-dt * 8f));
            if (creatureAnimator != null && HasParam("speed"))
                creatureAnimator.SetFloat("speed", Frozen.Value ? 0f : animSpeed);
        }

        private void ClientLoopAudio()
        {
            if (!loopPlaying) return;
            // Plays a stomp every 0.32 s while the charge loop runs.
            stompTimer -= Time.deltaTime;
            if (stompTimer <= 0f)
            {
                stompTimer = 0.32f;
                PlayOneShot(creatureSFX, Pick(stompClips, stompClip) ?? FB(PlaceholderAudio.Stomp), 0.9f);
            }
        }

        [ClientRpc]
        public void AttachKeyHeadClientRpc(int playerId)
        {
            // The kill sting plays through the HUD's UI audio and only on the client whose player
            // id matches, so only the victim hears it.
            PlayOneShot(creatureSFX, killClip ?? FB(PlaceholderAudio.KillHit), 1f);
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (killStingClip != null && local != null && (int)local.playerClientId == playerId
                && HUDManager.Instance != null && HUDManager.Instance.UIAudio != null)
                HUDManager.Instance.UIAudio.PlayOneShot(killStingClip, Gain(killStingClip));
            SafeTrigger("kill");
            StartCoroutine(AttachKeyHead(playerId));
        }

        // Waits for the ragdoll, hides its spring parts and puts a piano key on its head.
        private IEnumerator AttachKeyHead(int playerId)
        {
            // Waits up to 5 s of frames for the ragdoll. Renderers under bones whose names contain
            // "spring" are hidden. The head is the first bone named spine.004 or containing
            // "head", else the first body part. The fallback cube has its collider destroyed, so
            // the prop adds no collision, and uses HDRP/Lit when that shader is found, else
            // Standard.
            StartOfRound sor = StartOfRound.Instance;
            if (playerId < 0 || playerId >= sor.allPlayerScripts.Length) yield break;
            PlayerControllerB p = sor.allPlayerScripts[playerId];
            float wait = 0f;
            while (p.deadBody == null && wait < 5f)
            {
                wait += Time.deltaTime;
                yield return null;
            }
            DeadBodyInfo body = p.deadBody;
            if (body == null)
            {
                Log($"No dead body found for player {playerId} to attach the key head to");
                yield break;
            }
            Transform head = null;
            foreach (Transform bone in body.GetComponentsInChildren<Transform>(true))
            {
                string boneName = bone.name.ToLowerInvariant();
                if (boneName.Contains("spring"))
                {
                    Renderer r = bone.GetComponentInChildren<Renderer>();
                    if (r != null) r.enabled = false;
                }
                if (head == null && (boneName == "spine.004" || boneName.Contains("head"))) head = bone;
            }
            if (head == null && body.bodyParts != null && body.bodyParts.Length != 0) head = body.bodyParts[0].transform;
            if (head == null)
            {
                Log("No head bone found on the ragdoll");
                yield break;
            }
            GameObject key;
            if (keyHeadPropPrefab != null)
            {
                key = UnityEngine.Object.Instantiate(keyHeadPropPrefab, head);
            }
            else
            {
                key = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(key.GetComponent<Collider>());
                key.transform.SetParent(head, false);
                key.transform.localScale = new Vector3(0.09f, 0.055f, 0.42f);
                MeshRenderer mr = key.GetComponent<MeshRenderer>();
                mr.material = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"));
                mr.material.color = new Color(0.92f, 0.88f, 0.75f);
            }
            key.name = "PianoKeyHead";
            key.transform.localPosition = new Vector3(0f, 0.12f, 0.1f);
            key.transform.localRotation = Quaternion.Euler(-20f, 0f, 0f);
            Log($"Attached piano-key head to {head.name} of player {playerId}");
        }

        // ---------- helpers ----------

        private void SafeTrigger(string name)
        {
            // Missing parameters are skipped, so an animator controller without them still works.
            if (creatureAnimator == null || !HasParam(name)) return;
            creatureAnimator.SetTrigger(name);
        }

        private void SafeBool(string name, bool v)
        {
            if (creatureAnimator == null || !HasParam(name)) return;
            creatureAnimator.SetBool(name, v);
        }

        private bool HasParam(string name)
        {
            // Only misses are cached. A name that exists is found again by scanning the parameters
            // on every call.
            if (missingParams.Contains(name)) return false;
            foreach (AnimatorControllerParameter param in creatureAnimator.parameters)
            {
                if (param.name == name) return true;
            }
            missingParams.Add(name);
            return false;
        }

        /// <summary>
        /// The factory runs only when fallbacks are on, so no PlaceholderAudio clip is built
        /// otherwise.
        /// </summary>
        private AudioClip FB(System.Func<AudioClip> make) => useFallbackAudio ? make() : null;

        private float Gain(AudioClip clip)
        {
            // With names [scream] and values [0.5], a clip named scream gets 0.5 and any other
            // clip gets 1.
            if (clip == null || soundGainNames == null) return 1f;
            for (int i = 0; i < soundGainNames.Length && i < soundGainValues.Length; i++)
            {
                if (soundGainNames[i] == clip.name) return Mathf.Max(0f, soundGainValues[i]);
            }
            return 1f;
        }

        private AudioClip Pick(AudioClip[] variants, AudioClip single)
        {
            // Draws uniformly from the variants with the instance's System.Random.
            if (variants != null && variants.Length != 0) return variants[rng.Next(0, variants.Length)];
            return single;
        }

        public override bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkForMineshaftStartTile = true)
        {
            // Adds the TTIPresence.MayAffect and HungToDryCompat.Spared checks on top of the base
            // rules, and every PlayerIsTargetable call in this class goes through it.
            return base.PlayerIsTargetable(playerScript, cannotBeInShip, overrideInsideFactoryCheck, checkForMineshaftStartTile)
                && TTIPresence.MayAffect(playerScript, transform.position)
                && !HungToDryCompat.Spared(playerScript);
        }

        // Shows or hides the pianist (mesh and audio) for this client depending on whether it may affect the viewer.
        private void PresenceGate()
        {
            // perceived is null until the first check. A first check that shows the creature
            // leaves the mesh and audio as they are. Later changes toggle the mesh and mute or
            // unmute every child audio source.
            bool shown = TTIPresence.MayAffect(TTIPresence.Viewer(), transform.position);
            if (perceived == shown) return;
            bool first = !perceived.HasValue;
            perceived = shown;
            if (first && shown) return;
            EnableEnemyMesh(shown, false, false);
            foreach (AudioSource src in GetComponentsInChildren<AudioSource>(true)) src.mute = !shown;
            Log("presence: " + (shown ? "shown to" : "HIDDEN from") + " this client (" + (TTIPresence.InsidePos(transform.position) ? "inside" : "OUTSIDE") + ")");
        }

        // After a second outside the facility, warp to the nearest inside AI node.
        private void KeepInside()
        {
            // Any frame inside resets the timer. After a continuous second outside, it drops the
            // target and warps the agent, or moves the transform when the agent is off, to the
            // nearest inside AI node. With no inside node it stays put and checks again a second
            // later.
            if (TTIPresence.InsidePos(transform.position))
            {
                outsideCheck = 0f;
                return;
            }
            if ((outsideCheck += Time.deltaTime) < 1f) return;
            outsideCheck = 0f;
            if (allAINodes == null || allAINodes.Length == 0) return;
            GameObject nearest = null;
            float best = float.MaxValue;
            foreach (GameObject node in allAINodes)
            {
                if (node == null || !TTIPresence.InsidePos(node.transform.position)) continue;
                float d = Vector3.Distance(node.transform.position, transform.position);
                if (d < best)
                {
                    best = d;
                    nearest = node;
                }
            }
            if (nearest == null) return;
            Plugin.Logger.LogWarning($"[Pianist#{thisEnemyIndex}] was OUTSIDE the facility at {transform.position}: sent back inside to {nearest.transform.position} (rule 10)");
            targetPlayer = null;
            if (agent != null && agent.enabled)
            {
                agent.Warp(nearest.transform.position);
                return;
            }
            transform.position = nearest.transform.position;
        }

        private void PlayOneShot(AudioSource src, AudioClip clip, float vol)
        {
            // Multiplies the caller's volume by the clip gain, so 0.7 × 0.5 = 0.35, and relays the
            // same sound and volume through TTIPresence.RelayWalkie.
            if (src == null || clip == null) return;
            vol *= Gain(clip);
            src.PlayOneShot(clip, vol);
            TTIPresence.RelayWalkie(src, clip, vol);
        }
    }
}
