/*
 * Handles the creature's retreat, stun and damage reactions, and everything each client draws for
 * it every frame. The state methods decide when to flee and call EndAll, which sends ClientRpcs
 * and writes network values to clear animator bools, props, the kill look and the solo viewer.
 * Each client then reads SoloViewer, Vanished and NeedleOut in LateUpdate and toggles renderers,
 * scan colliders, the map dot and audio mute, but only on frames where the shown state flips. Bone
 * poses for the stab, the clap contact and the frill are written after the animator has run, so
 * they stay in place. ClientRpcs return at once when networking is not listening, and several act
 * only on the client whose player id matches.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using BepInEx.Bootstrap;
using System.Collections;
using System.Collections.Generic;
using TrueTerrorInside.Configuration;
using UnityEngine.Events;
using Object = UnityEngine.Object;


namespace TrueTerrorInside
{
    /// <summary>
    /// A stalker that hides, taunts, trips or stabs its target and runs off when hurt or stunned.
    /// She can be shown to a single viewer only; poses and visibility are applied locally each frame.
    /// </summary>
    public partial class PratfallAI : TTIMonsterAI
    {
        private void DoFlee()
        {
            // Fleeing runs 15% above the configured run speed, so a run speed of 6 gives 6.9.
            // Doors open at 6x while fleeing, and this drops back to 1.5 once the flee ends.
            agent.speed = C.RunSpeed.Value * 1.15f;
            openDoorSpeedMultiplier = 6f;
            SetDestinationToPosition(hideSpot, false);
            // Within 2 units of the hide spot the agent stops, so she waits out the rest of the
            // flee time there.
            if (Vector3.Distance(transform.position, hideSpot) < 2f) agent.speed = 0f;
            if (Time.time >= fleeUntil)
            {
                openDoorSpeedMultiplier = 1.5f;
                // The meter restarts half filled if a target is still set, and empty otherwise.
                meter = T != null ? 0.5f : 0f;
                twitched = false;
                ScheduleTaunt(1f);
                Enter(State.Stalk, "done hiding");
            }
        }

        private void OnStunned()
        {
            Log("STUNNED");
            // Captured before EndAll runs its cleanup. It feeds only the log line below.
            bool wasTripKill = currentBehaviourStateIndex == (int)State.KillTrip && phase >= 3 && !killDone;
            EndAll("stunned");
            if (wasTripKill) Log("trip kill interrupted by a stun: the target keeps one eye if it was taken");
            // Set true here and cleared by DoStunned once stunNormalizedTimer runs out.
            BoolClientRpc("Stunned", true);
            Enter(State.Stunned, "stunned");
        }

        private void DoStunned()
        {
            agent.speed = 0f;
            if (stunNormalizedTimer <= 0f)
            {
                BoolClientRpc("Stunned", false);
                // A stun recovery flees from the player who caused the stun, for 60% of the
                // configured flee time.
                StartFlee("recovered from a stun", stunnedByPlayer, C.FleeSeconds.Value * 0.6f, false);
            }
        }

        protected override void OnDamaged(int dmg, PlayerControllerB by)
        {
            var state = (State)currentBehaviourStateIndex;
            // Damage is acted on in only three cases: a trip kill at phase 3 or later that is not
            // finished, a rush in phase 1, and Stalk or Taunt. In any other state or phase the hit
            // does nothing here.
            if (state == State.KillTrip && phase >= 3 && !killDone)
            {
                Log($"DRIVEN OFF by {Who(by)} during the trip kill (phase {phase})");
                StartFlee("driven off the kill", by, C.FleeSeconds.Value, false);
                return;
            }
            if (state == State.KillRush && phase == 1)
            {
                // Rush damage adds up over several hits. With a break value of 3 and hits of 1,
                // the third hit breaks off the rush.
                rushDamage += dmg;
                Log($"RUSH damage {rushDamage:0}/{C.RushBreakDamage.Value:0}");
                if (rushDamage >= C.RushBreakDamage.Value)
                {
                    StartFlee("broke off the rush", by, C.FleeSeconds.Value, false);
                    // Assigned after StartFlee, so the meter holds 0.6 whatever StartFlee did to
                    // it.
                    meter = 0.6f;
                }
                return;
            }
            if (state == State.Stalk || state == State.Taunt)
            {
                // A plain hit makes her drop the horn first, then flee for half the configured
                // time.
                if (held != null) DropHornClientRpc(transform.position);
                StartFlee("hit", by, C.FleeSeconds.Value * 0.5f, false);
            }
        }

        private void EndAll(string why)
        {
            // The target is read once up front, so the trip end below uses the victim as it was
            // when cleanup began.
            var victim = T;
            if (cornered) EndCornered(why, false);
            EndLure();
            if (currentBehaviourStateIndex == (int)State.KillTrip)
            {
                // The wire is removed whenever a trip kill is ended. The player is released only
                // when they are mid-trip, which means phase 3 or later and not yet finished.
                WireClientRpc(false, wireSpot, wireDir);
                if (victim != null && phase >= 3 && !killDone) EndTripClientRpc((int)victim.playerClientId);
            }
            if (currentBehaviourStateIndex == (int)State.KillRush) EndRush();
            if (currentBehaviourStateIndex == (int)State.KillTrip || currentBehaviourStateIndex == (int)State.KillRush)
                FrillClientRpc(false, 0f);
            if (held != null) DropHornClientRpc(transform.position);
            // Each network value is written only when it would change, so values that are already
            // clear are not sent again.
            if (SoloViewer.Value != -1) SoloViewer.Value = -1;
            BoolClientRpc("clap", false);
            BoolClientRpc("present", false);
            BoolClientRpc("stare", false);
            BalloonClientRpc(false);
            agent.acceleration = 30f;
            if (Noisy.Value) Noisy.Value = false;
            if (NeedleOut.Value) NeedleOut.Value = false;
            taunt = TauntKind.None;
            spot = NoSpot;
            // A kill look that is still active is cleared on every client with the values -1 and
            // 0.
            if (killLookMode != 0) KillLookClientRpc(-1, 0);
        }

        private void Laugh(bool voice = true)
        {
            // The stare, present and clap poses are all cleared before the laugh trigger. Passing
            // voice false plays the animation without the voice line.
            if (staredBool) staredBool = false;
            BoolClientRpc("stare", false);
            BoolClientRpc("present", false);
            BoolClientRpc("clap", false);
            TriggerClientRpc("laugh");
            if (voice) VoiceClientRpc("laugh");
        }

        private void FaceFlat(Vector3 at)
        {
            Vector3 d = at - transform.position;
            d.y = 0f;
            // The height difference is dropped, so a point almost straight above or below gives a
            // near-zero direction. That case is skipped, because LookRotation needs a direction it
            // can use.
            if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d);
        }

        private void BoolLocalSafe(string n, bool v)
        {
            // The send is skipped when v already equals staredBool, and Laugh also resets that
            // flag to false.
            if (v == staredBool) return;
            staredBool = v;
            BoolClientRpc(n, v);
        }

        // Applied once per frame in LateUpdate, after the animator has finished, so the bone
        // writes are not overwritten before the frame is drawn.
        protected override void LateUpdate()
        {
            base.LateUpdate();
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            int sv = SoloViewer.Value;
            // She is always shown when dead. Otherwise this client must perceive her, she must not
            // be vanished, and SoloViewer must be negative or equal to the local player's id. For
            // example, with SoloViewer at 2 only the client with player id 2 sees her.
            bool show = isEnemyDead || (LocalPerceives && !Vanished.Value && (sv < 0 || (me != null && (int)me.playerClientId == sv)));
            // The poses run every frame while she is alive, before the early return below, so they
            // are not skipped on frames where visibility does not change.
            if (!isEnemyDead) { UpdateFrill(Time.deltaTime); AimStab(); ClapContact(); FeedKillLook(); }

            bool wantNeedle = show && NeedleOut.Value && !isEnemyDead;
            // The needle is toggled on its own, before the early return, because NeedleOut can
            // change while show stays the same.
            if (needle != null && wantNeedle != needleShown)
            {
                needleShown = wantNeedle;
                needle.SetActive(wantNeedle);
            }

            // Everything below runs only when show flips, so the renderer and collider walk is not
            // repeated every frame.
            if (show == shownLocal) return;
            shownLocal = show;
            foreach (var r in modelRenderers) if (r != null) r.enabled = show;
            if (balloon != null && !show) balloon.SetActive(false);
            if (held != null)
                foreach (var r in held.GetComponentsInChildren<Renderer>(true)) r.enabled = show;

            // A client that does not see her also loses the scan node colliders and the map dot.
            var scan = transform.Find("ScanNode");
            if (scan != null) foreach (var c in scan.GetComponents<Collider>()) c.enabled = show;
            var dot = transform.Find("MapDot");
            if (dot != null) dot.gameObject.SetActive(show);

            // The echo source is left unmuted, so point sounds from SoundAtClientRpc still play
            // while she is hidden.
            foreach (var s in GetComponentsInChildren<AudioSource>(true))
                if (s != (AudioSource)echo) s.mute = !show;
            Log($"local view: {(show ? "shown" : "hidden")} (solo={sv}, vanished={Vanished.Value})");
        }

        /// <summary>The pose for this frame of the stab, while one is running.</summary>
        private void AimStab()
        {
            // A negative stabStart means no stab is running. The hand also needs a wrist parent
            // and a shoulder grandparent for the arm solve.
            if (stabStart < 0 || handR == null || handR.parent == null || handR.parent.parent == null || needle == null) return;
            float t = Time.time - stabStart;
            // Past StabEnd both start times are reset to -1, which ends the stab.
            if (t > StabEnd) { stabStart = -1f; windupStart = -1f; return; }
            // Bones are looked up lazily and kept once they are found.
            if (headB == null) headB = FindBone("Head");
            if (spineB == null) spineB = FindBone("Spine");
            StabPose(transform, spineB, headB, handR, needle.transform, stabEye, t, Time.time - windupStart, NeedleLen(), modelScale);
        }

        /// <summary>
        /// Leans the spine and places the needle hand for one frame of the stab, aimed from the
        /// eye point at the face above the head bone.
        /// </summary>
        public static void StabPose(Transform body, Transform spine, Transform head, Transform handR, Transform needle,
                                    Vector3 eye, float t, float sinceWindup, float needleLen, float scale)
        {
            if (handR == null || handR.parent == null || handR.parent.parent == null) return;
            // Offsets are tuned for scale 1.82 and multiplied by k. For example, a scale of 0.91
            // halves them.
            float k = scale / 1.82f;
            // The blend weight ramps from 0 to 1 over 0.35 s from the windup, then fades to 0
            // between t = 1.1 and StabEnd, and is then smoothstepped. For example, 0.175 s after
            // the windup the raw value is 0.5, and smoothstep leaves it at 0.5.
            float spread = Mathf.Clamp01(sinceWindup / 0.35f);
            if (t > 1.1f) spread *= 1f - Mathf.Clamp01((t - 1.1f) / (StabEnd - 1.1f));
            spread = spread * spread * (3f - 2f * spread);

            const float armAt = 0.43f;
            // The lean is 0 before the stab, eases to 0.35 by armAt, then rises linearly toward 1
            // over 0.12 s until ClapAnimSpeed. It holds at 1 until 0.95 and eases back to 0 over
            // 0.4 s.
            float lean = t < 0 ? 0f : t < armAt ? 0.35f * Smooth(t / armAt)
                         : t < ClapAnimSpeed ? Mathf.Lerp(0.35f, 1f, (t - armAt) / 0.12f) : t < 0.95f ? 1f : 1f - Smooth((t - 0.95f) / 0.4f);
            // The lean is added on top of the animator's spine rotation about the body's right
            // axis and scaled by spread, so it fades with the arm.
            if (spine != null) spine.rotation = Quaternion.AngleAxis(StabLeanDeg * lean * spread, body.right) * spine.rotation;

            Vector3 face = FacePoint(head, body, scale);
            Transform shoulder = handR.parent.parent, wrist = handR.parent;
            // W points from the eye point to the face. rt is the horizontal right of that line,
            // and up is perpendicular to both.
            Vector3 W = (face - eye).normalized;
            Vector3 rt = Vector3.Cross(Vector3.up, W).normalized;
            Vector3 up = Vector3.Cross(W, rt);
            // side gives the ±1 side of the body that the shoulder is on. beside is rt turned
            // toward the shoulder.
            float side = Mathf.Sign(Vector3.Dot(shoulder.position - body.position, body.right));
            Vector3 beside = rt * Mathf.Sign(Vector3.Dot(shoulder.position - body.position, rt));
            // dir is the thrust direction. It runs from the face side back toward the eye point,
            // tilted down and away from the shoulder side.
            Vector3 dir = (-W - up * 0.5f - beside * 0.3f).normalized;

            // tip sits 0.16k from the eye toward the face. back is 0.4k behind tip along dir, and
            // clap is the starting hand point in front of the face.
            Vector3 tip = eye + W * (0.16f * k);
            Vector3 back = tip - dir * (0.4f * k);
            Vector3 travel = (up - W * 0.3f - beside * 0.12f).normalized;
            Vector3 clap = eye + (W * 0.5f + up * 0.2f + beside * 0.2f) * k;

            Vector3 p; Vector3 travelNow; Quaternion rot;
            // The hand holds at clap before the stab and eases to back by armAt while turning onto
            // dir. It then accelerates (a²) into tip, holds there until 0.95, and withdraws to
            // back over 0.3 s.
            if (t < 0) { p = clap; travelNow = travel; }
            else if (t < armAt) { float a = Smooth(t / armAt); p = Vector3.Lerp(clap, back, a); travelNow = Vector3.Slerp(travel, dir, a); }
            else if (t < ClapAnimSpeed) { float a = (t - armAt) / 0.12f; p = Vector3.Lerp(back, tip, a * a); travelNow = dir; }
            else if (t < 0.95f) { p = tip; travelNow = dir; }
            else { p = Vector3.Lerp(tip, back, Smooth((t - 0.95f) / 0.3f)); travelNow = dir; }
            // The roll axis is (-W + up*0.8) flattened against the travel direction, and the
            // hand's up axis is aligned with the travel.
            Vector3 roll = Vector3.ProjectOnPlane(-W + up * 0.8f, travelNow).normalized;
            rot = Quaternion.LookRotation(Vector3.Cross(roll, travelNow), travelNow);

            // This is the needle tip, needleLen along needle.up, in the hand's local frame.
            // Subtracting rot * offset places the hand so that the tip, not the palm, lands on p.
            Vector3 offset = Quaternion.Inverse(handR.rotation) * (needle.position + needle.up * needleLen - handR.position);
            // The point passed to SolveArm sits 0.4 out to the shoulder's side and 0.3 below it,
            // and spread is the solve weight.
            Vector3 inboard = shoulder.position + body.right * side * 0.4f - Vector3.up * 0.3f;
            TTITrip.SolveArm(shoulder, wrist, handR, p - rot * offset, inboard, spread);
            // The hand rotation blends with the same spread, so position and rotation fade in and
            // out together.
            handR.rotation = Quaternion.Slerp(handR.rotation, rot, spread);
        }

        /// <summary>Where the needle is aimed: just above the head bone, or a fixed height over the body without one.</summary>
        public static Vector3 FacePoint(Transform head, Transform body, float scale)
        {
            // Both heights use the same scale / 1.82 factor as k in StabPose.
            if (head != null) return head.position + Vector3.up * (FaceUp * scale / 1.82f);
            return body.position + Vector3.up * (1.35f * scale / 1.82f);
        }

        /// <summary>
        /// Smoothstep of k, after clamping it to 0..1.
        /// </summary>
        private static float Smooth(float k) { k = Mathf.Clamp01(k); return k * k * (3f - 2f * k); }

        /// <summary>Pulls both hands together around each clap beat of the slowed clap clip.</summary>
        private void ClapContact()
        {
            if (!clapSpeedSet || handR == null || handL == null || creatureAnimator == null) return;
            // The remainder of normalizedTime is the position inside the current loop of the clip.
            float now = creatureAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime % 1f;
            float weight = 0f;
            foreach (var at in PratfallAI.Sync.Claps)
            {
                float f = at / ClapClipSeconds;
                float d = Mathf.Abs(now - f);
                // The distance wraps around the loop, so a beat near the end of the clip still
                // counts just after the loop restarts.
                d = Mathf.Min(d, 1f - d);
                // The weight is 1 at a beat and reaches 0 at 0.12 of the clip away. For example, a
                // beat at 0.5 with now at 0.56 gives 0.5 before smoothstep.
                weight = Mathf.Max(weight, 1f - d / 0.12f);
            }
            if (weight <= 0f) return;
            weight = weight * weight * (3f - 2f * weight);

            Vector3 mid = (handR.position + handL.position) * 0.5f;
            Vector3 across = handR.position - handL.position;
            // If the hands coincide, the body's right axis is used instead.
            across = across.sqrMagnitude > 1e-6f ? across.normalized : transform.right;
            // Each hand is set 0.03 * scale / 1.4 from the midpoint, so at scale 1.4 they end 0.06
            // apart.
            float gap = 0.03f * modelScale / 1.4f;
            foreach (var (hand, side) in new[] { (handR, 1f), (handL, -1f) })
            {
                if (hand.parent == null || hand.parent.parent == null) continue;
                var shoulder = hand.parent.parent;
                TTITrip.SolveArm(shoulder, hand.parent, hand, mid + across * side * gap,
                    shoulder.position + transform.right * side * 0.4f - Vector3.up * 0.35f - transform.forward * 0.1f, weight);
            }
        }

        /// <summary>Slows the clap clip and plays a clap sound each time a clap beat is crossed.</summary>
        private void UpdateClap()
        {
            if (creatureAnimator == null) return;
            var info = creatureAnimator.GetCurrentAnimatorStateInfo(0);
            if (info.IsName("Clap"))
            {
                if (!clapSpeedSet)
                {
                    // On the first clap frame the clip is slowed and the phase is recorded without
                    // playing a sound. clapSpeedSet also enables ClapContact.
                    clapSpeedSet = true;
                    creatureAnimator.speed = ClapAnimSpeed;
                    clapPhase = info.normalizedTime % 1f;
                }
                else
                {
                    float now = info.normalizedTime % 1f;
                    foreach (var at in PratfallAI.Sync.Claps)
                    {
                        float f = at / ClapClipSeconds;
                        // Without a wrap, a beat counts if it lies in (previous, now]. After a
                        // wrap it counts if it lies after the previous phase or up to now. For
                        // example, previous 0.9, now 0.1 and a beat at 0.05 count as crossed.
                        bool crossed = now >= clapPhase ? (clapPhase < f && f <= now) : (f > clapPhase || f <= now);
                        // At most one clap sound plays per frame, even if two beats were crossed.
                        if (crossed) { PlayOneShot(creatureSFX, Pick("clap"), 0.9f); break; }
                    }
                    clapPhase = now;
                }
            }
            else if (clapSpeedSet)
            {
                // Leaving the clap state restores normal animator speed.
                clapSpeedSet = false;
                creatureAnimator.speed = 1f;
            }
        }

        /// <summary>The frill is eased towards its target here, once per frame.</summary>
        private void UpdateFrill(float dt)
        {
            if (frill == null) return;
            // Movement is frillRate stages per second. Opening at 7.5 goes from 0 to 3 in 0.4 s,
            // and closing at 3.75 takes 0.8 s.
            frillF = Mathf.MoveTowards(frillF, frillTarget, dt * frillRate);
            ApplyFrill(frillF);
        }
        private void ApplyFrill(float f)
        {
            if (frill == null) return;
            // Shape s has full weight at f = s and fades linearly to 0 one stage away. At f = 1.5,
            // shapes 1 and 2 get 50 each, and at f = 0 all three are 0.
            for (int s = 1; s <= 3; s++)
                frill.SetBlendShapeWeight(frillShape[s - 1], Mathf.Max(0, 1 - Mathf.Abs(f - s)) * 100f);
            int stage = Mathf.Clamp(Mathf.RoundToInt(f), 0, 3);
            // The texture changes only when the rounded stage changes and that stage has a
            // texture. If it has none, frillStageShown is left unchanged and the swap is tried
            // again on later frames.
            if (stage != frillStageShown && frillMat != null)
                if (frillTex[stage] != null)
                {
                    frillStageShown = stage;
                    // The texture is set under both the HDRP and built-in property names, for
                    // whichever the material has.
                    if (frillMat.HasProperty("_BaseColorMap")) frillMat.SetTexture("_BaseColorMap", frillTex[stage]);
                    if (frillMat.HasProperty("_MainTex")) frillMat.SetTexture("_MainTex", frillTex[stage]);
                }
        }

        /// <summary>Server only, for the caller's fear being limited to the local player.</summary>
        private void LocalFear(float fear)
        {
            var p = GameNetworkManager.Instance.localPlayerController;
            if (p != null && !p.isPlayerDead && Affects(p))
            {
                // The fear level is clamped to 0..1 and applied only to a living local player that
                // Affects accepts.
                p.JumpToFearLevel(Mathf.Clamp01(fear), true);
                Log($"FEAR {fear:0.00} on this client");
            }
        }

        /// <summary>Whether this is the client the server just sent to.</summary>
        private static bool IsLocalId(int id)
        {
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            return p != null && (int)p.playerClientId == id;
        }

        [ClientRpc]
        public void FrillClientRpc(bool open, float fear)
        {
            // The same guard opens every ClientRpc here: nothing runs unless the network manager
            // exists and is listening.
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // 3 is fully open, and closing runs at half the opening rate.
            frillTarget = open ? 3f : 0;
            frillRate = open ? 7.5f : 3.75f;
            if (open)
            {
                PlayOneShot(creatureSFX, Pick("unfold"), 1f);
                // The unfold fear is applied only on clients that currently show her.
                if (fear > 0f && shownLocal) ApplyLocalFear(fear, 25f, true);
            }
        }

        [ClientRpc]
        public void FrillTwitchClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            StartCoroutine(Twitch());
        }

        private IEnumerator Twitch()
        {
            // The frill snaps toward stage 1 at rate 10 for 0.14 s, then returns to the kept
            // target. From fully open it moves only 1.4, to 1.6, before turning back.
            float keep = frillTarget; frillRate = 10f; frillTarget = 1f;
            yield return new WaitForSeconds(0.14f);
            frillRate = 6.6666665f; frillTarget = keep;
        }

        [ClientRpc]
        public void BalloonClientRpc(bool on)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // The balloon stays off on clients that do not show her.
            if (balloon != null) balloon.SetActive(on && shownLocal);
        }

        [ClientRpc]
        public void TripClientRpc(int playerId, bool kill, float lie)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            var p = PlayerById(playerId);
            // An unknown player id is ignored.
            if (p == null) return;
            TTITrip.Begin(p, kill, lie, Pick("thud"), 1f, Log);
        }

        [ClientRpc]
        public void EndTripClientRpc(int playerId)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            TTITrip.End(PlayerById(playerId));
        }

        /// <summary>A voice line that plays only for the receiving client's own player.</summary>
        [ClientRpc]
        public void OnlyForClientRpc(int playerId, string slot, float fear)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // Every other client does nothing, so the voice and any fear reach only this player.
            if (!IsLocalId(playerId)) return;
            PlayOneShot(creatureVoice, Pick(slot), 1f);
            if (fear > 0f) LocalFear(fear);
        }

        [ClientRpc]
        public void TargetFearClientRpc(int playerId, float fear)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (IsLocalId(playerId)) LocalFear(fear);
        }

        /// <summary>Plays a sound through the echo source placed at the given point.</summary>
        [ClientRpc]
        public void SoundAtClientRpc(string slot, Vector3 at, float vol)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (echo == null) return;
            var p = GameNetworkManager.Instance.localPlayerController;
            // The echo source is moved to the point first, so the sound is heard from there, and
            // only players that Affects accepts hear it.
            if (p == null || !Affects(p)) return;
            echo.transform.position = at;
            PlayOneShot(echo, Pick(slot), vol);
        }

        [ClientRpc]
        public void MirrorStepsClientRpc(int playerId, float seconds)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // The steps run only on the named player's own client.
            if (IsLocalId(playerId)) StartCoroutine(MirrorSteps(seconds));
        }
    }
}
