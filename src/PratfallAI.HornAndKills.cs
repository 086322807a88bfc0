/*
 * Drives the creature's horn taunt and its two kill sequences, and their hand-off to fleeing. It
 * runs as a phase machine over the shared fields phase and stateStart. TauntHorn fetches the
 * noisemaker, honks it near the target and drops it. StartKill resets the per-kill fields and
 * enters either the trip kill or the rush kill. DoKillTrip lays a wire ahead of the target, lures
 * them over it if spotted, then stabs both eyes through client RPCs. DoKillRush charges until a
 * collision reported by the victim's own client reaches RushKill, and both kills end in StartFlee.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace TrueTerrorInside
{
    public partial class PratfallAI : TTIMonsterAI
    {
        // --- the horn taunt ---
        void TauntHorn(PlayerControllerB p)
        {
            // Being seen by anyone other than the target before the honking ends aborts the taunt:
            // the horn is dropped where it stands and the creature escapes from the target.
            var seen = NonTargetSeeing();
            if (seen != null && phase < 4)
            {
                Log("HORN: seen by " + Who(seen) + ", drops it");
                if (held != null) DropHornClientRpc(DropSpot());
                BoolClientRpc("present", false);
                EndTaunt("seen");
                Escape(p, "seen with the horn");
                return;
            }
            switch (phase)
            {
                case 0:   // get to it
                    // Already carrying the horn, so the fetch and pick-up phases are skipped and
                    // it goes straight to hiding.
                    if (held != null) { phase = 2; stateStart = Time.time; break; }
                    // A horn that is missing, carried by anyone or sitting in the ship room cannot
                    // be taken, so the taunt ends without a fight over it.
                    if (horn == null || horn.isHeld || horn.isHeldByEnemy || horn.isInShipRoom)
                    {
                        EndTaunt("horn gone"); break;
                    }
                    agent.speed = C.RunSpeed.Value;
                    SetDestinationToPosition(Nav(horn.transform.position, 2f));
                    // The reach distance scales with the model, so at modelScale 1.4 it stops
                    // within 1.54 m of the horn.
                    if (Vector3.Distance(transform.position, horn.transform.position) < 1.1f * modelScale)
                    {
                        agent.speed = 0f;
                        phase = 1; stateStart = Time.time;
                        TriggerClientRpc("pickUp");
                    }
                    else if (InState > 40f) EndTaunt("could not reach the horn");
                    break;
                case 1:   // bend down over it
                    agent.speed = 0f;
                    // The 0.4 s pause lets the pickUp trigger play before the horn is attached to
                    // the hand.
                    if (InState >= 0.4f)
                    {
                        // The horn has to travel through the RPC as a NetworkObject reference, so
                        // a horn without one cannot be grabbed and the taunt ends here.
                        var no = horn != null ? horn.GetComponent<NetworkObject>() : null;
                        if (no == null) { EndTaunt("horn has no network object"); break; }
                        Log("HORN: picked up " + horn.itemProperties.itemName + ", holds it out in front");
                        GrabHornClientRpc(no);
                        BoolClientRpc("present", true);
                        phase = 2; stateStart = Time.time;
                    }
                    break;
                case 2:   // sprint back to a hiding spot near the target
                    // A y below -9000 marks that no hiding spot has been chosen yet; the spot is
                    // also re-chosen on every tick of the first 0.3 s of this phase, so a stale
                    // spot from earlier is replaced, and is kept after that.
                    if (hideSpot.y < -9000f || InState < 0.3f)
                    {
                        var node = HiddenNode(p.transform.position, 7f, 14f, false, null, false, true);
                        if (node.HasValue) hideSpot = node.Value;
                    }
                    agent.speed = C.RunSpeed.Value;
                    SetDestinationToPosition(hideSpot);
                    // It starts honking on arrival within 1.5 m, or after 30 s wherever it has got
                    // to, so a bad path cannot hold the taunt forever.
                    if (Vector3.Distance(transform.position, hideSpot) < 1.5f || InState > 30f)
                    {
                        agent.speed = 0f;
                        FaceFlat(p.transform.position);
                        honksLeft = rng.Next(2, 5);
                        nextHonkAt = Time.time + 0.3f;
                        phase = 3; stateStart = Time.time;
                        Log($"HORN: {honksLeft} honks coming");
                    }
                    break;
                case 3:   // honk ... honk ... honk
                    agent.speed = 0f;
                    FaceFlat(p.transform.position);
                    if (Time.time >= nextHonkAt && honksLeft > 0)
                    {
                        HonkClientRpc();
                        // the prop only does a sound effect locally; alert the facility to it too
                        var noise = held as NoisemakerProp;
                        if (noise != null)
                            RoundManager.Instance.PlayAudibleNoise(transform.position, noise.noiseRange, 0.8f);
                        honksLeft--;
                        nextHonkAt = Time.time + R(rng, 0.25f, StabWindup);
                        Log($"HORN: honk {Vector3.Distance(transform.position, p.transform.position):0} m from {Who(p)} ({honksLeft} left)");
                        // The last honk moves straight to the drop phase, which is past the range
                        // of the seen check above.
                        if (honksLeft == 0) { phase = 4; stateStart = Time.time; }
                    }
                    break;
                case 4:   // drop it in front of itself
                    // Half a second passes after the last honk before the horn is put down.
                    if (InState < 0.5f) break;
                    if (held != null) DropHornClientRpc(DropSpot());
                    BoolClientRpc("present", false);
                    Log("HORN: dropped in front at " + V(DropSpot()));
                    EndTaunt("horn dropped");
                    Escape(p, "horn done");
                    break;
            }
        }
        // put it down where the hand was, on the nav mesh in front of it.
        Vector3 DropSpot() { return Nav(transform.position + transform.forward * 0.7f * modelScale / 1.4f, 1f); }

        /// <summary>
        /// Starts a kill on the current target T; nothing happens without one. The horn is dropped
        /// first so the hand is free for the needle.
        /// </summary>
        void StartKill(string why)
        {
            var p = T;
            if (p == null) return;
            if (held != null) DropHornClientRpc(DropSpot());
            SoloViewer.Value = -1;
            wireSearchSince = -1f;
            if (cornered) EndCornered("kill begins", true);
            killDone = false;
            killGiggled = false; killLaughed = false;
            rushDamage = 0f;
            // A height of -9999 marks the rush start point as unset, so DoKillRush chooses a fresh
            // one for this kill.
            spot = NoSpot;
            Log("KILL begins on " + Who(p) + " (" + why + "): " + (tripKill ? "TRIP kill" : "RUSH kill"));
            FrillClientRpc(true, C.FearOnUnfold.Value);
            Enter(tripKill ? State.KillTrip : State.KillRush, why);
        }

        // --- the trip kill ---
        void DoKillTrip()
        {
            var p = T;
            // Once killDone is set, this branch runs instead of the switch: 1.4 s into the state
            // it flees and picks a new target. It is checked before the target test because the
            // victim may already be gone.
            if (killDone)
            {
                if (InState > 1.4f) StartFlee("kill done", null, C.FleeSeconds.Value, true);
                return;
            }
            if (p == null) { EndAll("no target"); Enter(State.Stalk, "no target"); return; }
            switch (phase)
            {
                case 0:   // lie down
                    if (InState > 0.5f) { phase = 1; stateStart = Time.time; }
                    break;
                case 1:   // find a spot for the wire ahead of the moving target
                    // wireSearchSince times the whole search; it is cleared to -1 whenever a wire
                    // is set or the timeout is counted, so each miss is timed from scratch.
                    if (wireSearchSince < 0f) wireSearchSince = Time.time;
                    if (Time.time - wireSearchSince > C.KillTripTimeout.Value)
                    {
                        wireSearchSince = -1f;
                        killMisses++;
                        Log($"KILL WIRE: no spot for {C.KillTripTimeout.Value:0} s (miss {killMisses})");
                        // Two misses, whether timeouts or avoided wires, give up the trip kill for
                        // good and switch to the rush kill.
                        if (killMisses >= 2) { tripKill = false; Enter(State.KillRush, "no wire spot twice: rush instead"); break; }
                    }
                    // Wire spots are searched at most every 0.3 s, using the target's current
                    // velocity to look 4 to 9 m ahead.
                    if (targetVel.magnitude >= 1.2f && Time.time - wireSearchAt >= 0.3f)
                    {
                        wireSearchAt = Time.time;
                        wireSpot = FindWireSpot(p, targetVel, 4f, 9f, out wireDir);
                        if (HasSpot(wireSpot))
                        {
                            wireSearchSince = -1f;
                            WireClientRpc(true, wireSpot, wireDir);
                            SoundAtClientRpc("giggle", wireSpot, 0.35f);
                            SoundAtClientRpc("wire", wireSpot, 0.6f);
                            Log($"KILL WIRE set at {V(wireSpot)} across {V(wireDir)} ({Vector3.Distance(wireSpot, p.transform.position):0.0} m ahead of {Who(p)})");
                            var hide = HiddenNode(wireSpot, 4f, 12f, false, null, false, true);
                            if (hide.HasValue) hideSpot = hide.Value;
                            phase = 2; stateStart = Time.time;
                        }
                        else KeepHidden(p);
                    }
                    else
                    {
                        if (InState > 20f) stateStart = Time.time;   // not walking yet: keep waiting
                        KeepHidden(p);
                    }
                    break;
                case 2:   // wait until the target walks into the wire
                    // if the target keeps seeing it while it waits, it moves past the wire and calls them over
                    if (!luring && Time.time >= lureRetryAt)
                    {
                        // The lure starts only after the target has kept line of sight to the
                        // chest for more than 0.8 s without a break; any break clears
                        // lureSeenSince.
                        if (Los(p, Chest, 40f))
                        {
                            if (lureSeenSince < 0f) lureSeenSince = Time.time;
                        }
                        else lureSeenSince = -1f;
                        if (lureSeenSince >= 0f && Time.time - lureSeenSince > 0.8f) StartLure(p, 5f);
                    }
                    if (luring) DoLure(p);
                    else if (hideSpot.y > -9000f) { agent.speed = C.RunSpeed.Value; SetDestinationToPosition(hideSpot); }
                    // rel is the target's flat offset from the wire spot, and along is its length
                    // along wireDir. For example, a target 0.3 m along wireDir and 1.8 m from the
                    // spot, at nearly the same height, trips the wire.
                    Vector3 rel = p.transform.position - wireSpot; rel.y = 0f;
                    float along = Mathf.Abs(Vector3.Dot(rel, wireDir));
                    if (along < 0.45f && rel.magnitude < 2.5f && Mathf.Abs(p.transform.position.y - wireSpot.y) < 1.5f)
                    {
                        WireClientRpc(false, wireSpot, wireDir);
                        // Feet, flat facing and eye height are stored once at the trip, and every
                        // later phase rebuilds the eye point from them, so the whole stab sequence
                        // aims at the spot where the victim fell.
                        killFeet = p.transform.position;
                        killFwd = p.transform.forward; killFwd.y = 0f; killFwd.Normalize();
                        // Eye height is clamped to 1 to 3 m above the feet; a camera 1.6 m above
                        // the feet gives 1.6.
                        killEyeH = Mathf.Clamp(Cam(p).y - p.transform.position.y, 1f, 3f);
                        TripClientRpc((int)p.playerClientId, true, -1f);
                        NeedleOut.Value = true;
                        EndLure();
                        Log("KILL TRIP: " + Who(p) + " caught the wire; sprinting in");
                        phase = 3; stateStart = Time.time;
                    }
                    else if (InState > C.KillTripTimeout.Value)
                    {
                        WireClientRpc(false, wireSpot, wireDir);
                        killMisses++;
                        EndLure();
                        Log($"KILL WIRE avoided ({killMisses})");
                        if (killMisses >= 2) { tripKill = false; Enter(State.KillRush, "avoided the wire twice: rush instead"); break; }
                        phase = 1; stateStart = Time.time;
                    }
                    break;
                case 3:   // sprint to a stand-off point ahead of the fallen victim's eye
                    Vector3 eye = TTITrip.FaceDownEye(killFeet, killFwd, killEyeH);
                    // At modelScale 1.4, maxD is 1.3 + 0.5 = 1.8 m, so the stand-off point is 1.8
                    // m ahead of the eye, snapped onto the nav mesh.
                    float maxD = 1.3f * modelScale / 1.4f + 0.5f;
                    Vector3 stop = Nav(eye + killFwd * maxD, 1.5f);
                    // If the nav snap pulled the point nearer than maxD - 0.5 m, or a wall blocks
                    // the line from the eye, it falls back to maxD - 0.4 m, 1.4 m in the example.
                    if (Vector3.Distance(stop, eye) < maxD - 0.5f || Physics.Linecast(eye, stop + Vector3.up * 0.5f, Mask, QueryTriggerInteraction.Ignore))
                        stop = Nav(eye + killFwd * (maxD - 0.4f), 1f);
                    agent.speed = C.RushSpeed.Value;
                    agent.acceleration = 120f;
                    SetDestinationToPosition(stop);
                    // It arrives within 0.6 m or after 1 s, then warps onto the point. stateStart
                    // is not reset on entering the next phase, so its timings still count from the
                    // trip.
                    if (Vector3.Distance(transform.position, stop) < 0.6f || InState > 1f)
                    {
                        agent.Warp(stop);                     // zero steering error
                        agent.speed = 0f;
                        agent.acceleration = 30f;
                        FaceFlat(eye);
                        Log($"WAITS in view of {Who(p)} ({Vector3.Distance(transform.position, eye):0.00} m from the eye), needle out");
                        phase = 4;
                    }
                    break;
                case 4:   // wait in view, giggle, then step in
                    agent.speed = 0f;
                    // Because the clock still runs from the trip, the look change, the giggle at
                    // 2.5 s and the step-in at 3.6 s come at fixed times after the fall, however
                    // long the sprint took. The look RPC is sent only while killLookMode is still
                    // 0.
                    if (killLookMode == 0 && InState >= 1.9f)
                    {
                        KillLookClientRpc((int)p.playerClientId, 1);
                    }
                    if (!killGiggled && InState >= 2.5f)
                    {
                        killGiggled = true;
                        VoiceClientRpc("giggle");
                    }
                    if (InState >= 3.6f)
                    {
                        eye = TTITrip.FaceDownEye(killFeet, killFwd, killEyeH);
                        stabStand = Nav(eye + killFwd * StabStandOff(), 1.5f);
                        agent.speed = 1.6f;
                        agent.acceleration = 30f;
                        SetDestinationToPosition(stabStand);
                        Log($"STEPS IN to {V(stabStand)} ({Vector3.Distance(stabStand, eye):0.00} m from the eye)");
                        phase = 5; stepInAt = Time.time;
                    }
                    break;
                case 5:   // takes the last steps up to the eye, then the poke
                    {
                        Vector3 eye2 = TTITrip.FaceDownEye(killFeet, killFwd, killEyeH);
                        // The step-in ends on reaching within 0.25 m of the stab point or after 2
                        // s, and the warp then puts it exactly on the point.
                        if (Vector3.Distance(transform.position, stabStand) < 0.25f || Time.time - stepInAt > 2f)
                        {
                            agent.Warp(stabStand);
                            agent.speed = 0f;
                            FaceFlat(eye2);
                            StabClientRpc(eye2, EyeOffset(1), StabWindup);
                            KillLookClientRpc((int)p.playerClientId, 2);
                            // stabAt is the server's own time for the poke; each client times the
                            // same windup on its own clock in StabClientRpc.
                            stabAt = Time.time + StabWindup;
                            phase = 6;
                        }
                        break;
                    }
                case 6:   // the first eye
                    if (Time.time >= stabAt + ClapAnimSpeed)
                    {
                        Log("EYE 1: " + Who(p) + " loses an eye (needle tip " + (handR != null ? NeedleTipDistance().ToString("0.00") : "?") + " from the eye)");
                        StabEyeClientRpc((int)p.playerClientId, 1, TTITrip.FaceDownEye(killFeet, killFwd, killEyeH) + EyeOffset(1));
                        killLaughed = false;
                        phase = 7;
                    }
                    break;
                case 7:   // a beat, a laugh, then the second eye
                    if (debugInterrupt && Time.time >= stabAt + ClapAnimSpeed + 0.5f)
                    {
                        debugInterrupt = false;
                        Log("DEBUG Shift+F8: kill interrupted after the first eye");
                        StartFlee("driven off the kill (debug)", p, C.FleeSeconds.Value, false);
                        break;
                    }
                    // The laugh comes 1.4 s after the first poke was due and turns the victim's
                    // look back to mode 1 for the pause.
                    if (!killLaughed && Time.time >= stabAt + 1.4f)
                    {
                        killLaughed = true;
                        laughAt = Time.time;
                        Laugh(true);
                        KillLookClientRpc((int)p.playerClientId, 1);
                        Log("KILL laughs between the eyes");
                    }
                    if (killLaughed && Time.time >= laughAt + Mathf.Max(1.7f, C.StabGapSeconds.Value))   // gap measured from the laugh
                    {
                        // With StabGapSeconds at 1, the 1.7 s floor wins, so the second poke
                        // starts 1.7 s after the laugh.
                        StabClientRpc(TTITrip.FaceDownEye(killFeet, killFwd, killEyeH), EyeOffset(2), StabWindup);
                        KillLookClientRpc((int)p.playerClientId, 2);
                        stabAt = Time.time + StabWindup;
                        phase = 8;
                    }
                    break;
                case 8:
                    if (Time.time >= stabAt + ClapAnimSpeed)
                    {
                        Log("KILL " + Who(p) + ": second eye");
                        KillLookClientRpc(-1, 0);
                        StabEyeClientRpc((int)p.playerClientId, 2, TTITrip.FaceDownEye(killFeet, killFwd, killEyeH) + EyeOffset(2));
                        // The body is pushed 1.5 m/s along the victim's facing and 1 m/s down, so
                        // it slumps forward where it fell.
                        KillPlayerClientRpc((int)p.playerClientId, true, (int)CauseOfDeath.Stabbing, 0,
                                            killFwd * 1.5f + Vector3.down);
                        GrinClientRpc((int)p.playerClientId, -killFwd);
                        FearClientRpc(C.FearOnKill.Value, 30f, true);
                        // killDone makes later ticks take the flee branch at the top, and also
                        // stops RushKill from firing during this kill.
                        killDone = true;
                        phase = 9; stateStart = Time.time;
                    }
                    break;
                case 9:   // a moment after the kill, it leaves
                    if (InState > 1.4f) StartFlee("kill done", null, C.FleeSeconds.Value, true);
                    break;
            }
        }
        // needle length from the hand bone, measured once from the model
        float NeedleLen()
        {
            // The measured length is cached in needleTip; a value of 0 or less is measured again
            // on the next call.
            if (needleTip > 0f) return needleTip;
            // Without the needle or the hand bone, 0.3 m is returned and nothing is cached, so a
            // later call can still measure.
            if (needle == null || handR == null) return 0.3f;
            needleTip = MeasureNeedle(needle, handR);
            Log($"needle tip {needleTip:0.00} from the hand");
            return needleTip;
        }
        public static float MeasureNeedle(GameObject needle, Transform handR)
        {
            var shaft = needle.transform.Find("Shaft");
            if (shaft == null) return 0.3f;
            // The length is the shaft's offset from the hand along the hand's up axis plus the
            // shaft's world Y scale; a shaft 0.1 m out with Y scale 0.2 gives 0.3 m.
            return Vector3.Dot(shaft.position - handR.position, handR.up) + Mathf.Abs(shaft.lossyScale.y);
        }
        // how far the needle tip can reach from the shoulder with the arm straight
        public static float StabReach(Transform handR, float needleLen)
        {
            // Adds the upper arm (grandparent to parent of the hand), the forearm (parent to hand)
            // and the needle; the hand needs two ancestors.
            return Vector3.Distance(handR.parent.parent.position, handR.parent.position)
                 + Vector3.Distance(handR.parent.position, handR.position) + needleLen;
        }
        float NeedleTipDistance()
        {
            if (needle == null) return -1f;
            // Measures from the needle's origin pushed NeedleLen along its up axis to the stabEye
            // point stored by StabClientRpc; -1 means there is no needle.
            return Vector3.Distance(needle.transform.position + needle.transform.up * NeedleLen(), stabEye);
        }

        // a few centimetres of spread between the two eyes, sideways to the victim's facing
        Vector3 EyeOffset(int eye)
        {
            // Cross(up, killFwd) is flat and at right angles to the facing; for killFwd (0,0,1) it
            // is (1,0,0), so eye 1 sits EyeSide along +X and eye 2 EyeSide along -X.
            return Vector3.Cross(Vector3.up, killFwd) * (eye == 1 ? EyeSide : -EyeSide);
        }

        // how far from the eye the killer stands for the poke
        float StabStandOff()
        {
            if (handR == null || handR.parent == null || handR.parent.parent == null) return StabWindup;
            return StabStand * modelScale / 1.82f;
        }

        // client: remember where the eye is and when the poke lands (a local stopwatch, so no clock has to be synced)
        [ClientRpc]
        public void StabClientRpc(Vector3 eye, Vector3 side, float windup)
        {
            // This runs on every client, including the host, so the local windupStart and
            // stabStart drive the animation without a shared clock.
            windupStart = Time.time;
            var vic = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // When the local player is the downed victim and their camera is within 1.5 m of the
            // server's eye point, the real camera is used, so the needle meets their own view;
            // others use the server point. The side offset is added either way.
            stabEye = (vic != null && TTITrip.IsDown(vic)
                    && Vector3.Distance(vic.gameplayCamera.transform.position, eye) < 1.5f
                ? vic.gameplayCamera.transform.position : eye) + side;
            stabStart = Time.time + windup;
        }

        // --- the lure: a spot past the wire, on the far side from the victim, walked to and called from ---

        // a floor spot about dist beyond the wire, away from the victim's side of it, clear of walls and reachable;
        // false if none of the tried distances works
        bool StartLure(PlayerControllerB p, float dist)
        {
            // d is flat and at right angles to wireDir; if wireDir is close to vertical there is
            // no usable side, so the lure is retried in 3 s.
            Vector3 d = Vector3.Cross(Vector3.up, wireDir); d.y = 0f;
            if (d.sqrMagnitude < 0.01f) { lureRetryAt = Time.time + 3f; return false; }
            d.Normalize();
            Vector3 rel = p.transform.position - wireSpot; rel.y = 0f;
            // d is flipped whenever it points toward the victim's side, so the lure spot always
            // lies on the far side.
            if (Vector3.Dot(d, rel) > 0f) d = -d;
            // With dist 5 the tries are 5, 4, 6.5 and 3 m; any try under 2.5 m is skipped. A try
            // must snap within 1.5 m, be reachable and have a clear line from the wire at 1.2 m
            // height.
            foreach (float dd in new float[] { dist, dist - 1f, dist + 1.5f, dist - 2f })
            {
                if (dd < 2.5f) continue;
                var wanted = wireSpot + d * dd;
                var spot = Nav(wanted, 1.5f);
                if (Vector3.Distance(spot, wanted) > 1.5f) continue;
                if (!Reachable(spot)) continue;
                if (Physics.Linecast(wireSpot + Vector3.up * 1.2f, spot + Vector3.up * 1.2f, Mask, QueryTriggerInteraction.Ignore)) continue;
                // Moving to a new spot while already luring keeps the wait clock and the clap
                // flag; only the first lure restarts stateStart, so the wire's timeout counts from
                // when the lure began.
                bool was = luring;
                lureSpot = spot; lureDist = dd;
                luring = true; lureCallAt = Time.time + 0.6f;
                if (!was)
                {
                    stateStart = Time.time;
                    BoolClientRpc("clap", true);
                }
                Log($"LURE: {(was ? "backs off to" : "seen while waiting, stands at")} {V(spot)}, {dd:0.0} m past the wire from {Who(p)}");
                return true;
            }
            // The retry delay and the reset of the seen timer apply only when no lure was running;
            // a failed back-off is handled in DoLure.
            if (!luring)
            {
                Log("LURE: no clear spot past the wire at " + V(wireSpot));
                lureRetryAt = Time.time + 3f; lureSeenSince = -1f;
            }
            return false;
        }

        // walk to the lure spot (or stand there facing the victim) and giggle now and then;
        // if the victim comes close, back off further; if that fails, the wait times out at once
        void DoLure(PlayerControllerB p)
        {
            // Within 0.8 m of the spot it stands and faces the victim; otherwise it runs there.
            // The first giggle comes 0.6 s after the lure starts, then every 2.5 to 4.5 s.
            bool at = Vector3.Distance(transform.position, lureSpot) < 0.8f;
            if (at) { agent.speed = 0f; FaceFlat(p.transform.position); }
            else { agent.speed = C.RunSpeed.Value; SetDestinationToPosition(lureSpot); }
            if (Time.time >= lureCallAt)
            {
                lureCallAt = Time.time + R(rng, 2.5f, 4.5f);
                VoiceClientRpc("giggle");
            }
            Vector3 d = p.transform.position - transform.position; d.y = 0f;
            // A victim within 3.5 m makes it back off 3 m further, so with lureDist 5 the tries
            // are 8, 7, 9.5 and 6 m.
            if (d.magnitude < 3.5f && !StartLure(p, lureDist + 3f))
            {
                Log("LURE: " + Who(p) + " got to it without crossing the wire");
                // Pushing stateStart back past the timeout makes the avoided-wire branch in
                // DoKillTrip fire on this same tick, counting a miss.
                stateStart = Time.time - C.KillTripTimeout.Value - 1f;
            }
        }
        void EndLure()
        {
            // The clap flag is cleared only if a lure was running; the retry time and seen timer
            // are reset every time, so a new lure can start at once.
            if (luring) BoolClientRpc("clap", false);
            luring = false; lureRetryAt = 0f; lureSeenSince = -1f;
        }

        // keep a hiding spot near the player and go there
        void KeepHidden(PlayerControllerB p)
        {
            // The hiding spot is re-chosen when unset or every 6 s, 8 to 20 m from the player; if
            // no node is found, the old spot is kept.
            if (hideSpot.y < -9000f || Time.time >= nextHideCheck)
            {
                nextHideCheck = Time.time + 6f;
                var n = HiddenNode(p.transform.position, 8f, 20f, true, null, false, true);
                if (n.HasValue) hideSpot = n.Value;
            }
            if (hideSpot.y > -9000f) { agent.speed = C.RunSpeed.Value; SetDestinationToPosition(hideSpot); }
        }

        // --- the rush kill ---
        void DoKillRush()
        {
            var p = T;
            if (killDone)
            {
                if (InState > 1.2f) StartFlee("kill done", null, C.FleeSeconds.Value, true);
                return;
            }
            if (p == null) { EndAll("no target"); Enter(State.Stalk, "no target"); return; }
            if (phase == 0)
            {
                // The first 0.5 s of the rush state is a standstill before it moves.
                if (InState < 0.5f) return;
                if (FixStranded(p))
                {
                    // no route at all: give this attempt up rather than rushing at a wall
                    if (InState > 12f)
                    {
                        Log("RUSH called off (no walkable route to the target)");
                        EndRush();
                        // Calling the rush off sets meter to 0.7 and folds the frill before it
                        // goes back to stalking.
                        meter = 0.7f;
                        FrillClientRpc(false, 0f);
                        Enter(State.Stalk, "rush: no route");
                    }
                    return;
                }
                // The start point is picked once per kill; StartKill cleared it to the -9999 mark.
                if (spot.y < -9000f)
                {
                    var n = HiddenNode(p.transform.position, C.RushStartMin.Value, C.RushStartMax.Value, false, null, false, true);
                    // With no hidden node it uses its own position, which is within 2 m, so the
                    // charge starts on the next check.
                    spot = n ?? transform.position;
                    Log($"RUSH start point {V(spot)} ({Vector3.Distance(spot, p.transform.position):0} m from {Who(p)})");
                }
                agent.speed = C.RunSpeed.Value;
                SetDestinationToPosition(spot);
                float d0 = Vector3.Distance(transform.position, p.transform.position);
                // The charge starts at the start point, after 15 s, or at once if the target is
                // already nearer than RushStartMin.
                if (Vector3.Distance(transform.position, spot) < 2f || InState > 15f || d0 < C.RushStartMin.Value)
                {
                    phase = 1; stateStart = Time.time;
                    rushDamage = 0f;
                    BoolClientRpc("rush", true);   // full speed from the first step, no wind-up
                    agent.speed = C.RushSpeed.Value;
                    // The high acceleration and turn rate, no braking and fast door opening last
                    // until EndRush puts back the normal values.
                    agent.acceleration = 200f;
                    agent.angularSpeed = 1200f;
                    agent.autoBraking = false;
                    openDoorSpeedMultiplier = 8f;
                    Log($"RUSH at {Who(p)} from {d0:0.0} m");
                }
            }
            else if (phase == 1)
            {
                agent.speed = C.RushSpeed.Value;
                SetMovingTowardsTargetPlayer(p);
                // Past RushMaxSeconds the charge is called off and the path status, speed and
                // positions are logged.
                if (InState > C.RushMaxSeconds.Value)
                {
                    Log($"RUSH called off (took too long; path {agent.pathStatus}, speed {agent.velocity.magnitude:0.0}, {Vector3.Distance(transform.position, p.transform.position):0.0} m away, at {V(transform.position)}, target at {V(p.transform.position)})");
                    EndRush();
                    meter = 0.7f;
                    FrillClientRpc(false, 0f);
                    Enter(State.Stalk, "rush called off");
                }
            }
            else if (phase == 2 && InState > 1.2f)
            {
                StartFlee("kill done", null, C.FleeSeconds.Value, true);
            }
        }

        /// <summary>
        /// Puts back the normal movement values and stops the chase toward the target; it is called
        /// both when a rush kill lands and when a rush is called off.
        /// </summary>
        void EndRush()
        {
            BoolClientRpc("rush", false);
            agent.acceleration = 30f;
            agent.angularSpeed = 300f;
            agent.autoBraking = true;
            openDoorSpeedMultiplier = 1.5f;
            movingTowardsTargetPlayer = false;
        }

        void RushKill(PlayerControllerB p, string how)
        {
            // The kill lands only once, only while charging in phase 1 of the rush state, and
            // never on a spared player.
            if (killDone || currentBehaviourStateIndex != (int)State.KillRush || phase != 1 || Spared(p)) return;
            killDone = true;
            Log("KILL " + Who(p) + ": rush (" + how + ")");
            EndRush();
            agent.speed = 0f;
            // The victim's facing is read before the kill RPC so the grin uses the direction they
            // faced when hit.
            Vector3 deathFacing = p.transform.forward;
            KillPlayerClientRpc((int)p.playerClientId, true, (int)CauseOfDeath.Stabbing,
                                0, transform.forward * 6f + Vector3.up * 2f);
            SfxClientRpc("kill");
            GrinClientRpc((int)p.playerClientId, deathFacing);
            FearClientRpc(C.FearOnKill.Value, 30f, true);
            phase = 2; stateStart = Time.time;
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // contact is detected on the victim's own client and reported to the server
            bool waiting = currentBehaviourStateIndex == 0 && frillTarget > 0f;
            // Contact counts only during the rush state, or in state 0 while the frill is opening.
            if (currentBehaviourStateIndex != (int)State.KillRush && !waiting) return;
            var victim = MeetsStandardPlayerCollisionConditions(other);
            // Each client reports only its own local player's contact, so one touch is reported
            // once, by the victim.
            if (victim == null || victim != GameNetworkManager.Instance.localPlayerController) return;
            RushHitServerRpc((int)victim.playerClientId);
        }
        /// <summary>
        /// RequireOwnership is false because the reporting client does not own this creature.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void RushHitServerRpc(int playerId)
        {
            // A cornered creature still stalking kills on contact instead; otherwise only the
            // current target can trigger RushKill, which repeats its own state checks.
            var p = PlayerById(playerId);
            if (p != null && cornered && currentBehaviourStateIndex == (int)State.Stalk)
            {
                CorneredKill(p, "contact (victim's client)");
                return;
            }
            if (p != null && p == T) RushKill(p, "contact (victim's client)");
        }

        void StartFlee(string why, PlayerControllerB from, float hideFor, bool newTarget)
        {
            // EndAll runs first; with newTarget the target is cleared so one is chosen again after
            // hiding.
            EndAll(why);
            if (newTarget) SetTarget(null, "kill done: will pick a new target");
            fleeUntil = Time.time + hideFor;
            // It flees from the given player, or from its own position when none is given, to a
            // node 25 to 60 m away.
            Vector3 away = from != null ? from.transform.position : transform.position;
            var n = HiddenNode(away, 25f, 60f, false, null, false, true);
            // With no node in range it picks a random nav mesh point within 30 m of itself.
            hideSpot = n ?? RoundManager.Instance.GetRandomNavMeshPositionInRadius(transform.position, 30f);
            Log($"FLEE ({why}) to {V(hideSpot)} for {hideFor:0} s");
            Enter(State.Flee, why);
        }
    }
}
