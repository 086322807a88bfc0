/*
 * Drives a stalking creature's movement and taunts each AI tick from DoStalk. It takes over
 * entirely while cornered, moves itself unseen when it has no route to its target, and slips away
 * when another player sees it. When the target glimpses it, it holds a stare; when it is in the
 * target's view, it freezes. Otherwise it walks to a hidden node behind the target and sometimes
 * starts a taunt. Escape, StartCornered, EndCornered and DoStalk share hideSpot, escapeUntil,
 * frozenSince, staredUntil and lastFreeze, and a hideSpot with y below -9000 means no spot is set.
 * FindWireSpot chooses where a wire goes ahead of a player, and the Debug methods reset this state
 * before forcing a taunt, a kill or a new target.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using TrueTerrorInside.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace TrueTerrorInside
{
    public partial class PratfallAI : TTIMonsterAI
    {
        // A spot minD..maxD m ahead of the player to string the wire across: a doorway first, then the
        // corridor itself, each checked by WireSpotProblem and required to be reachable.
        private Vector3 FindWireSpot(PlayerControllerB p, Vector3 dir, float minD, float maxD, out Vector3 wdir)
        {
            dir.y = 0;
            // A direction with no horizontal part, such as (0, 3, 0), flattens to near zero and
            // falls back to the player's facing.
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : p.transform.forward;
            // The walking direction is the default wire direction; only a doorway spot replaces it
            // with the door's own axis.
            wdir = dir;
            Vector3 pp = p.transform.position;
            // why holds the latest rejection reason, and tried collects every reason for the
            // failure log.
            string why = "";
            var tried = new List<string>();
            // Doorways are tried first; the door list is refreshed every 10 s.
            if (doors == null || Time.time - doorsAt > 10f)
            { doors = UnityEngine.Object.FindObjectsOfType<DoorLock>(); doorsAt = Time.time; }
            foreach (var d in doors)
            {
                if (d == null) continue;
                // f is how far ahead along the walking direction the door lies. With minD 4 and
                // maxD 10, a door 11 m ahead passes the 2 m slack and one 13 m ahead does not.
                Vector3 fwd = d.transform.position - pp; fwd.y = 0;
                float f = Vector3.Dot(fwd, dir);
                if (f < minD || f > maxD + 2f) continue;
                // Doors more than 30° off the walking line, or more than 2 m above or below the
                // player, are skipped as not on the way.
                if (Vector3.Angle(fwd, dir) > 30f) continue;
                if (Mathf.Abs(d.transform.position.y - pp.y) > 2f) continue;
                // The door's axis closest to the walking direction, pointed the same way.
                Vector3 side = Mathf.Abs(Vector3.Dot(d.transform.forward, dir)) > Mathf.Abs(Vector3.Dot(d.transform.right, dir))
                    ? d.transform.forward : d.transform.right;
                // Flattening can shorten the axis, so it is flipped to point along the walk and
                // then normalized.
                side.y = 0; side = (Vector3.Dot(side, dir) < 0 ? -side : side).normalized;
                Vector3 raw = d.transform.position;
                // A ray cast down from 0.5 m above the door's position, up to 4 m, finds the floor
                // under it, so the navmesh snap starts from the floor rather than from the door's
                // pivot.
                if (Physics.Raycast(raw + Vector3.up * 0.5f, Vector3.down, out var fh, 4f, Mask, QueryTriggerInteraction.Ignore))
                    raw = fh.point;
                Vector3 sp = Nav(raw, 1.2f);
                // The third argument marks this spot as a doorway, as opposed to the corridor
                // spots below.
                why = WireSpotProblem(sp, side, true);
                if (why == "" && Reachable(sp))
                {
                    wdir = side;
                    Log($"WIRE spot: doorway at {V(sp)} ({f:0.0} m ahead)");
                    return sp;
                }
                why = $"door {V(sp)}: {why}";
                tried.Add(why);
            }
            // Corridor spots are sampled every 0.75 m, so minD 4 and maxD 10 try 4, 4.75, 5.5 and
            // so on up to about 10.
            for (float d = minD; d <= maxD; d += 0.75f)
            {
                Vector3 sp = Nav(pp + dir * d, 1f);
                Vector3 w = sp - pp; w.y = 0;
                // A snap that lands more than half a metre short of minD ahead, or more than 1.5 m
                // above or below the player, has slid off the walking line or onto another floor,
                // so it is rejected.
                if (Vector3.Dot(w, dir) < minD - 0.5f || Mathf.Abs(sp.y - pp.y) > 1.5f)
                {
                    why = $"{d:0.0} m: snapped off the path";
                    tried.Add(why);
                    continue;
                }
                // In a corridor wdir stays the walking direction.
                why = WireSpotProblem(sp, dir, false);
                if (why == "" && Reachable(sp))
                {
                    Log($"WIRE spot: corridor at {V(sp)} ({d:0.0} m ahead)");
                    return sp;
                }
                why = $"{d:0.0} m: {(why == "" ? "unreachable" : why)}";
                tried.Add(why);
            }
            // The failure log is written at most once every 3 s, however often this is called.
            if (Time.time - wireFailLogAt > 3f)
            {
                wireFailLogAt = Time.time;
                Log($"WIRE no good spot {minD:0}-{maxD:0} m ahead of {Who(p)} ({doors.Length} doors in level; tried: {string.Join("; ", tried)})");
            }
            // Callers compare the result with NoSpot to learn that nothing qualified.
            return NoSpot;
        }

        // Is a path to a point worth using without walking past the target to get there: no point along
        // it passes within a few metres of the target, and (unless escaping) none of it is in the
        // target's clear view.
        private bool SneakyPath(Vector3 to, PlayerControllerB p, float minGap = 6f, bool escape = false)
        {
            var path = new NavMeshPath();
            // Partial or invalid paths count as not sneaky, as does an agent that is disabled or
            // off the navmesh.
            if (!agent.enabled || !agent.isOnNavMesh || !agent.CalculatePath(to, path) || path.status != NavMeshPathStatus.PathComplete)
                return false;
            var corners = path.corners;
            Vector3 tp = p.transform.position, me = transform.position;
            // The gap is capped just under the current distance, so a creature already close is
            // not rejected at once. With the target 4 m away, minGap 6 becomes 3.7.
            minGap = Mathf.Min(minGap, Vector3.Distance(me, tp) - 0.3f);
            for (int i = 1; i < corners.Length; i++)
            {
                float len = Vector3.Distance(corners[i - 1], corners[i]);
                // Each leg is sampled at most 2 m apart: a 5 m leg gives 3 steps of about 1.67 m.
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 2f));
                for (int st = 1; st <= steps; st++)
                {
                    // st starts at 1 because each leg's start point is the previous leg's last
                    // sample.
                    Vector3 pt = Vector3.Lerp(corners[i - 1], corners[i], (float)st / steps);
                    if (Vector3.Distance(pt, tp) < minGap) return false;
                    // Points within 3 m of the creature skip the sight test. A point fails when it
                    // lies inside 80° of the target's view and has line of sight, tested 0.6 m
                    // above the floor.
                    if (!escape && Vector3.Distance(pt, me) >= 3f &&
                        ViewAngle(p, pt + Vector3.up * 0.6f) < 80f && Los(p, pt + Vector3.up * 0.6f, 35f)) return false;
                }
            }
            return true;
        }

        // Somewhere near the target that is unseen by everyone right now.
        private Vector3? HiddenNode(Vector3 near, float minD, float maxD, bool behindTarget,
            PlayerControllerB except = null, bool escape = false, bool walk = true)
        {
            // Nodes are loaded lazily the first time they are needed.
            if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
            var cands = new List<(float Score, Vector3 Pos)>();
            Vector3 fwd = T != null ? T.transform.forward : Vector3.forward;
            foreach (var go in allAINodes)
            {
                if (go == null) continue;
                Vector3 np = go.transform.position;
                float d = Vector3.Distance(np, near);
                if (d < minD || d > maxD) continue;
                if (!TTIPresence.InsidePos(np)) continue;
                // The score is random in 0 to 1, less 0.02 per metre off the middle of the range.
                // With 7 to 22 m the middle is 14.5, so a node 20 m away loses 0.11.
                float s = R(rng, 0f, 1f) - Mathf.Abs(d - (minD + maxD) * 0.5f) * 0.02f;
                // A node straight in front of the target loses 0.6 and one straight behind it
                // gains 0.6, so behind spots usually win.
                if (behindTarget && T != null) s -= Vector3.Dot(fwd, (np - T.transform.position).normalized) * 0.6f;
                cands.Add((s, np));
            }
            cands.Sort((a, b) => b.Score.CompareTo(a.Score));
            // Only the 30 best-scored nodes are tested, because each test can trace sight lines
            // and compute a path.
            int tested = 0; var last = T;
            foreach (var c in cands)
            {
                if (++tested > 30) break;
                if (!HiddenFromAll(c.Pos, except)) continue;
                // For a live target, the node must also connect to the target.
                if (last != null && !last.isPlayerDead && !Connected(c.Pos, last)) continue;
                // With walk set, a live target needs a sneaky path and a dead one only a reachable
                // node. With walk off there is no path test, which FixStranded uses when the
                // creature is about to warp there.
                if (walk && (last != null && !last.isPlayerDead ? !SneakyPath(c.Pos, last, 6f, escape) : !Reachable(c.Pos))) continue;
                return c.Pos;
            }
            // null means no candidate passed within the first 30 tried.
            return null;
        }

        private void Escape(PlayerControllerB p, string why)
        {
            // escape true lets the path pass through the target's view but still keeps its
            // distance from the target.
            var node = HiddenNode(p.transform.position, 14f, 32f, false, null, true);
            // With nowhere hidden, it goes straight away from the target.
            Vector3 dir = transform.position - p.transform.position; dir.y = 0;
            // When it stands almost on the target, it flees opposite the way the target faces.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : -p.transform.forward;
            // Nowhere hidden: it goes cornered if it is stalking and off cooldown.
            if (node == null && Time.time >= corneredCooldownUntil && currentBehaviourStateIndex == (int)State.Stalk
                && StartCornered(p, why)) return;
            // Without a hidden node, it heads for a navmesh point 15 m straight away.
            hideSpot = node ?? Nav(transform.position + dir * 15f, 5f);
            // For 9 s DoStalk only runs to hideSpot. The hide-spot recheck waits 14 to 24 s, and
            // the stare and freeze are cleared. Setting lastFreeze blocks a new freeze for 8 s.
            escapeUntil = Time.time + 9f;
            nextHideCheck = Time.time + R(rng, 14f, 24f);
            frozenSince = -1f;
            staredUntil = 0f;
            lastFreeze = Time.time;
            Log($"ESCAPES ({why}) to {V(hideSpot)}, {Vector3.Distance(hideSpot, p.transform.position):0} m from {Who(p)}" +
                (node == null ? " (no hidden spot: straight away)" : ""));
        }

        // Nowhere hidden: it bolts to a reachable spot far away (the farthest of 18-70 m that can be
        // reached) with the frill up, and kills on touch.
        private bool StartCornered(PlayerControllerB p, string why)
        {
            // Calling this again while cornered changes nothing and reports success.
            if (cornered) return true;
            if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
            var cands = new List<(float Score, Vector3 Pos)>();
            foreach (var go in allAINodes)
            {
                if (go == null) continue;
                Vector3 np = go.transform.position;
                if (!TTIPresence.InsidePos(np)) continue;
                float d = Vector3.Distance(np, p.transform.position);
                if (d < 18f || d > 70f) continue;
                // The score is the distance itself, so after sorting the farthest nodes from 18 to
                // 70 m are tried first.
                cands.Add((d, np));
            }
            cands.Sort((a, b) => b.Score.CompareTo(a.Score));
            Vector3? dest = null;
            int tested = 0;
            foreach (var c in cands)
            {
                // At most 12 candidates are checked for reachability.
                if (++tested > 12) break;
                if (Reachable(c.Pos)) { dest = c.Pos; break; }
            }
            // false tells Escape to fall back to a normal escape.
            if (dest == null) return false;

            cornered = true;
            corneredUntil = Time.time + 8f;
            // -1 means the unseen timer is not running.
            corneredUnseenSince = -1;
            hideSpot = dest.Value;
            escapeUntil = 0;
            frozenSince = -1f;
            staredUntil = 0f;
            FrillClientRpc(true, 0f);
            BoolClientRpc("stare", false);
            BoolClientRpc("rush", true);
            // A high acceleration and turn rate with no braking make it bolt and turn sharply.
            agent.acceleration = 200f;
            agent.angularSpeed = 1200f;
            agent.autoBraking = false;
            openDoorSpeedMultiplier = 8f;     // opens doors quickly on the way
            Log($"CORNERED ({why}; no hidden spot): frill up, bolts to {V(hideSpot)} ({Vector3.Distance(hideSpot, transform.position):0} m), kills on touch");
            return true;
        }

        private void DoCornered()
        {
            // It runs at three-quarters of the rush speed.
            agent.speed = C.RushSpeed.Value * 0.75f;
            movingTowardsTargetPlayer = false;
            SetDestinationToPosition(hideSpot);
            // Anyone inside with a line of sight to it counts as seeing it.
            bool seen = false;
            // It counts as seen if any inside player has line of sight to its chest.
            foreach (var w in InsidePlayers()) if (Los(w, Chest, 40f)) { seen = true; break; }
            if (seen) corneredUnseenSince = -1;
            else if (corneredUnseenSince < 0) corneredUnseenSince = Time.time;
            if (Time.time >= corneredUntil) { EndCornered("8 s up", false); return; }
            // It ends after 1 s continuously unseen. Seen until t=5, it ends at the first tick
            // after t=6, and in any case once the 8 s are up.
            if (corneredUnseenSince >= 0 && Time.time - corneredUnseenSince > 1f) EndCornered("out of everyone's sight", false);
        }

        private void EndCornered(string why, bool keepFrill)
        {
            // The guard keeps a second call from restarting the cooldown or logging twice.
            if (!cornered) return;
            cornered = false;
            // Escape cannot corner it again for 10 s.
            corneredCooldownUntil = Time.time + 10f;
            // The frill stays up only when asked to.
            if (!keepFrill) FrillClientRpc(false, 0f);
            EndRush();
            // The sentinel height and nextHideCheck set to now make DoStalk choose a fresh hide
            // spot on its next tick.
            hideSpot = NoSpot;
            nextHideCheck = Time.time;
            lastFreeze = Time.time;
            // staredUntil at now blocks a new stare for 4 s, because a stare needs staredUntil
            // earlier than now minus 4. Likewise, lastFreeze at now blocks a freeze for 8 s.
            staredUntil = Time.time;
            Log($"CORNERED over ({why})");
        }

        // Touching it while it is cornered is a kill, at most once per player every 3 s.
        private void CorneredKill(PlayerControllerB p, string how)
        {
            if (!cornered || p == null || p.isPlayerDead || Spared(p)) return;
            // The same player is ignored for 3 s after a kill, while a different player is handled
            // at once.
            if (corneredKilled == p && Time.time - corneredKilledAt < 3f) return;
            corneredKilled = p; corneredKilledAt = Time.time;
            Log($"KILL {Who(p)}: touched it while it was cornered ({how})");
            KillPlayerClientRpc((int)p.playerClientId, true, (int)CauseOfDeath.Stabbing, 0, transform.forward * 6f + Vector3.up * 2f);
            SfxClientRpc("kill");
            GrinClientRpc((int)p.playerClientId, p.transform.forward);
            FearClientRpc(C.FearOnKill.Value, 30f, true);
        }

        // The target stands on walkable floor it has no complete route to. After 4 s, and only while
        // nobody can see it, it vanishes and reappears at a hidden node near the target.
        private bool FixStranded(PlayerControllerB p)
        {
            // The test runs at most once a second. In between, the call reports whether a stranded
            // timer is running.
            if (Time.time < strandedCheckAt) return strandedSince >= 0;
            strandedCheckAt = Time.time + 1f;
            Vector3 there = Nav(p.transform.position, 3f);
            // If the target is not within 3.5 m of the navmesh, it is not standing on walkable
            // floor and is not treated as stranded.
            bool walkable = Vector3.Distance(there, p.transform.position) < 3.5f;
            if (!walkable || Reachable(there)) { strandedSince = -1f; return false; }
            if (strandedSince < 0)
            { strandedSince = Time.time; Log($"STRANDED? no complete route from {V(transform.position)} to {Who(p)} at {V(p.transform.position)}"); return true; }
            if (Time.time - strandedSince < 4f) return true;
            // It waits while any non-target could see it or the target has line of sight.
            if (NonTargetCouldSee() != null || Los(p, Chest, 40f)) return true;
            // Walk is off because no path exists from here, but HiddenNode still requires the node
            // to connect to the target.
            var spot = HiddenNode(p.transform.position, 12f, 28f, true, null, false, false);
            if (spot == null) return true;
            // Vanished is set for 0.6 s around the warp.
            Vanished.Value = true; vanishUntil = Time.time + 0.6f;
            agent.Warp(spot.Value);
            hideSpot = spot.Value;
            nextHideCheck = Time.time + R(rng, 14f, 24f);
            strandedSince = -1f;
            Log($"STRANDED: moved unseen to {V(spot.Value)}, which has a route to {Who(p)}");
            // After the warp, the stranded state is cleared and false is returned.
            return false;
        }

        private void DoStalk()
        {
            var p = T;
            // Being cornered replaces every other stalking step.
            if (cornered) { DoCornered(); return; }
            BoolLocalSafe("stare", Time.time < staredUntil);
            if (p == null) { Roam(C.WalkSpeed.Value, true); return; }
            FixStranded(p);
            var sees = NonTargetSeeing();
            // Being seen by a non-target triggers an escape at most once every 2 s.
            if (sees != null && Time.time - lastSlip > 2f) { lastSlip = Time.time; Log($"SEEN by non-target {Who(sees)}"); Escape(p, "seen by another player"); }
            if (Time.time < escapeUntil)
            {
                // While escaping, it runs at 1.1 times the run speed and stops escaping within 1.5
                // m of the spot.
                agent.speed = C.RunSpeed.Value * 1.1f; SetDestinationToPosition(hideSpot);
                if (Vector3.Distance(transform.position, hideSpot) < 1.5f) { escapeUntil = 0; Log("hidden again"); }
                return;
            }
            // A glimpse starts a stare only when the last stare ended more than 4 s ago. The stare
            // lasts a random time between ClapClipSeconds and 2.6 s.
            if (Looks(p, Chest, 40f, 35f) && staredUntil < Time.time - 4f)
            {
                staredUntil = Time.time + R(rng, ClapClipSeconds, 2.6f);
                Log($"GLIMPSED by the target {Who(p)}: stares, then slips away");
            }
            if (Time.time < staredUntil)
            {
                // Hold the stare, then slip away as it ends.
                agent.speed = 0; FaceFlat(p.transform.position);
                // It escapes on the last tick before the stare would end. With AIIntervalTime 0.2
                // and staredUntil 10.0, a tick at 9.85 reaches 10.05, so it escapes then.
                if (Time.time + AIIntervalTime >= staredUntil) Escape(p, "stared long enough");
                return;
            }
            // It counts as in view within 30 m, within 75° of the target's view, and with line of
            // sight.
            var t = Vector3.Distance(p.transform.position, transform.position) < 30f && ViewAngle(p, Chest) < 75f && Los(p, Chest, 30f);
            // A freeze needs it to be moving, not frozen already, and 8 s since the last freeze or
            // escape.
            if (t && agent.velocity.sqrMagnitude > 0.1f && frozenSince < 0 && Time.time - lastFreeze > 8f)
            { frozenSince = Time.time; lastFreeze = Time.time; Log("FREEZES: in the target's view"); }
            if (frozenSince >= 0)
            {
                // Leaving the view cancels the freeze. Staying in view for ClapClipSeconds ends it
                // in an escape.
                if (!t) frozenSince = -1;
                else if (Time.time - frozenSince >= ClapClipSeconds) { Escape(p, "froze in view"); return; }
                else { agent.speed = 0; FaceFlat(p.transform.position); return; }
            }
            // Pick a new hiding spot when there is none, the check time is up, the target is too far
            // from or too near the current one, or the target can see it.
            float dh = hideSpot.y > -9000 ? Vector3.Distance(hideSpot, p.transform.position) : 0;
            if (hideSpot.y < -9000 || Time.time >= nextHideCheck || dh > 26f || dh < 5f
                || Los(p, hideSpot + Vector3.up * 0.7f, 35f))
            {
                nextHideCheck = Time.time + R(rng, 14f, 24f);
                var good = HiddenNode(p.transform.position, 7f, 22f, true, null, false, true);
                // When no node is found, the old spot is kept, and it escapes only when there was
                // no spot at all.
                if (good != null) { if (hideSpot.y < -9000 || Vector3.Distance(good.Value, hideSpot) > 2f) Log($"HIDE spot {V(good.Value)} ({Vector3.Distance(good.Value, p.transform.position):0} m from the target)"); hideSpot = good.Value; }
                else if (hideSpot.y < -9000) { Escape(p, "no quiet hiding spot near"); return; }
            }
            StopRoam();
            float dist = Vector3.Distance(transform.position, hideSpot);
            // It runs only when the spot is over 12 m away and the target over 15 m away;
            // otherwise it walks.
            agent.speed = dist > 12 && Vector3.Distance(transform.position, p.transform.position) > 15
                ? C.RunSpeed.Value : C.WalkSpeed.Value;
            SetDestinationToPosition(hideSpot);
            // Within 1.5 m of the spot, it stops and faces the target.
            if (dist < 1.5f) { agent.speed = 0; FaceFlat(p.transform.position); }

            var held = p.currentlyHeldObjectServer;
            if (held != lastHeldByTarget)
            {
                // A new scrap item in the target's hand gives Applause a 50% chance. That chance
                // applies only from half the minimum gap before the next scheduled taunt: with a
                // gap of 30 and nextTauntAt 100, from t=85.
                if (held != null && held.itemProperties != null && held.itemProperties.isScrap && TauntAllowed(TauntKind.Applause)
                    && rng.NextDouble() < 0.5 && Time.time >= nextTauntAt - C.TauntMinGap.Value * 0.5f)
                { Log($"{Who(p)} picked up {held.itemProperties.itemName}"); StartTaunt(TauntKind.Applause, "scrap pickup"); }
                // The held item is stored even when no taunt starts, so the same item never
                // triggers twice.
                lastHeldByTarget = held;
            }
            if (Time.time >= nextTauntAt && currentBehaviourStateIndex == (int)State.Stalk) TryRandomTaunt();
        }

        /// <summary>
        /// The config is a comma-separated list read without regard to case or spaces, so "Laugh,
        /// horn" enables Laugh and Horn.
        /// </summary>
        private bool TauntAllowed(TauntKind k)
            => C.Taunts.Value.ToLowerInvariant().Split(',').Select(x => x.Trim()).Contains(k.ToString().ToLowerInvariant());
        /// <summary>
        /// scale stretches or shortens the random gap drawn between the configured minimum and
        /// maximum.
        /// </summary>
        private void ScheduleTaunt(float scale = 1f) => nextTauntAt = Time.time + R(rng, C.TauntMinGap.Value, C.TauntMaxGap.Value) * scale;

        private void TryRandomTaunt()
        {
            // Allowed taunts are shuffled so each try picks in a fresh random order.
            var cands = AllTaunts.Where(TauntAllowed).OrderBy(_ => rng.Next()).ToList();
            foreach (var k in cands)
            {
                if (k == TauntKind.Applause) continue;   // needs the target to pick up scrap
                if (CanTaunt(k, out _)) { StartTaunt(k, "random"); return; }
            }
            // A failed round tries again in 5 s instead of waiting a full taunt gap.
            nextTauntAt = Time.time + 5f; // nothing qualified right now
        }

        // Debug (Pratfall debug, F7): ends whatever it is doing, picks a target if there is none, and
        // starts the next taunt in the list that the target qualifies for right now. Each skipped one
        // is shown in the HUD with the reason.
        public void DebugNextTaunt()
        {
            if (T == null && PickTarget() == null)
            {
                Log("DEBUG F7: nobody inside to target");
                return;
            }
            if (currentBehaviourStateIndex != (int)State.Stalk)
            {
                Log($"DEBUG F7: busy ({StateName(currentBehaviourStateIndex)}), ending it");
                EndAll("debug F7"); Enter(State.Stalk, "debug F7");
            }
            // The loop runs at most one full cycle starting after the last index used. The index
            // is kept between calls, so each press moves on through the list.
            for (int i = 0; i < AllTaunts.Length; i++)
            {
                debugTauntIndex = (debugTauntIndex + 1) % AllTaunts.Length;
                var k = AllTaunts[debugTauntIndex];
                if (CanTaunt(k, out string why))
                {
                    Log($"DEBUG F7: taunt {k}");
                    StartTaunt(k, "debug F7");
                    return;
                }
                Log($"DEBUG F7: {k} skipped ({why})");
                HUDManager.Instance?.DisplayTip("Pratfall debug", $"{k} skipped: {why}");
            }
        }

        // Debug (keyboard): run one taunt right now on the current target, picking one if there is
        // none. Ends whatever it is doing, caps the meter, spawns a stand-in friend for the Friend taunt
        // when needed, and shows the reason in the HUD when the target does not qualify.
        public void DebugTaunt(TauntKind k)
        {
            if (T == null && PickTarget() == null)
            {
                Log($"DEBUG {k}: nobody inside to target");
                HUDManager.Instance?.DisplayTip("Pratfall debug", "Nobody inside to target.");
                return;
            }
            if (currentBehaviourStateIndex != (int)State.Stalk)
            {
                Log($"DEBUG {k}: busy ({StateName(currentBehaviourStateIndex)}), ending it");
                EndAll("debug key"); Enter(State.Stalk, "debug key");
            }
            meter = Mathf.Min(meter, 0.5f);
            twitched = false;
            if (k == TauntKind.Friend && T != null && FindFriend(T) == null) SpawnDummyFriend(T);
            if (!CanTaunt(k, out string why))
            {
                Log($"DEBUG {k}: cannot run ({why})");
                HUDManager.Instance?.DisplayTip("Pratfall debug", $"{k}: {why}");
                return;
            }
            Log($"DEBUG key: taunt {k}");
            StartTaunt(k, "debug key");
        }

        // Debug (keyboard): end whatever it is doing and start a kill now: a trip, or a rush when rush
        // is set.
        public void DebugKillNow(bool rush, bool interrupt = false)
        {
            if (T == null && PickTarget() == null)
            {
                Log("DEBUG F10: nobody inside to target");
                return;
            }
            tripKill = !rush;
            // Interrupt applies only to a trip kill.
            debugInterrupt = interrupt && !rush;
            EndAll("debug F10"); Enter(State.Stalk, "debug F10");
            // The meter is set to full before StartKill.
            meter = 1f;
            Log("DEBUG F10: kill now (" + (tripKill ? "trip" : "rush") + ")");
            StartKill("debug F10");
        }

        // Debug Alt+8: hand it the next affected player inside, in list order. With nobody inside the
        // HUD says so.
        public void DebugSwitchTarget()
        {
            var inside = InsidePlayers().Where(x => Affects(x)).ToList();
            if (inside.Count == 0)
            {
                Log("DEBUG Alt+8: nobody inside to target");
                HUDManager.Instance?.DisplayTip("Pratfall debug", "Nobody inside to target.");
                return;
            }
            // A target missing from the list gives -1, so the first inside player is chosen. From
            // the last player, it wraps to the first.
            var cur = T != null ? inside.IndexOf(T) : -1;
            var nx = inside[(cur + 1) % inside.Count];
            EndAll("debug Alt+8");
            Enter(State.Stalk, "debug Alt+8");
            // The per-target state is reset so the new target starts fresh.
            meter = 0;
            twitched = false;
            killMisses = 0;
            lastTargetPos = nx.transform.position;
            lastHeldByTarget = nx.currentlyHeldObjectServer;   // scrap already carried is no surprise
            SetTarget(nx, $"DEBUG Alt+8 ({inside.Count} inside)");
            HUDManager.Instance?.DisplayTip("Pratfall debug", $"Target: {nx.playerUsername}");
        }

        private bool CanTaunt(TauntKind k, out string why)
        {
            why = "";
            var p = T;
            if (p == null) { why = "no target"; return false; }
            switch (k)
            {
                case TauntKind.Trip:
                    if (TTITrip.IsDown(p)) { why = "already down"; return false; }
                    return true;
                case TauntKind.Friend:
                    // The found teammate is stored in friend as a side effect of the check.
                    friend = FindFriend(p);
                    if (friend == null && dummy == null)
                    {
                        why = "needs one teammate 3-15 m from the target and nobody else within 20 m";
                        return false;
                    }
                    return true;
                case TauntKind.Footsteps:
                case TauntKind.Laugh:
                    return true;
                case TauntKind.Applause:
                    return true;
                case TauntKind.Closer:
                case TauntKind.Balloon:
                    if (!Alone(p, 15f)) { why = "target not alone (15 m)"; return false; }
                    return true;
                case TauntKind.Flashlight:
                    if (!Alone(p, 20f)) { why = "target not alone (20 m)"; return false; }
                    if (LitLight(p) == null) { why = "target has no light on"; return false; }
                    return true;
                case TauntKind.Horn:
                    if (held != null) return true;     // already carrying one
                    // A horn that is found is kept in the horn field.
                    horn = FindHorn();
                    if (horn == null) { why = "no Clown horn lying inside within range"; return false; }
                    return true;
            }
            // A kind that no case handles fails with an empty reason.
            return false;
        }

        // Another inside player 3-15 m from the target, provided no more than two players are within
        // 20 m of the target.
        private PlayerControllerB FindFriend(PlayerControllerB p)
        {
            // It gives up when more than two players, the target included, are nearby.
            if (PlayersNear(p.transform.position, 20f) > 2) return null;   // target not alone
            foreach (var c in InsidePlayers())
            {
                if (c == p) continue;
                float d = Vector3.Distance(c.transform.position, p.transform.position);
                // The first match in InsidePlayers order is returned, not the nearest.
                if (d >= 3f && d <= 15f) return c;
            }
            return null;
        }

        // The target's lit flashlight: held, or pocketed and switched on.
        private static GrabbableObject LitLight(PlayerControllerB p)
        {
            // A held flashlight that is on is checked before a pocketed one.
            if (p.currentlyHeldObjectServer is FlashlightItem h && h.isBeingUsed) return h;
            if (p.pocketedFlashlight is FlashlightItem po && po.isBeingUsed) return po;
            return null;
        }
    }
}
