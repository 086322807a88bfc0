/*
 * A server-run state machine for a creature that picks up scrap, leaves it as bait near a vent,
 * hides, and ambushes a player who lifts the bait. DoAIInterval on the owner picks the state and
 * steps it forward. Each visible step goes out as a ClientRpc, and every client replays it against
 * the shared Sync timetable from the moment it handles that RPC. During the ambush the server
 * sends the rush path once, and each client then moves the model itself in LateUpdate from
 * ambushT0. The client of the held player alone runs its camera, body visibility and health
 * damage, while NetworkVariables carry the host's config values and the current vent position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using TrueTerrorInside.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TrueTerrorInside
{
    /// <summary>
    /// Gutter Wisp: collects scrap and carries it out as bait in front of a vent. Whoever takes the bait
    /// is grabbed by the ankle, hauled back to the vent and dragged under the floor, drained and spat out
    /// of another vent elsewhere in the facility. A victim already at or below the drain floor is shredded.
    /// All ClientRpc timings run on each client's clock, from the moment that client handles the RPC.
    /// </summary>
    public class GutterWispAI : TTIMonsterAI
    {
        /// <summary>
        /// Timetable in seconds. Ambush entries count from Enter(Ambush) on the server and from
        /// ambushT0 on clients. Shred entries count from Enter(Shred), and ScreechEnd counts from
        /// Enter(Flee). The others are delays inside single RPCs or sub-phases.
        /// </summary>
        public static class Sync
        {
            /// <summary>
            /// VentInSqueeze delays the vent sounds in VentInClientRpc. VentInGone is how long
            /// DoHidden waits before hiding the model and warping the agent. DoDrag backdates its
            /// clock by VentInGone so the hide happens on the next interval.
            /// </summary>
            public const float VentInSqueeze = 0.35f;
            public const float VentInGone = 1.10f;
            /// <summary>
            /// BurstOut delays the burst sound and fear after BurstClientRpc. BurstLunge is both
            /// the server's wait before it computes the rush path and the time until which PathPos
            /// holds the model at pathStart.
            /// </summary>
            public const float BurstOut = 0.25f;
            public const float BurstLunge = 0.70f;
            /// <summary>
            /// GrabClose delays the grab sound in GrabClientRpc. RushEnd closes the smoothstep rush
            /// that began at BurstLunge, so the rush takes 0.45 s.
            /// </summary>
            public const float GrabClose = 0.25f;
            public const float RushEnd = 1.15f;
            /// <summary>
            /// At AnkleGrab the server tests the claw against the victim. The model waits at
            /// GrabPoint from RushEnd to HaulStart, then travels back along the path until HaulEnd,
            /// timed by HaulProgress.
            /// </summary>
            public const float AnkleGrab = 1.37f;
            public const float HaulStart = 1.85f;
            public const float HaulEnd = 4.75f;
            /// <summary>
            /// The grab RPC arrives at AnkleGrab, so the sink sounds in AnkleGrabClientRpc fire
            /// SinkStart - AnkleGrab = 3.78 s after it. DragUnder is when the server hides the
            /// Wisp, drains the victim and switches to Drag.
            /// </summary>
            public const float SinkStart = 5.15f;
            public const float DragUnder = 5.95f;
            /// <summary>
            /// ClipReach and GrabTolerance are multiplied by modelScale wherever they are used.
            /// RushMax is compared unscaled against the floor distance.
            /// </summary>
            public const float ClipReach = 1.85f;      // claw reach between the Wisp and the victim
            public const float RushMax = 25f;          // farther along the floor than this = they got away
            public const float GrabTolerance = 3f;     // victim farther than this off the claw is missed
            /// <summary>
            /// ShredKill is when the kill RPC is sent. ShredLift is how high HoldPose raises the
            /// shred victim over its first 0.3 s. ShredEnd is when FinishShred runs after the
            /// frenzy.
            /// </summary>
            public const float ShredKill = 0.92f;
            public const float ShredLift = 0.35f;
            public const float ShredEnd = 2.40f;
            /// <summary>
            /// ScreechJaw delays the scream after the screech trigger. ScreechEnd, 1.6 s, is how
            /// long DoFlee stands still before it runs.
            /// </summary>
            public const float ScreechJaw = 0.2f;
            public const float ScreechEnd = 1.1f + 0.4f + 0.1f;
            /// <summary>
            /// SpitOut delays the spit sound and mist after SpitClientRpc. ScrapeDown is how long
            /// Carry phase 1 waits before the bait is dropped.
            /// </summary>
            public const float SpitOut = 0.35f;
            public const float ScrapeDown = 0.4f;
            // The haul: tug-pauses along the way back to the vent.
            public static readonly float[] Tugs = { 2.00f, 2.75f, 3.50f, 4.25f };
            /// <summary>
            /// Six swipe times, one SwipeClientRpc each, indexed by phase 0..5. Seven frenzy times
            /// follow the kill, indexed by phase 100..106. DoShred sends at most one of each per AI
            /// interval, so two that fall due together go out on consecutive intervals.
            /// </summary>
            public static readonly float[] ShredSwipes = { 0.30f, 0.40f, 0.53f, 0.62f, 0.75f, 0.85f };
            public static readonly float[] ShredFrenzy = { 1.08f, 1.19f, 1.31f, 1.44f, 1.53f, 1.68f, 1.86f };
        }

        /// <summary>
        /// Each member's integer value is what currentBehaviourStateIndex stores and what
        /// DoAIInterval casts back, so reordering the members changes which state an index means.
        /// </summary>
        public enum State { Collect, Carry, Hidden, Ambush, Drag, Shred, Flee, Vulnerable, Retreat }

        /// <summary>
        /// Reads the live config each time. Values that clients need are copied by the server into
        /// the NetworkVariables below or passed as RPC arguments.
        /// </summary>
        private GutterWispConfig C => Plugin.Cfg.GutterWisp;

        /// <summary>
        /// Enter sets stateStart, and InState measures from it. Several branches overwrite
        /// stateStart after Enter to carry a timeline across a state change.
        /// </summary>
        private float stateStart;
        /// <summary>
        /// Throttles FindScrap to once every 2 s while Collect has no target.
        /// </summary>
        private float nextScrapSearch;
        /// <summary>
        /// Counts down by AIIntervalTime and is reset to 1 s, so the breath check runs about once
        /// per second of AI time. breathing holds the last value sent in BreathClientRpc.
        /// </summary>
        private float breathCheck;
        /// <summary>
        /// Sub-step within the current state. Enter resets it to 0. Ambush uses 0-2, Drag uses 2-3,
        /// Carry uses 0-2, and Shred uses swipe indices, then 100+ after the kill.
        /// </summary>
        private int phase;

        /// <summary>
        /// Server-side targets. bait is the item the Wisp dropped and is watched from Hidden. It is
        /// cleared whenever it is taken out of range, disappears or times out, and a null bait
        /// means no ambush can start.
        /// </summary>
        private GrabbableObject targetScrap;
        private GrabbableObject bait;
        private EnemyVent vent;
        /// <summary>
        /// The player the server is ambushing, dragging or shredding. The per-client held player is
        /// dragged, not this.
        /// </summary>
        private PlayerControllerB victim;
        /// <summary>
        /// The seer's position at the moment of the screech, used as the point to flee from in
        /// PickVent.
        /// </summary>
        private Vector3 fleeFrom;
        private bool breathing;
        /// <summary>
        /// A y of -9999 marks "no vent yet". Every check compares y against -9000 instead of
        /// testing equality.
        /// </summary>
        private Vector3 homeVent = new Vector3(0, -9999, 0);

        /// <summary>
        /// Written only by the server (in Start, and the vent position in DoAIInterval).
        /// SyncVentPos uses the same -9999 sentinel, which Update tests before drawing the tether.
        /// </summary>
        public NetworkVariable<float> SyncFearOnScreech = new NetworkVariable<float>(1f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<Vector3> SyncVentPos = new NetworkVariable<Vector3>(new Vector3(0, -9999, 0), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<float> SyncDrainTo = new NetworkVariable<float>(20f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Scrap that ScrapOk rejects: items without a NetworkObject and items with no complete
        /// navmesh path. LeaveVent clears it so that they are tried again on the next trip.
        /// </summary>
        private readonly HashSet<GrabbableObject> refused = new HashSet<GrabbableObject>();

        protected override CreatureConfig Cfg => C;
        protected override string LogTag => "GutterWisp";
        /// <summary>
        /// Returns null at every speed. This class plays its own walk and run sound through
        /// MoveLoop.
        /// </summary>
        protected override string StepSlot(float speed) => null;

        // ---------- Voice / loops / frost ----------

        private Transform carryPoint;
        /// <summary>
        /// Set on every client by GrabScrapClientRpc and cleared by DropScrapClientRpc or
        /// DropHeldLocal. DoCarry and StartScreech on the server read the same field.
        /// </summary>
        private GrabbableObject held;
        private TTIAura aura;
        /// <summary>
        /// Changed only through SetHiddenLocal. Sounds, the tether, the head look, the victim
        /// camera and HoldPose all branch on it.
        /// </summary>
        private bool hiddenLocal;
        /// <summary>
        /// Counts down only in Vulnerable. In any other state it is held at no less than 1.5 s, so
        /// the first frost comes at least 1.5 s after the Wisp becomes vulnerable.
        /// </summary>
        private float nextFrost = 3f;

        /// <summary>
        /// Falls back to creatureVoice when no screech source could be built.
        /// </summary>
        private void Screech(float vol)
        {
            EnsureScreechSrc();
            PlayOneShot(screechSrc != null ? screechSrc : creatureVoice, Pick("screech"), vol);
        }

        /// <summary>
        /// Builds a child AudioSource under creatureVoice on first use and copies its mixer group.
        /// It is fully 3D with logarithmic rolloff from 12 to 70 m and priority 0, so the screech
        /// carries much farther than the Close()-limited sources. With no creatureVoice, screechSrc
        /// stays null and callers fall back.
        /// </summary>
        private void EnsureScreechSrc()
        {
            if (screechSrc == null && creatureVoice != null)
            {
                var go = new GameObject("ScreechSrc");
                go.transform.SetParent(creatureVoice.transform, false);
                screechSrc = go.AddComponent<AudioSource>();
                screechSrc.outputAudioMixerGroup = creatureVoice.outputAudioMixerGroup;
                screechSrc.spatialBlend = 1f;
                screechSrc.dopplerLevel = 0f;
                screechSrc.rolloffMode = AudioRolloffMode.Logarithmic;
                screechSrc.minDistance = 12f;
                screechSrc.maxDistance = 70f;
                screechSrc.playOnAwake = false;
                screechSrc.volume = 1f;
                screechSrc.priority = 0;
            }
        }

        /// <summary>
        /// Uses the screech source at full volume for one-shot voice lines such as the inhale and
        /// click.
        /// </summary>
        private void Voice(string slot)
        {
            EnsureScreechSrc();
            PlayOneShot(screechSrc != null ? screechSrc : creatureVoice, Pick(slot), 1f);
        }

        // ---------- Movement sound: speed-driven walk/run loop ----------

        private float smoothSpeed;
        /// <summary>
        /// lastPos feeds the per-frame speed estimate in Update.
        /// </summary>
        private Vector3 lastPos;
        private AudioSource moveSrc;
        private float moveTarget;
        /// <summary>
        /// Name of the loop currently on moveSrc. An empty string means none. "-" means it was
        /// stopped while a different slot was wanted, so the next frame starts that slot.
        /// </summary>
        private string moveSlot = "";
        private AudioSource screechSrc;
        private const float QuietMul = 0.5f;  // half as loud as the other creatures - quiet and eerie
        private const float QuietMin = 1f;
        private const float QuietMax = 12f;
        private AudioSource quietSrc;
        /// <summary>
        /// The player this client is holding, set by AnkleGrabClientRpc or GrabClientRpc. It is
        /// cleared by ReleaseHold and ShredKillClientRpc.
        /// </summary>
        private PlayerControllerB dragged;
        private Vector3 modelBasePos;
        private bool modelBaseSet;
        /// <summary>
        /// Per-client ambush path state from AmbushPathClientRpc. pathVictim and pathGrab keep
        /// moving GrabPoint until AnkleGrabClientRpc sets grabFrozen.
        /// </summary>
        private bool pathOn;
        private bool grabFrozen;
        private Vector3 pathStart;
        private Vector3 pathGrab;
        private PlayerControllerB pathVictim;
        private Transform grip;
        /// <summary>
        /// Ankle-hold state, set at once by AnkleGrabClientRpc. ankleFloorY is the Wisp's height at
        /// the grab, and the trail, camera and under-floor tests measure against it.
        /// </summary>
        private bool ankleHold;
        private float ankleT0;
        private float ankleFloorY;
        private Vector3 ankleStartPos;
        private Vector3 ankleAway;
        private Quaternion ankleStartRot;
        private bool ankleFaded;
        private const float FleeClear = 8f;   // minimum clear distance kept from every player on the flee route

        private Vector3 baitSpot;
        /// <summary>
        /// Cleared when a new vent is chosen and on arrival at the vent, so BaitSpot runs once per
        /// carry trip.
        /// </summary>
        private bool baitSpotSet;
        private const float BaitMin = 6f, BaitMax = 9f;         // open ring around the vent for the bait
        private const float BaitBend = 12f;                     // outer ring when the spot may lie round a corner
        private const float BaitBendRoute = 14f;                // longest route allowed round that corner
        private const float BaitFloor = 5f;                     // last resort: the closer ring

        /// <summary>
        /// Where the shred kill happened and whose body it was. The frenzy hits use these after
        /// dragged has been cleared.
        /// </summary>
        private Vector3 shredBody;
        private PlayerControllerB shredVictim;
        private bool ownBodyShown;
        /// <summary>
        /// The player head bone collapsed by ShowOwnBody, and its original scale in headScale,
        /// restored on release.
        /// </summary>
        private Transform headBone;
        private const float HeadClear = 0.45f;
        /// <summary>
        /// Cached on first use. Renderers added later are not hidden by SetCamHidden.
        /// </summary>
        private Renderer[] myRenderers;
        private bool hiddenFromCam;
        /// <summary>
        /// Up to five named bones, Root to Head, found once. Fewer than two means the camera check
        /// is skipped.
        /// </summary>
        private Transform[] bodyChain;
        private const float BodyRadius = 0.28f;
        private ParticleSystemRenderer[] victimFog;
        /// <summary>
        /// Counters for CamTrace's per-frame and every-0.1-s logging and its 0.5-s sweep.
        /// </summary>
        private int camTraceFrames;
        private float camTraceNext;
        private float camTraceSweep;
        /// <summary>
        /// Head-look bones, the head's face axis in its own local space, the fade weight and the
        /// tilt sway state. lookReady makes the bone search run only once, even when the bones are
        /// missing.
        /// </summary>
        private Transform lookNeck, lookHead;
        private Vector3 faceLocal;
        private bool lookReady;
        private float lookW, tiltNow, tiltVel, tiltWant, tiltNext;
        private const float LookFade = 0.35f;
        private const float LookMaxDeg = 30f;
        private const float TiltDeg = 16f;     // head tilted off-axis, swaying every ~1 s
        private const float NeckShare = 0.4f;  // the neck carries 40 percent of the turn, the head the rest
        private const float HoldDistance = 1.05f;
        private float shredT0;
        /// <summary>
        /// Both the distance in front of the Wisp where HoldPose keeps a shred or drag victim and
        /// the arrival radius used for scrap pickup (scaled), flee and retreat (unscaled).
        /// </summary>
        private const float ShredHold = 1.3f;
        /// <summary>
        /// Until this time the held player's camera is pitched up toward the Wisp's face.
        /// </summary>
        private float lookLockUntil;
        private Vector3 headScale = Vector3.one;
        /// <summary>
        /// Replaced at every ankle grab by the measured feet-to-camera length, clamped to 1.5-3 m.
        /// </summary>
        private float bodyLength = 2.4f;
        /// <summary>
        /// Positions the feet have been hauled through. AnklePose lays the body back along them and
        /// keeps at most the newest 200 points.
        /// </summary>
        private readonly List<Vector3> ankleTrail = new List<Vector3>();
        /// <summary>
        /// -1 means no ambush timeline is running, and ApplyPath then does nothing. BurstClientRpc
        /// sets it and ReleaseHold clears it.
        /// </summary>
        private float ambushT0 = -1f;
        /// <summary>
        /// Starts empty. AmbushPathClientRpc always stores at least one point, which Along and
        /// GrabPoint index into.
        /// </summary>
        private Vector3[] pathPts = new Vector3[0];
        private Quaternion pathRot = Quaternion.identity;

        /// <summary>
        /// Eight flat unit directions (the four axes and the four diagonals) that ClearOfWalls
        /// probes.
        /// </summary>
        private static readonly Vector3[] Around = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right, new Vector3(.7071f,0,.7071f), new Vector3(-.7071f,0,.7071f), new Vector3(.7071f,0,-.7071f), new Vector3(-.7071f,0,-.7071f) };
        /// <summary>
        /// Reflection handle to the player's non-public cameraUp field. It is null if the field is
        /// absent, and every write checks for null first.
        /// </summary>
        private static readonly FieldInfo CameraUpField = typeof(PlayerControllerB).GetField("cameraUp", BindingFlags.Instance | BindingFlags.NonPublic);

        // ---------- TTIMonsterAI hook ----------

        public override void Update()
        {
            base.Update();
            // The floor on dt keeps the speed division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 flat = transform.position - lastPos; flat.y = 0;
            lastPos = transform.position;
            // Speed is capped at 30 m/s so that a warp does not spike it, then eased with a 4/s
            // exponential rate. At 60 fps each frame moves about 6.5% toward the raw speed, and a
            // steady 5 m/s reads about 3.2 m/s after 0.25 s.
            smoothSpeed = Mathf.Lerp(smoothSpeed, Mathf.Min(flat.magnitude / dt, 30f), 1f - Mathf.Exp(-dt * 4f));

            var s = (State)currentBehaviourStateIndex;
            // The walk/run loop is only audible in the states where the Wisp moves on the floor
            // and is visible.
            bool onFloor = !isEnemyDead && !hiddenLocal && (s == State.Collect || s == State.Carry || s == State.Flee || s == State.Retreat);
            // Above 8 m/s runs, above 1 m/s walks, otherwise silent. A smoothed 3 m/s selects
            // walk_loop.
            string slot = !onFloor ? ""
                        : smoothSpeed > 8f ? "run_loop"
                        : smoothSpeed > 1f ? "walk_loop" : "";

            // The mist trail: the server writes the vent position, everyone draws it while the Wisp is out.
            if (aura != null)
            {
                var ventPos = SyncVentPos.Value;
                // The tether is drawn only once the server has written a real vent, that is when y
                // is above the -9000 sentinel.
                aura.SetTether(!isEnemyDead && !hiddenLocal && ventPos.y > -9000 ? (Vector3?)ventPos : null);
            }

            // Called every frame, even with an empty slot, so that a loop fades out instead of
            // cutting off.
            MoveLoop(slot, QuietMul, dt);

            // Frost: cold presence near a vulnerable Wisp, not on a fixed timer.
            if (isEnemyDead || hiddenLocal || s != State.Vulnerable) { nextFrost = Mathf.Max(nextFrost, 1.5f); return; }
            nextFrost -= dt;
            if (nextFrost > 0f) return;
            // After each frost the next one comes 5-11 s later.
            nextFrost = UnityEngine.Random.Range(5f, 11f);
            Quiet("frost", UnityEngine.Random.Range(0.35f, 0.5f));
        }

        // The Wisp is never heard at a distance, only when it is close.
        static void Close(AudioSource a, float max)
        {
            // Unity evaluates the custom curve over distance as a fraction of maxDistance. With
            // max 12 m, the volume is 0.4 at 2.4 m, 0.15 at 4.8 m and silent at 12 m.
            a.rolloffMode = AudioRolloffMode.Custom;
            a.minDistance = 1f; a.maxDistance = max;
            a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.08f, 0.85f), new Keyframe(0.2f, 0.4f),
                new Keyframe(0.4f, 0.15f), new Keyframe(0.7f, 0.04f), new Keyframe(1f, 0f)));
        }

        /// <summary>
        /// Built on first use under creatureSFX. It returns null while creatureSFX is missing, and
        /// Quiet then falls back.
        /// </summary>
        private AudioSource QuietSrc()
        {
            // Own source for the idle/frost layer so it never fights the movement loop for volume
            if (quietSrc == null && creatureSFX != null)
            {
                var go = new GameObject("QuietSrc");
                go.transform.SetParent(creatureSFX.transform, false);
                quietSrc = go.AddComponent<AudioSource>();
                quietSrc.outputAudioMixerGroup = creatureSFX.outputAudioMixerGroup;
                quietSrc.spatialBlend = 1f;
                Close(quietSrc, QuietMax);
                quietSrc.dopplerLevel = 0f;
                quietSrc.playOnAwake = false;
                quietSrc.volume = 1f;
            }
            return quietSrc;
        }

        /// <summary>
        /// Every quiet sound is scaled by QuietMul, so Quiet("frost", 0.5f) plays at 0.25.
        /// </summary>
        private void Quiet(string slot, float vol)
        {
            PlayOneShot(QuietSrc() ?? creatureSFX, Pick(slot), vol * QuietMul);
        }

        [ClientRpc]
        public void QuietClientRpc(string slot)
        {
            Quiet(slot, 1f);
        }

        [ClientRpc]
        public void BreathClientRpc(bool on)
        {
            SetLoop(on ? "breath_loop" : "", on);
            if (on && loopSource != null) loopSource.volume *= 0.5f;
        }

        private void MoveLoop(string slot, float vol, float dt)
        {
            // The loop source is created lazily at volume 0 and looping, so the first loop always
            // fades in.
            if (moveSrc == null)
            {
                if (creatureSFX == null) return;
                var go = new GameObject("MoveLoop");
                go.transform.SetParent(creatureSFX.transform, false);
                moveSrc = go.AddComponent<AudioSource>();
                moveSrc.outputAudioMixerGroup = creatureSFX.outputAudioMixerGroup;
                moveSrc.spatialBlend = creatureSFX.spatialBlend;
                Close(moveSrc, QuietMax);
                moveSrc.dopplerLevel = 0f; moveSrc.playOnAwake = false; moveSrc.loop = true; moveSrc.volume = 0f;
            }

            // Switching waits while the old loop is above 0.05 volume. Once it is at or below
            // that, the new clip replaces it at a random point in its first 90%, and the target
            // set below makes it fade back up.
            if (slot != "" && slot != moveSlot)
            {
                // Switching: fade out first, then start the new loop (no hard cuts)
                if (moveSrc.isPlaying && moveSrc.volume > 0.05f) { moveTarget = 0f; }
                else
                {
                    var clip = Pick(slot);
                    if (clip != null)
                    {
                        moveSrc.clip = clip;
                        moveSrc.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
                        moveSrc.Play();
                        moveSlot = slot;
                        Log($"move loop -> {slot} ({clip.name}) at {smoothSpeed:0.0} m/s");
                    }
                }
            }

            // The target is the requested volume times Gain for the clip. It is only set when the
            // wanted slot is the one playing, so during a switch the target stays 0.
            if (slot == moveSlot && slot != "") moveTarget = vol * (moveSrc.clip != null ? Gain(moveSrc.clip) : 1f);
            if (slot == "") moveTarget = 0f;
            // Moves 2.5 volume units per second: a loop at 0.5 fades out in 0.2 s.
            moveSrc.volume = Mathf.MoveTowards(moveSrc.volume, moveTarget, dt * 2.5f);
            // Stops the source once it is silent and no longer wanted. "-" leaves moveSlot
            // different from any real slot, so the next frame's switch branch starts the wanted
            // loop.
            if (moveSrc.volume <= 0f && moveSrc.isPlaying && (slot == "" || slot != moveSlot))
            {
                moveSrc.Stop();
                if (slot == "") moveSlot = ""; else moveSlot = "-";
            }
        }

        public override void Start()
        {
            base.Start();
            blood.Max = 100;
            // The breath and drag loops on loopSource are limited to 16 m.
            if (loopSource != null) Close(loopSource, 16f);
            // FindBone goes through the hierarchy, not the name list, so the first transform
            // matching any of the names wins. Without a hand bone, a child object placed in front
            // of the right side, scaled by modelScale, becomes the carry point.
            carryPoint = FindBone("Hand.R", "HandR", "hand_r", "RightHand");
            if (carryPoint == null)
            {
                var cp = new GameObject("CarryPoint").transform;
                cp.SetParent(transform, false);
                cp.localPosition = new Vector3(0.45f, 1.0f, 0.6f) * modelScale;
                carryPoint = cp;
            }
            aura = TTIAura.Attach(this, new Color(0.55f, 0.6f, 0.75f), Log);
            // The ankle claw hand
            grip = FindBone("Grip.R");
            if (modelTf != null) { modelBasePos = modelTf.localPosition; modelBaseSet = true; }
            Log(grip != null ? "ankle grip bone Grip.R found"
                             : "no Grip.R bone: the ankle hold falls back to the claw hand");

            // Only the server copies its config into the NetworkVariables, so every client uses
            // the host's fear and drain values, and only the server enters Collect.
            if (IsServer)
            {
                SyncFearOnScreech.Value = C.FearOnScreech.Value;
                SyncDrainTo.Value = C.DrainToHP.Value;
                SwitchToBehaviourStateOnLocalClient((int)State.Collect);
                Log($"Ready: collecting. carry point {carryPoint.name}, {VentCount()} vents in the building");
            }
        }

        private Transform FindBone(params string[] names)
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                foreach (var n in names) if (t.name == n) return t;
            }
            return null;
        }

        /// <summary>
        /// Counts the vents for the log. It is 0 when there is no round manager.
        /// </summary>
        private int VentCount() => RoundManager.Instance != null && RoundManager.Instance.allEnemyVents != null
            ? RoundManager.Instance.allEnemyVents.Length : 0;

        protected override string HeartbeatExtra()
        {
            return $"scrap={(targetScrap != null ? targetScrap.itemProperties.itemName : "-")} held={(held != null ? held.itemProperties.itemName : "-")} bait={(bait != null ? bait.itemProperties.itemName + (bait.isHeld ? "(HELD)" : "") : "-")} vent={(vent != null ? V(vent.transform.position) : "-")} victim={Who(victim)} hidden={hiddenLocal} phase={phase}";
        }

        /// <summary>
        /// Resets the clock and phase together. Callers that need a continued timeline overwrite
        /// stateStart right after.
        /// </summary>
        private void Enter(State s, string why) { stateStart = Time.time; phase = 0; SetState((int)s, why); }
        private float InState => Time.time - stateStart;

        // ---------- State machine ----------

        public override void DoAIInterval()
        {
            // Keep the vent the mist trail leads to current on every client.
            if (IsServer && !isEnemyDead)
            {
                // Until a vent has been chosen, the vent nearest the spawn point is used.
                // LeaveVent later moves homeVent to each vent the Wisp leaves from.
                if (homeVent.y < -9000)
                {
                    // Before any vent has been picked, the trail leads to the vent nearest the spawn.
                    float best = float.MaxValue;
                    foreach (var ev in RoundManager.Instance.allEnemyVents)
                    {
                        if (ev == null || ev.floorNode == null) continue;
                        float d = Vector3.Distance(ev.floorNode.position, transform.position);
                        if (d < best) { best = d; homeVent = ev.floorNode.position; }
                    }
                    if (homeVent.y > -9000) Log($"home vent {V(homeVent)} ({best:0.0} m)");
                }
                // Writes the NetworkVariable only when the target moves more than 0.5 m, so it is
                // not rewritten on every tick.
                var vpos = vent != null && vent.floorNode != null ? vent.floorNode.position : homeVent;
                if (Vector3.Distance(vpos, SyncVentPos.Value) > 0.5f)
                {
                    SyncVentPos.Value = vpos;
                    Log($"mist trail now leads to vent {V(vpos)}");
                }
            }
            base.DoAIInterval();
            // Only the owner steps the state machine. Dead Wisps do nothing.
            if (isEnemyDead || !IsOwner) return;
            // Once every player is dead, the machine stops, except Shred, which finishes its
            // frenzy and moves on to Retreat.
            if (StartOfRound.Instance.allPlayersDead && (State)currentBehaviourStateIndex != State.Shred) return;
            switch ((State)currentBehaviourStateIndex)
            {
                case State.Collect: DoCollect(); break;
                case State.Carry: DoCarry(); break;
                case State.Hidden: DoHidden(); break;
                case State.Ambush: DoAmbush(); break;
                case State.Drag: DoDrag(); break;
                case State.Shred: DoShred(); break;
                case State.Flee: DoFlee(); break;
                case State.Vulnerable: DoVulnerable(); break;
                case State.Retreat: DoRetreat(); break;
            }
        }

        /// <summary>
        /// Returns the first inside player, in InsidePlayers order, who is within SeenRange and
        /// whose HasLineOfSightToPosition test toward the Wisp's chest passes with 45 and the
        /// rounded-up range. It returns null when none is found.
        /// </summary>
        private PlayerControllerB SeenBy()
        {
            Vector3 eyes = chestPoint != null ? chestPoint.position : transform.position + Vector3.up * 1.2f;
            foreach (var p in InsidePlayers())
            {
                if (Vector3.Distance(p.transform.position, transform.position) > C.SeenRange.Value) continue;
                if (p.HasLineOfSightToPosition(eyes, 45f, Mathf.CeilToInt(C.SeenRange.Value)))
                    return p;
            }
            return null;
        }

        private void DoCollect()
        {
            // Being seen takes priority over everything in Collect: the Wisp screeches and flees.
            var seen = SeenBy();
            if (seen != null) { StartScreech(seen, "seen while collecting"); return; }

            // The target is checked again each interval, because another player or enemy may have
            // taken it.
            if (targetScrap != null && !ScrapOk(targetScrap)) { Log($"SCRAP {targetScrap.itemProperties.itemName} no longer available"); targetScrap = null; }
            if (targetScrap == null && Time.time >= nextScrapSearch)
            {
                nextScrapSearch = Time.time + 2f;
                targetScrap = FindScrap();
                if (targetScrap != null) Log($"SCRAP target {targetScrap.itemProperties.itemName} at {V(targetScrap.transform.position)}");
            }
            if (targetScrap == null)
            {
                Roam(C.WalkSpeed.Value, true);
                return;
            }
            StopRoam();
            agent.speed = C.WalkSpeed.Value;
            SetDestinationToPosition(targetScrap.transform.position);
            // Pickup radius is ShredHold × modelScale, 1.3 m at scale 1.
            if (Vector3.Distance(transform.position, targetScrap.transform.position) < ShredHold * modelScale)
            {
                var g = targetScrap;
                var net = g.GetComponent<NetworkObject>();
                // Without a NetworkObject the item cannot be named in the RPC, so it goes on the
                // refused list.
                if (net == null) { refused.Add(g); targetScrap = null; return; }
                Log($"PICK UP {g.itemProperties.itemName}");
                GrabScrapClientRpc(net);
                targetScrap = null;
                // With farFrom at its own position and minDist 0, the score mostly favours
                // nearness and vents away from players.
                vent = PickVent(transform.position, 0f, true);
                // With no reachable vent the scrap is dropped on every client and the state stays
                // Collect.
                if (vent == null) { Log("no usable vent: drops the scrap and roams"); DropScrapClientRpc(transform.position); return; }
                baitSpotSet = false;
                Enter(State.Carry, "carrying it out to bait vent " + V(vent.transform.position));
            }
        }

        /// <summary>
        /// Accepts only free scrap lying inside the facility that enemies may grab and that is not
        /// on the refused list. Held, pocketed, ship and elevator items fail.
        /// </summary>
        private bool ScrapOk(GrabbableObject g)
        {
            if (g == null || g.deactivated) return false;
            if (g.isHeld || g.isHeldByEnemy || g.isPocketed) return false;
            if (g.isInShipRoom || g.isInElevator || !g.isInFactory) return false;
            if (g.itemProperties == null || !g.itemProperties.isScrap || !g.grabbableToEnemies) return false;
            return !refused.Contains(g);
        }

        // Nearest scrap with a real path to it, away from players
        private GrabbableObject FindScrap()
        {
            GrabbableObject best = null;
            float bestD = float.MaxValue;
            var nav = new NavMeshPath();
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (!ScrapOk(g)) continue;
                float d = Vector3.Distance(transform.position, g.transform.position);
                if (d > C.ScrapSearchRange.Value || d >= bestD) continue;
                bool crowded = false;
                foreach (var p in InsidePlayers())
                    if (Vector3.Distance(p.transform.position, g.transform.position) < 12f) { crowded = true; break; }
                if (crowded) continue;
                // An item with no complete navmesh path is refused until LeaveVent clears the
                // list. Its position is first snapped to the navmesh within 2 m.
                if (!agent.CalculatePath(RoundManager.Instance.GetNavMeshPosition(g.transform.position, default, 2f), nav) || nav.status != NavMeshPathStatus.PathComplete)
                { refused.Add(g); continue; }
                best = g; bestD = d;
            }
            return best;
        }

        // Best reachable vent by distance, player clearance and (when fleeing) how far the route stays from players
        private EnemyVent PickVent(Vector3 farFrom, float minDist, bool avoidPlayers, EnemyVent not = null, bool avoidRoute = false)
        {
            var vents = RoundManager.Instance != null ? RoundManager.Instance.allEnemyVents : null;
            if (vents == null || vents.Length == 0) return null;

            EnemyVent best = null;
            float bestScore = float.MinValue;
            float bestRoute = -1f;
            var path = new NavMeshPath();
            var players = InsidePlayers();
            foreach (var ev in vents)
            {
                if (ev == null || ev == not || ev.floorNode == null) continue;
                float straight = Vector3.Distance(ev.floorNode.position, farFrom);
                float score = -Vector3.Distance(transform.position, ev.floorNode.position) * 0.3f + R(rng, 0f, 10f);
                // With minDist 35, a vent 20 m from farFrom gets -1000 + 20 and is only picked if
                // nothing else qualifies, while one 50 m away gets +25.
                if (minDist > 0f) score += straight < minDist ? -1000f + straight : straight * 0.5f;
                if (avoidPlayers) foreach (var p in players)
                {
                    float d = Vector3.Distance(p.transform.position, ev.floorNode.position);
                    // Each inside player within 20 m of the vent costs 3 per metre inside that
                    // radius, so a player at 5 m costs 45.
                    if (d < 20f) score -= (20f - d) * 3f;
                }
                // Without route scoring, a vent that cannot beat the best skips the path query.
                // With route scoring the route terms can still change its score, so it must be
                // pathed.
                if (!avoidRoute && score <= bestScore) continue; // the path query below is the expensive part
                if (!agent.CalculatePath(ev.floorNode.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                float clear = float.MaxValue;
                if (avoidRoute)
                {
                    var corners = path.corners;
                    foreach (var p in players)
                    {
                        var at = p.transform.position;
                        // clear is the smallest distance from any player to any leg of the route.
                        // It stays float.MaxValue with no players or a single-corner path.
                        for (int i = 0; i + 1 < corners.Length; i++) clear = Mathf.Min(clear, DistToSegment(at, corners[i], corners[i + 1]));
                        // A route whose first leg heads towards a player scores worse (0..40).
                        if (corners.Length > 1)
                        {
                            var seg = corners[1] - corners[0]; var rel = at - corners[0];
                            seg.y = 0; rel.y = 0;
                            if (seg.sqrMagnitude > 0.01f && rel.sqrMagnitude > 0.01f)
                                score -= Mathf.Max(0f, Vector3.Dot(seg.normalized, rel.normalized)) * 40f;
                        }
                    }
                    // Never into the player's lap: a nearer route is only a last resort
                    if (clear < FleeClear) score -= 500f + (FleeClear - clear) * 50f;
                    else score += Mathf.Min(clear, 30f);
                    if (score <= bestScore) continue;
                }
                best = ev; bestScore = score; bestRoute = clear;
            }
            if (avoidRoute && best != null) Log($"FLEE route keeps {(bestRoute == float.MaxValue ? "-" : bestRoute.ToString("0.0"))} m from the nearest player" + (bestRoute < 8f ? " (no clear route: least bad)" : ""));
            return best;
        }

        private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var d = b - a;
            // Projects p onto the segment and clamps to its ends. A zero-length segment gives the
            // distance to a. For p = (1,1,0), a = origin, b = (2,0,0): t = 0.5 and the result is
            // 1.
            float t = d.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + d * t);
        }

        private void DoCarry()
        {
            var seen = SeenBy();
            if (seen != null) { StartScreech(seen, "seen while carrying scrap"); return; }
            if (vent == null) { Enter(State.Collect, "no vent"); return; }
            // Losing the scrap matters only before it is dropped. From phase 2 on held is expected
            // to be null.
            if (phase < 2 && held == null) { Enter(State.Collect, "lost the scrap"); return; }

            if (!baitSpotSet)
            {
                // Computed once per trip, on the first Carry interval.
                baitSpot = BaitSpot(vent, out var how);
                baitSpotSet = true;
                Log($"BAIT spot {V(baitSpot)}, {Vector3.Distance(baitSpot, vent.floorNode.position):0.0} m from vent {V(vent.transform.position)} ({how})");
            }
            agent.speed = C.WalkSpeed.Value;
            if (phase == 0)
            {
                SetDestinationToPosition(baitSpot);
                var d = transform.position - baitSpot; d.y = 0;
                // Within 1 m horizontally of the spot it stops, faces the vent floor node and
                // restarts the clock for the ScrapeDown wait in phase 1.
                if (d.magnitude < 1f) { agent.speed = 0f; phase = 1; stateStart = Time.time; FaceFlat(vent.floorNode.position); TriggerClientRpc("place"); }
                return;
            }
            if (phase == 1)
            {
                agent.speed = 0f;
                if (InState < Sync.ScrapeDown) return;
                phase = 2;
                // bait must be taken from held before DropScrapClientRpc clears it. The drop point
                // is 0.6 m ahead, scaled, snapped to the navmesh within 1 m, and otherwise the
                // planned spot.
                bait = held;
                var locspot = transform.position + transform.forward * 0.6f * modelScale;
                if (!NavMesh.SamplePosition(locspot, out var hit, 1f, NavMesh.AllAreas)) locspot = baitSpot;
                else locspot = hit.position;
                Log($"BAIT {bait.itemProperties.itemName} placed at {V(locspot)}, {Vector3.Distance(locspot, vent.floorNode.position):0.0} m from vent {V(vent.transform.position)}");
                DropScrapClientRpc(locspot);
                QuietClientRpc("scrape");
                return;
            }
            SetDestinationToPosition(vent.floorNode.position);
            // the bait may be taken before the Wisp is back in the vent
            if (bait != null && (bait.isHeld || bait.deactivated)) { Log("bait taken before it got back into the vent: it just hides"); bait = null; }
            if (Vector3.Distance(transform.position, vent.floorNode.position) < 1.2f)
            {
                baitSpotSet = false;
                GoIntoVent("baited the vent");
            }
        }

        /// <summary>
        /// Three passes of 24 tries each, in order: the 6-9 m open ring, the 6-12 m ring where the
        /// spot may be round a corner, then the 5-6 m open ring. The first candidate that passes
        /// all tests is returned.
        /// </summary>
        private Vector3 BaitSpot(EnemyVent v, out string how)
        {
            var pos = v.floorNode.position;
            var path = new NavMeshPath();
            // With no round instance the linecast mask is -1, all layers.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // First a spot in the open ring, then one round a corner with a short route, then the closer ring;
            // failing all that, beside the vent.
            foreach (var (minD, maxD, openOnly) in new (float, float, bool)[]
            {
                (BaitMin, BaitMax, true), (BaitMin, BaitBend, false), (BaitFloor, BaitMin, true),
            })
            for (int i = 0; i < 24; i++)
            {
                float a = R(rng, 0f, Mathf.PI * 2f), d = R(rng, minD, maxD);
                var cand = pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                // A candidate must snap to the navmesh within 1.5 m, still lie at least minD from
                // the vent after snapping, and be within 0.6 m of the vent's height.
                if (!NavMesh.SamplePosition(cand, out var hit, 1.5f, NavMesh.AllAreas)) continue;
                var p = hit.position;
                float far = Vector3.Distance(p, pos);
                if (far < minD || Mathf.Abs(p.y - pos.y) > 0.6f) continue; // same floor as the vent
                // Open passes need both a clear physics line at 0.6 m height and no navmesh edge
                // on the straight line.
                if (openOnly && Physics.Linecast(pos + Vector3.up * 0.6f, p + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (openOnly && NavMesh.Raycast(pos, p, out _, NavMesh.AllAreas)) continue; // no corner between
                if (!NavMesh.CalculatePath(pos, p, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                float route = 0; for (int k = 1; k < path.corners.Length; k++) route += Vector3.Distance(path.corners[k - 1], path.corners[k]);
                // In open passes the route may be at most 1.5× the straight distance (8 m away
                // allows 12 m). In the corner pass any route up to 14 m is allowed.
                if (openOnly ? route > far * 1.5f : route > BaitBendRoute) continue;
                how = $"ring {minD:0.0}-{maxD:0.0} m{(openOnly ? "" : " round a corner")}, route {route:0.0} m, try {i + 1}";
                return p;
            }
            // Fallback: 1.1 m to the side of the floor node and 0.6 m farther along the direction
            // from the vent body to the floor node, snapped to the navmesh within 1.5 m.
            var side = Vector3.Cross(Vector3.up, (v.transform.position - pos).normalized);
            how = "no clear spot out in the open: beside the vent";
            return RoundManager.Instance.GetNavMeshPosition(pos + side * 1.1f + (pos - v.transform.position).normalized * 0.6f, default, 1.5f);
        }

        private void GoIntoVent(string why)
        {
            // Everything that moves the agent is stopped first, because DoHidden warps it onto the
            // floor node later.
            agent.speed = 0f; movingTowardsTargetPlayer = false; StopRoam();
            // face the entrance
            if (vent != null) FaceFlat(vent.transform.position);
            Enter(State.Hidden, why);
            VentInClientRpc();
        }

        private void DoHidden()
        {
            agent.speed = 0f;
            // Phase 0 is the squeeze into the vent. After VentInGone the model is hidden on all
            // clients and the agent is placed on the vent floor node for phase 1.
            if (phase == 0)
            {
                if (InState >= Sync.VentInGone)
                {
                    phase = 1;
                    HideClientRpc(true);
                    if (vent != null) agent.Warp(vent.floorNode.position);
                }
                return;
            }
            // breathing near the vent
            breathCheck -= AIIntervalTime;
            if (breathCheck <= 0f)
            {
                breathCheck = 1f;
                bool near = false;
                foreach (var p in InsidePlayers())
                    if (Vector3.Distance(p.transform.position, transform.position) <= C.BreathRange.Value) { near = true; break; }
                // Breathing only changes while bait exists, and only a change is sent, so clients
                // are not resent the same loop state every second.
                if (near != breathing && bait != null)
                {
                    breathing = near;
                    BreathClientRpc(near);
                    Log(near ? "BREATHING (a player is near the vent)" : "breathing stops");
                }
            }
            if (bait != null)
            {
                // Only a player who picks up the bait within AmbushRange of the vent and is inside
                // the factory is ambushed. Anyone else taking it just ends the watch.
                if (bait.isHeld && bait.playerHeldBy != null)
                {
                    var p = bait.playerHeldBy;
                    if (Vector3.Distance(p.transform.position, transform.position) <= C.AmbushRange.Value && p.isInsideFactory)
                    { StartAmbush(p); return; }
                    Log($"bait taken by {Who(p)} out of ambush range");
                    bait = null;
                    return;
                }
                // The watch ends if the bait vanishes, is carried by an enemy, or is moved farther
                // than AmbushRange from the vent.
                if (bait.deactivated || bait.isHeldByEnemy || Vector3.Distance(bait.transform.position, transform.position) > C.AmbushRange.Value)
                { Log("bait gone"); bait = null; return; }
                // The bait wait counts from entering Hidden, so it includes the VentInGone
                // squeeze.
                if (InState >= C.BaitWaitSeconds.Value)
                { Log($"nobody took the bait in {C.BaitWaitSeconds.Value:0} s, moving on"); bait = null; LeaveVent("bait ignored"); }
                return;
            }
            if (InState >= C.HideAfterSeconds.Value) LeaveVent("done hiding");
        }

        /// <summary>
        /// Stops the breath loop on all clients and unhides the Wisp with a burst. It clears the
        /// refused list and returns to Collect.
        /// </summary>
        private void LeaveVent(string why)
        {
            breathing = false;
            LoopClientRpc("", false);
            // A player is close to the vent: do not step out next to them.
            if (vent != null && vent.floorNode != null)
            {
                float near = float.MaxValue;
                // This check uses every living controlled player, not only those inside. Any of
                // them within 15 m of the vent causes a switch to a scored vent at least
                // ExitVentMinDistance away, if one is reachable.
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead)
                        near = Mathf.Min(near, Vector3.Distance(p.transform.position, vent.floorNode.position));
                if (near < 15f)
                {
                    var alt = PickVent(vent.floorNode.position, C.ExitVentMinDistance.Value, true, vent);
                    if (alt != null && alt.floorNode != null)
                    {
                        Log($"a player is {near:0.0} m from vent {V(vent.transform.position)}: it comes out of vent {V(alt.transform.position)} instead");
                        vent = alt;
                        agent.Warp(alt.floorNode.position);
                    }
                }
            }
            // The vent it leaves from becomes the tether target until another vent is chosen.
            if (vent != null && vent.floorNode != null) homeVent = vent.floorNode.position;
            HideClientRpc(false);
            TriggerClientRpc("burst");
            QuietClientRpc("ventin");
            refused.Clear();
            Enter(State.Collect, why);
        }

        // ---------- Ambush and grab ----------

        private void StartAmbush(PlayerControllerB p)
        {
            victim = p;
            bait = null;
            breathing = false;
            SetTarget(p, "took the bait");
            LoopClientRpc("", false);
            // The vent's own RPC opens the vent cover on clients.
            if (vent != null && !vent.ventIsOpen) vent.OpenVentClientRpc();
            Enter(State.Ambush, Who(p) + " picked up the bait");
            Log($"AMBUSH: bursting out at {Who(p)} ({p.health} HP, {Vector3.Distance(p.transform.position, transform.position):0.0} m)");
            FaceFlat(p.transform.position);
            // low is true when the victim is already at or below the drain floor, and selects the
            // low inhale. The shred-or-drag choice is made again at AnkleGrab with the health at
            // that moment.
            BurstClientRpc(C.FearOnBurst.Value, (int)p.playerClientId, p.health <= Mathf.RoundToInt(C.DrainToHP.Value));
        }

        private void DoAmbush()
        {
            var p = victim;
            agent.speed = 0f;
            movingTowardsTargetPlayer = false;
            // Before the grab a lost victim counts as a miss and leaves the Wisp vulnerable. After
            // the grab the hold is released at the vent and the Wisp retreats.
            if (p == null || p.isPlayerDead || !p.isPlayerControlled || !Affects(p) || Spared(p))
            {
                if (phase >= 2)
                {
                    Log("AMBUSH: victim gone while held");
                    EndDragClientRpc(SafeSpot());
                    victim = null;
                    PathEndServer();
                    Enter(State.Retreat, "victim gone");
                    return;
                }
                Miss("victim gone");
                return;
            }
            if (phase == 0)
            {
                FaceFlat(p.transform.position);
                if (InState < Sync.BurstLunge) return;
                // The rush path is from, then every inner corner of the navmesh path, with the
                // snapped end dropped. The player's real position closes the length. For corners
                // A, B, C this gives [from, B] and a length of |from-B| + |B-player|.
                var from = transform.position;
                var nav = new NavMeshPath();
                var to = RoundManager.Instance.GetNavMeshPosition(p.transform.position, default, 2f);
                var pts = new List<Vector3> { from };
                // Partial paths are accepted. Only a path with at least one bend adds corners,
                // otherwise the rush is a straight line.
                if (NavMesh.CalculatePath(from, to, NavMesh.AllAreas, nav) && nav.status != NavMeshPathStatus.PathInvalid && nav.corners.Length > 2)
                {
                    for (int i = 1; i < nav.corners.Length - 1; i++) pts.Add(nav.corners[i]);
                }
                float along = 0f;
                for (int i = 1; i < pts.Count; i++) along += Vector3.Distance(pts[i - 1], pts[i]);
                along += Vector3.Distance(pts[pts.Count - 1], p.transform.position);
                // More than 25 m along the floor, or a victim already held by another enemy, is a
                // miss.
                if (along > Sync.RushMax || p.inAnimationWithEnemy != null)
                {
                    Miss($"{Who(p)} got away ({along:0.0} m along the floor from the vent)");
                    return;
                }
                phase = 1;
                // From here the agent no longer moves the transform. ApplyPath places the Wisp on
                // every client until PathEndServer hands control back.
                agent.updatePosition = false;
                agent.updateRotation = false;
                Log($"RUSH at {Who(p)}: {along:0.0} m along the floor ({pts.Count - 1} corners), homing in on them until the grab (claw reach {Sync.ClipReach * modelScale:0.0} m)");
                AmbushPathClientRpc(pts.ToArray(), (int)p.playerClientId);
                return;
            }
            if (phase == 1 && InState >= Sync.AnkleGrab)
            {
                // The claw is ClipReach past the grab point toward the victim. The victim must be
                // within GrabTolerance of it horizontally. At scale 1, a victim who stepped 3.2 m
                // off that point is missed.
                var grab = GrabPoint();
                var claw = grab + GrabDir(grab) * Sync.ClipReach * modelScale;
                var off = p.transform.position - claw; off.y = 0f;
                if (off.magnitude > Sync.GrabTolerance * modelScale)
                {
                    Miss($"{Who(p)} is off the claw ({off.magnitude:0.0} m)");
                    return;
                }
                if (p.inAnimationWithEnemy != null)
                {
                    Miss(Who(p) + " is held by something else");
                    return;
                }
                int floor = Mathf.RoundToInt(C.DrainToHP.Value);
                // A victim at or below the floor is shredded instead of hauled. The agent is
                // handed back first, because Grab and the Shred state stand in place.
                if (p.health <= floor)
                {
                    PathEndServer();
                    Grab(p);
                    return;
                }
                phase = 2;
                // Haul length is for the log only.
                float haul = Vector3.Distance(grab, pathPts[pathPts.Length - 1]);
                for (int i = 1; i < pathPts.Length; i++) haul += Vector3.Distance(pathPts[i - 1], pathPts[i]);
                Log($"GRAB {Who(p)} by the ankle at {p.health} HP ({off.magnitude:0.0} m off the claw) -> hauled {haul:0.0} m back to the vent, drain to {floor}");
                // Sends the server's grab point so that every client freezes on the same point.
                AnkleGrabClientRpc((int)p.playerClientId, grab);
                return;
            }
            if (phase == 2 && InState >= Sync.DragUnder)
            {
                // Hidden on all clients, the agent goes back to the path start at the vent, and
                // the victim is drained down to the floor.
                HideClientRpc(true);
                PathEndServer(pathStart);
                int drop = Mathf.Max(0, p.health - Mathf.RoundToInt(C.DrainToHP.Value));
                Log($"DRAG: under the floor with {Who(p)}. DRAIN {p.health} -> {p.health - drop} HP");
                DrainClientRpc((int)p.playerClientId);
                Enter(State.Drag, "under the floor with " + Who(p));
                // Enter resets phase and clock. Both are restored so that DoDrag continues from
                // DragUnder and counts DragSeconds from now.
                phase = 2;
                stateStart = Time.time - Sync.DragUnder;
            }
        }

        // Hands movement back from the path mover to the agent, on the navmesh.
        private void PathEndServer(Vector3? at = null)
        {
            if (!IsServer || agent == null) return;
            var pos = at ?? transform.position;
            if (NavMesh.SamplePosition(pos, out var hit, 2.5f, NavMesh.AllAreas)) pos = hit.position;
            agent.Warp(pos);
            agent.updatePosition = true;
            agent.updateRotation = true;
        }

        /// <summary>
        /// The entry vent floor node, or the Wisp's position when there is no vent.
        /// </summary>
        private Vector3 SafeSpot() => vent != null && vent.floorNode != null ? vent.floorNode.position : transform.position;

        /// <summary>
        /// Coroutine helper. A delay of zero or less runs the action without yielding. The action
        /// is dropped if the Wisp died while waiting.
        /// </summary>
        private IEnumerator At(float t, Action a) { if (t > 0) yield return new WaitForSeconds(t); if (!isEnemyDead) a(); }
        private static bool IsLocal(PlayerControllerB p) => p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;

        /// <summary>
        /// Debug log of every enabled renderer whose bounds lie within 0.6 m of the player's camera
        /// (0.36 is 0.6 squared), with up to six parent names.
        /// </summary>
        private void LogNearCamera(PlayerControllerB p, string when)
        {
            if (p == null || p.gameplayCamera == null) return;
            var cam = p.gameplayCamera.transform.position;
            int n = 0;
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                float d2 = r.bounds.SqrDistance(cam);
                if (d2 > 0.36f) continue; // within 0.6 m
                string path = r.name; var t = r.transform.parent;
                for (int i = 0; t != null && i < 6; i++, t = t.parent) path = t.name + "/" + path;
                Log($"NEAR CAMERA {when}: {path} ({r.GetType().Name}, {(r is SkinnedMeshRenderer smr ? smr.shadowCastingMode : r.shadowCastingMode)}, layer {LayerMask.LayerToName(r.gameObject.layer)}, {Mathf.Sqrt(r.bounds.SqrDistance(cam)):0.00} m)");
                n++;
            }
            Log($"NEAR CAMERA {when}: {n} renderer(s) within 0.6 m; camera culling mask {p.gameplayCamera.cullingMask}");
        }

        private void ShowOwnBody(PlayerControllerB p, bool on)
        {
            // Local victim only, and only on an actual change, so headScale is saved once per
            // hold. While shown, the full body casts normal shadows, the first-person arms are
            // off, and the head and costume are hidden.
            if (!IsLocal(p) || p.thisPlayerModel == null || on == ownBodyShown) return;
            ownBodyShown = on;
            p.thisPlayerModel.shadowCastingMode = on
                ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            if (p.thisPlayerModelArms != null)
                p.thisPlayerModelArms.enabled = !on;
            // Never scale the bone the camera lives under, or the view shrinks with it.
            Transform head = p.playerGlobalHead != null
                ? (p.playerGlobalHead.parent != null ? p.playerGlobalHead.parent : p.playerGlobalHead)
                : null;
            // The head bone is left alone when the camera hangs under it.
            if (head != null && p.gameplayCamera != null
                && p.gameplayCamera.transform.IsChildOf(head))
            {
                Log($"own body: the camera hangs under {head.name}, left as is");
            }
            else if (head != null)
            {
                if (on)
                {
                    headBone = head;
                    // Collapse the head so it never sits in front of the camera.
                    headScale = head.localScale;
                    head.localScale = headScale * 0.001f;
                }
                else if (headBone != null)
                {
                    headBone.localScale = headScale;
                }
            }
            if (p.headCostumeContainerLocal != null)
                p.headCostumeContainerLocal.gameObject.SetActive(!on);
            Log($"own body {(on ? "shown" : "hidden again")} on this client (collapsed {(p.playerGlobalHead != null && p.playerGlobalHead.parent != null ? p.playerGlobalHead.parent.name : "none")})");
        }

        /// <summary>
        /// The victim's pose during the ankle haul. The feet stay at the grip, and the body lies
        /// back along the hauled trail toward the head end. Over the first 0.3 s it blends in from
        /// the pose at the grab.
        /// </summary>
        private (Vector3 pos, Quaternion rot) AnklePose(PlayerControllerB p, float t)
        {
            var gp = grip != null ? grip.position : carryPoint != null ? carryPoint.position : transform.position + transform.forward;
            var drop = ankleFloorY - gp.y;
            Vector3 hand;
            float len = bodyLength;

            // The body follows the track its feet have been hauled along.
            var feet = new Vector3(gp.x, ankleFloorY + 0.3f, gp.z);
            // Seeds a head-end point when the trail is empty. A new lead point is added for every
            // 0.08 m the feet move.
            if (ankleTrail.Count == 0) ankleTrail.Add(feet + ankleAway * len); // straightened body at grab
            if (Vector3.Distance(ankleTrail[ankleTrail.Count - 1], feet) > 0.08f) ankleTrail.Add(feet); // new lead point
            if (Mathf.Abs(drop) < len)
            {
                // Walk back along the trail for the length of the body that lies on the floor.
                float flatLen = Mathf.Sqrt(len * len - drop * drop);
                float walked = 0f;
                var at = feet;
                for (int i = ankleTrail.Count - 1; i >= 0 && walked < flatLen; i--)
                {
                    var pt = ankleTrail[i];
                    float seg = Vector3.Distance(at, pt);
                    if (walked + seg >= flatLen)
                    {
                        at = Vector3.Lerp(at, pt, (flatLen - walked) / Mathf.Max(seg, 0.0001f));
                        walked = flatLen;
                        break;
                    }
                    walked += seg;
                    at = pt;
                }
                // If the trail runs out first, the unused length raises the head end. With 2.0 m
                // walked of 2.32, it rises √(5.4 - 4) ≈ 1.18 m.
                hand = at + Vector3.up * Mathf.Sqrt(Mathf.Max(0f, flatLen * flatLen - walked * walked));
                if (ankleTrail.Count > 200) ankleTrail.RemoveRange(0, ankleTrail.Count - 200);
                // ankleAway follows the current feet-to-head direction. The vertical fallback and
                // the hidden HoldPose use it.
                var away = hand - feet; away.y = 0f;
                if (away.sqrMagnitude > 0.01f) ankleAway = away.normalized;
            }
            else
            {
                // A grip more than a body length above or below the floor hangs the body straight
                // along the vertical.
                hand = gp + Vector3.up * (drop > 0 ? len : -len);
            }
            // Head end: never stuck inside a wall
            hand = ClearOfWalls(hand, HeadClear);

            // The player's up runs from the feet to the head end, and its forward is world up
            // projected onto that plane, so the body lies face up. If the body is vertical,
            // forward is taken from -ankleAway.
            var ax = (hand - gp).normalized;
            var up = Vector3.ProjectOnPlane(Vector3.up, ax);
            if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(-ankleAway, ax);
            var rot = Quaternion.LookRotation(up.normalized, ax);
            // Perlin wobble of up to about ±2°, ±4° and ±7° on the three axes.
            float n = Time.time * 3.1f;
            rot *= Quaternion.Euler(
                (Mathf.PerlinNoise(n, 0.3f) - 0.5f) * 4f,
                (Mathf.PerlinNoise(0.7f, n) - 0.5f) * 8f,
                (Mathf.PerlinNoise(n, 1.9f) - 0.5f) * 14f);
            float blend = Mathf.SmoothStep(0f, 1f, t / 0.3f);
            return (Vector3.Lerp(ankleStartPos, gp, blend), Quaternion.Slerp(ankleStartRot, rot, blend));
        }

        /// <summary>
        /// Probes eight flat directions and pushes back by the overlap for each hit. A wall 0.15 m
        /// east with clear 0.45 shifts the point 0.30 m west. Walls on opposite sides can cancel
        /// out.
        /// </summary>
        private static Vector3 ClearOfWalls(Vector3 at, float clear)
        {
            var round = StartOfRound.Instance;
            if (round == null) return at;
            var push = Vector3.zero;
            foreach (var d in Around)
                if (Physics.Raycast(at, d, out var hit, clear, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    push -= d * (clear - hit.distance);
            return at + push;
        }

        // The victim's own view: the aura's fog, trail, mist and tether are switched off on this client only.
        private void VictimFog(bool off)
        {
            // The aura's renderers are found by name once. If none match, the cached array is
            // empty and only aura.FogOff changes.
            if (victimFog == null)
            {
                var l = new List<ParticleSystemRenderer>();
                foreach (var r in GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (r.name == "AuraTrail" || r.name == "AuraMist" || r.name == "AuraTether"
                        || r.name == "AuraSmoke" || r.name == "AuraStreaks") l.Add(r);
                victimFog = l.ToArray();
            }
            foreach (var r in victimFog) if (r != null) r.forceRenderingOff = off;
            if (aura != null) aura.FogOff = off;
            Log($"victim camera: fog/trail/mist/tether {(off ? "off" : "back on")} on this client ({victimFog.Length})");
        }

        /// <summary>
        /// Debug log of the victim camera: pose relative to the ankle floor, camera settings,
        /// whether it sits inside a collider, what it looks at, and fade and hide flags.
        /// </summary>
        private void LogCameraState(PlayerControllerB p, string when)
        {
            var cam = p.gameplayCamera;
            if (cam == null) { Log($"CAMSTATE {when}: no gameplay camera"); return; }
            var t = cam.transform;
            string hit = "nothing within 20 m";
            if (Physics.Raycast(t.position, t.forward, out var rh, 20f, -1, QueryTriggerInteraction.Ignore))
                hit = $"{rh.collider.name} at {rh.distance:0.00} m (layer {LayerMask.LayerToName(rh.collider.gameObject.layer)})";
            bool inside = Physics.CheckSphere(t.position, 0.05f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            Log($"CAMSTATE {when}: pos {t.position} (floor {ankleFloorY:0.00}, {t.position.y - ankleFloorY:+0.00;-0.00} m) " +
                $"euler {t.eulerAngles} local {t.localEulerAngles} scale {t.lossyScale}; " +
                $"enabled {cam.enabled}, active {cam.gameObject.activeInHierarchy}, mask {cam.cullingMask}, near {cam.nearClipPlane:0.000} far {cam.farClipPlane:0}, " +
                $"target {(cam.targetTexture != null ? cam.targetTexture.name : "none")}; inside a collider {inside}; " +
                $"looking at {hit}; fade {TTIScreen.State()}; hiddenLocal {hiddenLocal}, Wisp hidden from cam {hiddenFromCam}; " +
                $"parent {(t.parent != null ? t.parent.name : "none")} scale {(t.parent != null ? t.parent.lossyScale.ToString() : "")}");
        }

        private static string V(Vector3 v) => $"({v.x:0.000},{v.y:0.000},{v.z:0.000})";
        /// <summary>
        /// True when any component is NaN or infinite. Used only in CamTrace's log line.
        /// </summary>
        private static bool Bad(Vector3 v) => float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z);

        // Debug trace of the victim camera: full dump in the first frames, then every 0.1 s.
        private void CamTrace(PlayerControllerB p)
        {
            // Logs every frame for the first 30 frames after a grab, then every 0.1 s. A call
            // within 0.02 s of ankleT0 is taken as a fresh grab and resets the counters.
            if (!Plugin.Cfg.DebugLogging.Value) return;
            float ts = Time.time - ankleT0;
            if (ts < 0.02f) { camTraceFrames = 0; camTraceNext = 0f; camTraceSweep = 0f; } // fresh grab
            camTraceFrames++;
            if (camTraceFrames > 30 && Time.time < camTraceNext) return;
            camTraceNext = Time.time + 0.1f;
            var cam = p.gameplayCamera;
            var t = cam.transform;
            string chain = "";
            Transform cur = t;
            // Walks at most 12 parents up from the camera, stopping at the player root.
            for (int i = 0; cur != null && i < 12; i++, cur = cur.parent)
            {
                chain += $"{cur.name}[ls {V(cur.localScale)} lp {V(cur.localPosition)} act {cur.gameObject.activeSelf}] < ";
                if (cur == p.transform) break;
            }
            string hit = "nothing <20 m";
            if (Physics.Raycast(t.position, t.forward, out var rh, 20f, -1, QueryTriggerInteraction.Ignore))
                hit = $"{rh.collider.name} {rh.distance:0.00} m ({LayerMask.LayerToName(rh.collider.gameObject.layer)})";
            var ov = Physics.OverlapSphere(t.position, 0.08f, -1, QueryTriggerInteraction.Ignore);
            string ovs = "";
            foreach (var c in ov) ovs += $"{c.name}({LayerMask.LayerToName(c.gameObject.layer)}) ";
            var hud = HUDManager.Instance;
            string scr = "no hud";
            if (hud != null && hud.playerScreenTexture != null)
            {
                var raw = hud.playerScreenTexture;
                scr = $"color {raw.color} enabled {raw.enabled} act {raw.gameObject.activeInHierarchy} tex {(raw.texture != null ? raw.texture.name : "none")}";
            }
            Log($"CAMTRACE f{camTraceFrames} +{ts:0.000}s | cam pos {V(t.position)} y-floor {t.position.y - ankleFloorY:+0.000;-0.000} rot {V(t.eulerAngles)} lrot {V(t.localEulerAngles)} lossy {V(t.lossyScale)} BAD {Bad(t.position) || Bad(t.eulerAngles)} | " +
                $"cam en {cam.enabled} act {cam.gameObject.activeInHierarchy} mask {cam.cullingMask} near {cam.nearClipPlane:0.0000} far {cam.farClipPlane:0} fov {cam.fieldOfView:0.0} rect {cam.rect} tgt {(cam.targetTexture != null ? cam.targetTexture.name + " " + cam.targetTexture.width + "x" + cam.targetTexture.height : "none")} depth {cam.depth} | " +
                $"player pos {V(p.transform.position)} rot {V(p.transform.eulerAngles)} ls {V(p.transform.localScale)} dead {p.isPlayerDead} ctrl {p.isPlayerControlled} inside {p.isInsideFactory} special {p.inSpecialInteractAnimation} | " +
                $"looking at {hit} | overlapping [{ovs}] | fade {TTIScreen.State()} | screen {scr} | hiddenLocal {hiddenLocal} wispHiddenFromCam {hiddenFromCam} ownBody {ownBodyShown} headBone {(headBone != null ? headBone.name + " " + V(headBone.lossyScale) : "none")} | " +
                $"wisp pos {V(transform.position)} grip {(grip != null ? V(grip.position) : "none")} | chain {chain}");
            // The wider sweep of cameras, volumes and nearby renderers runs at most every 0.5 s.
            if (Time.time < camTraceSweep) return;
            camTraceSweep = Time.time + 0.5f;
            foreach (var c in Camera.allCameras)
                Log($"CAMSWEEP +{ts:0.00}s camera {c.name} en {c.enabled} depth {c.depth} tgt {(c.targetTexture != null ? c.targetTexture.name : "screen")} mask {c.cullingMask} pos {V(c.transform.position)}");
            if (StartOfRound.Instance != null)
                Log($"CAMSWEEP +{ts:0.00}s StartOfRound.activeCamera {(StartOfRound.Instance.activeCamera != null ? StartOfRound.Instance.activeCamera.name : "null")} spectate {(StartOfRound.Instance.spectateCamera != null ? StartOfRound.Instance.spectateCamera.enabled.ToString() : "null")}");
            // HDRP volumes near or around the camera
            foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (mb == null) continue;
                var tn = mb.GetType().Name;
                if (tn != "Volume" && tn != "LocalVolumetricFog" && tn != "DensityVolume") continue;
                var cc = mb.GetType();
                var global = cc.GetField("isGlobal")?.GetValue(mb);
                var prio = cc.GetProperty("priority")?.GetValue(mb) ?? cc.GetField("priority")?.GetValue(mb);
                var weight = cc.GetField("weight")?.GetValue(mb);
                bool inside = false;
                foreach (var col in mb.GetComponents<Collider>()) if (col.enabled && col.bounds.Contains(t.position)) inside = true;
                float dist = Vector3.Distance(mb.transform.position, t.position);
                if (!(global is bool gb && gb) && !inside && dist > 15f) continue;
                string path = mb.name; var pn = mb.transform.parent;
                for (int i = 0; pn != null && i < 4; i++, pn = pn.parent) path = pn.name + "/" + path;
                Log($"CAMSWEEP +{ts:0.00}s {tn} {path} en {mb.enabled} act {mb.gameObject.activeInHierarchy} global {global} priority {prio} weight {weight} camInside {inside} dist {dist:0.0}");
            }
            Vector3 camPos = t.position;
            int n = 0;
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null) continue;
                // Everything within a metre of the lens
                if (r.bounds.SqrDistance(camPos) > 1f) continue;
                string path = r.name; var pn = r.transform.parent;
                for (int i = 0; pn != null && i < 4; i++, pn = pn.parent) path = pn.name + "/" + path;
                // visibleToCam tests the renderer's layer bit in the camera's culling mask.
                Log($"CAMSWEEP +{ts:0.00}s renderer {path} ({r.GetType().Name}) en {r.enabled} act {r.gameObject.activeInHierarchy} forceOff {r.forceRenderingOff} layer {LayerMask.LayerToName(r.gameObject.layer)} visibleToCam {(cam.cullingMask >> r.gameObject.layer & 1) == 1} dist {Mathf.Sqrt(r.bounds.SqrDistance(camPos)):0.00} mats {r.sharedMaterials.Length} m0 {(r.sharedMaterial != null ? r.sharedMaterial.name + "/" + (r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "?") : "none")}");
                n++;
            }
            Log($"CAMSWEEP +{ts:0.00}s {n} renderers within 1 m");
        }

        private void DragHeadLook(PlayerControllerB p)
        {
            // Runs once. faceLocal records the Wisp's forward in the head's local space at that
            // moment and is used as the head's face axis from then on.
            if (!lookReady)
            {
                lookReady = true;
                foreach (var t in GetComponentsInChildren<Transform>(true))
                    if (t.name == "Neck") lookNeck = t; else if (t.name == "Head") lookHead = t;
                if (lookHead != null) faceLocal = lookHead.InverseTransformDirection(transform.forward);
                Log($"HEAD LOOK: neck {lookNeck != null}, head {lookHead != null}, face axis {faceLocal}");
            }
            bool want = p != null && ankleHold && !hiddenLocal && lookHead != null;
            // The weight fades in or out over LookFade (0.35 s). The look applies only during a
            // visible ankle hold.
            lookW = Mathf.MoveTowards(lookW, want ? 1f : 0f, Time.deltaTime / LookFade);
            if (lookW <= 0f || lookHead == null || p == null) { tiltNow = 0f; return; }
            var target = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 0.3f;
            // Every 0.6-1.5 s a new tilt target is picked. One time in five it is 0, otherwise it
            // flips side at 11.2-17.6 degrees, and it is eased in over about 0.12 s.
            if (Time.time >= tiltNext) { tiltNext = Time.time + UnityEngine.Random.Range(0.6f, 1.5f); tiltWant = UnityEngine.Random.value < 0.2f ? 0f : (tiltWant > 0 ? -1f : 1f) * TiltDeg * UnityEngine.Random.Range(0.7f, 1.1f); }
            tiltNow = Mathf.SmoothDamp(tiltNow, tiltWant, ref tiltVel, 0.12f);
            // The neck turns first by 40% of the clamped angle. Aim measures the head's face axis
            // each time, so the head then covers the remaining angle from its new orientation.
            if (lookNeck != null) Aim(lookNeck, target, NeckShare * lookW);
            Aim(lookHead, target, 1f * lookW);
            var axis = (target - lookHead.position).normalized;
            // The tilt rolls the head around its line of sight to the target.
            if (axis.sqrMagnitude > 0.5f) lookHead.rotation = Quaternion.AngleAxis(tiltNow * lookW, axis) * lookHead.rotation;
        }

        /// <summary>
        /// Turns bone b toward the target by the angle between the head's face axis and the target,
        /// clamped to ±30° and scaled by w. At 50° off with w = 0.4 the neck turns 12°.
        /// </summary>
        private void Aim(Transform b, Vector3 target, float w)
        {
            if (lookHead == null) return;
            var cur = lookHead.TransformDirection(faceLocal);
            var want = target - lookHead.position;
            if (want.sqrMagnitude < 0.01f) return;
            var delta = Quaternion.FromToRotation(cur, want);
            delta.ToAngleAxis(out float ang, out var ax);
            // ToAngleAxis returns 0-360. Angles above 180 are wrapped to negative so the clamp
            // works.
            if (ang > 180f) ang -= 360f;
            ang = Mathf.Clamp(ang, -LookMaxDeg, LookMaxDeg) * w;
            if (Mathf.Abs(ang) < 0.01f || float.IsNaN(ax.x)) return;
            b.rotation = Quaternion.AngleAxis(ang, ax) * b.rotation;
        }

        // Hides the Wisp on the victim's client while its body is right at the victim's camera.
        private void HideFromVictimCamera(PlayerControllerB p)
        {
            if (p.gameplayCamera == null) return;
            if (bodyChain == null)
            {
                var all = GetComponentsInChildren<Transform>(true);
                var ch = new List<Transform>();
                foreach (var n in new[] { "Root", "Spine", "Chest", "Neck", "Head" })
                    foreach (var t in all) if (t.name == n) { ch.Add(t); break; }
                bodyChain = ch.ToArray();
                Log($"victim camera: body chain {bodyChain.Length} bones");
            }
            if (bodyChain.Length < 2) return;
            var camPos = p.gameplayCamera.transform.position;
            float dist = float.MaxValue;
            for (int i = 0; i + 1 < bodyChain.Length; i++)
                dist = Mathf.Min(dist, DistToSegment(camPos, bodyChain[i].position, bodyChain[i + 1].position));
            var armTip = bodyChain[bodyChain.Length - 1].position + bodyChain[bodyChain.Length - 1].up * 0.25f * modelScale;
            dist = Mathf.Min(dist, DistToSegment(camPos, bodyChain[bodyChain.Length - 1].position, armTip));
            // Hysteresis so it does not flicker at the edge.
            dist -= BodyRadius * modelScale;
            bool inside = hiddenFromCam ? dist < 0.25f : dist < 0.1f;
            if (inside != hiddenFromCam) SetCamHidden(inside, $"camera {dist:0.00} m from its body");
        }

        /// <summary>
        /// Uses forceRenderingOff, which is separate from the renderer enabled flags that
        /// SetHiddenLocal toggles.
        /// </summary>
        private void SetCamHidden(bool hide, string why)
        {
            hiddenFromCam = hide;
            if (myRenderers == null) myRenderers = GetComponentsInChildren<Renderer>(true);
            foreach (var r in myRenderers) if (r != null) r.forceRenderingOff = hide;
            Log("victim camera: Wisp " + (hide ? "hidden" : "shown") + " on this client (" + why + ")");
        }

        protected override (Vector3 pos, Quaternion rot) HoldPose(PlayerControllerB p, float t)
        {
            if (ankleHold && !hiddenLocal) return AnklePose(p, t);
            // While hidden under the floor the victim is held 3 m below the Wisp, turned away from
            // ankleAway.
            if (ankleHold && hiddenLocal) return (transform.position - Vector3.up * 3f, Quaternion.LookRotation(Vector3.ProjectOnPlane(ankleAway, Vector3.up).sqrMagnitude > .01f ? -ankleAway : transform.forward));

            // For drag and shred holds the victim stays ShredHold in front, rises ShredLift over
            // 0.3 s from shredT0, drops 3 m when hidden, and blends from their own spot over the
            // first 0.2 s. They face the Wisp.
            float lift = Mathf.SmoothStep(0f, 1f, (Time.time - shredT0) / 0.3f) * Sync.ShredLift * modelScale;
            var pos = transform.TransformPoint(new Vector3(0, 0, ShredHold * modelScale)) + Vector3.up * lift;
            if (hiddenLocal) pos -= Vector3.up * 3f;
            if (t < 0.2f)
                pos = Vector3.Lerp(p.transform.position, pos, t / 0.2f);
            var flat = transform.position - pos; flat.y = 0;
            return (pos, flat.sqrMagnitude > 0.001f ? Quaternion.LookRotation(flat) : p.transform.rotation);
        }

        protected override void LateUpdate()
        {
            // The path position is applied before the base LateUpdate, so anything that reads the
            // Wisp's transform there sees this frame's path point.
            ApplyPath();
            base.LateUpdate();
            // Keep the collapsed head collapsed while the own body is shown.
            if (ownBodyShown && headBone != null) headBone.localScale = headScale * 0.001f;
            var held = heldPlayer;
            DragHeadLook(held);
            // The local ankle victim gets the ankle camera and the hide check, and skips the
            // face-lock pitch below.
            if (held != null && ankleHold && IsLocal(held) && held.gameplayCamera != null)
            {
                AnkleCamera(held);
                HideFromVictimCamera(held);
                return;
            }

            // Only on the local held player, while visible, and until lookLockUntil: 1.6 s after a
            // drag grab, 1.12 s after a shred grab.
            if (held == null || !IsLocal(held) || hiddenLocal || Time.time > lookLockUntil || held.gameplayCamera == null) return;
            // Turn the victim's view up to the Wisp's face
            var target = eye != null ? eye.position : transform.position + Vector3.up * 1.9f * modelScale;
            var dir = target - held.gameplayCamera.transform.position;
            // Unity's euler x is negative when looking up, hence the sign flip. It is eased at a
            // rate of 14/s.
            float pitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
            var le = held.gameplayCamera.transform.localEulerAngles;
            float newX = Mathf.LerpAngle(le.x, pitch, 1f - Mathf.Exp(-14f * Time.deltaTime));
            held.gameplayCamera.transform.localEulerAngles = new Vector3(newX, le.y, le.z);
            // DeltaAngle maps, for example, 350° to -10° before the clamp to ±80°.
            if (CameraUpField != null) CameraUpField.SetValue(held, Mathf.Clamp(Mathf.DeltaAngle(0f, newX), -80f, 80f));
        }

        // The ankle drag camera: looks at the Wisp, and goes black once it is under the floor
        private void AnkleCamera(PlayerControllerB p)
        {
            var t = p.gameplayCamera.transform;
            if (!hiddenLocal)
            {
                var target = eye != null ? eye.position : transform.position + Vector3.up * 1.9f * modelScale;
                var d = p.transform.InverseTransformDirection(target - t.position);
                float pitch = Mathf.Clamp(-Mathf.Atan2(d.y, Mathf.Max(0.05f, new Vector2(d.x, d.z).magnitude)) * Mathf.Rad2Deg, -85f, 85f);
                var le = t.localEulerAngles;
                float newX = Mathf.LerpAngle(le.x, pitch, 1f - Mathf.Exp(-10f * Time.deltaTime));
                t.localEulerAngles = new Vector3(newX, le.y, le.z);
                if (CameraUpField != null) CameraUpField.SetValue(p, Mathf.Clamp(Mathf.DeltaAngle(0f, newX), -85f, 85f));
            }

            // Fades to black once per grab (ankleFaded is reset by AnkleGrabClientRpc) when hidden
            // or when the camera is 0.3 m below the ankle floor. SpitClientRpc, EndDragClientRpc
            // and KillEnemy fade back in.
            if (!ankleFaded && (hiddenLocal || t.position.y < ankleFloorY - 0.3f))
            {
                ankleFaded = true;
                TTIScreen.FadeTo(1f, 0.15f);
                Log($"ANKLE: camera went under the floor {Time.time - ankleT0:0.00} s after the grab: black");
            }
        }

        // Rush out along the path to the grab point, hold, then haul back along it to the vent.
        private Vector3 PathPos(float t)
        {
            if (t < Sync.BurstLunge) return pathStart;
            if (t < Sync.RushEnd) { float f = (t - Sync.BurstLunge) / (Sync.RushEnd - Sync.BurstLunge); return Along(f * f * (3f - 2 * f)); }
            if (t < Sync.HaulStart) return GrabPoint();
            if (t < Sync.HaulEnd) return Along(1f - HaulProgress(t));
            return pathStart;
        }

        // Point at share f of the way from the path start to the grab point.
        private Vector3 Along(float f)
        {
            var grab = GrabPoint();
            int n = pathPts.Length;
            float total = 0; for (int i = 1; i < n; i++) total += Vector3.Distance(pathPts[i - 1], pathPts[i]);
            total += Vector3.Distance(pathPts[n - 1], grab);
            float d = Mathf.Clamp01(f) * total;
            for (int i = 1; i <= n; i++)
            {
                var a = pathPts[i - 1]; var b = i < n ? pathPts[i] : grab; var seg = Vector3.Distance(a, b);
                // The last leg ends at the grab point, and a zero-length leg returns its end.
                if (d <= seg || i == n) return seg > 1e-4f ? Vector3.Lerp(a, b, Mathf.Clamp01(d / seg)) : b;
                d -= seg;
            }
            return grab;
        }

        private static float[] haulTable;
        // Share of the haul walked by time t (0 at HaulStart, 1 at HaulEnd), speeding up at each tug.
        private static float HaulProgress(float t)
        {
            if (haulTable == null) // computed once, 129 floats: the speed curve, integrated, normalized
            {
                haulTable = new float[129];
                float sum = 0;
                for (int i = 0; i <= 128; i++)
                {
                    float r = Sync.HaulStart + (Sync.HaulEnd - Sync.HaulStart) * i / 128f, c = 0.18f;
                    foreach (float ts in Sync.Tugs) { float u = (r - ts - 0.12f) / 0.14f; c += Mathf.Exp(-u * u); }
                    if (i > 0) sum += c;
                    haulTable[i] = sum;
                }
                for (int i = 0; i <= 128; i++) haulTable[i] /= sum;
            }
            float fi = Mathf.Clamp01((t - Sync.HaulStart) / (Sync.HaulEnd - Sync.HaulStart)) * 128f;
            // k is capped at 127 so that t at or past HaulEnd reads entry 128, giving 1.
            int k = Mathf.Min(Mathf.FloorToInt(fi), 127);
            return Mathf.Lerp(haulTable[k], haulTable[k + 1], fi - k);
        }

        private void ApplyPath()
        {
            // Runs on every client, the host included, only while a path is on and the timeline is
            // set. It ends itself 0.5 s after DragUnder.
            if (!pathOn || ambushT0 < 0f || isEnemyDead) return;
            float t = Time.time - ambushT0;
            if (t > Sync.DragUnder + 0.5f)
            { pathOn = false; return; }
            const float rate = 12f;

            var pos = PathPos(t);
            // faces the victim until the haul, then the way it is moving
            var dir = t < Sync.HaulStart || pathVictim == null ? (pathVictim != null ? pathVictim.transform.position : pos + transform.forward) - pos
                                                               : PathPos(Mathf.Max(Sync.HaulStart, t - 0.25f)) - pos;
            dir.y = 0;
            // The turn eases at a rate of 12/s. Tiny directions leave the rotation unchanged.
            if (dir.sqrMagnitude > 0.0004f) pathRot = Quaternion.Slerp(pathRot, Quaternion.LookRotation(dir.normalized), 1f - Mathf.Exp(-rate * Time.deltaTime));
            transform.position = pos;
            transform.rotation = pathRot;
        }

        // ---------- Drag, shred, kill ----------

        private void Miss(string why)
        {
            // Stops the path on clients and hands the agent back only if the rush had started.
            if (phase >= 1) { StopPathClientRpc(); PathEndServer(); }
            agent.acceleration = 30f;
            victim = null;
            SetTarget(null, why);
            Log($"MISS ({why}): vulnerable {C.VulnerableSeconds.Value:0.0} s");
            BoolClientRpc("Stunned", true);
            // A miss always leaves the Wisp stunned and vulnerable for VulnerableSeconds.
            Enter(State.Vulnerable, why);
        }

        private void Grab(PlayerControllerB p)
        {
            agent.speed = 0f;
            agent.velocity = Vector3.zero;
            movingTowardsTargetPlayer = false;
            agent.acceleration = 30f;
            FaceFlat(p.transform.position);
            int floor = Mathf.RoundToInt(C.DrainToHP.Value);
            // A victim at or below the drain floor has nothing left to give: shred.
            bool drag = p.health > floor;
            Log($"GRAB {Who(p)} at {p.health} HP -> {(drag ? $"drag through the vents, drain to {floor}" : "shred")}");
            if (drag)
            {
                vent = vent != null ? vent : PickVent(transform.position, 0f, false);
                Enter(State.Drag, $"grabbed {Who(p)} ({p.health} HP)");
            }
            else Enter(State.Shred, $"grabbed {Who(p)} ({p.health} HP)");
            GrabClientRpc((int)p.playerClientId, drag);
        }

        private void DoDrag()
        {
            var p = victim;
            agent.speed = 0f;
            if (p == null || p.isPlayerDead || !p.isPlayerControlled || Spared(p))
            {
                Log("DRAG: victim gone");
                EndDragClientRpc(SafeSpot());
                Enter(State.Retreat, "victim gone");
                return;
            }
            // Entering Drag by another route starts the same under-floor timeline as the Ambush
            // handoff.
            if (phase < 2) { phase = 2; stateStart = Time.time - Sync.DragUnder; }
            if (phase == 2 && InState >= Sync.DragUnder + C.DragSeconds.Value)
            {
                phase = 3;
                stateStart = Time.time;
                var farFrom = vent != null ? vent.floorNode.position : transform.position;
                // The exit vent must lie at least ExitVentMinDistance from the entry vent by
                // score. Without one, a random navmesh point within 40 m is used, and a point
                // outside the facility is replaced by the Wisp's own spot.
                var dest = PickVent(farFrom, C.ExitVentMinDistance.Value, true, vent);
                var point = dest != null ? dest.floorNode.position : RoundManager.Instance.GetRandomNavMeshPositionInRadius(transform.position, 40f);
                // A spot outside the facility is refused
                if (!TTIPresence.InsidePos(point)) { Log($"SPIT spot {V(point)} is not inside the facility: spitting out here instead (rule 10)"); point = transform.position; }
                Log($"SPIT {Who(p)} out at {(dest != null ? "vent" : "a random spot")} {V(point)} ({(vent != null ? Vector3.Distance(point, vent.floorNode.position) : 0f):0} m from the entry vent)");
                if (dest != null && !dest.ventIsOpen) dest.OpenVentClientRpc();
                agent.Warp(point);
                // The exit vent becomes the current vent, so the tether and the next GoIntoVent
                // use it.
                vent = dest;
                SpitClientRpc((int)p.playerClientId, point, dest != null ? dest.transform.position : point);
            }
            // 0.95 s after the spit it goes into the vent. The clock is backdated by VentInGone so
            // that DoHidden hides it on its next interval.
            if (phase == 3 && InState >= 0.95000005f)
            {
                victim = null;
                SetTarget(null, "spat out");
                GoIntoVent("spat the victim out");
                stateStart = Time.time - Sync.VentInGone;
            }
        }

        // ---------- Shred: 6 hits and the kill ----------

        private void DoShred()
        {
            var p = victim;
            float t = InState;
            // Phase 100+ is the post-kill frenzy. k counts the frenzy hits sent, and the state
            // ends at ShredEnd whatever k is.
            if (phase >= 100)
            {
                int k = phase - 100;
                if (k < Sync.ShredFrenzy.Length && t >= Sync.ShredFrenzy[k]) { FrenzyHitClientRpc(k); phase++; }
                if (t >= Sync.ShredEnd) FinishShred();
                return;
            }
            // A victim who is gone before the kill is given 0.5 s before the state ends.
            if (p == null || p.isPlayerDead) { if (t > 0.5f) { Log("shred victim gone before the kill"); FinishShred(); } return; }
            if (Spared(p))
            {
                Log($"SHRED: {Who(p)} is wrapped (Hung to Dry): lets go");
                EndDragClientRpc(SafeSpot());
                FinishShred();
                return;
            }
            // Each swipe time sends one SwipeClientRpc. The kill follows at ShredKill, and phase
            // jumps to 100 so no swipe index is reused.
            if (phase < Sync.ShredSwipes.Length && t >= Sync.ShredSwipes[phase]) { SwipeClientRpc(phase); phase++; }
            if (t >= Sync.ShredKill)
            {
                Log($"KILL {Who(p)}: shredded; frenzy on the body until {Sync.ShredEnd:0.0} s");
                KillPlayerClientRpc((int)p.playerClientId, true, 6, 0, Vector3.down * 1.5f);
                ShredKillClientRpc(C.FearOnKill.Value);
                phase = 100;
            }
        }

        private void FinishShred()
        {
            // Every shred ends in Retreat.
            victim = null;
            SetTarget(null, "shredded");
            Enter(State.Retreat, "kill done");
        }

        // ---------- Screech: flee into a vent ----------

        private void StartScreech(PlayerControllerB seen, string why)
        {
            StopRoam();
            movingTowardsTargetPlayer = false;
            agent.speed = 0f;
            targetScrap = null;
            fleeFrom = seen.transform.position;
            // Held scrap is dropped at its feet on all clients before it flees.
            if (held != null) { Log($"DROPS {held.itemProperties.itemName}"); DropScrapClientRpc(transform.position); }
            SetTarget(seen, why);
            var face = seen.transform.position - transform.position; face.y = 0;
            // It turns to the seer at once, without easing.
            if (face.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(face);
            Enter(State.Flee, why);
            Log($"SCREECH at {Who(seen)} ({Vector3.Distance(seen.transform.position, transform.position):0.0} m)");
            ScreechClientRpc();
        }

        private void DoFlee()
        {
            // stands screeching, then runs for a vent
            if (phase == 0)
            {
                agent.speed = 0f;
                if (InState < Sync.ScreechEnd) return;
                phase = 1;
                // The flee vent must be at least 35 m from where the seer stood, with route
                // scoring on. This runs once, at the end of the screech.
                vent = PickVent(fleeFrom, 35f, true, avoidRoute: true);
                SetTarget(null, "fleeing");
                Log(vent != null
                    ? $"FLEE to vent {V(vent.floorNode.position)} ({Vector3.Distance(vent.floorNode.position, fleeFrom):0} m from the seer)"
                    : "FLEE: no vent, roaming away");
            }
            // Doors open six times faster while fleeing. The multiplier goes back to 1 when it
            // enters the vent or, with no vent, when it collects again.
            openDoorSpeedMultiplier = 6f;
            agent.speed = C.FleeSpeed.Value;
            if (vent == null)
            {
                Roam(C.FleeSpeed.Value, true);
                // With no vent it roams at flee speed until 12 s in the state, screech included,
                // then collects again.
                if (InState > 12f) { openDoorSpeedMultiplier = 1f; Enter(State.Collect, "fled"); }
                return;
            }
            SetDestinationToPosition(vent.floorNode.position);
            // It enters at 1.3 m from the floor node (unscaled), or after 25 s in the state.
            if (Vector3.Distance(transform.position, vent.floorNode.position) < ShredHold || InState > 25f)
            { openDoorSpeedMultiplier = 1f; GoIntoVent("fled into a vent"); }
        }

        private void DoVulnerable()
        {
            agent.speed = 0f;
            if (InState >= C.VulnerableSeconds.Value)
            {
                // The stun animation flag is cleared on all clients before it retreats.
                BoolClientRpc("Stunned", false);
                Enter(State.Retreat, "recovered");
            }
        }

        private void DoRetreat()
        {
            // The vent is chosen once, on the first Retreat interval, by nearness and distance
            // from players. With none it goes back to collecting.
            if (phase == 0) { phase = 1; vent = PickVent(transform.position, 0f, true); Log(vent != null ? $"RETREAT to vent {V(vent.floorNode.position)}" : "RETREAT: no vent"); }
            if (vent == null) { Enter(State.Collect, "no vent to retreat to"); return; }
            agent.speed = C.RunSpeed.Value;
            SetDestinationToPosition(vent.floorNode.position);
            // It enters within 1.3 m of the floor node, or after 20 s in the state.
            if (Vector3.Distance(transform.position, vent.floorNode.position) < ShredHold || InState > 20f)
                GoIntoVent("retreated");
        }

        // ---------- Damage while holding or carrying ----------

        protected override void OnDamaged(int dmg, PlayerControllerB by)
        {
            // States not listed (Hidden, Flee, Vulnerable) ignore hits here.
            switch ((State)currentBehaviourStateIndex)
            {
                case State.Drag:
                case State.Shred:
                    ReleaseOnHit(by);
                    victim = null;
                    SetTarget(null, "hit while holding a victim");
                    BoolClientRpc("Stunned", true);
                    Enter(State.Vulnerable, "hit while holding a victim");
                    break;
                case State.Collect:
                case State.Carry:
                    // A hit while collecting or carrying makes it screech at the attacker only
                    // when the attacker is known.
                    if (by != null) StartScreech(by, "hit while collecting");
                    break;
                case State.Ambush:
                    // In Ambush the victim is released only after the grab (phase 2). The path is
                    // stopped once the rush has begun (phase 1 or later).
                    if (phase >= 2) { ReleaseOnHit(by); victim = null; SetTarget(null, "hit while hauling a victim"); }
                    if (phase >= 1) { StopPathClientRpc(); PathEndServer(); }
                    BoolClientRpc("Stunned", true);
                    Enter(State.Vulnerable, phase >= 2 ? "hit while hauling a victim" : "hit while exposed");
                    break;
                case State.Retreat:
                    BoolClientRpc("Stunned", true);
                    Enter(State.Vulnerable, "hit while exposed");
                    break;
            }
        }

        /// <summary>
        /// Frees the victim in the way that suits where they are. Under the floor they are spat
        /// back up at the entry vent. After a spit nothing is done. Otherwise the hold ends in
        /// place with the entry vent as the safe spot.
        /// </summary>
        private void ReleaseOnHit(PlayerControllerB by)
        {
            var p = victim;
            var st = (State)currentBehaviourStateIndex;
            if (p == null || p.isPlayerDead)
            {
                Log($"HIT by {Who(by)} in {st} phase {phase}: no live victim to release");
                // With no live victim the hold state on clients is still cleared.
                EndDragClientRpc(SafeSpot());
                return;
            }
            if (st == State.Drag && phase == 3) { Log($"HIT by {Who(by)} in Drag phase 3: {Who(p)} was already spat out"); return; }
            // Hit while under the floor: the victim comes back up at the entry vent.
            if (st == State.Drag && phase == 2)
            {
                var spot = vent != null ? vent.floorNode.position : transform.position;
                if (!TTIPresence.InsidePos(spot)) { Log($"RESCUE spit spot {V(spot)} is not inside the facility: using its own spot (rule 10)"); spot = transform.position; }
                Log($"RESCUE: hit by {Who(by)} while under the floor: spits {Who(p)} ({p.health} HP) back up at the entry vent {V(spot)}");
                if (vent != null && !vent.ventIsOpen) vent.OpenVentClientRpc();
                agent.Warp(spot);
                SpitClientRpc((int)p.playerClientId, spot, vent != null ? vent.transform.position : spot);
                return;
            }
            Log($"RESCUE: hit by {Who(by)} in {st} phase {phase}, lets go of {Who(p)} ({p.health} HP)");
            EndDragClientRpc(SafeSpot());
        }

        private void FaceFlat(Vector3 at)
        {
            // Targets within 0.1 m horizontally leave the rotation unchanged.
            var d = at - transform.position; d.y = 0;
            if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d);
        }

        [ClientRpc]
        public void GrabScrapClientRpc(NetworkObjectReference r)
        {
            // Each client resolves the reference itself and does nothing if it cannot.
            if (!r.TryGet(out var no)) return;
            var g = no.GetComponent<GrabbableObject>();
            if (g == null) return;
            held = g;
            // The item follows the carry point, counts as held by an enemy and has physics off
            // while carried.
            g.parentObject = carryPoint;
            g.hasHitGround = false;
            g.isInShipRoom = false;
            g.GrabItemFromEnemy(this);
            g.isHeldByEnemy = true;
            g.EnablePhysics(false);
            SafeBool("carry", true);
        }

        [ClientRpc]
        public void DropScrapClientRpc(Vector3 floor)
        {
            // The carry flag and held are cleared even when nothing was held.
            SafeBool("carry", false);
            var g = held;
            held = null;
            if (g == null) return;
            g.parentObject = null;
            // Reparented to the props container keeping its world pose. The fall start and target
            // are stored in that parent's local space.
            g.transform.SetParent(StartOfRound.Instance.propsContainer, true);
            g.EnablePhysics(true);
            g.fallTime = 0f;
            g.startFallingPosition = g.transform.parent.InverseTransformPoint(g.transform.position);
            // The landing point is looked up from 0.6 m above the given floor position.
            var fp = g.GetItemFloorPosition(floor + Vector3.up * 0.6f);
            g.targetFloorPosition = g.transform.parent.InverseTransformPoint(fp);
            g.floorYRot = -1;
            g.DiscardItemFromEnemy();
            g.isHeldByEnemy = false;
        }

        [ClientRpc]
        public void VentInClientRpc()
        {
            SafeTrigger("ventIn");
            SetLoop("", false);
            // The vent sounds and mist wait VentInSqueeze after the animation trigger.
            StartCoroutine(At(Sync.VentInSqueeze, () => { Quiet("ventin", 1f); Quiet("frost", 0.5f); if (aura != null) aura.Burst(10, 0.3f); }));
        }

        [ClientRpc]
        public void HideClientRpc(bool hide)
        {
            SetHiddenLocal(hide);
        }

        /// <summary>
        /// Local to this client; HideClientRpc, BurstClientRpc, SpitClientRpc and EndDragClientRpc
        /// call it on every client. It toggles the model renderers, the Collision and ScanNode
        /// colliders, the map dot, the aura and the held scrap.
        /// </summary>
        private void SetHiddenLocal(bool hide)
        {
            hiddenLocal = hide;
            if (modelTf != null)
                foreach (var r in modelTf.GetComponentsInChildren<Renderer>(true)) r.enabled = !hide;
            var col = transform.Find("Collision");
            if (col != null) foreach (var c in col.GetComponents<Collider>()) c.enabled = !hide;
            var scan = transform.Find("ScanNode");
            if (scan != null) foreach (var c in scan.GetComponents<Collider>()) c.enabled = !hide;
            var dot = transform.Find("MapDot");
            if (dot != null) dot.gameObject.SetActive(!hide);
            if (aura != null) aura.SetHidden(hide);
            if (held != null)
                foreach (var r in held.GetComponentsInChildren<Renderer>(true)) r.enabled = !hide;
        }

        // The burst out of the vent: sound, mist and fear a moment after the model appears.
        [ClientRpc]
        public void BurstClientRpc(float fear, int victimId, bool low)
        {
            SetHiddenLocal(false);
            var vic = PlayerById(victimId);
            if (vic != null) FaceFlat(vic.transform.position);
            SafeTrigger("ambush");
            // Starts this client's ambush clock. Path movement waits for AmbushPathClientRpc.
            ambushT0 = Time.time;
            pathOn = false; // path movement only starts with the path RPC
            StartCoroutine(At(Sync.BurstOut, () =>
            {
                PlayOneShot(creatureSFX, Pick("burst"), 1f);
                Voice(low ? "inhale_low" : "inhale");
                if (aura != null) aura.Burst(45, 2.5f);
                var lp = GameNetworkManager.Instance.localPlayerController;
                bool lvictim = lp != null && (int)lp.playerClientId == victimId;
                // The victim and bystanders get different ApplyLocalFear arguments. The result
                // only feeds the log.
                bool lseen = lvictim ? ApplyLocalFear(fear, 60f, false) : ApplyLocalFear(fear, 20f, true);
                Log("BURST fear on this client: " + (lseen ? $"applied {fear:0.00}" : "none (not in range / sight)") + (lvictim ? " (the victim)" : ""));
                // Shakes the screen for local players within 12 m.
                if (lp != null && Vector3.Distance(lp.transform.position, transform.position) < 12) Shake(ScreenShakeType.Big);
            }));
        }

        // ---------- Path chase ----------

        [ClientRpc]
        public void AmbushPathClientRpc(Vector3[] pts, int victimId)
        {
            // An empty array becomes a single point at the current position, so GrabPoint and
            // Along always have a point to index.
            pathPts = pts.Length != 0 ? pts : new[] { transform.position };
            pathStart = pathPts[0];
            pathVictim = PlayerById(victimId);
            // Unfrozen, GrabPoint follows the victim live until the server's grab point arrives.
            grabFrozen = false;
            pathGrab = GrabPoint();
            pathOn = true;
            pathRot = transform.rotation;
        }

        // Where the claw stops: claw reach short of the victim, until the server freezes it at the grab.
        private Vector3 GrabPoint()
        {
            if (grabFrozen) return pathGrab;
            var last = pathPts.Length != 0 ? pathPts[pathPts.Length - 1] : transform.position;
            var p = pathVictim;
            // If the victim is gone, the last computed point is kept while it is not the zero
            // vector.
            if (p == null || p.isPlayerDead) return pathGrab.sqrMagnitude > 0f ? pathGrab : last;
            var to = p.transform.position - last; to.y = 0f;
            float d = to.magnitude;
            var at = d > 0.01f ? last + to / d * Mathf.Max(0f, d - Sync.ClipReach * modelScale) : last;
            at.y = Mathf.Lerp(last.y, p.transform.position.y, d > 0.01f ? Mathf.Clamp01((d - Sync.ClipReach * modelScale) / d) : 0f);
            return pathGrab = at;
        }

        private Vector3 GrabDir(Vector3 grab)
        {
            // Flat direction from the grab point to the victim. Forward is used when the victim is
            // missing or on top of the point.
            var d = (pathVictim != null ? pathVictim.transform.position : grab + transform.forward) - grab;
            d.y = 0f;
            return d.sqrMagnitude > 0.01f ? d.normalized : transform.forward;
        }

        [ClientRpc]
        public void StopPathClientRpc()
        {
            pathOn = false;
        }

        public override void KillEnemy(bool destroy = false)
        {
            // The local victim's screen fades back in before the hold ends.
            if (IsLocal(dragged)) TTIScreen.FadeTo(0f, 0.5f);
            var release = dragged;
            pathOn = false;
            // A victim still under the floor is put back up where the Wisp died.
            if (release != null && ankleHold && IsLocal(release) && release.transform.position.y < transform.position.y - 0.3f)
                release.TeleportPlayer(transform.position + Vector3.up * 0.2f);
            // Release, the scrap drop and unhiding run before base.KillEnemy. The animator flags
            // and the aura are cleared after it.
            ReleaseHold();
            if (held != null) DropHeldLocal();
            SetHiddenLocal(false);
            Quiet("frost", 0.7f);
            base.KillEnemy(destroy);
            SafeBool("carry", false);
            SafeBool("drag", false);
            if (aura != null) aura.Die();
        }

        /// <summary>
        /// Same drop as DropScrapClientRpc, run locally on each client from KillEnemy, with default
        /// in place of a floor spot.
        /// </summary>
        private void DropHeldLocal()
        {
            var g = held;
            held = null;
            if (g == null) return;
            g.parentObject = null;
            g.transform.SetParent(StartOfRound.Instance.propsContainer, true);
            g.EnablePhysics(true);
            g.fallTime = 0f;
            g.startFallingPosition = g.transform.parent.InverseTransformPoint(g.transform.position);
            g.targetFloorPosition = g.transform.parent.InverseTransformPoint(g.GetItemFloorPosition(default));
            g.floorYRot = -1;
            g.DiscardItemFromEnemy();
            g.isHeldByEnemy = false;
        }

        // The ankle grab: the victim is knocked down and hauled back to the vent by one ankle.
        [ClientRpc]
        public void AnkleGrabClientRpc(int playerId, Vector3 grab)
        {
            pathGrab = grab; grabFrozen = true; // adopt the server's own grab point, see GrabPoint()
            var p = PlayerById(playerId);
            if (p == null) return;
            dragged = p;
            ankleHold = true;
            ankleT0 = Time.time;
            ankleFaded = false;
            // The floor height for the whole hold is the Wisp's height at the grab.
            ankleFloorY = transform.position.y;
            ankleStartPos = p.transform.position;
            ankleStartRot = p.transform.rotation;
            // Feet to camera, measured at the grab instant
            bodyLength = p.gameplayCamera != null ? Mathf.Clamp(Vector3.Dot(p.gameplayCamera.transform.position - p.transform.position, p.transform.up) + 0.1f, 1.5f, 3f) : 2.4f;
            if (IsLocal(p)) Log($"ANKLE: body length {bodyLength:0.00} (feet to camera + 0.1)");
            ankleAway = p.transform.position - transform.position; ankleAway.y = 0;
            ankleAway = ankleAway.sqrMagnitude > 0.01f ? ankleAway.normalized : transform.forward;
            ankleTrail.Clear();
            var feet = new Vector3(p.transform.position.x, ankleFloorY + 0.3f, p.transform.position.z);
            float len = bodyLength;
            // The trail starts with the head end and then the feet. A wall behind the victim
            // within body length shortens the first leg to the hit distance minus 0.1, and never
            // below 0.2.
            if (Physics.SphereCast(feet, 0.2f, ankleAway, out var hit, bodyLength, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                len = Mathf.Max(0.2f, hit.distance - 0.1f);
            ankleTrail.Add(feet + ankleAway * len);
            ankleTrail.Add(feet);
            ShowOwnBody(p, true);
            // Only the victim's own client drops held scrap, inside DropHeldScrap.
            DropHeldScrap(p, "ANKLE");
            if (IsLocal(p)) VictimFog(true);
            BeginHold(p, true);
            PlayOneShot(creatureSFX, Pick("grab"), 1f);
            Voice("click");
            SetLoop("drag_loop", true);
            // The sink sounds follow at SinkStart - AnkleGrab = 3.78 s after this RPC.
            StartCoroutine(At(Sync.SinkStart - Sync.AnkleGrab, () => { Quiet("ventin", 1f); Quiet("frost", 0.5f); if (aura != null) aura.Burst(20, 0.8f); }));
            if (IsLocal(p))
            {
                p.JumpToFearLevel(1f, true);
                Shake(ScreenShakeType.Big);
                Log("ANKLE GRAB on this client: fear 1.0, knocked down, camera on its face");
            }
        }

        // Held scrap is dropped by the victim's own client
        private void DropHeldScrap(PlayerControllerB p, string why)
        {
            // Only scrap is dropped. Other held items stay in hand.
            if (IsLocal(p) && p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.itemProperties != null && p.currentlyHeldObjectServer.itemProperties.isScrap)
            {
                Log($"{why}: {p.playerUsername} drops {p.currentlyHeldObjectServer.itemProperties.itemName}");
                p.DiscardHeldObject();
            }
        }

        [ClientRpc]
        public void GrabClientRpc(int playerId, bool drag)
        {
            var p = PlayerById(playerId);
            if (p == null) return;
            // Only the shred grab drops the victim's scrap here. Both grabs end any running path.
            if (!drag) DropHeldScrap(p, "SHRED");
            dragged = p;
            pathOn = false;
            FaceFlat(p.transform.position);
            if (drag) SafeTrigger("grab"); else SafeTrigger("shred");
            StartCoroutine(At(Sync.GrabClose, () => { PlayOneShot(creatureSFX, Pick("grab"), 1f); Voice("click"); }));
            BeginHold(p, true);
            shredT0 = Time.time;
            if (IsLocal(p))
            {
                p.JumpToFearLevel(1f, true);
                Shake(ScreenShakeType.Big);
                // The face lock lasts 1.6 s on a drag and 1.12 s on a shred.
                lookLockUntil = Time.time + (drag ? 1.6f : 1.12f);
                Log("GRAB on this client: fear 1.0, camera turned to its face");
            }
            if (drag) SafeBool("drag", true);
        }

        [ClientRpc]
        public void DrainClientRpc(int playerId)
        {
            PlayOneShot(creatureVoice, Pick("drain"), 1f);
            var lp = GameNetworkManager.Instance.localPlayerController;
            // Only the victim's own client applies the drain. Dead and spared players are skipped.
            if (lp == null || (int)lp.playerClientId != playerId || lp.isPlayerDead || Spared(lp)) return;
            // Drops health to the rounded SyncDrainTo. 85 HP with a floor of 20 takes 65. At or
            // below the floor nothing happens.
            int drop = Mathf.Max(0, lp.health - Mathf.RoundToInt(SyncDrainTo.Value));
            if (drop > 0) lp.DamagePlayer(drop, true, true, CauseOfDeath.Suffocation);
            Log($"DRAIN on this client: -{drop} HP, now {lp.health}");
        }

        [ClientRpc]
        public void SpitClientRpc(int playerId, Vector3 to, Vector3 ventPos)
        {
            var p = PlayerById(playerId);
            SetLoop("drag_loop", false);
            ReleaseHold();
            SafeBool("drag", false);
            // The Wisp is moved to the exit spot and hidden on this client before the victim is
            // placed.
            transform.position = to;
            SetHiddenLocal(true);
            if (p != null && !p.isPlayerDead)
            {
                p.isInElevator = false;
                p.isInHangarShipRoom = false;
                p.isInsideFactory = true;
                p.averageVelocity = 0;
                p.velocityLastFrame = Vector3.zero;
                // The victim is placed 1.2 m past the spot on the line from the vent body, facing
                // away from the vent.
                var face = to - ventPos; face.y = 0;
                face = face.sqrMagnitude > 0.01f ? face.normalized : transform.forward;
                p.TeleportPlayer(to + face * 1.2f, true, Quaternion.LookRotation(face).eulerAngles.y, false, true);
                if (IsLocal(p)) { TTIScreen.FadeTo(0f, 0.8f); Shake(ScreenShakeType.Big); }
            }
            StartCoroutine(At(Sync.SpitOut, () => { PlayOneShot(creatureSFX, Pick("spit"), 1f); Quiet("frost", 0.6f); if (aura != null) aura.Burst(35, 1.8f); }));
        }

        [ClientRpc]
        public void EndDragClientRpc(Vector3 safe)
        {
            var p = dragged;
            if (IsLocal(p)) TTIScreen.FadeTo(0f, 0.5f);
            SetLoop("drag_loop", false);
            SafeBool("drag", false);
            // Measured before ReleaseHold moves the victim: under means more than 0.3 m below the
            // safe spot.
            bool under = p != null && p.transform.position.y < safe.y - 0.3f;
            ReleaseHold();
            // Only the victim's own client teleports its player.
            if (p != null && !p.isPlayerDead && under && IsLocal(p))
            {
                p.TeleportPlayer(safe + Vector3.up * 0.2f);
                Log("released under the floor: back up at " + V(safe));
            }
            SetHiddenLocal(false);
        }

        private void ReleaseHold()
        {
            // Falls back to heldPlayer when dragged is already clear. The own-body, camera-hide
            // and fog changes are undone first, the fog only after an ankle hold.
            var p = dragged ?? heldPlayer;
            bool wasAnkle = ankleHold;
            if (p != null) ShowOwnBody(p, false);
            if (hiddenFromCam) SetCamHidden(false, "released");
            if (wasAnkle && IsLocal(p)) VictimFog(false);
            EndHold(false);
            dragged = null;
            ankleHold = false;
            pathOn = false;
            // Clearing ambushT0 stops ApplyPath even if pathOn were set again.
            ambushT0 = -1f;
            if (p == null || !wasAnkle) return;
            // Ankle release: stand the body up on its feet and level the victim's look
            var f = p.transform.forward; f.y = 0;
            if (f.sqrMagnitude < 0.01f) { f = -p.transform.up; f.y = 0; }
            p.transform.rotation = f.sqrMagnitude > 0.001f ? Quaternion.LookRotation(f.normalized) : Quaternion.identity;
            if (IsLocal(p) && p.gameplayCamera != null)
            {
                // The local camera pitch and cameraUp are levelled to 0.
                var le = p.gameplayCamera.transform.localEulerAngles;
                p.gameplayCamera.transform.localEulerAngles = new Vector3(0f, le.y, le.z);
                if (CameraUpField != null) CameraUpField.SetValue(p, 0f);
            }
            Log(p.playerUsername + " stood back up after the ankle hold");
        }

        [ClientRpc]
        public void SwipeClientRpc(int i)
        {
            PlayOneShot(creatureSFX, Pick("swipe"), 1f);
            PlayOneShot(creatureSFX, Pick("shred"), 1f);
            TTIBlood.GoreSound(creatureSFX, 0.6f);
            var p = dragged;
            if (p != null)
            {
                // splashes at the victim's head, towards the Wisp
                Vector3 ang = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 2.2f;
                var toW = transform.position - ang;
                TTIBlood.Splash(ang + toW.normalized * 0.3f, 6);
                if (p.gameplayCamera != null) TTIBlood.Splash(ang + p.gameplayCamera.transform.forward * 0.18f, 3);
                TTIBlood.Ring(blood, new Vector3(p.transform.position.x, transform.position.y, p.transform.position.z), 5, 1f, 1.2f);
                p.AddBloodToBody();
                if (IsLocal(p) && !Spared(p))
                {
                    Shake(ScreenShakeType.Big);
                    // A swipe takes at most 3 HP and never the last one: 2 HP loses 1, and 1 HP
                    // loses nothing. The kill itself comes from KillPlayerClientRpc.
                    int bite = Mathf.Min(3, p.health - 1);
                    if (bite > 0) p.DamagePlayer(bite, true, true, CauseOfDeath.Mauling);
                }
            }
        }

        [ClientRpc]
        public void FrenzyHitClientRpc(int i)
        {
            PlayOneShot(creatureSFX, Pick(i % 2 == 0 ? "shred" : "swipe"), 0.9f);
            TTIBlood.GoreSound(creatureSFX, 0.7f);
            var at = shredBody;
            // Each hit pushes one limb of the dead body
            var body = shredVictim != null ? shredVictim.deadBody : null;
            if (body != null && !body.deactivated && body.bodyParts != null && body.bodyParts.Length > 0)
            {
                // Hit i pushes body part (3i + 1) mod count. With 10 parts the seven hits land on
                // 1, 4, 7, 0, 3, 6, 9.
                var bone = body.bodyParts[Mathf.Abs(i * 3 + 1) % body.bodyParts.Length];
                if (bone != null)
                {
                    at = bone.position;
                    var dirv = bone.position - transform.position; dirv.y = 0;
                    // Impulse of 4 outward, 6 down and 3 sideways, alternating sides from hit to
                    // hit.
                    dirv = dirv.normalized * 4f + Vector3.down * 6f + transform.right * (i % 2 == 0 ? -3f : 3f);
                    bone.AddForce(dirv, ForceMode.Impulse);
                }
            }
            // Without a dead body the blood goes where the kill happened.
            TTIBlood.Splash(at + Vector3.up * 0.3f, 6);
            TTIBlood.Ring(blood, new Vector3(at.x, transform.position.y, at.z), 4, 1.1f, 1.2f);
            Log($"FRENZY hit {i + 1}/{Sync.ShredFrenzy.Length} at {at}");
        }

        [ClientRpc]
        public void ShredKillClientRpc(float fear)
        {
            var at = dragged != null ? dragged.transform.position : transform.position + transform.forward;
            // The victim and spot are kept for the frenzy before dragged is cleared.
            shredVictim = dragged;
            shredBody = at;
            EndHold(false);
            dragged = null;
            TTIBlood.GoreSound(creatureSFX, 1f);
            TTIBlood.Splash(at + Vector3.up * 1.6f, 16);
            TTIBlood.Splash(at + Vector3.up * 1f, 10);
            TTIBlood.Splash(at + Vector3.up * 0.4f, 8);
            TTIBlood.Ring(blood, new Vector3(at.x, transform.position.y, at.z), 22, 2.4f, 1.6f);
            ApplyLocalFear(fear, LookMaxDeg, true);
        }

        [ClientRpc]
        public void ScreechClientRpc()
        {
            // Jump-scare lunge first, then the scream with the matching fear push
            SafeTrigger("screech");
            // The scream, mist, fear from SyncFearOnScreech and the shake for a living local
            // player within 15 m all wait ScreechJaw after the animation trigger.
            StartCoroutine(At(Sync.ScreechJaw, () => { Screech(1f); if (aura != null) aura.Burst(40, 2f); ApplyLocalFear(SyncFearOnScreech.Value, LookMaxDeg, false); var lp = GameNetworkManager.Instance.localPlayerController; if (lp != null && !lp.isPlayerDead && Vector3.Distance(lp.transform.position, transform.position) < 15) Shake(ScreenShakeType.Big); }));
        }
    }
}
