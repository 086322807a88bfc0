using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueTerrorInside;

/// <summary>
///     Pratfall, the clown. On a schedule it picks a player and plays a taunt on them: applause, an invisible trip
///     wire, a loud rush with their light stuttering, standing behind a friend, creeping closer, or a popped balloon.
///     Then it vanishes to a hidden spot. Only the targeted player is meant to see it. If another player could see it,
///     it runs off instead.
/// </summary>
public partial class PratfallAI : TTIMonsterAI
{
    // =====================================================================

    private GrabbableObject FindHorn()
    {
        // best and bd hold the nearest horn that qualifies so far; bd starts at MaxValue, so the
        // first candidate that passes is accepted.
        GrabbableObject best = null;
        var bd = float.MaxValue;
        foreach (var o in Object.FindObjectsOfType<NoisemakerProp>())
        {
            // The item name is matched without regard to case, so any noisemaker whose name
            // contains "clown horn" qualifies; null objects and items without properties are
            // skipped.
            if (o == null || o.itemProperties == null ||
                !o.itemProperties.itemName.ToLowerInvariant().Contains("clown horn"))
                continue;
            // Only loose horns inside the facility count: held, pocketed, ship-room, elevator and
            // outside items are all excluded.
            if (o.isHeld || o.isHeldByEnemy || o.isPocketed || o.isInShipRoom || o.isInElevator || !o.isInFactory)
                continue;
            if (o.deactivated) continue;
            var d = Vector3.Distance(o.transform.position, transform.position);
            // Horns out of range or no nearer than the current best are dropped before Reachable
            // runs, so the path test runs only for candidates that would improve the result.
            if (d > C.HornSearchRange.Value || d >= bd) continue;
            // A horn replaces the best only if the point sampled near it passes Reachable; when
            // nothing qualifies, null is returned.
            if (Reachable(Nav(o.transform.position, 2f))) { best = o; bd = d; }
        }
        return best;
    }

    // Start the given taunt on the current target and set it going this tick.
    private void StartTaunt(TauntKind k, string why)
    {
        // T is read once; if it is null, nothing is reset and the state does not change.
        var p = T;
        if (p == null) return;
        taunt = k;
        // feared lets the friend taunt send its fear once, and closerCount counts sightings in the
        // closer taunt; both start fresh for each taunt.
        feared = false;
        closerCount = 0;
        // Entering Taunt before the switch matters: footsteps and laugh call EndTaunt straight
        // away, and EndTaunt writes its "over" log only while the state is Taunt.
        Enter(State.Taunt, $"taunt {k} ({why})");
        Log($"TAUNT {k} on {Who(p)} ({why}), meter {meter:0.00}");
        switch (k)
        {
            case TauntKind.Footsteps:
                // Footsteps and laugh are one-shot: their effect is sent and the taunt ends in
                // this same call, so DoTaunt never handles them.
                MirrorStepsClientRpc((int)p.playerClientId, R(rng, 6f, 11f));
                EndTaunt("footsteps sent");
                break;
            case TauntKind.Laugh:
                Laugh(true);
                EndTaunt("laughed");
                break;
            case TauntKind.Applause:
                // Applause only halts and starts clapping here; TauntApplause keeps it still and
                // ends it after 5.2 s.
                agent.speed = 0f;
                BoolClientRpc("clap", true);
                break;
            case TauntKind.Trip:
                // Stamping wireSearchAt makes TauntTrip's 0.3 s re-search throttle count from this
                // first search.
                wireSearchAt = Time.time;
                // Their tracked velocity gives the heading when it exceeds 1 m/s (squared
                // magnitude over 1); a player who is still or slow is judged by their facing
                // instead.
                wireSpot = FindWireSpot(p, targetVel.sqrMagnitude > 1f ? targetVel : p.transform.forward, 2.5f, 7f,
                    out wireDir);
                Log("TRIP wire (invisible, taunt) " + (HasSpot(wireSpot)
                    ? "at " + V(wireSpot) + " across " + V(wireDir)
                    : "waiting for a corridor or doorway ahead"));
                break;
            case TauntKind.Flashlight:
                // The y of -9999 is a sentinel that TauntFlashlight reads as "no spot yet" (y
                // below -9000), which forces its first search.
                spot = NoSpot;
                break;
            case TauntKind.Horn:
                break;
        }
    }

    // End the current taunt, reset the control bits, return to stalking, schedule the next one.
    private void EndTaunt(string why)
    {
        // Ending from any state other than Taunt stays silent, but the reset below still runs.
        if (currentBehaviourStateIndex == (int)State.Taunt) Log($"TAUNT {taunt} over ({why})");
        // Every animation bool and shared flag that a taunt may set is cleared, whichever taunt
        // was running; the shared values are only written when they differ.
        BoolClientRpc("clap", false);
        BoolClientRpc("present", false);
        BoolClientRpc("stare", false);
        if (SoloViewer.Value != -1) SoloViewer.Value = -1;
        if (Noisy.Value) Noisy.Value = false;
        if (NeedleOut.Value) NeedleOut.Value = false;
        // This restores the acceleration the flashlight run raises to 60.
        agent.acceleration = 30f;
        taunt = TauntKind.None;
        friend = null;
        ClearDummy();
        // The next taunt is scheduled before the state switches back to Stalk.
        ScheduleTaunt(1f);
        Enter(State.Stalk, why);
    }

    // Warp to a hidden node near the target and wait there.
    // If a player other than the target could see it (and it isn't covered or shown to one viewer only),
    // it runs off instead.
    private void Vanish(string why, bool covered = false)
    {
        // The bystander check is skipped when covered is set, when a single viewer is already
        // chosen, or when there is no target. Because callers vanish before EndTaunt clears
        // SoloViewer, the trip, closer and balloon taunts never run this check.
        var p = covered || SoloViewer.Value != -1 || T == null ? null : NonTargetCouldSee();
        if (p != null)
        {
            Log("VANISH (" + why + ") refused: " + Who(p) + " could see it; runs off instead");
            // The refusal returns before Vanished is set, so the clown stays visible and runs off.
            Escape(T, "watched by another player");
            return;
        }

        Vanished.Value = true;
        // vanishUntil marks a 0.6 s window starting now.
        vanishUntil = Time.time + 0.6f;
        if (SoloViewer.Value != -1) SoloViewer.Value = -1;
        // With no target, h is null, so there is no warp and it stays where it is.
        var h = T == null ? null : HiddenNode(T.transform.position, 12f, 28f, true); // 12-28 m from the target
        if (h.HasValue)
        {
            agent.Warp(h.Value);
            hideSpot = h.Value;
            // nextHideCheck is rescheduled here; TauntFlashlight reuses the same field as its 3 s
            // re-pick timer.
            nextHideCheck = Time.time + R(rng, 14f, 24f);
        }

        Log("VANISH (" + why + ") -> " + (h.HasValue ? V(h.Value) : "stays put, hidden"));
    }

    // =====================================================================

    private void DoTaunt()
    {
        var target = T;
        // Losing the target ends any taunt; footsteps, laugh and None fall through to the default.
        if (target == null)
        {
            EndTaunt("no target");
            return;
        }

        switch (taunt)
        {
            case TauntKind.Applause:
                TauntApplause();
                break;
            case TauntKind.Trip:
                TauntTrip(target);
                break;
            case TauntKind.Friend:
                TauntFriend(target);
                break;
            case TauntKind.Closer:
                TauntCloser(target);
                break;
            case TauntKind.Balloon:
                TauntBalloon(target);
                break;
            case TauntKind.Horn:
                TauntHorn(target);
                break;
            case TauntKind.Flashlight:
                TauntFlashlight(target);
                break;
            default:
                EndTaunt("nothing to do");
                break;
        }
    }

    // Applause: stands still facing the target and claps, then ends.
    private void TauntApplause()
    {
        // The speed is zeroed on every tick, so the clown stays put for the whole applause even if
        // something else changes the speed.
        agent.speed = 0f;
        if (T != null) FaceFlat(T.transform.position);
        if (InState > 5.2f)
            EndTaunt("applause done");
    }

    // Flashlight: find a spot 9-16 m from the target that they could see but nobody else can, walk there,
    // then run at them with loud steps while their light stutters, stop short, laugh, and vanish.
    // Phases: 0 find the spot and walk to it, 1 run at them, 2 laugh, then gone
    private void TauntFlashlight(PlayerControllerB p)
    {
        switch (phase)
        {
            case 0: // find a spot with a view of them, picking again every 3 s
                if (InState > 25f)
                {
                    EndTaunt("no line of sight found");
                    break;
                }

                // A search runs when there is no spot or the 3 s timer is due; if no node passes,
                // the earlier spot is kept.
                if (spot.y < -9000f || Time.time >= nextHideCheck)
                {
                    nextHideCheck = Time.time + 3f;
                    // The AI node list is loaded on first use.
                    if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
                    // Sorting by random keys shuffles the nodes; up to 80 are tried and the first
                    // that passes every filter wins.
                    foreach (var s in allAINodes.OrderBy(_ => rng.Next()).Take(80))
                    {
                        var c = s.transform.position;
                        var d = Vector3.Distance(c, p.transform.position);
                        // Only nodes 9 to 16 m from the player pass: 12 m is kept, while 8 m and
                        // 17 m are rejected.
                        if (d < 9f || d > 16f) continue;
                        if (!Los(p, c + Vector3.up * 0.7f, 20f)) continue;
                        if (ViewAngle(p, c) < 80f) continue; // off to the side or behind them
                        if (!HiddenFromAll(c, p)) continue; // covered from everyone else too
                        if (!SneakyPath(c, p, 7f, false)) continue; // an approach they won't see
                        spot = c;
                        Log($"FLASHLIGHT: going to a spot {d:0} m from {Who(p)} with a view of them");
                        break;
                    }
                }

                // Until a spot is found, it stays hidden and waits; phase 0 gives up after 25 s in
                // the state.
                if (spot.y < -9000f)
                {
                    KeepHidden(p);
                    break;
                }

                agent.speed = C.WalkSpeed.Value * 1.3f;
                SetDestinationToPosition(spot);
                if (Vector3.Distance(transform.position, spot) < 1.2f) // arrived
                {
                    // On arrival the line of sight is checked again at its chest. If it is gone,
                    // the sentinel is restored and the next tick searches again.
                    if (!Los(p, Chest, 20f))
                    {
                        spot = NoSpot; // lost the line: pick another spot
                        break;
                    }

                    phase = 1;
                    // Resetting stateStart makes InState time the run, so the 5 s cap counts from
                    // this moment.
                    stateStart = Time.time;
                    Noisy.Value = true;
                    agent.speed = C.RunSpeed.Value * ClapClipSeconds;
                    agent.acceleration = 60f; // a running start
                    // The light stutter is sent only to the target's client.
                    FlickerClientRpc((int)p.playerClientId, 6f, ClapAnimSpeed);
                    Log($"FLASHLIGHT: runs at {Who(p)} from {Vector3.Distance(transform.position, p.transform.position):0.0} m, steps loud, light stuttering");
                }

                break;

            case 1: // run at them; stop close or after 5 s
            {
                // Speed and destination are set on every tick, so it follows the player as they
                // move.
                agent.speed = C.RunSpeed.Value * ClapClipSeconds;
                SetDestinationToPosition(p.transform.position);
                var d = Vector3.Distance(transform.position, p.transform.position);
                // The run stops within 3.2 m of the player or after 5 s, whichever comes first.
                if (d < 3.2f || InState > 5f)
                {
                    agent.speed = 0f;
                    agent.acceleration = 30f;
                    Noisy.Value = false;
                    FaceFlat(p.transform.position);
                    FlickerClientRpc((int)p.playerClientId, 0f, 0f);
                    Laugh(true);
                    // This fear is 0.8 times the balloon fear value.
                    TargetFearClientRpc((int)p.playerClientId, C.FearOnBalloon.Value * 0.8f);
                    Log($"FLASHLIGHT: stops {d:0.0} m from {Who(p)} and laughs");
                    phase = 2;
                    stateStart = Time.time;
                }

                break;
            }

            case 2: // laughing
                agent.speed = 0f;
                FaceFlat(p.transform.position);
                if (InState > 2.2f)
                {
                    // Vanish runs before EndTaunt. SoloViewer is never set in this taunt, so the
                    // bystander check applies, and it runs off if another player could see it.
                    FlickerClientRpc((int)p.playerClientId, 0.6f, 0.95f);
                    Vanish("gone in the dark", false);
                    EndTaunt("flashlight done");
                }

                break;
        }
    }

    // Trip: an invisible wire laid ahead of where they're going. Once they walk into it they fall,
    // it stands over their face, laughs for them alone, and is gone as they get up.
    private void TauntTrip(PlayerControllerB p)
    {
        // InState here counts from StartTaunt, so the wire timeout covers all the time spent
        // waiting.
        if (phase == 0) // lay the wire ahead of where they're going
        {
            if (InState > C.WireTimeout.Value)
            {
                EndTaunt("target never walked into the wire");
                return;
            }

            // Lay the wire again when it no longer lies ahead of them, at most every 0.3 s while they move
            var toWire = wireSpot - p.transform.position;
            toWire.y = 0f;
            // The wire is laid again when there is none, when it lies more than 7 m away on the
            // flat, or when it sits more than about 73 degrees off their heading (a dot product
            // below 0.3). A wire straight to their side gives 0 and is replaced.
            var otherWay = !HasSpot(wireSpot) || toWire.magnitude > 7f ||
                           Vector3.Dot(targetVel.normalized, toWire.normalized) < 0.3f;
            // Re-laying needs them moving faster than 1.5 m/s, so a player standing still keeps
            // the old wire.
            if (targetVel.magnitude > 1.5f && otherWay && Time.time - wireSearchAt > 0.3f)
            {
                wireSearchAt = Time.time;
                wireSpot = FindWireSpot(p, targetVel, 2.5f, 6f, out wireDir);
            }

            var d = p.transform.position - wireSpot;
            d.y = 0f;
            // The 1.5 m height limit stops a wire on a floor above or below from tripping them.
            if (HasSpot(wireSpot) && d.magnitude < 0.7f &&
                Mathf.Abs(p.transform.position.y - wireSpot.y) < 1.5f) // walked into it: trip them
            {
                phase = 1;
                stateStart = Time.time;
                // The spot and the flattened direction of the fall are saved. The eye height,
                // clamped to 1 to 3 m above the feet, is used later to find their face on the
                // ground.
                killFeet = p.transform.position;
                killFwd = p.transform.forward;
                killFwd.y = 0f;
                killFwd.Normalize();
                killEyeH = Mathf.Clamp(Cam(p).y - p.transform.position.y, 1f, 3f);
                TripClientRpc((int)p.playerClientId, false, C.TripLieSeconds.Value);
                Log("TRIPPED " + Who(p) + " (taunt)");
            }

            // Returning here keeps phase 1 from advancing in the same tick as the trip.
            return;
        }

        // stateStart is not reset after this, so the 2.05 s laugh and the get-up time below are
        // also measured from the moment of the trip.
        if (phase == 1 && InState >= 0.5f) // they are down: stand over their face
        {
            phase = 2;
            SoloViewer.Value = (int)p.playerClientId;
            var eye = TTITrip.FaceDownEye(killFeet, killFwd, killEyeH); // just in front of their head while they're down
            // With modelScale 1.4 the clearance is 1.3 + 0.5 = 1.8 m; with 2.8 it is 3.1 m.
            var shell = 1.3f * modelScale / 1.4f + 0.5f; // clearance scaled with the model
            var at = Nav(eye + killFwd * shell, 1.5f);
            // The fallback is used when Nav pulls the point closer than shell - 0.5 to the eye, or
            // when geometry blocks the line from the eye. It moves 0.4 m nearer with a smaller
            // radius, and the result is not checked again.
            if (Vector3.Distance(at, eye) < shell - 0.5f ||
                Physics.Linecast(eye, at + Vector3.up * 0.5f, Mask, QueryTriggerInteraction.Ignore))
                at = Nav(eye + killFwd * (shell - 0.4f), 1f);
            agent.Warp(at);
            FaceFlat(eye);
            BoolClientRpc("stare", true);
            Log($"STANDS OVER {Who(p)} at {V(at)}, {Vector3.Distance(at, eye):0.0} m from their eyes (only they see it)");
        }

        if (phase == 2 && InState >= 2.05f) // laugh, for them alone
        {
            phase = 3;
            Laugh(false);
            // The laugh and its fear go only to the tripped player's client.
            OnlyForClientRpc((int)p.playerClientId, "laugh", C.FearOnStandOver.Value);
        }

        // It vanishes 0.24 s after their get-up time. SoloViewer is still set, so Vanish skips the
        // bystander check.
        if (phase == 3 && InState >=
            TTITrip.TauntGetUpAt(C.TripLieSeconds.Value) + 0.24000001f)
        {
            Vanish("gone while they looked down", false); // gone as they get up
            EndTaunt("trip done");
        }
    }

    // -------------------------------------------------------------------------
    // The friend taunt: it stands behind the target's friend, out of the friend's sight, and waits for the target
    // to notice. When the friend turns round and looks at it, it explodes like an egg: damage and knockback,
    // never fatal. Without a friend, the debug stand-in takes the friend's place.
    // -------------------------------------------------------------------------

    private Transform DummyTf => dummy != null ? dummy.transform : null;

    private bool FriendOk => friend != null ? !friend.isPlayerDead && friend.isInsideFactory : DummyTf != null;

    /// <summary>
    /// FPos, FFwd and FEye read DummyTf when there is no friend, so callers check FriendOk first.
    /// </summary>
    private Vector3 FPos => friend != null ? friend.transform.position : DummyTf.position;

    private Vector3 FFwd => friend != null ? friend.transform.forward : DummyTf.forward;

    private Vector3 FEye => friend != null ? Cam(friend) : DummyTf.position + Vector3.up * 2.2f;

    private string FName => friend != null ? Who(friend) : "the debug stand-in";

    private float FViewAngle(Vector3 at)
    {
        if (friend != null) return Vector3.Angle(friend.gameplayCamera.transform.forward, at - FEye);
        return Vector3.Angle(DummyTf.forward, Vector3.ProjectOnPlane(at - FEye, Vector3.up));
    }

    private bool FLooks(Vector3 at)
    {
        if (friend != null) return Looks(friend, at, 35f, 12f);
        return FViewAngle(at) < 35f && !Physics.Linecast(FEye, at, Mask, QueryTriggerInteraction.Ignore);
    }

    // Phases: 0 get behind the friend without being seen, 1 wait to be noticed, then the egg when the friend turns
    private void TauntFriend(PlayerControllerB p)
    {
        if (!FriendOk)
        {
            EndTaunt("friend gone");
            return;
        }

        if (PlayersNear(p.transform.position, 20f) > (friend != null ? 2 : 1))
        {
            if (phase > 0) Vanish("a third player came near", false);
            EndTaunt("too many players near");
            return;
        }

        // The spot 2 m behind the friend is recomputed each tick, so it follows the friend as they
        // move.
        var behind = FPos - FFwd * 2f;
        if (phase == 0)
        {
            if (InState > 12f)
            {
                EndTaunt("never found a moment to get behind the friend");
                return;
            }

            var at = Nav(behind, 1.2f);
            // If Nav snaps the point to within 1.2 m of the friend, it waits for a better tick.
            if (Vector3.Distance(at, FPos) < 1.2f) return;
            var body = at + Vector3.up * 0.6f;
            if (!Los(p, body, 25f)) return;
            if (ViewAngle(p, body) < 70f || FViewAngle(body) < 110f) return; // out of both their views
            // Any other inside player with a line of sight cancels this tick. Phase 0 retries
            // every tick until 12 s have passed.
            foreach (var other in InsidePlayers())
                if (other != p && other != friend && Los(other, body, 40f))
                    return;
            if (NonTargetCouldSee() != null) return;
            agent.Warp(at);
            FaceFlat(p.transform.position);
            agent.speed = 0f;
            BoolClientRpc("stare", true);
            phase = 1;
            stateStart = Time.time;
            Log("BEHIND " + FName + " at " + V(at) + ", waiting for " + Who(p) + " to notice");
            return;
        }

        agent.speed = 0f;
        FaceFlat(p.transform.position);
        // The target's fear fires once, the first time they look at it; the egg itself waits for
        // the friend.
        if (!feared && Looks(p, Chest, 40f, 30f))
        {
            feared = true;
            Log(Who(p) + " SEES it behind " + FName + ": fear now, the egg waits for the friend to turn");
            TargetFearClientRpc((int)p.playerClientId, C.FearOnBehindFriend.Value);
            if (dummy != null) // the stand-in turns round after a moment
            {
                dummyTurnAt = Time.time + 1.2f;
                dummyFrom = dummy.transform.rotation;
                var toUs = transform.position - dummy.transform.position;
                toUs.y = 0f;
                dummyTo = Quaternion.LookRotation(toUs);
            }
        }

        if (dummy != null && dummyTurnAt > 0f && Time.time >= dummyTurnAt)
            dummy.transform.rotation =
                Quaternion.Slerp(dummyFrom, dummyTo, Mathf.Clamp01((Time.time - dummyTurnAt) / 0.7f));

        // If the target has noticed it, the egg also needs InState over 0.6 s. InState was last
        // reset at placement, so this only blocks an egg in the first 0.6 s after the clown got
        // behind the friend.
        if (FLooks(Chest) && (!feared || InState > 0.6f))
        {
            var damage = Mathf.FloorToInt(R(rng, C.EggDamageMin.Value, C.EggDamageMax.Value + 0.99f));
            Log($"EGG: {FName} turned and looked; explodes for {damage} (never fatal)");
            EggClientRpc(transform.position + Vector3.up * 0.4f, damage, C.EggKnockback.Value);
            Vanish("exploded like an egg", false);
            EndTaunt("egg");
            return;
        }

        // The 25 s limit counts from when it got behind the friend.
        if (InState > 25f)
        {
            Vanish("friend never turned", false);
            EndTaunt("friend never turned");
        }
    }

    // Debug stand-in for the friend: a baked copy of the target's model placed 6 m in front of them, facing them,
    // so the friend taunt can be tried alone.
    private bool SpawnDummyFriend(PlayerControllerB p)
    {
        ClearDummy();
        var renderer = p.thisPlayerModel;
        if (renderer == null)
        {
            Log("DEBUG stand-in: no player mesh to copy");
            return false;
        }

        var back = p.transform.forward;
        back.y = 0f;
        back = back.normalized;
        var at = Nav(p.transform.position + back * 6f, 3f);
        var mesh = new Mesh();
        renderer.BakeMesh(mesh);
        dummy = new GameObject("PratfallDebugFriend");
        dummy.transform.position = at;
        dummy.transform.rotation = Quaternion.LookRotation(-back); // facing the target
        var body = new GameObject("Body");
        body.transform.SetParent(dummy.transform, false);
        body.transform.localPosition =
            p.transform.InverseTransformPoint(renderer.transform
                .position); // the model's offset from the player, re-based onto the stand-in
        body.transform.localRotation = Quaternion.Inverse(p.transform.rotation) * renderer.transform.rotation;
        var filter = body.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var meshRenderer = body.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterials = renderer.sharedMaterials;
        meshRenderer.shadowCastingMode = ShadowCastingMode.On;
        // Bounds are recalculated before they are read for the height log.
        mesh.RecalculateBounds();
        var bounds = meshRenderer.bounds;
        Log(
            $"DEBUG stand-in body: mesh frame offset {V(body.transform.localPosition)} turn {body.transform.localEulerAngles}, stands {bounds.size.y:0.00} m tall, feet {bounds.min.y - at.y:0.00} m from the floor");
        dummyTurnAt = -1f; // not turning yet
        Log($"DEBUG stand-in friend at {V(at)}, {Vector3.Distance(at, p.transform.position):0.0} m in front of {Who(p)}, facing them");
        return true;
    }

    private void ClearDummy()
    {
        if (dummy != null)
        {
            // The baked mesh is not part of the object, so it is freed on its own.
            Object.Destroy(dummy.GetComponentInChildren<MeshFilter>().sharedMesh);
            Object.Destroy(dummy);
            dummy = null;
        }

        dummyTurnAt = -1f;
    }

    // Closer: appear well behind them; each time they see it and look away it comes closer, the third time
    // right behind them; when they turn round into it, it laughs and is gone.
    private void TauntCloser(PlayerControllerB p)
    {
        // This taunt never walks; it moves only by warping.
        agent.speed = 0f;
        // Another player within 15 m ends the taunt; it vanishes only if it has already been
        // placed.
        if (!Alone(p, 15f))
        {
            if (phase > 0) Vanish("someone came near", false);
            EndTaunt("target no longer alone");
            return;
        }

        var eye = Chest;
        switch (phase)
        {
            case 0: // find a spot behind them
            {
                if (InState > 12f)
                {
                    EndTaunt("no spot behind the target");
                    break;
                }

                if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
                foreach (var s in allAINodes.OrderBy(_ => rng.Next()).Take(80))
                {
                    var c = s.transform.position;
                    var to = c - p.transform.position;
                    var d = to.magnitude;
                    // Nodes must be 10 to 16 m away. A dot product below -0.3 means more than
                    // about 107 degrees from their facing; a node straight behind gives -1 and
                    // passes.
                    if (d < 10f || d > 16f) continue;
                    if (Vector3.Dot(p.transform.forward,
                            to.normalized) > -0.3f) continue; // well behind them
                    if (!Los(p, c + Vector3.up * 0.6f, 20f))
                        continue; // in their line of sight once they turn
                    if (ViewAngle(p, c) < 100f) continue;
                    if (!HiddenFromAll(c, p)) continue; // covered from everyone else too
                    // SoloViewer is set before the warp, so only the target's client shows it from
                    // the moment it appears.
                    SoloViewer.Value = (int)p.playerClientId;
                    agent.Warp(c);
                    FaceFlat(p.transform.position);
                    BoolClientRpc("stare", true);
                    SoundAtClientRpc("giggle", c + Vector3.up * 0.8f, 0.5f);
                    phase = 1;
                    stateStart = Time.time;
                    Log($"CLOSER: placed {d:0} m behind {Who(p)}, giggles");
                    break;
                }

                break;
            }

            case 1: // behind them: until they look (~14s)
                FaceFlat(p.transform.position);
                if (Looks(p, eye, 35f, 30f))
                {
                    phase = 2;
                    // closerCount counts how often they have seen it; only the first sighting
                    // sends the small fear.
                    closerCount++;
                    seenAway = 0f;
                    Log($"CLOSER: seen ({closerCount})");
                    if (closerCount == 1)
                        TargetFearClientRpc((int)p.playerClientId, 0.3f); // a small scare the first time
                }
                else if (InState > 14f)
                {
                    Vanish("never looked back", false);
                    EndTaunt("never looked back");
                }

                break;

            case 2: // seen: once they look away, come back closer
            {
                FaceFlat(p.transform.position);
                // seenAway builds up by the AI interval while they are not looking and resets
                // whenever they look, so they must stay turned away for 0.6 s straight.
                if (Looks(p, eye, 35f, 30f)) seenAway = 0f; // staring: keep away
                else seenAway += AIIntervalTime;
                if (seenAway < 0.6f) break; // give them a moment to look away first
                var toP = p.transform.position - transform.position;
                var d = toP.magnitude;
                // After the third sighting it warps 1.6 m behind them, but only if that point is
                // more than 110 degrees off their view and more than 1 m away; otherwise it stays
                // in phase 2 and tries again.
                if (closerCount >= 3)
                {
                    // third time: right behind them
                    var before = Nav(p.transform.position - p.transform.forward * 1.6f, 1f);
                    if (ViewAngle(p, before + Vector3.up * 0.6f) > 110f && // actually facing away now
                        Vector3.Distance(before, p.transform.position) > 1f)
                    {
                        agent.Warp(before);
                        FaceFlat(p.transform.position);
                        phase = 3;
                        stateStart = Time.time;
                        SoundAtClientRpc("giggle", before + Vector3.up * 0.8f, 0.35f);
                        Log($"CLOSER: right behind {Who(p)} ({Vector3.Distance(before, p.transform.position):0.0} m)");
                    }

                    break;
                }

                // otherwise step 45% of the way in, if that spot stays out of their view
                var pullIn = d * 0.45f;
                var next =
                    Nav(
                        transform.position +
                        toP.normalized * Mathf.Max(pullIn, 0f),
                        1.5f);
                var moved = Vector3.Distance(next, p.transform.position);
                // The warp happens only if the new spot is over 2.5 m from them, in their line of
                // sight and more than 70 degrees off their view; otherwise it stays where it is.
                if (moved > 2.5f && Los(p, next + Vector3.up * 0.6f, 30f) && ViewAngle(p, next) > 70f)
                {
                    agent.Warp(next);
                    Log($"CLOSER: {moved:0.0} m now");
                }

                // In either case it returns to phase 1 with a fresh 14 s clock.
                phase = 1;
                stateStart = Time.time;
                break;
            }

            // InState was reset when it moved right behind them, so the 10 s limit counts from
            // then.
            case 3: // right behind them: wait for them to turn round
                FaceFlat(p.transform.position);
                if (Looks(p, eye, 35f, 30f))
                {
                    Log($"CLOSER: {Who(p)} turned round into it");
                    // This is the full balloon fear, more than the small first-sighting scare.
                    TargetFearClientRpc((int)p.playerClientId, C.FearOnBalloon.Value);
                    Laugh(true);
                    phase = 4;
                    stateStart = Time.time;
                }
                else if (InState > 10f)
                {
                    Vanish("never turned round", false);
                    EndTaunt("closer: never turned");
                }

                break;

            case 4:
                FaceFlat(p.transform.position);
                if (InState > 1.4f)
                {
                    // The laugh lasts 1.4 s; SoloViewer is still set, so it vanishes without the
                    // bystander check.
                    Vanish("closer every time: done", false);
                    EndTaunt("closer done");
                }

                break;
        }
    }

    // Balloon: appear behind them with a balloon, pop it behind their head, and wait for them to turn round.
    private void TauntBalloon(PlayerControllerB p)
    {
        agent.speed = 0f;

        if (phase == 0)
        {
            if (InState > 10f || !Alone(p, 15f))
            {
                EndTaunt("no moment for the balloon");
                return;
            }

            // All 12 tries run within one tick. Yaw offsets of 140 to 220 degrees from their
            // facing keep the spot within 40 degrees of straight behind them.
            for (var attempt = 0; attempt < 12; attempt++) // 4-6.5 m behind them
            {
                var angle = R(rng, 140f, 220f);
                var d = R(rng, 4f, 6.5f);
                var s = Nav(p.transform.position + Quaternion.Euler(0, angle, 0) * p.transform.forward * d, 1.2f);
                // Nav can pull the point toward them, so anything closer than 3 m is rejected.
                if (Vector3.Distance(s, p.transform.position) < 3f) continue;
                if (!Los(p, s + Vector3.up * 0.6f, 12f)) continue;
                if (ViewAngle(p, s + Vector3.up * 0.6f) < 100f) continue;
                if (!HiddenFromAll(s, p)) continue;
                SoloViewer.Value = (int)p.playerClientId;
                agent.Warp(s);
                FaceFlat(p.transform.position);
                BoolClientRpc("present", true);
                BalloonClientRpc(true);
                NeedleOut.Value = true;
                // The pop sound plays at a point behind their camera along their facing, not at
                // the clown.
                var needlePoint = Cam(p) - p.transform.forward * StabWindup; // just behind their head
                SoundAtClientRpc("pop", needlePoint, 1f);
                phase = 1;
                stateStart = Time.time;
                Log($"BALLOON: pop behind {Who(p)}'s head; it stands {Vector3.Distance(s, p.transform.position):0.0} m behind them");
                break;
            }

            // If all 12 tries fail, it stays in phase 0 and tries again next tick until 10 s have
            // passed.
            return;
        }

        FaceFlat(p.transform.position);
        if (phase == 1)
        {
            if (Looks(p, Chest, 40f, 12f))
            {
                phase = 2;
                stateStart = Time.time;
                Log($"BALLOON reveal: {Who(p)} turned round");
                TargetFearClientRpc((int)p.playerClientId, C.FearOnBalloon.Value);
            }
            else if (InState > 8f)
            {
                // The balloon is hidden before the vanish in both endings.
                BalloonClientRpc(false);
                Vanish("they never turned", false);
                EndTaunt("balloon ignored");
            }

            return;
        }

        // phase 2 reset stateStart, so the 2.5 s reveal counts from when they turned round.
        if (phase == 2 && InState > 2.5f)
        {
            BalloonClientRpc(false);
            Vanish("balloon done", false);
            EndTaunt("balloon done");
        }
    }
}
