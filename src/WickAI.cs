/*
 * Drives a creature whose owner-side state machine (Creeping, Stalking, Hunting, Searching, Wrap)
 * picks targets from players holding lit flashlights whose item names appear in the configured
 * list. ClientRpcs carry the take-off, landing, wrap, crunch and kill effects to every client.
 * Update runs on every client and places the model: while creeping or stalking with ceiling crawl
 * on, CrawlUpdate moves a surface point (sP, sN, sF) across floors, walls and ceilings, lays a
 * trail of spine points, and BodyPose sets the model along that trail; otherwise the model eases
 * toward a hover or wrap offset. LateUpdate then bends three spine bones and the head along the
 * same trail, so it depends on what Update left in rP, rQ and the trail. visOffset and visRot are
 * shared by the crawl and flight code, so a switch between them starts from the pose already
 * drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TrueTerrorInside.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace TrueTerrorInside;

public class WickAI : TTIMonsterAI
{
    /// <summary>
    /// The values are cast to and from currentBehaviourStateIndex throughout, so their order is the
    /// index synced between players.
    /// </summary>
    public enum State
    {
        Creeping,
        Hunting,
        Searching,
        Wrap,
        Stalking
    }

    /// <summary>
    /// Which kind of face the crawl is on or heading for; Classify maps a normal to one of these by
    /// its y component.
    /// </summary>
    private enum Surf
    {
        Floor,
        Wall,
        Ceiling
    }

    private WickConfig C => Plugin.Cfg.Wick;
    protected override CreatureConfig Cfg => C;
    protected override string LogTag => "Wick";

    /// <summary>
    /// Crawl steps play only in Creeping and Stalking; the flying and wrap states return null.
    /// </summary>
    protected override string? StepSlot(float speed) =>
        currentBehaviourStateIndex is (int)State.Creeping or (int)State.Stalking ? "crawl" : null;

    protected override float StrideLength(float speed) => 2.8f;
    protected override float StepVolume(float speed) => 0.45f;

    /// <summary>
    /// Only the server sets the starting state, after base setup has run.
    /// </summary>
    public override void Start()
    {
        base.Start();
        if (!IsServer) return;
        SwitchToBehaviourStateOnLocalClient((int)State.Creeping);
        Log($"Ready: creeping. Lights that count: {C.LightItems.Value} (pocketed: {C.CountPocketedLights.Value})");
    }

    /// <summary>
    /// Debug status text; counting LitLights here enumerates the whole sequence, so it also
    /// refreshes the flashlight cache when that is due.
    /// </summary>
    protected override string HeartbeatExtra()
    {
        var best = LitLights().Count();
        return $"surface={surf}{(surf == Surf.Wall ? wallSide < 0 ? "(left)" : "(right)" : "")} want={want} high={onCeiling} " +
               $"lag={CrawlLag:0.0}m crawlV={crawlSpeed:0.0} litLights={best} sinceLit={Time.time - lastLitTime:0}s " +
               $"modelY={visOffset.y:0.0} hitboxY={(hitboxTf != null ? hitboxTf.position.y - transform.position.y : 0f):0.0}";
    }

    /// <summary>
    /// Cached scene flashlights, refreshed at most every 2 s by LitLights.
    /// </summary>
    private FlashlightItem[] lights = Array.Empty<FlashlightItem>();
    private float lightsRefresh;
    private float takeOffUntil;
    private float searchUntil;
    /// <summary>
    /// Last moment a lit target was seen; DoSearching compares it with CalmSeconds before landing.
    /// </summary>
    private float lastLitTime;

    /// <summary>
    /// Set 6 s ahead when hit; until then Stalking and Hunting keep a target even when its light is
    /// off.
    /// </summary>
    private float aggroUntil;
    private Vector3 lastSeenPos;
    /// <summary>
    /// Lower-cased, trimmed item names from LightItems, built on the first LitLights call and then
    /// kept.
    /// </summary>
    private HashSet<string>? lightNames;

    /// <summary>
    /// Lazily yields (flashlight, holder) for every switched-on flashlight held by a living,
    /// controlled player inside the building who is not spared, skipping pocketed ones unless
    /// configured, and keeping only names in the list. Example: LightItems " A, b ,," gives the set
    /// {"a","b"}, so an item named "B" counts and one named "c" does not.
    /// </summary>
    private IEnumerable<(FlashlightItem flashlight, PlayerControllerB player)> LitLights()
    {
        // A light spawned or picked up just after a refresh can take up to 2 s to be noticed.
        if (Time.time >= lightsRefresh) { lightsRefresh = Time.time + 2f; lights = FindObjectsOfType<FlashlightItem>(); }
        if (lightNames == null)
        {
            lightNames = new HashSet<string>(C.LightItems.Value.Split(',').Select(x => x.Trim().ToLowerInvariant())
                .Where(x => x.Length > 0));
        }
        foreach (var fl in lights)
        {
            if (fl == null || !fl.isBeingUsed) continue;
            var player = fl.playerHeldBy;
            if (player == null || player.isPlayerDead || !player.isPlayerControlled || !player.isInsideFactory) continue;
            if (Spared(player)) continue;
            if (fl.isPocketed && !C.CountPocketedLights.Value) continue;
            // An item with no properties gets the empty name, which never matches because empty
            // entries are dropped from the set.
            var name = fl.itemProperties != null ? fl.itemProperties.itemName.ToLowerInvariant() : "";
            if (!lightNames.Contains(name)) continue;
            yield return (fl, player);
        }
    }

    /// <summary>True if that player has a counted light switched on right now.</summary>
    private bool HolderLit(PlayerControllerB p)
    {
        // Walks the same filtered sequence, so a holder counts only under every LitLights rule.
        foreach (var (_, holder) in LitLights()) if (holder == p) return true;
        return false;
    }

    /// <summary>Where the Wick's eyes are: 1.1 m up the model, or above the root when there is no model.</summary>
    private Vector3 BodyPos() => modelTf != null
        ? modelTf.TransformPoint(new Vector3(0f, 1.1f, 0f))
        : transform.position + Vector3.up * 1.1f * modelScale;

    /// <summary>
    /// True when nothing in the room/collider mask lies between the eye point and the player's
    /// camera; trigger colliders are ignored.
    /// </summary>
    private bool Visible(PlayerControllerB p)
    {
        var from = BodyPos();
        var to = p.gameplayCamera.transform.position;
        return !Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Returns the nearest lit holder within TriggerRange that is in sight, and fills why with a
    /// log text. With requirePointing, a holder beyond CloseTriggerRange only counts if the beam
    /// points within BeamAngle of the eye point; for example, with BeamAngle 20 a beam 30° off is
    /// skipped unless the holder is close.
    /// </summary>
    private PlayerControllerB? FindTrigger(bool requirePointing, out string why)
    {
        why = "";
        PlayerControllerB? best = null;
        var bestD = float.MaxValue;
        var at = BodyPos();
        foreach (var (fl, holder) in LitLights())
        {
            // Distance is measured from the holder's feet to the eye point, not from the
            // creature's root.
            var d = Vector3.Distance(holder.transform.position, at);
            // Farther candidates are skipped early; on an exact tie the first light found stays.
            if (d > C.TriggerRange.Value || d >= bestD) continue;
            var close = d <= C.CloseTriggerRange.Value;
            // A pocketed light, or one without a bulb, is aimed with the holder's camera position
            // and view direction instead.
            var beamOrigin = fl.isPocketed || fl.flashlightBulb == null
                ? holder.gameplayCamera.transform.position
                : fl.flashlightBulb.transform.position;
            var beamDir = fl.isPocketed || fl.flashlightBulb == null
                ? holder.gameplayCamera.transform.forward
                : fl.flashlightBulb.transform.forward;
            var pointing = Vector3.Angle(beamDir, at - beamOrigin) <= C.BeamAngle.Value;
            if (requirePointing && !close && !pointing) continue;
            // The linecast runs after the cheaper range and beam tests, so only a would-be winner
            // costs a raycast.
            if (!Visible(holder)) continue;
            best = holder;
            bestD = d;
            why = $"{fl.itemProperties?.itemName}{(fl.isPocketed ? " (pocketed)" : "")} {d:0.0} m " +
                  $"{(pointing ? "pointed at it" : close ? "close" : "in sight")}";
        }
        return best;
    }

    // ------------------------------------------------------------------
    // State logic
    // ------------------------------------------------------------------

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        // Only the owner runs the state machine; everything it changes reaches other clients
        // through state switches and ClientRpcs.
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead || !IsOwner) return;
        switch ((State)currentBehaviourStateIndex)
        {
            case State.Creeping: DoCreeping(); break;
            case State.Hunting: DoHunting(); break;
            case State.Searching: DoSearching(); break;
            case State.Wrap: DoWrap(); break;
            case State.Stalking: DoStalking(); break;
        }
    }

    /// <summary>
    /// Roams at walk speed and waits for a pointed or close light; from a wall or ceiling far
    /// enough away it stalks, otherwise it takes off at once.
    /// </summary>
    private void DoCreeping()
    {
        Roam(C.WalkSpeed.Value);
        // Coming after Roam, this is the speed left in effect: when the drawn body trails the root
        // by more than LagSlow (2.5 m), the root slows to 30% so the crawl can catch up.
        if (CrawlLag > LagSlow) agent.speed = C.WalkSpeed.Value * 0.3f;
        var target = FindTrigger(requirePointing: true, out var why);
        if (target == null) return;
        var d = Vector3.Distance(target.transform.position, transform.position);
        // onCeiling is true on walls too and is only set while crawling, so with CeilingCrawl off
        // this branch never runs and every trigger leads to a take-off.
        if (C.CeilingStalk.Value && onCeiling && d > C.StalkTakeOffDistance.Value) { StartStalk(target, why); return; }
        TakeOff(target, why);
    }

    /// <summary>
    /// stalkStart starts the StalkMaxSeconds clock, and offCeilingSince = -1 means the creature has
    /// not been seen on the floor yet.
    /// </summary>
    private void StartStalk(PlayerControllerB h, string why)
    {
        StopRoam();
        SetTarget(h, why);
        lastLitTime = Time.time;
        lastSeenPos = h.transform.position;
        stalkStart = Time.time;
        offCeilingSince = -1f;
        SetState((int)State.Stalking, $"triggered on the {surf}: " + why);
        Log($"STALK {Who(h)} along the {surf} ({why})");
    }

    private void DoStalking()
    {
        var target = targetPlayer;
        // The aggro window only counts for a target that is alive and not spared.
        var aggro = Time.time < aggroUntil && target != null && !target.isPlayerDead && !Spared(target);
        if (target == null || target.isPlayerDead || !target.isInsideFactory || (!HolderLit(target) && !aggro))
        {
            Log("STALK ends: " + (target == null ? "no target" : Who(target) + (target.isPlayerDead ? " dead" : " light off")) + ", back to creeping");
            SetTarget(null, "stalk lost the light");
            SetState((int)State.Creeping, "light went out while stalking");
            return;
        }
        lastLitTime = Time.time;
        lastSeenPos = target.transform.position;

        // A nearer light switching on while we crawl can still take over the target.
        var other = FindTrigger(requirePointing: true, out var why);
        // The switch needs the new holder to be more than 2 m nearer. Example: target at 10 m,
        // other at 7.5 m switches; other at 8.5 m does not.
        if (other != null && other != target &&
            Vector3.Distance(other.transform.position, transform.position) < Vector3.Distance(target.transform.position, transform.position) - 2f)
        {
            SetTarget(other, "nearer light while stalking: " + why);
            target = other;
        }

        var d = Vector3.Distance(target.transform.position, transform.position);
        // Records the first moment the crawl reached the floor; climbing back to a wall or ceiling
        // clears it.
        if (!onCeiling)
        {
            if (offCeilingSince < 0f) offCeilingSince = Time.time;
        }
        else offCeilingSince = -1f;
        // Reasons are tried in this order: within StalkTakeOffDistance, stalked for
        // StalkMaxSeconds, or on the floor for more than 0.6 s. Example: at 12 m after 5 s on a
        // ceiling, none applies and stalking continues.
        var reason = d <= C.StalkTakeOffDistance.Value ? $"close enough ({d:0.0} m)"
            : Time.time - stalkStart >= C.StalkMaxSeconds.Value ? $"stalked {C.StalkMaxSeconds.Value:0} s"
            : offCeilingSince >= 0f && Time.time - offCeilingSince > 0.6f ? "back on the floor"
            : "";
        if (reason != "") { TakeOff(target, "after stalking: " + reason); return; }

        // Same catch-up rule as creeping, but here the speed drops to 35% of StalkSpeed.
        agent.speed = CrawlLag > LagSlow ? C.StalkSpeed.Value * 0.35f : C.StalkSpeed.Value;
        SetDestinationToPosition(target.transform.position);
    }

    /// <summary>
    /// Freezes the agent for 0.6 s (takeOffUntil), switches to Hunting and tells every client to
    /// start the takeOff and flying effects with the configured fear.
    /// </summary>
    private void TakeOff(PlayerControllerB h, string why)
    {
        StopRoam();
        SetTarget(h, why);
        lastLitTime = Time.time;
        lastSeenPos = h.transform.position;
        takeOffUntil = Time.time + 0.6f;
        agent.speed = 0f;
        SetState((int)State.Hunting, "triggered: " + why);
        Log($"TAKE-OFF at {Who(h)} ({why})");
        TakeOffClientRpc(C.FearOnTrigger.Value);
    }

    /// <summary>
    /// The agent stays still until the take-off pause ends. After that, the nearest visible lit
    /// holder in range becomes the target, pointed or not, so the hunt always moves to whichever
    /// lit player is closest.
    /// </summary>
    private void DoHunting()
    {
        if (Time.time < takeOffUntil) { agent.speed = 0f; return; }
        // A lit light in range takes over as the target.
        var other = FindTrigger(requirePointing: false, out var why);
        if (other != null)
        {
            // lastLitTime is refreshed only when some light is seen here, not while the target is
            // merely lit out of sight.
            lastLitTime = Time.time;
            if (other != targetPlayer) SetTarget(other, "nearer lit light: " + why);
        }
        var target = targetPlayer;
        var aggro = Time.time < aggroUntil && target != null && !target.isPlayerDead && !Spared(target);
        if (target == null || target.isPlayerDead || !Affects(target) || (!HolderLit(target) && !aggro))
        {
            if (target != null) Log($"LOST {Who(target)}: " + (!Affects(target) ? "left the building" : "light off"));
            searchUntil = Time.time + C.SearchSeconds.Value;
            SetState((int)State.Searching, "target's light went out");
            return;
        }
        // lastSeenPos moves only while the target is in sight, so Searching heads for the last
        // sighting.
        if (Visible(target)) lastSeenPos = target.transform.position;

        StopRoam();
        agent.speed = C.FlySpeed.Value;
        SetMovingTowardsTargetPlayer(target);
        // StartWrap can return without changing state (victim already held, or spared), in which
        // case hunting goes on and retries next interval.
        if (Vector3.Distance(transform.position, target.transform.position) <= C.KillRange.Value)
            StartWrap(target);
    }

    /// <summary>
    /// Any visible lit holder restarts the hunt at once. Otherwise it flies to lastSeenPos at 60%
    /// of fly speed until searchUntil, then roams at half speed until CalmSeconds have passed since
    /// lastLitTime, and then lands. Example: lost at t=100 with SearchSeconds 8 and CalmSeconds 20,
    /// it searches until 108, roams until 120, then creeps.
    /// </summary>
    private void DoSearching()
    {
        // Another lit light takes over while searching.
        var other = FindTrigger(requirePointing: false, out var why);
        if (other != null)
        {
            SetTarget(other, "search found a light: " + why);
            lastLitTime = Time.time;
            // This path skips TakeOffClientRpc; clients still show flying, because the fly bool is
            // only cleared by LandClientRpc or the wrap, whose end sets it again.
            SetState((int)State.Hunting, "lit light while searching");
            return;
        }
        movingTowardsTargetPlayer = false;
        if (Time.time < searchUntil)
        {
            StopRoam();
            agent.speed = C.FlySpeed.Value * 0.6f;
            SetDestinationToPosition(lastSeenPos);
            return;
        }
        if (Time.time - lastLitTime >= C.CalmSeconds.Value)
        {
            SetTarget(null, "calm");
            SetState((int)State.Creeping, $"no lit light for {C.CalmSeconds.Value:0} s");
            LandClientRpc();
            return;
        }
        Roam(C.FlySpeed.Value * 0.5f);
    }

    /// <summary>
    /// A hit from a living, affected, non-spared player opens a 6 s aggro window. Creeping or
    /// Stalking takes off at the attacker, and Searching hunts them; in Hunting and Wrap only the
    /// window changes, and it applies to whoever is already the target.
    /// </summary>
    protected override void OnDamaged(int dmg, PlayerControllerB? by)
    {
        if (by == null || by.isPlayerDead || !Affects(by) || Spared(by)) return;
        aggroUntil = Time.time + 6f;
        if (currentBehaviourStateIndex is (int)State.Creeping or (int)State.Stalking) TakeOff(by, "was hit");
        else if (currentBehaviourStateIndex == (int)State.Searching) { SetTarget(by, "was hit"); SetState((int)State.Hunting, "was hit"); }
    }

    // ------------------------------------------------------------------
    // Wrap kill
    // ------------------------------------------------------------------

    private PlayerControllerB? wrapVictim;
    private float wrapStart;
    private float stalkStart;
    private int wrapPhase;
    private bool crunched;

    /// <summary>
    /// Ignored when the player is already held by an enemy or is spared. Otherwise it stops all
    /// movement, resets the wrap timeline and tells clients which player to hold.
    /// </summary>
    private void StartWrap(PlayerControllerB p)
    {
        if (p.inAnimationWithEnemy != null || Spared(p)) return;
        StopRoam();
        movingTowardsTargetPlayer = false;
        agent.speed = 0f;
        wrapVictim = p;
        crunched = false;
        wrapStart = Time.time;
        wrapPhase = 0;
        SetState((int)State.Wrap, "reached " + Who(p));
        Log($"WRAP begins on {Who(p)}: pulled to the cocoon spot, voice muffled");
        WrapBeginClientRpc((int)p.playerClientId);
    }

    // Cocoon spot in body-local space
    private const float CocoonForward = 0.64f; // body-local z, model units
    /// <summary>
    /// Height in model units that the cocoon closes at; the crawl code also uses this 1.5 as a
    /// score weight and as a minimum steering length.
    /// </summary>
    private const float CocoonHeadHeight = 1.5f;
    /// <summary>
    /// Wrap timeline in seconds from wrapStart: first crunch at 1.8, kill at 2.9, back to Searching
    /// at 2.9 + 1.6 = 4.5.
    /// </summary>
    private const float Crunch1At = 1.8f;
    private const float WrapKillAt = 2.9f;
    private const float WrapRecover = 1.6f;

    /// <summary>
    /// Client-side copy of the victim, set by WrapBeginClientRpc; Update raises the model over it
    /// and ChitterAgain checks it.
    /// </summary>
    private PlayerControllerB? wrapVictimClient;

    /// <summary>
    /// Runs once per AI interval. wrapPhase 0 is holding, 1 is killed, and 2 is aborted; phases 1
    /// and 2 both end through the recovery check.
    /// </summary>
    private void DoWrap()
    {
        agent.speed = 0f;
        var v = wrapVictim;
        var t = Time.time - wrapStart;
        if (wrapPhase == 0 && (v == null || v.isPlayerDead || !v.isPlayerControlled || Spared(v)))
        {
            Log("WRAP aborted (victim gone)");
            WrapEndClientRpc();
            wrapPhase = 2;
            // Rewinding wrapStart by WrapKillAt makes t equal WrapKillAt at once, so the recovery
            // branch fires WrapRecover (1.6 s) later. Example: abort at time 50 sets wrapStart to
            // 47.1, and t reaches 4.5 at time 51.6.
            wrapStart = Time.time - WrapKillAt;
            return;
        }
        if (wrapPhase == 0 && !crunched && t >= Crunch1At)
        {
            crunched = true;
            // The first crunch never kills: health 100 takes 90 and leaves 10, health 40 takes 39
            // and leaves 1, health 1 takes 0.
            var dmg = Mathf.Clamp(v!.health - 1, 0, 90);
            Log($"CRUNCH 1 on {Who(v)}: {dmg} damage ({v.health} HP -> {v.health - dmg})");
            CrunchClientRpc(1f);
            DamagePlayerClientRpc((int)v.playerClientId, dmg, Vector3.zero, 8, false);
        }
        if (wrapPhase == 0 && t >= WrapKillAt)
        {
            wrapPhase = 1;
            Log($"CRUNCH 2 / KILL {Who(v!)} inside the wings");
            CrunchClientRpc(1f);
            KillPlayerClientRpc((int)v!.playerClientId, true, 4, 0, Vector3.zero);
            WrapKillClientRpc(C.FearOnKill.Value);
        }
        if (wrapPhase >= 1 && t >= WrapKillAt + WrapRecover)
        {
            wrapVictim = null;
            SetTarget(null, "wrap done");
            lastLitTime = Time.time;
            // Searching starts near the kill spot for 2 s, and the calm clock restarts from now.
            searchUntil = Time.time + 2f;
            SetState((int)State.Searching, "wrap done");
        }
    }

    // ---------------------------------------------------------------- client effects

    [ClientRpc]
    public void TakeOffClientRpc(float fear)
    {
        SafeTrigger("takeOff");
        SafeBool("fly", true);
        PlayOneShot(creatureVoice, Pick("wingsnap"), 1f);
        SetLoop("flutter_loop", true);
        // The fear amount comes from the server's config as an argument, so every client applies
        // the same value.
        ApplyLocalFear(fear, 25f, true);
    }

    [ClientRpc]
    public void LandClientRpc()
    {
        SafeBool("fly", false);
        SetLoop("flutter_loop", false);
    }

    [ClientRpc]
    public void WrapBeginClientRpc(int playerId)
    {
        // Turns the creature to face the victim on the horizontal plane; the length check avoids a
        // zero look vector when both stand at the same spot.
        var v = PlayerById(playerId);
        if (v == null) return;
        var toHere = v.transform.position - transform.position;
        toHere.y = 0;
        if (toHere.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toHere); // face the victim
        SafeBool("fly", false);
        SetLoop("flutter_loop", false);
        SafeBool("wrap", true);
        PlayOneShot(creatureVoice, Pick("wingsnap"), 0.6f);
        PlayOneShot(creatureSFX, Pick("cocoon"), 1f);
        // Plays a second cocoon sound after 1 s if the wrap is still on.
        StartCoroutine(ChitterAgain(1f));
        wrapVictimClient = v;
        BeginHold(v, true);
        // Every client runs its own copy of the stutter on the victim's lights.
        StartCoroutine(LightGoesOut(v));
    }

    [ClientRpc]
    public void WrapKillClientRpc(float fear)
    {
        PlayOneShot(creatureSFX, Pick("kill"), 1f);
        ApplyLocalFear(fear, 30f, true);
        EndHold(false);                         // the ragdoll is about to show
        StartCoroutine(OpenCocoonLater(1f));    // the cocoon opens a second later
    }

    [ClientRpc]
    public void WrapEndClientRpc()
    {
        EndHold(false);
        wrapVictimClient = null;
        SafeBool("wrap", false);
        // Searching follows, which hovers.
        SafeBool("fly", true);
        SetLoop("flutter_loop", true);
    }

    /// <summary>
    /// Clears the client victim a second after the kill, so Update stops raising the model over the
    /// ragdoll and the wrap bool drops together with it; it takes to the air again for Searching.
    /// </summary>
    private IEnumerator OpenCocoonLater(float s)
    {
        yield return new WaitForSeconds(s);
        wrapVictimClient = null;
        SafeBool("wrap", false);
        SafeBool("fly", true);
        SetLoop("flutter_loop", true);
    }

    [ClientRpc]
    public void CrunchClientRpc(float vol)
    {
        PlayOneShot(creatureSFX, Pick("crunch"), vol);
    }

    private IEnumerator ChitterAgain(float s)
    {
        yield return new WaitForSeconds(s);
        if (wrapVictimClient != null) PlayOneShot(creatureSFX, Pick("cocoon"), 1f);
    }

    // The victim's light stutters and blinks out: every flashlight in use, its glow and the helmet light,
    // each with its own switch noises.
    private IEnumerator LightGoesOut(PlayerControllerB p)
    {
        // Collects every Light of each in-use flashlight in the victim's slots, plus the helmet
        // light if it is on. The first such flashlight supplies the switch sounds.
        yield return new WaitForSeconds(0.3f);
        var bulbs = new List<Light>();
        FlashlightItem? fl = null;
        foreach (var slot in p.ItemSlots)
            if (slot is FlashlightItem f && f.isBeingUsed)
            {
                fl ??= f;
                if (f.flashlightBulb != null) bulbs.Add(f.flashlightBulb);
                if (f.flashlightBulbGlow != null) bulbs.Add(f.flashlightBulbGlow);
            }
        if (p.helmetLight != null && p.helmetLight.enabled) bulbs.Add(p.helmetLight);
        Log($"light stutters for {Who(p)} ({bulbs.Count} lights, flashlight {(fl != null ? fl.itemProperties.itemName : "none")})");
        if (fl != null && fl.flashlightAudio != null && fl.flashlightFlicker != null)
            fl.flashlightAudio.PlayOneShot(fl.flashlightFlicker);
        PlayOneShot(creatureSFX, Pick("bulb_buzz"), 0.8f);
        // stutter, then the pop
        var gaps = new[] { 0.16f, 0.12f, 0.14f, 0.09f, 0.11f, 0.07f, 0.09f, 0.06f, 0.07f, 0.05f, 0.05f, 0.04f };
        bool on = true;
        // on is off at even steps and on at odd ones, so the lights start dark and alternate over
        // the 12 gaps, about 1.05 s in total, ending with a 0.04 s on-blink before the final off.
        for (var i = 0; i < gaps.Length; i++)
        {
            on = i % 2 == 1;
            foreach (var b in bulbs) if (b != null) b.enabled = on;
            yield return new WaitForSeconds(gaps[i]);
        }
        foreach (var b in bulbs) if (b != null) b.enabled = false;
        // After the stutter the flashlights are also switched off as items, not only their Light
        // components.
        foreach (var slot in p.ItemSlots)
            if (slot is FlashlightItem f && f.isBeingUsed) f.SwitchFlashlight(false);
        if (p.helmetLight != null) p.helmetLight.enabled = false;
        if (fl != null && fl.flashlightAudio != null && fl.outOfBatteriesClip != null)
            fl.flashlightAudio.PlayOneShot(fl.outOfBatteriesClip);
        PlayOneShot(creatureSFX, Pick("bulb_pop"), 0.9f);
        Log($"light out for {Who(p)}");
    }

    // The victim slides to the cocoon spot over LiftMargin seconds and is turned to face the Wick.
    protected override (Vector3 pos, Quaternion rot) HoldPose(PlayerControllerB p, float t)
    {
        var cocoon = transform.TransformPoint(new Vector3(0f, 0f, CocoonForward * modelScale));
        var pos = t < LiftMargin ? Vector3.Lerp(p.transform.position, cocoon, t / LiftMargin) : cocoon;
        var face = transform.position - cocoon;
        face.y = 0;
        return (pos, face.sqrMagnitude > 0.001f ? Quaternion.LookRotation(face) : p.transform.rotation);
    }

    // ------------------------------------------------------------------
    // Client looks
    // ------------------------------------------------------------------

    private readonly Dictionary<Light, float> lightCooldown = new();
    private readonly HashSet<Light> flickering = new();
    /// <summary>
    /// Model offset and rotation in root space, written by both the crawl and the flight placement
    /// and read by SyncHitbox.
    /// </summary>
    private Vector3 visOffset;
    private Quaternion visRot = Quaternion.identity;
    private float flickerTimer;
    private bool onCeiling;
    private Transform? hitboxTf;
    private Transform? scanTf;
    private Vector3 hitboxBase;
    private Vector3 scanBase;
    private bool hitboxFound;

    /// <summary>
    /// Runs on every client. The crawl branch returns early; otherwise the model eases toward a
    /// wrap, hover or rest offset, and crawl flags are cleared so the next crawl starts fresh.
    /// </summary>
    public override void Update()
    {
        base.Update();
        if (isEnemyDead || modelTf == null) return;
        var dt = Time.deltaTime;
        // A zero delta (paused frame) would divide by zero in the speed estimate below.
        if (dt <= 0f) return;
        var st = (State)currentBehaviourStateIndex;
        var root = transform.position;
        // Root speed is measured per frame, capped at 20 m/s and smoothed by 1 − e^(−6·dt); at 60
        // fps that is about 0.095 per frame.
        bodySpeed = Mathf.Lerp(bodySpeed, Mathf.Min(20f, (root - lastRootPos).magnitude / dt), 1f - Mathf.Exp(-dt * 6f));
        lastRootPos = root;
        if ((st == State.Creeping || st == State.Stalking) && C.CeilingCrawl.Value)
        {
            CrawlUpdate(dt, st);
            animSpeed = crawlSpeed;
            if (creatureAnimator != null) creatureAnimator.SetFloat("speed", crawlSpeed);
            SetBoxProne(true);
            SyncHitbox();
            return;
        }
        // Clearing crawling makes CrawlUpdate re-run its entry setup next time; CrawlLag drops to
        // 0 so the root is not slowed while flying.
        crawling = false;
        onCeiling = false;
        CrawlLag = 0f;
        var goalOffset = Vector3.zero;
        var goalRot = Quaternion.identity;
        if (st == State.Wrap && wrapVictimClient != null && wrapVictimClient.gameplayCamera != null)
        {
            // raise the model so the cocoon closes over the victim's head
            var eye = wrapVictimClient.gameplayCamera.transform.position.y - wrapVictimClient.transform.position.y;
            // Raises the model by the victim's eye height minus 1.5 × modelScale, kept between 0
            // and 1.5. Example: a 1.9 m eye at scale 1 lifts it 0.4.
            goalOffset = new Vector3(0f, Mathf.Clamp(eye - CocoonHeadHeight * modelScale, 0f, CocoonHeadHeight), 0f);
        }
        else if (st == State.Hunting || st == State.Searching)
        {
            // hover and sway while flying
            var t = Time.time * 1.7f + thisEnemyIndex * 13f;
            goalOffset = new Vector3((Mathf.PerlinNoise(t, 0.3f) - 0.5f) * 1.4f,
                C.FlyHeight.Value + (Mathf.PerlinNoise(0.7f, t) - 0.5f) * 1.2f,
                (Mathf.PerlinNoise(t, 5.1f) - 0.5f) * 0.8f);
            goalRot = Quaternion.Euler((Mathf.PerlinNoise(t * 1.3f, 2f) - 0.5f) * 40f, 0f,
                (Mathf.PerlinNoise(3f, t * 1.3f) - 0.5f) * 50f);
            FlightEffects(dt);
        }
        // Wrap eases at rate 12 so the cocoon closes quickly; other states ease at 6.
        var k = 1f - Mathf.Exp(-dt * (st == State.Wrap ? 12f : 6f));
        visOffset = Vector3.Lerp(visOffset, goalOffset, k);
        visRot = Quaternion.Slerp(visRot, goalRot, k);
        modelTf.localPosition = visOffset;
        // The imported base rotation is applied under the sway so the model keeps its rest
        // orientation.
        modelTf.localRotation = visRot * modelBaseRot;
        SetBoxProne(false);
        SyncHitbox();
    }

    /// <summary>
    /// Distance from the crawl's surface point to its target point; the owner reads it to slow the
    /// root when the body falls behind.
    /// </summary>
    public float CrawlLag { get; private set; }

    // ----------------------------------------------------------- flying

    private float offCeilingSince = -1f;
    private float wallHitTimer = 6f;

    // ------------------------------------------------------ surface walking

    private const float CeilMin = 2.9f;
    private const float WallReach = 2.6f;
    private const float WallMinCeiling = 3.2f;
    private const float ProbeAhead = 0.7f;
    private const float LagSlow = 2.5f;
    private const float TipY = 1.64f;
    private const float TipH = 0.25f;
    private const float FeetY = -0.62f;
    private const float HS = 0.33f;
    private const float TrailStep = 0.08f;
    private const float LiftMargin = 0.3f;
    private const float LiftGain = 2.5f;

    /// <summary>
    /// Trail of spine points and their surface normals, oldest first, capped at 160 entries (about
    /// 12.8 m at 0.08 m spacing).
    /// </summary>
    private readonly List<Vector3> trP = new();
    private readonly List<Vector3> trN = new();

    private Vector3 lastBellyP;
    /// <summary>
    /// sN and sF are the normal and heading at the crawl's surface point sP; rP and rQ hold the
    /// smoothed world pose of the model.
    /// </summary>
    private Vector3 lastBellyN = Vector3.up, sN = Vector3.up, sF = Vector3.forward;
    private Vector3 lastTN = Vector3.up, routeDir;
    private Quaternion rQ = Quaternion.identity;
    private float[] trArc = Array.Empty<float>();

    /// <summary>
    /// surf is where the body is now; want is the surface it is heading for.
    /// </summary>
    private Surf surf;
    private Surf want;
    /// <summary>
    /// -1 for a wall on the root's left, +1 on its right, 0 when none has been chosen.
    /// </summary>
    private int wallSide;
    private bool crawling;
    private Vector3 sP;
    private Vector3 rP;
    private Vector3 lastT;
    private Vector3 lastRootPos;
    private float crawlSpeed;
    private float bodySpeed;
    /// <summary>
    /// Time the crawl has found no surface under its step (reset after 0.5 s) and time the wanted
    /// surface has been out of reach (re-choose after 0.4 s).
    /// </summary>
    private float lostFor;
    private float targetLostFor;
    private float routeTimer;
    private float chooseTimer;
    private float landSlowUntil;
    private float resetLogAt;

    private static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;

    private static bool Ray(Vector3 o, Vector3 d, out RaycastHit h, float len) =>
        Physics.Raycast(o, d, out h, len, Mask, QueryTriggerInteraction.Ignore);

    /// <summary>Nearest ceiling above, at least CeilMin high and within the configured reach.</summary>
    private bool CeilingAbove(out float h)
    {
        h = 0f;
        if (Ray(transform.position + Vector3.up * 0.5f, Vector3.up, out var hit, C.CeilingMaxHeight.Value) &&
            hit.distance + 0.5f >= CeilMin) { h = hit.distance + 0.5f; return true; }
        return false;
    }

    /// <summary>How high up against a wall to probe: max 1.7 m over the floor.</summary>
    private float WallHeight(bool ceil, float ch) => ceil ? Mathf.Min(1.7f, ch * 0.5f) : 1.7f;

    /// <summary>
    /// Hashes the 16 m grid cell and the enemy index into a key, masks it non-negative and takes it
    /// mod 100: under 45 is ceiling, 45 to 84 wall, 85 to 99 floor. The choice stays fixed while
    /// the root stays in one cell.
    /// </summary>
    private Surf Favourite()
    {
        // Fixed 16 m patches with a per-Wick salt. Roughly ceiling 45%, wall 40%, floor 15%.
        var patch = transform.position;
        var key = Mathf.FloorToInt(patch.x / 16f) * 73856093 ^ Mathf.FloorToInt(patch.z / 16f) * 19349663
                  ^ (thisEnemyIndex + 1) * 83492791;
        var pct = (key & 0x7fffffff) % 100;
        return pct < 45 ? Surf.Ceiling : pct < 85 ? Surf.Wall : Surf.Floor;
    }

    private float wantSince;

    /// <summary>
    /// Side -1 probes along -transform.right and +1 along it. A hit only counts when its normal is
    /// nearly horizontal (|y| &lt; 0.35), which leaves out slopes and ledges.
    /// </summary>
    private bool WallBeside(int side, out RaycastHit hit)
    {
        hit = default;
        if (side == 0) return false;
        // too tight under a low ceiling to sit against the wall
        var ceil = CeilingAbove(out var ch);
        if (ceil && ch < WallMinCeiling) return false;
        return Ray(transform.position + Vector3.up * WallHeight(ceil, ch), transform.right * side, out hit, WallReach) &&
               Mathf.Abs(hit.normal.y) < 0.35f;
    }

    /// <summary>Whether a surface is within reach right now.</summary>
    private bool Available(Surf s2, out int side)
    {
        side = 0;
        if (s2 == Surf.Floor) return true;
        if (s2 == Surf.Ceiling) return CeilingAbove(out _);
        var l = WallBeside(-1, out var hl);
        var r = WallBeside(1, out var hr);
        if (wallSide != 0 && (wallSide < 0 ? l : r)) side = wallSide;
        else if (l && r) side = hl.distance <= hr.distance ? -1 : 1;
        else side = l ? -1 : r ? 1 : 0;
        return side != 0;
    }

    /// <summary>Keep heading for the surface it wants; pick again only when that is not reachable.</summary>
    private void ChooseSurface(State st, bool force)
    {
        var fav = Favourite();
        // a stalking Wick keeps off the floor
        if (st == State.Stalking && fav == Surf.Floor) fav = Surf.Ceiling;
        if (!force && Available(want, out _) && (fav == want || Time.time - wantSince < 12f)) return;
        // Favourite surface first, then ceiling, wall, floor.
        var pick = Surf.Floor;
        var side = 0;
        foreach (var s in new[] { fav, Surf.Ceiling, Surf.Wall, Surf.Floor })
            if (!(st == State.Stalking && s == Surf.Floor && fav != Surf.Floor) && Available(s, out side)) { pick = s; break; }
        // An unchanged pick changes nothing, unless it is a wall on the other side.
        if (pick == want && (pick != Surf.Wall || side == wallSide)) return;
        if (pick == Surf.Wall) wallSide = side;
        Log($"crawl: heads for the {pick}{(pick == Surf.Wall ? (side < 0 ? " on its left" : " on its right") : "")} (was {want}, favourite here {fav})");
        want = pick;
        wantSince = Time.time;
    }

    /// <summary>Where the Wick is trying to go on the surface it wants; false, with the last
    /// target, when that surface is out of reach.</summary>
    private bool Target(out Vector3 t, out Vector3 tn)
    {
        var p = transform.position;
        switch (want)
        {
            case Surf.Ceiling when CeilingAbove(out var h):
                t = p + Vector3.up * h;
                tn = Vector3.down;
                return true;
            case Surf.Wall when WallBeside(wallSide, out var hw):
                t = hw.point;
                tn = hw.normal;
                return true;
            case Surf.Floor:
                t = p;
                tn = Vector3.up;
                return true;
        }
        t = lastT;
        tn = lastTN;
        return false;
    }

    /// <summary>Of twelve directions round the surface normal, the one to the nearest other face,
    /// weighted toward the target.</summary>
    private Vector3 NearestFaceDir(Vector3 toT)
    {
        // The reference axis switches to forward on near-horizontal surfaces so the projection
        // never collapses.
        var uA = Vector3.ProjectOnPlane(Mathf.Abs(sN.y) > 0.9f ? Vector3.forward : Vector3.up, sN).normalized;
        var vA = Vector3.Cross(sN, uA);
        var best = Vector3.zero;
        var bestD = float.MaxValue;
        for (var i = 0; i < 12; i++)
        {
            var a = i * Mathf.PI * 2f / 12f;
            var dir = uA * Mathf.Cos(a) + vA * Mathf.Sin(a);
            if (!Ray(sP + sN * 0.4f, dir, out var fh, 10f)) continue;
            if (Vector3.Angle(fh.normal, sN) < 50f) continue;
            var nd = fh.distance - CocoonHeadHeight * Vector3.Dot(dir, toT.normalized);
            if (nd < bestD) { bestD = nd; best = dir; }
        }
        return best;
    }

    /// <summary>Restarts the crawl from a surface point, keeping the pose it already has.</summary>
    private void ResetCrawl(Vector3 t, Vector3 tn, string why)
    {
        sP = t;
        sN = tn;
        sF = Vector3.ProjectOnPlane(transform.forward, sN);
        if (sF.sqrMagnitude < 1e-4f) sF = Vector3.ProjectOnPlane(transform.up, sN);
        sF.Normalize();
        lostFor = 0f;
        // restarts never snap: the model slides to the new surface
        landSlowUntil = Time.time + 1.2f;
        surf = Classify(sN);
        trP.Clear();
        trN.Clear();
        headLag = 0f;
        lastBellyP = sP;
        lastBellyN = sN;
        openFound = false;
        for (var i = 0; i < bendQ.Length; i++) bendQ[i] = Quaternion.identity;
        // Reset logs are throttled to one per 2 s.
        if (Time.time >= resetLogAt) { resetLogAt = Time.time + 2f; Log($"crawl: placed on the {surf} ({why})"); }
    }

    /// <summary>
    /// Thresholds at y = ±0.6: a normal with y = 0.5 (a 60° slope) counts as wall.
    /// </summary>
    private static Surf Classify(Vector3 n) =>
        n.y > 0.6f ? Surf.Floor : n.y < -0.6f ? Surf.Ceiling : Surf.Wall;

    /// <summary>Moves the Wick one step on its belly: it runs along whatever it is on, onto
    /// faces ahead and round edges, and lays its body along the trail behind it.</summary>
    private void CrawlUpdate(float dt, State st)
    {
        if (!crawling)
        {
            crawling = true;
            // Carry the pose the model already has into the crawl.
            rP = transform.position + transform.rotation * visOffset;
            rQ = transform.rotation * visRot;
            ChooseSurface(st, true);
            Target(out var startT, out var startN);
            lastT = startT;
            lastTN = startN;
            // TipH is compared with a squared length, so an offset longer than 0.5 m counts as
            // landing and slides in; shorter snaps straight to the body pose.
            ResetCrawl(startT, startN, visOffset.sqrMagnitude > TipH ? "landing" : "start");
            // starting from the ground: snap to the pose, no slide needed
            if (visOffset.sqrMagnitude <= TipH) { BodyPose(out rP, out rQ); landSlowUntil = 0; }
        }

        chooseTimer -= dt;
        if (chooseTimer <= 0f) { chooseTimer = 0.3f; ChooseSurface(st, false); }

        Vector3 t;
        Vector3 tn;
        if (Target(out t, out tn)) { lastT = t; lastTN = tn; targetLostFor = 0f; }
        else if ((targetLostFor += dt) > 0.4f) { targetLostFor = 0f; ChooseSurface(st, true); }

        // Aim a little past the target along the root's heading.
        var aheadF = Vector3.ProjectOnPlane(transform.forward, tn);
        // Aims 0.51 × modelScale past the target along the root's heading on the target's plane,
        // so the body ends up lying over the root rather than behind it.
        var toTT = aheadF.sqrMagnitude > 0.01f ? t + aheadF.normalized * (0.51f * modelScale) : t;
        var toT = toTT - sP;

        CrawlLag = (t - sP).magnitude;
        // More than 10 m behind, the surface point jumps to the aim point and does not move this
        // frame.
        if (CrawlLag > 10f)
        {
            ResetCrawl(toTT, tn, $"fell {CrawlLag:0} m behind");
            toT = Vector3.zero;
        }
        var toTp = Vector3.ProjectOnPlane(toT, sN);

        // On a wall with the target behind it: head for an opening round the wall.
        var onWall = Mathf.Abs(sN.y) < 0.5f && Vector3.Dot(t - sP, sN) < -0.3f;
        if (onWall)
        {
            openTimer -= dt;
            if (openTimer <= 0f)
            {
                openTimer = 0.5f;
                var before = openFound;
                openFound = FindOpening(t, out openPt);
                if (openFound && !before) Log($"crawl: target is behind its wall: heads for the opening {Vector3.Distance(openPt, sP):0.0} m away");
            }
            if (openFound)
            {
                var a = Vector3.ProjectOnPlane(openPt - sP, sN);
                // A length of at least 1.5 keeps the goal speed up (2 × 1.5 = 3, before the cap)
                // right up to the opening.
                toTp = a.normalized * Mathf.Max(a.magnitude, CocoonHeadHeight);
            }
        }
        else { openTimer = 0f; openFound = false; }

        // Target on another surface with little left to cover on this one: route toward the nearest face.
        if (!(onWall && openFound) && Vector3.Angle(tn, sN) > 40f && toTp.magnitude < 0.8f && CrawlLag > 1.2f)
        {
            routeTimer -= dt;
            if (routeTimer <= 0f || routeDir == Vector3.zero) { routeTimer = 1f; routeDir = NearestFaceDir(toT); }
            if (routeDir != Vector3.zero) toTp = Vector3.ProjectOnPlane(routeDir, sN).normalized * 3f;
        }
        else routeTimer = 0f;

        // Crawl speed follows the distance left, capped by how fast the root moves.
        var top = Mathf.Max(2.4f, bodySpeed * 1.15f) * (CrawlLag > 3f ? 1.5f : 1f);
        var goal = Mathf.Min(toTp.magnitude * 2f, top);
        if (toTp.magnitude < 0.15f) goal = 0f;
        crawlSpeed = Mathf.Lerp(crawlSpeed, goal, 1f - Mathf.Exp(-dt * 6f));
        var dir = toTp.sqrMagnitude > 1e-6f ? toTp.normalized : Vector3.zero;
        var step = crawlSpeed * dt;
        if (step > 0.0001f && dir != Vector3.zero)
        {
            // a face ahead: climb onto it
            var pre = sN;
            var oldP = sP;
            // A face within step + 0.7 ahead and turned over 35° is climbed. The heading becomes
            // the old normal on the new plane, so floor to wall heads up the wall.
            if (Ray(sP + sN * 0.35f, dir, out var hit, step + ProbeAhead) && Vector3.Angle(hit.normal, sN) > 35f) { sP = hit.point; sN = hit.normal; Turn(pre); lostFor = 0f; Jumped(oldP, pre); }
            else
            {
                // ground under the next step: follow it; otherwise wrap round the edge
                var np = sP + dir * step;
                // Otherwise a ray down from 0.5 m above the next point finds ground within 50°,
                // and the normal is blended halfway to smooth bumps. Failing that, the body wraps
                // over an edge with the heading set to the reversed old normal, so floor to a drop
                // heads down.
                if (Ray(np + sN * 0.5f, -sN, out hit, 0.8f) && Vector3.Angle(hit.normal, sN) < 50f) { sP = hit.point; sN = Vector3.Slerp(sN, hit.normal, 0.5f).normalized; lostFor = 0f; }
                else if (WrapEdge(np, dir, out hit)) { sP = hit.point; sN = hit.normal; Turn(-pre); lostFor = 0f; Jumped(oldP, pre); }
                else lostFor += dt;
            }
            var af = Vector3.ProjectOnPlane(dir, sN);
            // Heading turns toward the move direction at up to 3.5 rad/s.
            if (af.sqrMagnitude > 1e-4f) sF = Vector3.RotateTowards(sF, af.normalized, 3.5f * dt, 0f);
        }
        else TurnInPlace(dt);

        sF = Vector3.ProjectOnPlane(sF, sN);
        if (sF.sqrMagnitude < 1e-4f) sF = Vector3.ProjectOnPlane(transform.up, sN);
        sF.Normalize();
        if (lostFor > 0.5f) ResetCrawl(t, tn, "lost its grip");
        var where = Classify(sN);
        if (where != surf) { Log($"crawl: now on the {where} (from the {surf})"); surf = where; }
        // Walls count as high, for both the stalk trigger and the stalk's floor timer.
        onCeiling = surf != Surf.Floor;

        // Body trail: a point every TrailStep along the way.
        var live = SpineLive();
        // A trail point is added each time the spine has moved 0.08 m.
        if (trP.Count == 0 || (live - trP[^1]).sqrMagnitude >= TrailStep * TrailStep)
        {
            AddTrail(live, sN);
            lastBellyP = sP;
            lastBellyN = sN;
        }

        // Slack left by jumps is worked off at crawl speed, faster the more there is.
        headLag = Mathf.Max(0f, headLag - ((Mathf.Max(crawlSpeed, 0.8f) + 1.5f * headLag) * dt));

        var slow = Time.time < landSlowUntil;
        // The model eases toward the pose laid along the trail, slowly just after a restart.
        BodyPose(out var targetP, out var targetR);
        // Eases at rates 12/10 normally and 3 during the 1.2 s after a restart.
        rP = Vector3.Lerp(rP, targetP, 1f - Mathf.Exp(-dt * (slow ? 3f : 12f)));
        rQ = Quaternion.Slerp(rQ, targetR, 1f - Mathf.Exp(-dt * (slow ? 3f : 10f)));
        // The world pose is turned back into root space for the model transform and for
        // SyncHitbox.
        visOffset = Quaternion.Inverse(transform.rotation) * (rP - transform.position);
        visRot = Quaternion.Inverse(transform.rotation) * rQ;
        modelTf.localPosition = visOffset;
        modelTf.localRotation = visRot * modelBaseRot;
    }

    /// <summary>Sets the heading along the surface, if it has any part in it.</summary>
    private void Turn(Vector3 heading)
    {
        // Leaves the heading unchanged when the given direction lies along the normal.
        var f = Vector3.ProjectOnPlane(heading, sN);
        if (f.sqrMagnitude > 1e-4f) sF = f.normalized;
    }

    private Vector3 SpineLive() => sP + sN * (HS * modelScale);

    private void AddTrail(Vector3 p, Vector3 n)
    {
        // FIFO: the oldest point goes when the count passes 160.
        trP.Add(p);
        trN.Add(n);
        if (trP.Count > 160) { trP.RemoveAt(0); trN.RemoveAt(0); }
    }

    /// <summary>Fills the trail across a jump to another face: round the edge about its
    /// midpoint when the new point lies behind the old surface, straight otherwise. The
    /// length laid down is added to the slack the body works off.</summary>
    private void Jumped(Vector3 oldP, Vector3 oldN)
    {
        // Concave or flat jumps lay points every TrailStep, at least 2 steps (0.4 m gives 5 steps,
        // 4 inner points). Convex jumps, where the new point lies behind the old plane, lay 8
        // steps around the midpoint. The length laid is added to headLag so the body follows
        // instead of jumping.
        var off = HS * modelScale;
        var from = oldP + oldN * off;
        var to = sP + sN * off;
        // Skips the start point when it repeats the last trail entry.
        if (trP.Count == 0 || (trP[^1] - from).sqrMagnitude > 1e-6f) AddTrail(from, oldN);
        var arc = 0f;
        var pPrev = from;
        var convex = Vector3.Dot(sP - oldP, oldN) < 0f;
        var pivot = (oldP + sP) * 0.5f;
        var count = convex ? 8 : Mathf.Max(2, Mathf.CeilToInt((to - from).magnitude / TrailStep));
        for (var j = 1; j < count; j++)
        {
            var f = (float)j / count;
            var n = Vector3.Slerp(oldN, sN, f).normalized;
            var pt = convex ? pivot + n * off : Vector3.Lerp(from, to, f);
            AddTrail(pt, n);
            arc += (pt - pPrev).magnitude;
            pPrev = pt;
        }
        arc += (to - pPrev).magnitude;
        headLag += arc;
        lastBellyP = sP;
        lastBellyN = sN;
    }

    /// <summary>The point and normal at arc length d back along the trail from the spine;
    /// past its end the trail is extended straight.</summary>
    private Vector3 PathAt(float d, out Vector3 n)
    {
        var pos = SpineLive();
        n = sN;
        var arc = 0f;
        for (var i = trP.Count - 1; i >= 0; i--)
        {
            var seg = (trP[i] - pos).magnitude;
            if (seg > 1e-5f && arc + seg >= d)
            {
                var fr = (d - arc) / seg;
                n = Vector3.Slerp(n, trN[i], fr).normalized;
                return Vector3.Lerp(pos, trP[i], fr);
            }
            arc += seg;
            pos = trP[i];
            n = trN[i];
        }
        // Beyond the oldest point it continues along the line through the two oldest points, or
        // behind the heading if the trail is too short.
        var dir = trP.Count >= 2 ? trP[0] - trP[1] : trP.Count == 1 ? trP[0] - SpineLive() : -sF;
        dir = Vector3.ProjectOnPlane(dir, n);
        if (dir.sqrMagnitude < 1e-6f) dir = Vector3.ProjectOnPlane(-sF, n);
        return pos + dir.normalized * (d - arc);
    }

    /// <summary>Cumulative distance along the trail to every record.</summary>
    private void TrailArcs()
    {
        if (trArc.Length < trP.Count) trArc = new float[trP.Count + 32];
        var pos = SpineLive();
        var acc = 0f;
        for (var i = trP.Count - 1; i >= 0; i--)
        {
            acc += (trP[i] - pos).magnitude;
            pos = trP[i];
            trArc[i] = acc;
        }
    }

    /// <summary>Arc length back from the spine at which a body-local height sits.</summary>
    private float Arc(float y) => (TipY - y) * modelScale + headLag;

    /// <summary>The model's root pose: pointed from the hips toward the nose along the trail,
    /// lifted clear of any trail point under the body and of the surface under the hips.</summary>
    private void BodyPose(out Vector3 pos, out Quaternion rot)
    {
        var scale = modelScale;
        var off = HS * scale;
        TrailArcs();
        var nose = Arc(JY[0]);
        var tail = Arc(FeetY);
        var fwdAt = PathAt(nose, out var noseN);
        var hipAt = PathAt(tail, out var hipN);
        var flat = fwdAt - hipAt;
        flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : sF;
        var sUp = noseN + hipN;
        if (sUp.sqrMagnitude < 0.01f) sUp = noseN;
        sUp = Vector3.ProjectOnPlane(sUp, flat);
        sUp = sUp.sqrMagnitude > 1e-4f ? sUp.normalized : sN;
        pos = PathAt(Arc(0f), out _) - sUp * off;
        var lift = 0f;
        var band = LiftMargin * scale;
        // Trail points run from near the spine outward, so points short of the nose band are
        // skipped and the loop stops past the tail band.
        for (var i = trP.Count - 1; i >= 0; i--)
            if (!(trArc[i] < nose - band))
            {
                if (trArc[i] > tail + band) break;
                var by = trP[i] - trN[i] * off;
                var hgt = Vector3.Dot(by - pos, flat);
                if (hgt < FeetY * scale || hgt > JY[0] * scale) continue;
                lift = Mathf.Max(lift, Vector3.Dot(by - pos, sUp));
            }
        pos += sUp * lift;
        var hipPose = pos + flat * (FeetY * scale);
        var backPose = hipAt - hipN * off;
        var lackOut = -Vector3.Dot(hipPose - backPose, hipN);
        if (lackOut > 0f) pos += sUp * (lackOut / Mathf.Max(Vector3.Dot(sUp, hipN), LiftMargin));
        rot = Quaternion.LookRotation(flat, sUp);
    }

    /// <summary>Searches a grid on the wall's plane for a clear spot, off the wall and not
    /// over any surface, weighing the way there against the distance on to the target.</summary>
    private bool FindOpening(Vector3 t, out Vector3 best)
    {
        best = Vector3.zero;
        // On a horizontal surface there is no along-wall axis, so no search is made.
        var side = Vector3.Cross(Vector3.up, sN);
        if (side.sqrMagnitude < 1e-4f) return false;
        side.Normalize();
        var u = Vector3.Cross(sN, side);
        var o = sP + sN * LiftMargin;
        var bestCost = float.MaxValue;
        var found = Vector3.zero;
        bool Try(Vector3 g)
        {
            var lift = g + sN * LiftMargin;
            var cost = (g - sP).magnitude + ProbeAhead * (g - t).magnitude;
            // The cost test comes first so worse spots cost no physics queries.
            if (cost >= bestCost || Physics.CheckSphere(lift, TrailStep, Mask, QueryTriggerInteraction.Ignore) ||
                Physics.Linecast(o, lift, Mask, QueryTriggerInteraction.Ignore) ||
                Ray(lift, -sN, out _, 0.6f)) return false;
            bestCost = cost;
            found = g;
            return true;
        }
        // The extra 0.01 in each bound keeps the last grid value despite float error from repeated
        // addition.
        for (var a = -4f; a <= 4.01f; a += 0.4f)
            for (var b = -2.8f; b <= 2.81f; b += 0.4f)
                Try(sP + side * a + u * b);
        best = found;
        return bestCost < float.MaxValue;
    }

    /// <summary>Whether probes back from just below the next step's surface find a face
    /// round the edge.</summary>
    private bool WrapEdge(Vector3 np, Vector3 dir, out RaycastHit hit)
    {
        foreach (var k in new[] { 0.06f, 0.12f, 0.2f, 0.32f })
            if (Ray(np - sN * k, -dir, out hit, 0.6f) &&
                Vector3.Angle(hit.normal, sN) > 35f) return true;
        hit = default;
        return false;
    }

    private bool openFound;
    private Vector3 openPt;
    private float headLag;
    private float openTimer;

    /// <summary>Standing still on a flat stretch, swings the body round its middle toward the
    /// root's heading.</summary>
    private void TurnInPlace(float dt)
    {
        var heading = Vector3.ProjectOnPlane(transform.forward, sN);
        if (heading.sqrMagnitude < 1e-4f || headLag > 0.01f) return;
        var tail = Arc(FeetY);
        var arc = 0f;
        var pos = SpineLive();
        for (var i = trP.Count - 1; i >= 0 && arc < tail; i--)
        {
            if (Vector3.Angle(trN[i], sN) > 12f) return;
            arc += (trP[i] - pos).magnitude;
            pos = trP[i];
        }
        var hip = PathAt(tail, out _);
        var body = Vector3.ProjectOnPlane(SpineLive() - hip, sN);
        if (body.sqrMagnitude < 1e-4f) return;
        var angle = Vector3.SignedAngle(body, heading, sN);
        if (Mathf.Abs(angle) < 4f) return;
        var turn = Quaternion.AngleAxis(Mathf.Clamp(angle, -70f * dt, 70f * dt), sN);
        var pivot = Vector3.Lerp(hip, SpineLive(), 0.5f);
        sP = pivot + turn * (sP - pivot);
        sF = turn * sF;
        for (var i = 0; i < trP.Count; i++) trP[i] = pivot + turn * (trP[i] - pivot);
    }

    // Spine joint heights along the body, body-local.
    private static readonly float[] JY = { 0.231f, 0.53f, 0.834f, 1.64f };
    // Joint heights above the surface.
    private static readonly float[] JH = { 0.318f, 0.344f, 0.392f, 0.25f };
    // Underside depth of each spine segment.
    private static readonly float[] JLo = { 0.32f, 0.34f, 0.3f };
    private static readonly string[] SpineBones = { "Spine", "Chest", "Head" };

    private readonly Transform[] spineTf = new Transform[3];
    private readonly Quaternion[] bendQ = { Quaternion.identity, Quaternion.identity, Quaternion.identity };
    private bool spineSearched;

    /// <summary>
    /// Bones are found by exact name once. Joint 0 comes from the drawn pose and joints 1 to 3 from
    /// the trail. Each segment gets the rotation from its rest direction to its current one, capped
    /// at 150° and eased at rate 14, multiplied onto the rotation the bone holds when LateUpdate
    /// runs.
    /// </summary>
    private void BendSpine(float dt)
    {
        if (!spineSearched)
        {
            spineSearched = true;
            var all = modelTf.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < 3; i++)
                spineTf[i] = all.FirstOrDefault(x => x.name == SpineBones[i]);
            Log("spine bones " + (spineTf.All(x => x != null) ? "found" : "MISSING"));
        }
        if (spineTf[0] == null || spineTf[1] == null || spineTf[2] == null) return;

        var scale = modelScale;
        var off = HS * scale;
        var bandIn = LiftMargin * scale;
        TrailArcs();

        var p = new Vector3[4];
        var n = new Vector3[4];

        p[0] = rP + rQ * new Vector3(0f, JH[0] * scale, JY[0] * scale);
        n[0] = rQ * Vector3.up;
        for (var i = 1; i < 4; i++)
        {
            p[i] = PathAt(Arc(JY[i]), out n[i]);
            p[i] += n[i] * ((JH[i] - HS) * scale);
        }

        var bindRot = new Quaternion[3];
        for (var i = 0; i < 3; i++) bindRot[i] = spineTf[i].rotation;
        var upRest = rQ * Vector3.up;

        for (var i = 0; i < 3; i++)
        {
            var p0 = p[i];
            var p1 = p[i + 1];
            var sep = p1 - p0;
            var seg = sep.magnitude;
            if (seg < 1e-3f) continue;
            sep /= seg;
            var segN = n[i] + n[i + 1];
            var normal = Vector3.ProjectOnPlane(segN, sep);
            normal = normal.sqrMagnitude > 1e-4f ? normal.normalized : upRest;

            // How far trail points under this segment poke into its underside.
            var pen = 0f;
            // The band runs between the segment's two joint arcs, trimmed by LiftMargin at each
            // end.
            var hi = Arc(JY[i + 1]) - bandIn;
            var lo = Arc(JY[i]) + bandIn;
            for (var h = trP.Count - 1; h >= 0; h--)
            {
                var at = trArc[h];
                if (at < hi) continue;
                if (at > lo) break;
                // Weight rises from 0 to 1 over one band width in from each edge. Depth is boosted
                // by seg/along, up to 2.5×, for points near the near joint, and the total is
                // capped at 0.6 × scale.
                var wgt = Mathf.Min(1f, Mathf.Min((at - hi) / bandIn, (lo - at) / bandIn));
                var rel = (trP[h] - trN[h] * off) - p0;
                var along = Vector3.Dot(rel, sep);
                if (along <= 0f || along > seg) continue;
                var across = Vector3.Dot(rel - sep * along, normal) + JLo[i] * scale;
                if (across > 0f)
                    pen = Mathf.Max(pen, across * wgt * Mathf.Min(seg / Mathf.Max(along, 1e-3f), 2.5f));
            }
            pen = Mathf.Min(pen, 0.6f * scale);
            if (pen > 0f)
            {
                // lift the segment's far joint clear
                p1 += normal * pen;
                p[i + 1] = p1;
                sep = (p1 - p0).normalized;
                normal = Vector3.ProjectOnPlane(normal, sep).normalized;
            }
            var d0 = rQ * new Vector3(0f,
                (JH[i + 1] - JH[i]) * scale,
                (JY[i + 1] - JY[i]) * scale);
            var rot = Quaternion.LookRotation(sep, normal) * Quaternion.Inverse(Quaternion.LookRotation(d0, upRest));
            rot = Quaternion.RotateTowards(Quaternion.identity, rot, 150f);
            bendQ[i] = Quaternion.Slerp(bendQ[i], rot, 1f - Mathf.Exp(-dt * 14f));
        }
        for (var i = 0; i < 3; i++)
            spineTf[i].rotation = bendQ[i] * bindRot[i];
    }

    private Transform? headBone;
    private bool headSearched;

    /// <summary>
    /// Runs only while crawling, after BendSpine so the look adds to the bent head. Every 0.3 s it
    /// looks at the stalked target, else at the nearest controlled, living, inside player within 14
    /// m in clear sight; with no one to look at, it drifts with Perlin noise.
    /// </summary>
    protected override void LateUpdate()
    {
        base.LateUpdate();
        if (isEnemyDead || modelTf == null || !crawling) return;
        if (!headSearched)
        {
            headSearched = true;
            headBone = modelTf.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "Head");
            Log("head bone " + (headBone != null ? "found" : "MISSING"));
        }
        var dt = Time.deltaTime;
        BendSpine(dt);
        if (headBone == null) return;
        var up = bendQ[2] * (rQ * Vector3.up);
        var fwd = bendQ[2] * (rQ * Vector3.forward);
        lookCheck -= dt;
        if (lookCheck <= 0f)
        {
            lookCheck = 0.3f;
            lookAt = currentBehaviourStateIndex == (int)State.Stalking ? targetPlayer : null;
            if (lookAt == null && StartOfRound.Instance != null)
            {
                // nearest player in sight within 14 m
                var nearest = 14f;
                foreach (var pl in StartOfRound.Instance.allPlayerScripts)
                    if (pl != null && pl.isPlayerControlled && !pl.isPlayerDead && pl.isInsideFactory)
                    {
                        var d = Vector3.Distance(pl.gameplayCamera.transform.position, headBone.position);
                        if (d < nearest && !Physics.Linecast(headBone.position, pl.gameplayCamera.transform.position, Mask, QueryTriggerInteraction.Ignore))
                            { nearest = d; lookAt = pl; }
                    }
            }
        }
        float yaw;
        float pitch;
        if (lookAt != null && lookAt.gameplayCamera != null)
        {
            var to = lookAt.gameplayCamera.transform.position - headBone.position;
            yaw = Vector3.SignedAngle(fwd, Vector3.ProjectOnPlane(to, up), up);
            // Positive pitch tips the head down, so a player above gives a negative value.
            pitch = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(to.normalized, up), -1f, 1f)) * Mathf.Rad2Deg;
        }
        else
        {
            var t = Time.time * 0.35f + thisEnemyIndex * 7f;
            yaw = (Mathf.PerlinNoise(t, 1.7f) - 0.5f) * 140f;
            pitch = (Mathf.PerlinNoise(4.2f, t) - 0.5f) * 40f;
        }
        // Eases at rate 5 when looking at someone and 2 when idle; yaw is held to ±80° and pitch
        // to −45..30°.
        var tau = 1f - Mathf.Exp(-dt * (lookAt != null ? 5f : 2f));
        headYaw = Mathf.Lerp(headYaw, Mathf.Clamp(yaw, -80f, 80f), tau);
        headPitch = Mathf.Lerp(headPitch, Mathf.Clamp(pitch, -45f, 30f), tau);
        var side = Vector3.Cross(up, fwd);
        headBone.rotation = Quaternion.AngleAxis(headYaw, up) * Quaternion.AngleAxis(headPitch, side) * headBone.rotation;
    }

    private float headYaw, headPitch, lookCheck;
    private PlayerControllerB? lookAt;
    private BoxCollider? hitBox;
    private Vector3 boxCenter0, boxSize0;
    private bool boxProne, boxInit;

    /// <summary>Swaps the hitbox between its prefab size and a low, long box for crawling.</summary>
    private void SetBoxProne(bool prone)
    {
        if (!boxInit)
        {
            boxInit = true;
            var col = transform.Find("Collision");
            hitBox = col != null ? col.GetComponent<BoxCollider>() : null;
            if (hitBox != null) { boxCenter0 = hitBox.center; boxSize0 = hitBox.size; }
        }
        if (hitBox == null || prone == boxProne) return;
        boxProne = prone;
        hitBox.center = prone ? new Vector3(0f, 0.55f, 0.5f) : boxCenter0;
        hitBox.size = prone ? new Vector3(2f, 1.1f, 2.8f) : boxSize0;
    }

    /// <summary>The collision and scan node follow where the model is drawn, every frame,
    /// so hits and scans land on the body rather than the root.</summary>
    private void SyncHitbox()
    {
        if (!hitboxFound)
        {
            hitboxFound = true;
            hitboxTf = transform.Find("Collision");
            scanTf = transform.Find("ScanNode");
            if (hitboxTf != null) hitboxBase = hitboxTf.localPosition;
            if (scanTf != null) scanBase = scanTf.localPosition;
            Log($"hitbox follows model: collision={hitboxTf != null} scan={scanTf != null}");
        }
        if (hitboxTf != null)
        {
            // The base local position is turned by visRot and offset by visOffset, matching how
            // the model is placed.
            hitboxTf.localPosition = visOffset + visRot * hitboxBase;
            hitboxTf.localRotation = visRot;
        }
        if (scanTf != null)
            scanTf.localPosition = visOffset + visRot * (boxProne ? new Vector3(0f, 0.7f, 0.6f) : scanBase);
    }

    // While flying: rustling, the odd wall hit, and flickering lamps nearby.
    private float rustleTimer;

    /// <summary>
    /// Runs on every client from Update while hunting or searching. Wall-hit shakes only reach a
    /// living local player within 10 m. Each flicker tick starts at most one lamp: the first in
    /// list order that is on, inside, not already flickering, past its 10 s cooldown and within
    /// LightFlickerRadius; one in five ends in a pop.
    /// </summary>
    private void FlightEffects(float dt)
    {
        rustleTimer -= dt;
        if (rustleTimer <= 0f)
        {
            rustleTimer = R(rng, 1.6f, 3f);
            PlayOneShot(creatureSFX, Pick("rustle"), 0.7f);
        }
        wallHitTimer -= dt;
        if (wallHitTimer <= 0f)
        {
            wallHitTimer = R(rng, 8f, 16f);
            PlayOneShot(creatureSFX, Pick("wallhit"), 0.9f);
            var lp = GameNetworkManager.Instance.localPlayerController;
            if (lp != null && !lp.isPlayerDead && Vector3.Distance(lp.transform.position, transform.position) < 10f)
                Shake(ScreenShakeType.Small);
        }
        flickerTimer -= dt;
        if (flickerTimer > 0f || RoundManager.Instance == null) return;
        flickerTimer = R(rng, 1.2f, 2.5f);
        var org = modelTf != null ? modelTf.position : transform.position;
        foreach (var l in RoundManager.Instance.allPoweredLights)
        {
            if (l == null || !l.enabled || flickering.Contains(l) || !TTIPresence.InsidePos(l.transform.position)) continue;
            if (lightCooldown.TryGetValue(l, out var cd) && Time.time < cd) continue;
            if (Vector3.Distance(l.transform.position, org) > C.LightFlickerRadius.Value) continue;
            lightCooldown[l] = Time.time + 10f;
            StartCoroutine(Flicker(l, rng.NextDouble() < 0.2));
            return;
        }
    }

    /// <summary>
    /// Toggles the lamp until the end time; a pop leaves it off for a while first. The lamp is then
    /// turned back on and stays in the flickering set 1.5 s longer so it is not picked again at
    /// once. Sounds play only if the local player perceives them.
    /// </summary>
    private IEnumerator Flicker(Light l, bool pop)
    {
        flickering.Add(l);
        var clip = Pick("bulb_buzz");
        if (clip != null && LocalPerceives) AudioSource.PlayClipAtPoint(clip, l.transform.position, 0.3f * Gain(clip));
        var end = Time.time + R(rng, 0.6f, 1.1f);
        while (Time.time < end && l != null)
        {
            l.enabled = !l.enabled;
            yield return new WaitForSeconds(R(rng, 0.03f, 0.12f));
        }
        if (l == null) { flickering.Remove(l!); yield break; }
        if (pop)
        {
            var p = Pick("bulb_pop");
            if (p != null && LocalPerceives) AudioSource.PlayClipAtPoint(p, l.transform.position, 0.5f * Gain(p));
            l.enabled = false;
            yield return new WaitForSeconds(R(rng, 3f, 6f));
            if (l == null) { flickering.Remove(l!); yield break; }
        }
        l.enabled = true;
        yield return new WaitForSeconds(1.5f);
        flickering.Remove(l);
    }

    /// <summary>
    /// Stopping all coroutines also stops any stutter or flicker mid-way, so held lamps are
    /// switched back on here and the model returns to the root with the prone box.
    /// </summary>
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        wrapVictim = null;
        wrapVictimClient = null;
        StopAllCoroutines();
        SafeBool("wrap", false);
        foreach (var l in flickering) if (l != null) l.enabled = true;
        flickering.Clear();
        visOffset = Vector3.zero;
        visRot = Quaternion.identity;
        crawling = false;
        SetBoxProne(true);
        SyncHitbox();
    }
}
