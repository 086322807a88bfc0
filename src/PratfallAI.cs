/*
 * Runs the host-side brain of a creature that stalks one player inside the building, with a few
 * visual and audio parts running on every client. On each AI interval the server validates or
 * picks a target and fills a kill meter, faster when the target nears an exit, has every item slot
 * filled or has no other player close by. It then dispatches to the handler for the current state:
 * stalk, taunt, trip kill, rush kill, flee or stunned. Start attaches props to hand bones, finds
 * the frill blend shapes and textures, and builds three 3D audio sources; on the host it also
 * records the inside exits and enters Stalk. Update checks contact distance on the host for rush
 * and cornered kills, and the sight, nav-mesh and corridor helpers judge where the creature and
 * its wire can go. State changes should go through Enter so the state timer, phase and cornered
 * state are handled together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TrueTerrorInside.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TrueTerrorInside
{
    public partial class PratfallAI : TTIMonsterAI
    {
        /// <summary>
        /// Time.time when the current state was entered; InState measures from here.
        /// </summary>
        private float stateStart;
        /// <summary>
        /// Kill meter from 0 to 1: TrackTarget fills it, PickTarget resets it to zero, and reaching
        /// 1 while in Stalk starts a kill.
        /// </summary>
        private float meter;
        private float nextTauntAt;
        private float nextHideCheck;
        private float staredUntil;
        private float vanishUntil;
        private float rushDamage;
        /// <summary>
        /// Sub-step within the current state, reset to 0 by Enter; Update treats phase 1 of
        /// KillRush as the window in which contact kills.
        /// </summary>
        private int phase;
        private int killMisses;
        private int closerCount;
        /// <summary>
        /// Chosen per target in PickTarget from TripKillChance: true means the trip kill, false the
        /// rush kill.
        /// </summary>
        private bool tripKill;
        private bool twitched;          // frill twitch played this cycle
        private bool feared;
        /// <summary>
        /// While a kill state is active and this is set, TrackTarget returns at once, so the dying
        /// target cannot reset the state mid-kill.
        /// </summary>
        private bool killDone;          // a kill happened this cycle
        private TauntKind taunt;

        private PlayerControllerB friend;
        private Vector3 wireSpot, wireDir, killFeet, killFwd;
        private float lastSlip;
        // Host only: cornered state.
        private bool cornered;
        private float corneredUntil;
        private float corneredCooldownUntil;
        private float strandedCheckAt;
        private GrabbableObject horn;
        private GrabbableObject lastHeldByTarget;
        /// <summary>
        /// Smoothed per-interval decrease in the target's distance to the nearest exit; positive
        /// means the target is closing in on an exit.
        /// </summary>
        private float exitTrend;
        private Vector3 lastTargetPos;
        /// <summary>
        /// Horizontal target velocity estimated from the position change over one AI interval.
        /// </summary>
        private Vector3 targetVel;
        private float seenAway;
        private float escapeUntil;
        private int honksLeft;
        private float nextHonkAt;
        private bool debugInterrupt;
        private GameObject dummy;
        private Quaternion dummyFrom, dummyTo;

        private SkinnedMeshRenderer frill;
        private Material frillMat;
        private Transform headB;
        private float frillF, frillTarget;
        private GameObject needle, balloon, wire;
        private Transform handR, handL;
        private GrabbableObject held;
        private AudioSource echo, stepSrc, behindSrc;
        private bool clapSpeedSet;
        private DoorLock[] doors;
        private Transform hornHold;
        private Vector3 stabEye, stabStand;
        /// <summary>
        /// Upper bound on the summed wall distances in Walls; the side raycasts there are also 7 m
        /// long.
        /// </summary>
        const float WireMaxWidth = 7f;    // a hallway, never a room-sized gap
        /// <summary>
        /// Written by Walls as a side effect and read straight afterwards by WireSpotProblem to
        /// report how squarely each wall faced.
        /// </summary>
        private float wallDotA, wallDotB;
        private float stepInAt, stabAt, laughAt;
        private bool killGiggled, killLaughed;
        // replicated so every client can drive the kill head-look
        private int killLookMode;
        private PlayerControllerB corneredKilled;
        private float corneredKilledAt;
        /// <summary>
        /// Also serves in Walls as the minimum corridor width: the two wall distances must add up
        /// to at least 0.9 m.
        /// </summary>
        const float StabWindup = 0.9f;
        private bool luring;
        private float lureRetryAt, lureCallAt, lureDist;
        private Vector3 lureSpot;
        private float fleeUntil;
        private bool staredBool;
        private Transform spineB;
        public const float EyeSide = 0.05f;
        public const float StabStand = 0.62f;    // standoff from the target while stabbing (room to reach down)
        public const float StabEnd = 1.45f;
        public const float StabLeanDeg = 20f;
        public const float FaceUp = 0.18f;
        const float ClapAnimSpeed = 0.55f;         // clap animation pace multiplier
        const float ClapClipSeconds = 1.2f;        // clip length in seconds at speed 1, from the asset inspector
        private float flickerUntil, flickerOff;
        private PlayerControllerB flickerFor;
        /// <summary>
        /// Returns null for every speed; OnStep below plays the step sounds itself.
        /// </summary>
        protected override string StepSlot(float speed)
        {
            return null;
        }
        protected override void OnStep(float speed)
        {
            // Plays only when Noisy is on, the step source exists and shownLocal is set; volume is
            // 0.8 above speed 6, otherwise 0.55.
            if (Noisy.Value && stepSrc != null && shownLocal)                // solo: unseen = unheard
                PlayOneShot(stepSrc, Pick("step"), speed > 6f ? 0.8f : 0.55f);
        }
        /// <summary>
        /// Normalized clip phases at which footsteps fire.
        /// </summary>
        protected override float[] StepPhases =>
            new float[] { 0.05f, 0.55f };

        /// <summary>
        /// Roam targets are chosen between 10 and 45 m away.
        /// </summary>
        protected override float RoamMinDistance { get { return 10f; } }
        protected override float RoamMaxDistance { get { return 45f; } }

        /// <summary>
        /// Tells every client which player id the kill head-look applies to and in which mode;
        /// FeedKillLook reads both values.
        /// </summary>
        [ClientRpc]
        public void KillLookClientRpc(int playerId, int mode)
        {
            killLookId = playerId;
            killLookMode = mode;
        }

        /// <summary>
        /// Runs only on the client whose local player matches killLookId and is down according to
        /// TTITrip.IsDown, and turns that player's view toward the creature's face; mode 0 turns it
        /// off.
        /// </summary>
        private void FeedKillLook()
        {
            if (killLookMode == 0 || isEnemyDead) return;
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null || (int)me.playerClientId != killLookId || !TTITrip.IsDown(me)) return;
            // The head bone is looked up on first use and cached, because FindBone walks the whole
            // hierarchy.
            if (headB == null) headB = FindBone("Head");
            TTITrip.LookAt(FacePoint(headB, transform, modelScale));
        }

        protected override float ClientSnapDistance { get { return 10f; } }
        /// <summary>
        /// Shortcut to this creature's config section; Cfg hands the same object to the base class.
        /// </summary>
        PratfallConfig C => Plugin.Cfg.Pratfall;
        protected override CreatureConfig Cfg => C;
        protected override string LogTag => "Pratfall";

        public override void Start()
        {
            base.Start();
            handR = FindBone("Hand.R"); handL = FindBone("Hand.L");
            // Props are only built when their hand bone exists; the balloon starts hidden.
            if (handR != null) needle = PratfallFx.Needle(handR, modelScale);
            if (handL != null)
            {
                balloon = PratfallFx.Balloon(handL, modelScale);
                balloon.SetActive(false);
            }
            // the horn rides mid-chest: height off the model's own chest bone, not a fixed offset
            hornHold = new GameObject("HornHold").transform;
            hornHold.SetParent(transform, false);
            // Without a chest bone the height falls back to 0.6 × modelScale, so 0.84 at a scale
            // of 1.4.
            float hornChestY = chestPoint != null ? transform.InverseTransformPoint(chestPoint.position).y : 0.6f * modelScale;   // ChestPoint bone's height in model-local space
            // The horn sits at 95% of chest height, 0.42 × modelScale / 1.4 forward: exactly 0.42
            // at a scale of 1.4.
            hornHold.localPosition = new Vector3(0, hornChestY * 0.95f, 0.42f * modelScale / 1.4f);
            // the frill is a skinned mesh carrying the stage blend shapes
            foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Meshes with fewer than three blend shapes cannot hold the stage 2 to 4 shapes
                // and are skipped.
                Mesh m = smr.sharedMesh; if (m == null || m.blendShapeCount < 3) continue;
                List<int> idx = new List<int>();
                // For stages 2, 3 and 4 this records the last blend shape whose name ends in
                // "StageK", or -1 if there is none.
                for (int k = 2; k <= 4; k++)
                {
                    int found = -1;
                    for (int i2 = 0; i2 < m.blendShapeCount; i2++)
                        if (m.GetBlendShapeName(i2).EndsWith("Stage" + k)) found = i2;
                    idx.Add(found);
                }
                // A mesh qualifies only if all three stages were found; the first one that does
                // wins, and frillShape keeps the indices in stage order 2, 3, 4.
                if (idx.All(i => i >= 0)) { frill = smr; frillShape = idx.ToArray(); break; }
            }
            if (frill != null)
            {
                // Renderer.material returns a per-renderer instance, so texture swaps change only
                // this creature's frill.
                frillMat = frill.material;
                // Loads the four frill textures Stage1 to Stage4; each entry stays null when the
                // asset bundle is not loaded.
                for (int s = 0; s < 4; s++)
                    frillTex[s] = Plugin.ModAssets != null ? Plugin.ModAssets.LoadAsset<Texture2D>("PratfallFrill_Stage" + (s + 1)) : null;
                ApplyFrill(0);
            }
            modelRenderers = modelTf != null ? modelTf.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            // The three audio sources are built only when creatureSFX exists and share its mixer
            // group; all are fully 3D with linear rolloff and no doppler.
            if (creatureSFX != null)
            {
                GameObject go = new GameObject("EchoSource");
                go.transform.SetParent(transform, false);
                echo = go.AddComponent<AudioSource>();
                echo.outputAudioMixerGroup = creatureSFX.outputAudioMixerGroup;
                echo.spatialBlend = 1f;
                echo.rolloffMode = AudioRolloffMode.Linear;
                // The echo source is heard at full volume within 2 m and fades out by 25 m.
                echo.minDistance = 2f; echo.maxDistance = 25f;
                echo.dopplerLevel = 0f;
                echo.playOnAwake = false;
                GameObject stepGo = new GameObject("StepSource");
                stepGo.transform.SetParent(transform, false);
                stepSrc = stepGo.AddComponent<AudioSource>();
                stepSrc.outputAudioMixerGroup = creatureSFX.outputAudioMixerGroup;
                stepSrc.spatialBlend = 1f;
                stepSrc.rolloffMode = AudioRolloffMode.Linear;
                // Footsteps carry only 14 m, so they are a short-range cue.
                stepSrc.minDistance = 1f; stepSrc.maxDistance = 14f;
                stepSrc.dopplerLevel = 0f;
                stepSrc.playOnAwake = false;
                GameObject behindGo = new GameObject("BehindSource");
                behindGo.transform.SetParent(transform, false);
                behindSrc = behindGo.AddComponent<AudioSource>();
                behindSrc.outputAudioMixerGroup = creatureSFX.outputAudioMixerGroup;
                behindSrc.spatialBlend = 1f;
                behindSrc.rolloffMode = AudioRolloffMode.Linear;
                behindSrc.minDistance = 2f; behindSrc.maxDistance = 16f;
                behindSrc.dopplerLevel = 0f;
                behindSrc.playOnAwake = false;
                // The behind source is low-passed at 2400 Hz so it sounds muffled compared with
                // the other two.
                AudioLowPassFilter lpf = behindGo.AddComponent<AudioLowPassFilter>();
                lpf.cutoffFrequency = 2400f;
            }
            Log("props: needle=" + (needle != null) + " balloon=" + (balloon != null) +
                " frill=" + (frill != null ? frill.name + " shapes " + string.Join(",", frillShape) : "NOT FOUND") +
                " frill textures=" + frillTex.Count(t => t != null) + "/4");
            if (IsServer)
            {
                foreach (EntranceTeleport e in FindObjectsOfType<EntranceTeleport>())
                    if (e != null && !e.isEntranceToBuilding) exits.Add(e.transform.position);
                SwitchToBehaviourStateOnLocalClient((int)State.Stalk);
                ScheduleTaunt(0.6f);
                Log("Ready: " + exits.Count + " inside exits known");
            }
        }

        private Transform FindBone(string n)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == n) return t;
            return null;
        }

        protected override string HeartbeatExtra()
        {
            return "meter=" + meter.ToString("0.00") + " kill=" + (tripKill ? "trip" : "rush")
                + " taunt=" + taunt + " phase=" + phase + " nextTaunt=" + Mathf.Max(0f, nextTauntAt - Time.time).ToString("0") + "s"
                + " solo=" + SoloViewer.Value + " vanished=" + Vanished.Value
                + " hide=" + (hideSpot.y > -9000f ? V(hideSpot) : "-")
                + " held=" + (held != null ? held.itemProperties.itemName : "-")
                + " frill=" + frillF.ToString("0.0");
        }

        /// <summary>
        /// Any change to a state other than Stalk ends the cornered state first, passing whether
        /// the new state is a kill; then the state timer and phase are reset before SetState.
        /// </summary>
        private void Enter(State s, string why)
        {
            if (cornered && s != State.Stalk) EndCornered("state change", s == State.KillTrip || s == State.KillRush);
            stateStart = Time.time;
            phase = 0;
            SetState((int)s, why);
        }

        float InState { get { return Time.time - stateStart; } }
        PlayerControllerB T { get { return targetPlayer; } }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Every client runs the base interval, but the state logic below runs only on the
            // server.
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead) return;
            if (!IsServer) return;
            // Vanishing wears off on the host once vanishUntil has passed.
            if (Vanished.Value && Time.time >= vanishUntil) { Vanished.Value = false; Log("visible again"); }
            // Runs before the dispatch so each state handler sees the current target and meter.
            TrackTarget();
            // A stun interrupts any state except Stunned itself, and nothing else runs on that
            // interval.
            if (stunNormalizedTimer > 0 && currentBehaviourStateIndex != (int)State.Stunned) { OnStunned(); return; }
            switch ((State)currentBehaviourStateIndex)
            {
                case State.Stalk: DoStalk(); break;
                case State.Taunt: DoTaunt(); break;
                case State.KillTrip: DoKillTrip(); break;
                case State.KillRush: DoKillRush(); break;
                case State.Flee: DoFlee(); break;
                case State.Stunned: DoStunned(); break;
            }
        }

        public override void Update()
        {
            base.Update();
            // The clap animation runs on every client, not just the host.
            if (!isEnemyDead) UpdateClap();
            // host: contact during the rush kills
            if (IsServer && !isEnemyDead && currentBehaviourStateIndex == (int)State.KillRush && phase == 1 && T != null && !killDone)
            {
                // host distance: the target client's collider may not fire the client trigger
                Vector3 d = T.transform.position - transform.position;
                // Contact means within 2 m vertically and 1.1 m horizontally; for example, a
                // target 1.0 m away and 0.5 m lower is killed.
                if (Mathf.Abs(d.y) < 2f && new Vector2(d.x, d.z).magnitude < 1.1f) RushKill(T, "contact (host distance)");
            }
            // host: cornered is host-simulated only, so the touch check is host distance, same as above
            if (IsServer && !isEnemyDead && cornered && currentBehaviourStateIndex == (int)State.Stalk)
            {
                // Any inside player in contact range counts here, not only the target; the first
                // one found is taken.
                PlayerControllerB near = null;
                foreach (var o in InsidePlayers())
                {
                    Vector3 d = o.transform.position - transform.position;
                    if (Mathf.Abs(d.y) < 2f && new Vector2(d.x, d.z).magnitude < 1.1f) { near = o; break; }
                }
                if (near != null) CorneredKill(near, "contact (host distance)");
            }
        }

        private void TrackTarget()
        {
            PlayerControllerB p = T;
            bool killing = currentBehaviourStateIndex == (int)State.KillTrip || currentBehaviourStateIndex == (int)State.KillRush;
            // Once the kill has happened, target tracking and the meter stop until the state
            // changes.
            if (killing && killDone) return;
            // The target is dropped if dead, no longer controlled, outside the building, not
            // affected or spared.
            if (p != null && (p.isPlayerDead || !p.isPlayerControlled || !p.isInsideFactory || !Affects(p) || Spared(p)))
            {
                string why = p.isPlayerDead ? "target died"
                    : Spared(p) ? "target wrapped (Hung to Dry)" : "target left / not allowed (rule 10)";
                // Losing the target during a kill or taunt ends the running actions and returns to
                // Stalk with a taunt scheduled 0.5 s later.
                if (killing || currentBehaviourStateIndex == (int)State.Taunt)
                {
                    EndAll("target " + Who(p) + " gone"); Enter(State.Stalk, why); ScheduleTaunt(0.5f);
                }
                SetTarget(null, why);
                p = null;
            }
            // While fleeing no new target is picked; otherwise PickTarget chooses one, and the
            // interval ends if nobody qualifies.
            if (p == null && currentBehaviourStateIndex != (int)State.Flee)
            {
                p = PickTarget();
                if (p == null) return;
            }
            if (p == null) return;
            // target velocity for moving-target aim, horizontal only
            Vector3 now = p.transform.position;
            // The divisor is at least 0.05 s so a tiny interval cannot blow the estimate up;
            // moving 1 m over a 0.2 s interval gives 5 m/s.
            targetVel = (now - lastTargetPos) / Mathf.Max(0.05f, AIIntervalTime);
            targetVel.y = 0f;
            lastTargetPos = now;
            // The meter only fills during Stalk and Taunt.
            if (currentBehaviourStateIndex != (int)State.Stalk && currentBehaviourStateIndex != (int)State.Taunt) return;
            // Base fill per interval is the interval divided by MeterFillSeconds (at least 10),
            // times R(rng, 0.2, 1.8); with a factor of 1, a 0.2 s interval and 60 s it adds about
            // 0.0033, so the meter fills in about 60 s without multipliers.
            float rate = AIIntervalTime / Mathf.Max(10f, C.MeterFillSeconds.Value) * R(rng, 0.2f, 1.8f);
            string haste = "";
            if (HeadingForExit(p)) { rate *= C.MeterExitMult.Value; haste += " exit"; }
            // A full inventory means every item slot holds something.
            if (p.ItemSlots != null && p.ItemSlots.All(s => s != null)) { rate *= C.MeterFullInvMult.Value; haste += " fullinv"; }
            // No other inside player may be within 20 m.
            if (Alone(p, 20f)) { rate *= C.MeterAloneMult.Value; haste += " alone"; }   // far from every other player
            float before = meter;
            meter = Mathf.Min(1f, meter + rate);
            // Logs once each time the meter crosses a tenth, for example going from 0.29 to 0.31.
            if (Mathf.FloorToInt(before * 10f) != Mathf.FloorToInt(meter * 10f))
                Log("METER " + meter.ToString("0.00") + (haste.Length > 0 ? " (faster:" + haste + ")" : ""));
            // The twitch fires once per target at 0.85; PickTarget clears twitched.
            if (!twitched && meter >= 0.85f) { twitched = true; Log("TWITCH: kill meter nearly full"); FrillTwitchClientRpc(); }
            // Only Stalk starts a kill; during Taunt the meter waits at 1 until the creature is
            // back in Stalk.
            if (meter >= 1f && currentBehaviourStateIndex == (int)State.Stalk) StartKill("kill meter full");
        }

        /// <summary>
        /// Picks uniformly among the inside players the creature affects, then may override that
        /// choice below.
        /// </summary>
        private PlayerControllerB PickTarget()
        {
            List<PlayerControllerB> cs = InsidePlayers().Where(x => Affects(x)).ToList();
            if (cs.Count == 0) return null;
            PlayerControllerB pick = cs[rng.Next(cs.Count)];
            // one named player inside is picked by a configured chance
            PlayerControllerB m = cs.FirstOrDefault(x => x.playerUsername == "Wanderer417");
            // A player with one fixed username, if inside, replaces the random pick with
            // probability ZallavoChance.
            if (m != null && rng.NextDouble() < C.ZallavoChance.Value)
            {
                pick = m;
                Log("Wanderer417 is inside: picked (Wanderer417 rule)");
            }
            // A new target starts with an empty meter, a cleared twitch and no recorded kill
            // misses.
            meter = 0f; twitched = false; killMisses = 0;
            tripKill = rng.NextDouble() < C.TripKillChance.Value;
            // Seeding the last position keeps the first velocity estimate from measuring the jump
            // from the previous target.
            lastTargetPos = pick.transform.position; lastHeldByTarget = pick.currentlyHeldObjectServer;
            SetTarget(pick, "new target (" + cs.Count + " inside); kill method " + (tripKill ? "trip" : "rush"));
            return pick;
        }

        /// <summary>
        /// Smooths the per-call drop in distance to the nearest exit with weight 0.15; closing 0.5
        /// m per interval from a trend of 0 passes 0.25 after five calls, because 0.85^5 &lt; 0.5.
        /// </summary>
        private bool HeadingForExit(PlayerControllerB p)
        {
            if (exits.Count == 0) return false;
            float d = exits.Min(e => Vector3.Distance(e, p.transform.position));
            // The first reading only sets exitPrev, as long as exitPrev starts out negative.
            if (exitPrev >= 0f) exitTrend = Mathf.Lerp(exitTrend, exitPrev - d, 0.15f);
            exitPrev = d;
            // Only counts within 80 m of an exit.
            return d < 80f && exitTrend > 0.25f;
        }

        private bool Alone(PlayerControllerB p, float r)
        {
            foreach (var o in InsidePlayers())
                if (o != p && Vector3.Distance(o.transform.position, p.transform.position) < r) return false;
            return true;
        }
        /// <summary>
        /// Counts every inside player within r of the point, the target included.
        /// </summary>
        private int PlayersNear(Vector3 at, float r) { return InsidePlayers().Count(o => Vector3.Distance(o.transform.position, at) < r); }

        private int Mask { get { return StartOfRound.Instance.collidersAndRoomMaskAndDefault; } }
        /// <summary>
        /// Without a chest bone, a point 0.6 m above the root stands in as the chest.
        /// </summary>
        private Vector3 Chest { get { return chestPoint != null ? chestPoint.position : transform.position + Vector3.up * 0.6f; } }
        private static Vector3 Cam(PlayerControllerB p) { return p.gameplayCamera.transform.position; }
        private bool Los(PlayerControllerB p, Vector3 at, float range = 40f)
        {
            // Line of sight from the player's camera, blocked by colliders on the mask, with
            // triggers ignored.
            return Vector3.Distance(Cam(p), at) <= range && !Physics.Linecast(Cam(p), at, Mask, QueryTriggerInteraction.Ignore);
        }
        private bool Looks(PlayerControllerB p, Vector3 at, float cone, float range)
        {
            // Unlike Los, this also needs the point to be inside the view cone; the range is
            // rounded up to whole metres.
            return p.HasLineOfSightToPosition(at, cone, Mathf.CeilToInt(range));
        }
        private bool HiddenFromAll(Vector3 at, PlayerControllerB except = null)
        {
            foreach (var o in InsidePlayers())
                if (o != except && Los(o, at + Vector3.up * 0.7f)) return false;
            return true;
        }
        /// <summary>
        /// Returns the first non-target within SeenRange whose 45° view cone holds the creature's
        /// chest.
        /// </summary>
        private PlayerControllerB NonTargetSeeing()
        {
            foreach (var o in InsidePlayers())
                if (o != T && Vector3.Distance(o.transform.position, transform.position) <= C.SeenRange.Value && Looks(o, Chest, 45f, C.SeenRange.Value))
                    return o;
            return null;
        }
        private float ViewAngle(PlayerControllerB p, Vector3 at) { return Vector3.Angle(p.gameplayCamera.transform.forward, at - Cam(p)); }
        private Vector3 Nav(Vector3 at, float r = 2f) { return RoundManager.Instance.GetNavMeshPosition(at, default(NavMeshHit), r); }
        /// <summary>
        /// Reports whether a nav path from q reaches the player completely.
        /// </summary>
        private bool Connected(Vector3 q, PlayerControllerB p)
        {
            NavMeshPath path = new NavMeshPath();
            int area = agent != null ? agent.areaMask : NavMesh.AllAreas;
            Vector3 pn = Nav(p.transform.position, 3f);
            // If the player's nearest nav point is more than 3.5 m away, the path cannot be judged
            // and the check passes.
            if (Vector3.Distance(pn, p.transform.position) > 3.5f) return true;   // target off-mesh: always passes
            return NavMesh.CalculatePath(Nav(q), pn, area, path) && path.status == NavMeshPathStatus.PathComplete;
        }
        /// <summary>
        /// Unlike NonTargetSeeing, this ignores which way the player faces: an open line within 40
        /// m is enough.
        /// </summary>
        private PlayerControllerB NonTargetCouldSee()
        {
            foreach (var o in InsidePlayers())
                if (o != T && Los(o, Chest, 40f)) return o;
            return null;
        }
        private bool Reachable(Vector3 at)
        {
            NavMeshPath p = new NavMeshPath();
            // Needs the agent enabled and on the mesh, and the path must be complete, not partial.
            return agent.enabled && agent.isOnNavMesh && agent.CalculatePath(at, p) && p.status == NavMeshPathStatus.PathComplete;
        }

        // A spot with y below -9000 marks "no spot".
        private bool HasSpot(Vector3 v) { return v.y > -9000f; }

        // ---- wire spot checks ---------------------------------------------

        // Ground point below 'at' (within 0.6 m up to 0.7 m down), else false
        private bool FloorAt(Vector3 at, float y, out float hitY)
        {
            // Accepted only if the hit lies within 0.2 m of y; hitY is still set when the hit is
            // rejected.
            hitY = 0;
            RaycastHit h;
            if (!Physics.Raycast(new Vector3(at.x, y + 0.6f, at.z), Vector3.down, out h, 1.3f, Mask, QueryTriggerInteraction.Ignore)) return false;
            hitY = h.point.y;
            return Mathf.Abs(hitY - y) < 0.2f;
        }

        // Corridor walls at both sides of 'floor': distances, and whether both walls face across squarely
        private bool Walls(Vector3 floor, Vector3 across, out float a, out float b)
        {
            // 99 means no wall hit, which WireSpotProblem prints as "-"; the dots start at 0.
            a = b = 99f; wallDotA = wallDotB = 0f;
            Vector3 c = floor + Vector3.up * 0.4f;
            RaycastHit h;
            bool ha = Physics.Raycast(c, across, out h, 7f, Mask, QueryTriggerInteraction.Ignore);
            RaycastHit hb;
            bool hb2 = Physics.Raycast(c, -across, out hb, 7f, Mask, QueryTriggerInteraction.Ignore);
            // recorded before the pass/fail return: a failure carries the actual dots
            if (ha) { a = h.distance; wallDotA = Mathf.Abs(Vector3.Dot(h.normal, across)); }
            if (hb2) { b = hb.distance; wallDotB = Mathf.Abs(Vector3.Dot(hb.normal, across)); }
            if (!ha || !hb2) return false;
            // Passes for a corridor between 0.9 and 7 m wide whose walls both have a normal within
            // about 60° of the across direction; for example, 1.2 + 1.5 = 2.7 m with square walls
            // passes.
            return a + b >= StabWindup && a + b <= WireMaxWidth && wallDotA > 0.5f && wallDotB > 0.5f;
        }

        /// <summary>
        /// Returns an empty string when the spot suits a wire, otherwise the first reason it fails,
        /// checked from floor to walls to clearance to flatness.
        /// </summary>
        private string WireSpotProblem(Vector3 c, Vector3 dir, bool doorway)
        {
            RaycastHit g;
            if (!Physics.Raycast(c + Vector3.up * 0.6f, Vector3.down, out g, 1.3f, Mask, QueryTriggerInteraction.Ignore))
                return "no floor";
            // This floor height is the baseline that every later flatness sample is compared
            // against.
            float y = g.point.y;
            Vector3 mid = new Vector3(c.x, y, c.z);
            // The horizontal direction at right angles to the corridor direction.
            Vector3 across = Vector3.Cross(Vector3.up, dir);
            float a, b;
            if (!Walls(mid, across, out a, out b))
                return "walls " + (a > 90 ? "-" : a.ToString("0.0")) + "/" + (b > 90 ? "-" : b.ToString("0.0"))
                    + " square " + wallDotA.ToString("0.0") + "/" + wallDotB.ToString("0.0");
            // Anything within 1.6 m above the 0.4 m start point, so below 2 m over the floor,
            // counts as a low ceiling.
            if (Physics.Raycast(mid + Vector3.up * 0.4f, Vector3.up, 1.6f, Mask, QueryTriggerInteraction.Ignore))
                return "low ceiling";
            if (Physics.Raycast(mid + Vector3.up * 0.4f, dir, 3f, Mask, QueryTriggerInteraction.Ignore))
                return "wall within 3 m ahead";
            if (Physics.Raycast(mid + Vector3.up * 0.4f, -dir, 2f, Mask, QueryTriggerInteraction.Ignore))
                return "wall within 2 m behind";
            // five lanes across, five samples along each: the floor must stay within 0.2 m
            for (int t = 0; t <= 4; t++)
            {
                // The lanes run from 0.15 m inside one wall to 0.15 m inside the other; with a =
                // 1.2 and b = 1.5 they go from -1.35 to 1.05 in steps of 0.6.
                Vector3 at = mid + across * Mathf.Lerp(-b + 0.15f, a - 0.15f, t / 4f);
                foreach (float sd in new[] { 0.0f, 1.0f, -1.0f, 1.8f, -1.8f })
                {
                    float hy;
                    if (!FloorAt(at + dir * sd, y, out hy)) return "floor not flat (drop, stairs or railing)";
                }
            }
            // outside doorways the walls must go on along the corridor
            if (!doorway)
                foreach (float sd in new[] { 0.9f, 1.7f, 2.5f, -0.9f, -1.7f })
                {
                    float aa, bb;
                    if (!Walls(mid + dir * sd, across, out aa, out bb))
                        return "walls stop " + sd.ToString("0.0") + " m along (end, room or crossing)";
                }
            // An empty string means every check passed.
            return "";
        }
    }
}
