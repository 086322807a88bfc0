/*
 * Trips one player's body and lays it on the floor, then raises it again. Begin adds this
 * component to the player, saves the mesh, camera and input state, and registers it in a static
 * per-player table. Each LateUpdate advances a clock, starts the get-up when the lie time runs out
 * or End is called, and plays the thud at landing. It then tips the mesh container about the
 * body's right axis, moves the local camera with it, and bends arms and legs through SolveArm.
 * Restore writes the saved state back and destroys the component, and OnDestroy also clears the
 * table entry. Because this runs in LateUpdate with a high execution order, the poses written here
 * replace the animated ones for the frame.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TrueTerrorInside
{
    // The body takes a fall: it stumbles head down, then the whole playermodel tips forward onto the
    // ground, lies there for as long as a taunt lasts (or until released), then pushes itself up.
    // The mesh is rotated as one piece about a horizontal axis through the feet, and the local
    // camera is carried along in that frame.
    [DefaultExecutionOrder(10000)]
    public class TTITrip : MonoBehaviour
    {
        /// <summary>
        /// One trip per player; Begin replaces an existing entry, and removal checks that the entry
        /// is this instance so a replaced trip never removes its successor.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, TTITrip> active = new();

        // Where the local camera is drawn to while down, and when that was last asked for.
        private static float lookStamp = -9f;
        /// <summary>
        /// Shared by every instance, but only the local camera reads it; with lookStamp starting at
        /// -9, the 0.2 s freshness test in LateUpdate fails until LookAt is first called.
        /// </summary>
        private static Vector3 lookPoint;
        /// <summary>
        /// lookW is the 0..1 weight of the look-at, eased in and out over LookDownSeconds;
        /// lookSmooth trails lookPoint so the gaze doesn't jump.
        /// </summary>
        private Vector3 lookSmooth;
        private float lookW;

        private PlayerControllerB p;
        /// <summary>
        /// Seconds since Begin, advanced in LateUpdate; every phase constant below is measured on
        /// this clock.
        /// </summary>
        private float t;
        /// <summary>
        /// A negative lie means the body stays down until End; getUpAt stays -1 until the rise is
        /// decided and is set only once after that.
        /// </summary>
        private float lie, getUpAt = -1f;
        private bool kill;
        private bool thudDone;
        private bool local;
        /// <summary>
        /// Taken once at Begin, so the fall keeps its direction and floor height even if the player
        /// turns or moves later.
        /// </summary>
        private Vector3 feet, fwd, right;
        private Quaternion bodyRot;
        /// <summary>
        /// Saved at Begin and written back by Restore, so the mesh and camera end exactly where
        /// they started.
        /// </summary>
        private Quaternion meshLocalRot;
        private Vector3 meshLocalPos;
        private Vector3 camLocalPos;
        private Quaternion camLocalRot;
        /// <summary>
        /// The input flags as they were before the trip; Restore puts them back instead of forcing
        /// them off.
        /// </summary>
        private bool oldMove, oldLook, oldSpecial;
        private AudioClip thud;
        private float thudVol;
        private Action<string> log;
        /// <summary>
        /// The time a rising remote body was first seen more than 0.3 m from where it fell; -1
        /// until then.
        /// </summary>
        private float movedAt = -1f;
        /// <summary>
        /// Found lazily on first use and kept for the rest of the trip.
        /// </summary>
        private List<Leg> legs;
        private List<Arm> arms;

        /// <summary>
        /// On the clock t: stumble until 0.15 s, land at 0.6 s; the push and stand phases are
        /// counted from the start of the rise.
        /// </summary>
        public const float StumbleEnd = 0.15f;
        public const float LandAt = 0.6f;
        public const float GetUpSeconds = 0.9f;
        public const float LookUpSeconds = 0.6f;
        public const float LookDownSeconds = 0.4f;
        public const float LookUpDelay = 1f;
        public const float PushSeconds = 0.85f;
        public const float StandSeconds = 0.75f;
        public const float PushAngle = 50f;

        // The whole third-person get-up, counted from the end of the look-down delay.
        public const float Total3P = 2.2f;

        // How long into the fall a taunt's lie starts counting.
        public const float TauntSeeAt = 2.2f;

        /// <summary>
        /// For example a 3 s lie gets up at 2.2 + 3 = 5.2 s into the fall.
        /// </summary>
        public static float TauntGetUpAt(float lie)
        {
            return TauntSeeAt + lie;
        }

        // The lying angle, and how far the feet have slipped along the floor by the time the body lands.
        public const float LyingDeg = 86f;
        public const float FeetSlide = 0.45f;

        private bool faceDown => true;
        private float LyingAngle => faceDown ? LyingDeg : -LyingDeg;
        // Face-down, the rise waits for the look-down first.
        private float RiseDelay => faceDown ? LookDownSeconds : 0;
        private float RiseSeconds => faceDown ? 1.6f : GetUpSeconds;
        /// <summary>
        /// With faceDown the local rise lasts 0.4 + 1.6 = 2 s from getUpAt until Restore.
        /// </summary>
        private float GetUpTotal => RiseDelay + RiseSeconds;

        /// <summary>
        /// Must be called again at least every 0.2 s or LateUpdate drops the look-at and the gaze
        /// eases back.
        /// </summary>
        public static void LookAt(Vector3 at)
        {
            lookPoint = at;
            lookStamp = Time.time;
        }

        public static bool IsDown(PlayerControllerB p)
        {
            return p != null && active.ContainsKey(p);
        }

        /// <summary>
        /// Does nothing for a null or dead player. Any existing trip is restored first, so the
        /// snapshot taken below is of the upright pose and the player's own input flags.
        /// </summary>
        public static void Begin(PlayerControllerB p, bool kill, float lieSeconds, AudioClip thud, float thudVol, Action<string> log)
        {
            if (p == null || p.isPlayerDead) return;
            if (active.TryGetValue(p, out TTITrip old) && old != null) old.Restore();

            TTITrip t = p.gameObject.AddComponent<TTITrip>();
            t.p = p;
            t.kill = kill;
            t.lie = lieSeconds;
            t.thud = thud;
            t.thudVol = thudVol;
            t.log = log;
            t.local = GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
            t.feet = p.transform.position;
            // Forward is flattened onto the floor; when the player faces almost straight up or
            // down it is near zero, so the world forward is used.
            Vector3 f = p.transform.forward;
            f.y = 0;
            t.fwd = f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
            // The rotation axis is the body's own right, so the model tips face first.
            t.right = Vector3.Cross(Vector3.up, t.fwd).normalized;
            t.bodyRot = Quaternion.LookRotation(t.fwd, Vector3.up);

            if (p.meshContainer != null)
            {
                t.meshLocalRot = p.meshContainer.localRotation;
                t.meshLocalPos = p.meshContainer.localPosition;
            }

            // Only the local player's camera and input are taken over; other clients just pose the
            // mesh.
            if (t.local)
            {
                t.camLocalPos = p.gameplayCamera.transform.localPosition;
                t.camLocalRot = p.gameplayCamera.transform.localRotation;
                t.oldMove = p.disableMoveInput;
                t.oldLook = p.disableLookInput;
                t.oldSpecial = p.inSpecialInteractAnimation;
                p.disableMoveInput = true;
                p.disableLookInput = true;
                p.inSpecialInteractAnimation = true;
            }

            active[p] = t;
            log?.Invoke($"TRIP {p.playerUsername}#{p.playerClientId} ({(kill ? "kill" : "taunt")}, lie {(lieSeconds < 0 ? "until released" : lieSeconds.ToString("0.0") + " s")}, local={t.local})");
        }

        /// <summary>
        /// Only the first call counts, and the rise never starts before landing: End at t = 0.3
        /// sets getUpAt to 0.6.
        /// </summary>
        public static void End(PlayerControllerB p)
        {
            if (p != null && active.TryGetValue(p, out TTITrip t) && t != null && t.getUpAt < 0)
                t.getUpAt = Mathf.Max(t.t, LandAt);
        }

        // The eye of a body lying face-up, head toward forward.
        public static Vector3 LyingEye(Vector3 feet, Vector3 fwd, float eyeHeight)
        {
            return feet + fwd * FeetSlide - fwd * (eyeHeight * 0.97f) + Vector3.up * 0.18f;
        }

        // The eye of a body lying face-down, chin near the ground, head toward forward.
        public static Vector3 FaceDownEye(Vector3 feet, Vector3 fwd, float eyeHeight)
        {
            float lie = 86 * Mathf.Deg2Rad;
            // sin and cos of 86 degrees are about 0.998 and 0.070, so for an eye height of 1.6 the
            // eye sits about 2.05 m ahead of the feet and 0.41 m up.
            return feet + fwd * (FeetSlide + eyeHeight * Mathf.Sin(lie)) + Vector3.up * (eyeHeight * Mathf.Cos(lie) + 0.3f);
        }

        // The facing and the feet a downed player fell with; a player who is not down gets their own.
        public static Vector3 Forward(PlayerControllerB p)
        {
            // A downed player gets the flattened facing saved at Begin; anyone else gets their
            // current forward, which may tilt.
            return active.TryGetValue(p, out TTITrip t) && t != null ? t.fwd : p.transform.forward;
        }

        public static Vector3 Feet(PlayerControllerB p)
        {
            return active.TryGetValue(p, out TTITrip t) && t != null ? t.feet : p.transform.position;
        }

        private float Angle()
        {
            // The head dips during the stumble, the body drops to the lying angle and bounces once on
            // landing; on the rise it pushes up to PushAngle and then stands.
            float head = faceDown ? 10 : -8;
            if (t < StumbleEnd) return Mathf.Lerp(0, head, t / StumbleEnd);
            if (t < LandAt)
            {
                // Squaring q makes the drop accelerate: at t = 0.375, q = 0.5 and the angle is 10
                // + 76 * 0.25 = 29 degrees.
                float q = (t - StumbleEnd) / (LandAt - StumbleEnd);
                return Mathf.Lerp(head, LyingAngle, q * q);
            }
            float a = LyingAngle;
            float b = t - LandAt;
            // For the first 0.25 s after landing the angle dips back by up to 5 degrees (81 at b =
            // 0.125), which gives the bounce.
            if (b < 0.25f) a -= Mathf.Sign(LyingAngle) * Mathf.Sin(b / 0.25f * Mathf.PI) * 5f;
            if (getUpAt >= 0 && t >= getUpAt + RiseDelay)
            {
                float e = t - getUpAt - RiseDelay;
                if (!faceDown)
                {
                    float g = Mathf.Clamp01(e / GetUpSeconds);
                    g = g * g * (3 - 2 * g);
                    a = Mathf.Lerp(LyingAngle, 0, g);
                }
                else if (e < PushSeconds)
                {
                    // Ease-out: the push is fast at first and slows as it nears PushAngle.
                    float k = e / PushSeconds;
                    k = 1 - (1 - k) * (1 - k);
                    a = Mathf.Lerp(LyingAngle, PushAngle, k);
                }
                else
                {
                    // Smoothstep from PushAngle to upright; it reaches 0 at e = 0.85 + 0.75 = 1.6,
                    // which is RiseSeconds.
                    float k = Mathf.Clamp01((e - PushSeconds) / StandSeconds);
                    k = k * k * (3 - 2 * k);
                    a = Mathf.Lerp(PushAngle, 0, k);
                }
            }
            return a;
        }

        private void LateUpdate()
        {
            // The player object is gone, so there is nothing to restore.
            if (p == null)
            {
                Destroy(this);
                return;
            }
            // Death or loss of control ends the trip at once, with everything put back.
            if (p.isPlayerDead || !p.isPlayerControlled)
            {
                Restore();
                return;
            }

            t += Time.deltaTime;

            // With a set lie the rise starts by itself, for example at t = 5.2 for a 3 s lie; with
            // a negative lie only End can start it.
            if (getUpAt < 0 && lie >= 0 && t >= (faceDown ? TauntGetUpAt(lie) : LandAt + lie))
                getUpAt = t;

            // Runs once, at landing; it falls back to the item audio when there is no movement
            // audio.
            if (!thudDone && t >= LandAt)
            {
                thudDone = true;
                if (thud != null)
                {
                    AudioSource src = p.movementAudio != null ? p.movementAudio : p.itemAudio;
                    if (src != null) src.PlayOneShot(thud, thudVol);
                }
                if (local && HUDManager.Instance != null)
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Medium);
            }

            // A remote body that is rising gets the third-person get-up; if it moves away from where it
            // fell, the fall ends shortly after.
            bool remote = !local && faceDown && getUpAt >= 0;
            if (remote)
            {
                // 0.09 is 0.3 m squared; only the first such move is stamped.
                if ((p.transform.position - feet).sqrMagnitude > 0.09f && movedAt < 0) movedAt = t;
            }

            // The local trip ends 2 s after getUpAt and a remote one 0.4 + 2.2 = 2.6 s after it,
            // or 0.2 s after a remote body starts moving.
            if (getUpAt >= 0 && (t >= getUpAt + (remote ? RiseDelay + Total3P : GetUpTotal) || (movedAt >= 0 && t >= movedAt + 0.2f)))
            {
                Restore();
                return;
            }

            float ang = Angle();
            // How far the feet have slid along the floor by now: metres at the end, on the way down.
            float slip = Mathf.Clamp01((t - StumbleEnd) / (LandAt - StumbleEnd)) * FeetSlide;
            // During the rise the slide shrinks back to zero over RiseSeconds, so the feet return
            // under the player.
            if (getUpAt >= 0 && t > getUpAt + RiseDelay) slip *= 1 - Mathf.Clamp01((t - getUpAt - RiseDelay) / RiseSeconds);
            Quaternion rot = Quaternion.AngleAxis(ang, right);
            // where the body stands along its fall this frame (see the slide)
            Vector3 eff = p.transform.position + fwd * slip;
            if (p.meshContainer != null)
            {
                // The tilt is applied in world space on top of the player's yaw, about the fixed
                // fall axis, with the container's origin at the slid feet.
                p.meshContainer.rotation = rot * p.transform.rotation;
                p.meshContainer.position = eff;
            }

            if (local)
            {
                Transform cam = p.gameplayCamera.transform;
                // The eye is kept in the player's frame from the first frame, so the tilted mesh
                // doesn't drag the view along.
                Vector3 eye = p.transform.TransformPoint(camLocalPosWorld());
                Vector3 off = eye - p.transform.position;
                // lay goes from 0 upright to 1 lying, lifting the camera up to 0.3 m off the
                // floor; at 43 degrees it is 0.5, or 0.15 m.
                float lay = Mathf.InverseLerp(0, LyingAngle, ang);
                Vector3 pose = eff + rot * off + Vector3.up * ((faceDown ? 0.3f : 0.22f) * lay);
                // The gaze starts from the yaw saved at Begin, not from the camera's current
                // rotation.
                Quaternion gaze = rot * bodyRot;
                if (t > LandAt)
                {
                    // After a beat on the ground the view tips up, and back down as the rise begins.
                    float q = Mathf.Clamp01((t - LandAt - LookUpDelay) / LookUpSeconds);
                    if (getUpAt >= 0 && t > getUpAt) q *= 1 - Mathf.Clamp01((t - getUpAt) / LookDownSeconds);
                    q = q * q * (3 - 2 * q);
                    gaze = Quaternion.AngleAxis(-100f * q, right) * gaze;
                }
                // The look-at only applies before the rise, after the look-up delay, and while
                // LookAt keeps being called.
                bool watch = getUpAt < 0 && t > LandAt + LookUpDelay && Time.time - lookStamp < 0.2f;
                // Starting from zero weight, the smoothed point snaps to the target instead of
                // sweeping from an old one.
                if (watch && lookW <= 0) lookSmooth = lookPoint;
                lookW = Mathf.MoveTowards(lookW, watch ? 1 : 0, Time.deltaTime / LookDownSeconds);
                if (lookW > 0)
                {
                    // Frame-rate independent smoothing: at 60 fps each frame closes about 15% of
                    // the gap.
                    lookSmooth = Vector3.Lerp(lookSmooth, lookPoint, 1 - Mathf.Exp(-10 * Time.deltaTime));
                    Vector3 dir = lookSmooth - pose;
                    // Skips targets closer than 0.2 m, where LookRotation would swing wildly.
                    if (dir.sqrMagnitude > 0.04f)
                        gaze = Quaternion.Slerp(gaze, Quaternion.LookRotation(dir, Vector3.up), lookW * lookW * (3 - 2 * lookW));
                }
                cam.position = pose;
                cam.rotation = gaze;
            }

            // A rising remote body takes the scripted get-up and skips the push-up and leg folding
            // below.
            if (remote && t > getUpAt + RiseDelay)
            {
                ThirdPersonGetUp(t - getUpAt - RiseDelay);
                return;
            }

            if (faceDown)
            {
                PushUpArms();
                GetUpLegs(eff, ang);
            }
        }

        /// <summary>
        /// Smoothstep from a to b, clamped to 0..1: S(0, 0.5, 0.25) is 0.5.
        /// </summary>
        private static float S(float a, float b, float x)
        {
            float q = Mathf.Clamp01((x - a) / (b - a));
            return q * q * (3 - 2 * q);
        }

        // The remote get-up: the whole body is lifted through a kneel to standing, the hands stay
        // planted on the floor at first, and the feet are stepped in under it and back.
        private void ThirdPersonGetUp(float u)
        {
            Transform m = p.meshContainer;
            if (m == null) return;
            if (arms == null) FindArms();
            if (legs == null) FindLegs();
            // Keeps the last left and last right leg found with all three bones.
            Leg l = null, r = null;
            foreach (Leg q in legs)
            {
                if (q.up == null || q.lo == null || q.foot == null) continue;
                if (q.side < 0) l = q;
                else r = q;
            }
            // Without both legs the body keeps its last pose and only the arms move.
            if (l == null || r == null) { PushUpArms(); return; }

            // After the body moves, blend falls from 1 to 0 over 0.2 s, pulling the pose back
            // toward standing hips.
            float blend = movedAt >= 0 ? 1 - Mathf.Clamp01((t - movedAt) / 0.2f) : 1;
            Vector3 ms = m.lossyScale;
            // Hip height and foot offsets are read from the current animated pose in the
            // container's frame, scaled to world size.
            float h = m.InverseTransformPoint((l.up.position + r.up.position) * 0.5f).y * ms.y;
            float kx = m.InverseTransformPoint(l.foot.position).x * ms.x, ky = m.InverseTransformPoint(r.foot.position).x * ms.x;
            float litfoot = Mathf.Max(0.06f, m.InverseTransformPoint(l.foot.position).y * ms.y);
            // Below 0.3 m the hips are treated as unreliable and only the arms are posed.
            if (h < 0.3f) { PushUpArms(); return; }

            float k = LyingDeg * Mathf.Deg2Rad;
            // Hip keyframes in the (forward, up) plane, in multiples of h: lying, kneeling, head
            // up and upright, reached at u = 0.5, 0.95, 1.45 and 2.1, while the tilt goes 86, 112,
            // 45 and 0 degrees.
            Vector2 hip = new(FeetSlide + h * Mathf.Sin(k), h * Mathf.Cos(k));
            Vector2 knee = new(h * 1.08f, h * 0.71f);
            Vector2 head = new(h * 0.86f, h * 0.86f);
            Vector2 upright = new(h * 0.78f, h);
            Vector2 hips = new(0, h);
            Vector2 vp = Vector2.Lerp(hip, knee, S(0, 0.5f, u));
            float ang = Mathf.Lerp(LyingDeg, 112, S(0, 0.5f, u));
            if (u > 0.5f)
            {
                vp = Vector2.Lerp(knee, head, S(0.5f, 0.95f, u));
                ang = Mathf.Lerp(112, 45, S(0.5f, 0.95f, u));
            }
            if (u > 0.95f)
            {
                vp = Vector2.Lerp(head, upright, S(0.95f, 1.45f, u));
                ang = Mathf.Lerp(45, 0, S(0.95f, 1.4f, u));
            }
            if (u > 1.5f) vp = Vector2.Lerp(upright, hips, S(1.5f, 2.1f, u));
            vp = Vector2.Lerp(hips, vp, blend);
            ang *= blend;
            Quaternion rot = Quaternion.AngleAxis(ang, right);
            // The left foot steps in between u = 0.1 and 0.45 and back between 1.8 and 2.15; each
            // step lifts on a sine arc that is zero at both ends.
            float sl = Mathf.Lerp(FeetSlide, h * 0.82f, S(0.1f, FeetSlide, u));
            float kn = Mathf.Sin(S(0.1f, FeetSlide, u) * Mathf.PI) * 0.12f;
            if (u > 1.8f) { sl = Mathf.Lerp(h * 0.82f, 0, S(1.8f, 2.15f, u)); kn = Mathf.Sin(S(1.8f, 2.15f, u) * Mathf.PI) * 0.1f; }
            float s2 = Mathf.Lerp(FeetSlide, 0.55f, S(0.1f, 0.5f, u));
            float s2k = 0;
            // The right foot steps later, from 0.85 to 1.25, and back from 1.45 to 1.8.
            if (u > PushSeconds)
            {
                s2 = Mathf.Lerp(0.55f, h * StandSeconds, S(PushSeconds, 1.25f, u));
                s2k = Mathf.Sin(S(PushSeconds, 1.25f, u) * Mathf.PI) * StumbleEnd;
            }
            if (u > 1.45f) { s2 = Mathf.Lerp(h * StandSeconds, 0, S(1.45f, 1.8f, u)); s2k = Mathf.Sin(S(1.45f, 1.8f, u) * Mathf.PI) * 0.1f; }
            Vector3 body = p.transform.position;
            m.rotation = rot * p.transform.rotation;
            // Subtracting the rotated hip offset pins the point h above the container's origin to
            // the keyframed hip position.
            m.position = body + fwd * vp.x + Vector3.up * vp.y - rot * (Vector3.up * h);

            // The hands keep to the floor until the knees are down.
            float reach = (1 - S(0.6f, 0.8f, u)) * blend;
            if (reach > 0)
            {
                foreach (Arm a in arms)
                {
                    if (a.up == null || a.lo == null || a.hand == null) continue;
                    Vector3 now = a.up.position;
                    // The plant is chosen once per arm and shared with PushUpArms, so the hands
                    // don't slide when the path changes.
                    if (!a.planted) { a.planted = true; a.plant = new Vector3(now.x, feet.y + 0.04f, now.z) + fwd * 0.08f + right * a.side * 0.12f; }
                    Vector3 pole = now - fwd * 0.6f + right * a.side * 0.5f + Vector3.up * LookDownSeconds;
                    SolveArm(a.up, a.lo, a.hand, a.plant, pole, reach);
                }
            }

            // The leg targets fade in over the first 0.12 s, so the feet don't jump from their
            // animated spots.
            float disc = S(0, 0.12f, u) * blend;
            foreach (Leg y in new Leg[] { l, r })
            {
                bool lit = y.side < 0;
                Vector3 plant0 = y.foot.position, bent = y.up.position;
                Vector3 want = feet + fwd * (lit ? sl : s2) + right * (lit ? kx : ky) + Vector3.up * (litfoot + (lit ? kn : s2k));
                want = Vector3.Lerp(plant0, want, disc);
                Vector3 pole = (bent + want) * 0.5f + fwd * 1 + Vector3.up * 0.3f + right * y.side * 0.2f;
                SolveArm(y.up, y.lo, y.foot, want, pole, 1);
            }
        }

        private void FindLegs()
        {
            // Legs are found by foot bones named for their side; the lower and upper leg are its parents.
            legs = new List<Leg>();
            SkinnedMeshRenderer mesh = p.thisPlayerModel;
            if (mesh != null && mesh.bones != null)
            {
                foreach (Transform b in mesh.bones)
                {
                    if (b == null) continue;
                    string n = b.name.ToLowerInvariant();
                    if (!n.StartsWith("foot")) continue;
                    // Side comes from the name: "foot.l", "foot_l" or "footleft" give -1, the
                    // right forms give +1, and anything else is skipped.
                    float side = n.Contains(".l") || n.EndsWith("_l") || n.Contains("left") ? -1f : n.Contains(".r") || n.EndsWith("_r") || n.Contains("right") ? 1f : 0f;
                    if (side == 0 || b.parent == null || b.parent.parent == null) continue;
                    legs.Add(new Leg { foot = b, lo = b.parent, up = b.parent.parent, side = side });
                    log?.Invoke("TRIP legs: " + b.parent.parent.name + " > " + b.parent.name + " > " + b.name + " (side " + (side < 0 ? "L" : "R") + ")");
                }
            }
            if (legs.Count == 0) log?.Invoke("TRIP legs: no foot bones found (the get-up keeps straight legs)");
        }

        // Each leg folds its foot in under the hips during the push and lets it go as the body stands;
        // the right leg follows a beat after the left.
        private void GetUpLegs(Vector3 pivot, float ang)
        {
            if (getUpAt < 0) return;
            float u = t - getUpAt - RiseDelay;
            // Leg folding only runs from 0.1 s to 1.6 s into the rise.
            if (u <= 0.1f || u >= 1.6f) return;
            if (legs == null) FindLegs();
            float ground = feet.y;
            foreach (Leg l in legs)
            {
                if (l.up == null || l.lo == null || l.foot == null) continue;
                const float later = 0.22f;
                const float done = 0.35f;
                float toeTap = l.side < 0 ? 0 : later;
                // The left foot folds from u = 0.15 to 0.5 and the right from 0.37 to 0.72; both
                // are released from 1.075 to 1.6.
                float q = Mathf.Clamp01((u - StumbleEnd - toeTap) / done);
                float fold = q * q * (3 - 2 * q);
                float rise = Mathf.Clamp01((u - PushSeconds - 0.225f) / 0.525f);
                rise = rise * rise * (3 - 2 * rise);
                float use = fold * (1 - rise);
                if (use <= 0.001f) continue;
                Vector3 shin = l.up.position, plant0 = l.foot.position;
                // The foot is drawn in to 55% of the hip's distance along the fall, keeping its
                // sideways offset, and lifted off the floor by 18% of the shin length, at least 6
                // cm.
                float behind = Vector3.Dot(shin - pivot, fwd);
                float foot = Mathf.Max(0.06f, (l.lo.position - plant0).magnitude * 0.18f);
                Vector3 tiptoe = pivot + fwd * (behind * 0.55f) + right * Vector3.Dot(plant0 - pivot, right);
                tiptoe.y = ground + foot;
                // A sine hop of up to 10 cm while the foot moves, which dies out as the body
                // stands.
                Vector3 plant = Vector3.Lerp(plant0, tiptoe, use) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 0.1f * (1 - rise));
                Vector3 pole = (shin + plant) * 0.5f + fwd * 1 - Vector3.up * StumbleEnd + right * l.side * StumbleEnd;
                SolveArm(l.up, l.lo, l.foot, plant, pole, 1);
            }
        }

        private void FindArms()
        {
            // Hand bones from the arms mesh and the whole-body mesh, each bone counted once; the
            // forearm and upper arm are its parents.
            arms = new List<Arm>();
            var seen = new HashSet<Transform>();
            // The arms mesh comes first, so a bone shared by both renderers is taken once, from
            // it.
            foreach (SkinnedMeshRenderer mesh in new[] { p.thisPlayerModelArms, p.thisPlayerModel })
            {
                if (mesh == null || mesh.bones == null) continue;
                foreach (Transform b in mesh.bones)
                {
                    if (b == null || seen.Contains(b)) continue;
                    string n = b.name.ToLowerInvariant();
                    if (!n.StartsWith("hand")) continue;
                    float side = n.Contains(".l") || n.EndsWith("_l") || n.Contains("left") ? -1f : n.Contains(".r") || n.EndsWith("_r") || n.Contains("right") ? 1f : 0f;
                    if (side == 0 || b.parent == null || b.parent.parent == null) continue;
                    seen.Add(b);
                    arms.Add(new Arm { hand = b, lo = b.parent, up = b.parent.parent, side = side });
                    log?.Invoke("TRIP arms: " + mesh.name + " " + b.parent.parent.name + " > " + b.parent.name + " > " + b.name + " (side " + (side < 0 ? "L" : "R") + ")");
                }
            }
            if (arms.Count == 0) log?.Invoke("TRIP arms: no hand bones found (push-up shows the body only)");
        }

        // The push-up: both hands planted on the floor beside the shoulders while the body rises,
        // then let go.
        private void PushUpArms()
        {
            if (getUpAt < 0) return;
            float u = t - getUpAt - RiseDelay;
            // wake rises from 0 at u = -0.3 to 1 at u = 0, holds until 1.075, and fades out by
            // 1.4125.
            float wake = Mathf.Clamp01((u + 0.3f) / 0.3f);
            float hold = 1.075f, fade = 1.4125f;
            if (u > hold) wake *= 1 - Mathf.Clamp01((u - hold) / (fade - hold));
           // Returning here first means the hand bones aren't searched until the push-up actually
           // starts.
           if (wake <= 0) return;
            if (arms == null) FindArms();
            float ground = feet.y + 0.04f;
            foreach (Arm a in arms)
            {
                if (a.up == null || a.lo == null || a.hand == null) continue;
                Vector3 now = a.up.position;
                if (!a.planted) { a.planted = true; a.plant = new Vector3(now.x, ground, now.z) + fwd * 0.08f + right * a.side * 0.12f; log?.Invoke($"TRIP push-up: {a.hand.name} planted {Vector3.Distance(now, a.plant):0.00} from the shoulder"); }
               Vector3 pole = now - fwd * 0.6f + right * a.side * 0.5f + Vector3.up * LookDownSeconds;
                SolveArm(a.up, a.lo, a.hand, a.plant, pole, wake);
            }
        }

        // Two-bone IK on a bent limb: the bend shoulder -> elbow -> hand keeps its own length, the hand
        // reaches for the target and the bend points toward the pole, as far along the direction as the
        // two bones reach. Each bone is swung as one, so the weight blends one pose into another.
        public static void SolveArm(Transform up, Transform lo, Transform hand, Vector3 target, Vector3 pole, float w)
        {
            Vector3 a = up.position, b = lo.position, c = hand.position;
            float la = (b - a).magnitude, lb = (c - b).magnitude;
            // Zero-length bones give no direction to solve for.
            if (la < 1e-4f || lb < 1e-4f) return;
            Vector3 toT = target - a;
            if (toT.sqrMagnitude < 1e-8f) return;
            // The reach is clamped so a triangle always exists: with bones of 0.3 and 0.25 m, a
            // target 1 m away gives d = 0.5445.
            float d = Mathf.Clamp(toT.magnitude, Mathf.Abs(la - lb) + 1e-3f, (la + lb) * 0.999f);
            Vector3 ax = toT.normalized;
            // Law of cosines: the shoulder angle between the target direction and the upper bone.
            float ang = Mathf.Acos(Mathf.Clamp((la * la + d * d - lb * lb) / (2 * la * d), -1f, 1f)) * Mathf.Rad2Deg;
            // The bend plane holds the target direction and the pole, or the vertical when those
            // line up.
            Vector3 n = Vector3.Cross(ax, pole - a);
            if (n.sqrMagnitude < 1e-8f) n = Vector3.Cross(ax, Vector3.up);
            n.Normalize();
            Vector3 e = a + Quaternion.AngleAxis(ang, n) * ax * la;
            // The upper bone is swung only by fraction w, then the joint positions are read again
            // because moving the parent moved them.
            up.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(b - a, e - a), w) * up.rotation;
            b = lo.position;
            c = hand.position;
            // The lower bone aims at the clamped reach point along the target direction, not at
            // the target itself.
            lo.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(c - b, a + ax * d - b), w) * lo.rotation;
        }

        // The camera's place in the body's own frame, taken once, since the laid body's own creaking
        // must not carry the head with it.
        private Vector3 camRel;
        private bool camRelSet;
        /// <summary>
        /// Returns a point in the player transform's local space; the caller maps it back with
        /// TransformPoint.
        /// </summary>
        private Vector3 camLocalPosWorld()
        {
            if (!camRelSet)
            {
                camRel = p.transform.InverseTransformPoint(p.gameplayCamera.transform.position);
                camRelSet = true;
            }
            return camRel;
        }

        private void Restore()
        {
            if (p != null)
            {
                if (p.meshContainer != null)
                {
                    p.meshContainer.localRotation = meshLocalRot;
                    p.meshContainer.localPosition = meshLocalPos;
                }
                if (local)
                {
                    p.gameplayCamera.transform.localPosition = camLocalPos;
                    p.gameplayCamera.transform.localRotation = camLocalRot;
                    p.disableMoveInput = oldMove;
                    p.disableLookInput = oldLook;
                    // The special-interact flag is cleared only if it was clear before the trip
                    // and no enemy animation holds the player now.
                    if (!oldSpecial && p.inAnimationWithEnemy == null) p.inSpecialInteractAnimation = false;
                }
                // Another trip may already own the entry, so only this one's is removed.
                if (active.TryGetValue(p, out TTITrip cur) && cur == this) active.Remove(p);
                log?.Invoke($"TRIP over: {p.playerUsername}#{p.playerClientId} {(p.isPlayerDead ? "is dead" : "is up")}");
            }
            Destroy(this);
        }

        private void OnDestroy()
        {
            // Whatever destroys the component, the registry drops it, again only if the entry is
            // still this instance.
            if (p != null && active.TryGetValue(p, out TTITrip cur) && cur == this) active.Remove(p);
        }

        /// <summary>
        /// side is -1 for left and +1 for right, and scales the right vector when setting poles and
        /// plants.
        /// </summary>
        private class Leg
        {
            public Transform up;
            public Transform lo;
            public Transform foot;
            public float side;
        }

        private class Arm
        {
            public Transform up;
            public Transform lo;
            public Transform hand;
            public float side;
            /// <summary>
            /// Set once on the first frame an arm is solved, then reused for the rest of the trip.
            /// </summary>
            public Vector3 plant;
            public bool planted;
        }
    }
}
