/*
 * Runs a creature's behaviour as a four-state machine. On the owner, each AI interval dispatches
 * to one state. Roaming and Hunting look for players below the configured health, then follow them
 * by sight, by their last seen spot or by a random point near them. A hit sets a provoked flag and
 * switches to Rampage, which charges any visible player. Any state that gets within hug range
 * starts a timed Hug that kills the victim, and EndHugState then picks the next state. Client RPCs
 * replay the voices, loops, fear, hold and gore on every client.
 */
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TrueTerrorInside;

public class CaregiverAI : TTIMonsterAI
{
    public enum State { Roaming, Hunting, Rampage, Hug }

    /// <summary>
    /// Set on the first hit that counts in OnDamaged; nothing here clears it, so every later hug
    /// ends back in Rampage.
    /// </summary>
    private bool provoked;
    private float rampageStart;
    /// <summary>
    /// These hold absolute Time.time deadlines, not durations.
    /// </summary>
    private float areaTimer, voiceTimer, sobTimer;
    private Vector3 lastSeenPos, areaPoint;
    private bool hasArea;
    private string lastVoice = "";
    /// <summary>
    /// Starting at -100 makes the 10 s "recently seen" checks fail until a real sighting; reaching
    /// the last seen spot resets it to -100 again.
    /// </summary>
    private float lastSeenTime = -100f;
    private PlayerControllerB hugVictim;
    private float hugStart;
    private int hugPhase; // 0 hold, 1 squeeze, 2 burst done
    /// <summary>
    /// Remembers the last loop slot sent so Rampage does not resend the same loop RPC on every
    /// tick.
    /// </summary>
    private string loopNow = "";
    /// <summary>
    /// Hug timeline from hugStart: shhh at 2.12 s, squeeze at 2.5 s, kill at 3.3 s, state ends at
    /// 4.7 s.
    /// </summary>
    private const float PoorThingSeconds = 2.5f;
    private const float ShhhAt = 2.12f;
    private const float SqueezeKillAt = 0.8f;
    private const float HugRecover = 1.4f;
    private const float FearAfterGrab = 0.5f;
    private const float ComeHereRange = 9f;
    private float comeHereUntil;
    private bool shhhDone;

    private Configuration.CaregiverConfig C => Plugin.Cfg.Caregiver;
    protected override Configuration.CreatureConfig Cfg => C;
    protected override string LogTag => "Caregiver";
    /// <summary>
    /// Speeds above 4 count as running and switch step sound, stride and volume.
    /// </summary>
    protected override string StepSlot(float speed) => speed > 4f ? "rampagestep" : "step";
    protected override float[] StepPhases => new float[] { 0f, 0.5f };
    protected override float WallClearance => 0.85f;
    protected override float StrideLength(float speed) => (speed > 4f ? 1.8f : 1.1f) * modelScale;
    protected override float StepVolume(float speed) => speed > 4f ? 0.55f : 0.3f;

    public override void Start()
    {
        base.Start();
        if (IsServer)
        {
            SwitchToBehaviourStateOnLocalClient((int)State.Roaming);
            // First wail comes 15–35 s after spawn.
            sobTimer = Time.time + R(rng, 15f, 35f);
            Log($"Ready: roaming, senses players below {C.SenseHP.Value} HP ({(C.TargetNearest.Value ? "nearest" : "lowest HP")} first)");
        }
    }

    /// <summary>
    /// Gaps of 99 s or more, including the initial -100, print as "never".
    /// </summary>
    protected override string HeartbeatExtra() =>
        $"provoked={provoked} lastSeen={(Time.time - lastSeenTime < 99f ? (Time.time - lastSeenTime).ToString("0") + "s" : "never")} area={(hasArea ? V(areaPoint) : "-")} targetHP={(targetPlayer != null ? targetPlayer.health : -1)}";

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        // Only the owner drives movement and state changes.
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead || !IsOwner) return;
        switch ((State)currentBehaviourStateIndex)
        {
            case State.Roaming: DoRoaming(); break;
            case State.Hunting: DoHunting(); break;
            case State.Rampage: DoRampage(); break;
            case State.Hug: DoHug(); break;
        }
    }

    /// <summary>
    /// The smaller key wins, and ties keep the earlier player. With SenseHP 50, a 30 HP player at
    /// 10 m and a 45 HP player at 3 m, nearest mode picks the 45 HP one; otherwise the 30 HP one is
    /// picked. Returns null when nobody is below the threshold.
    /// </summary>
    private PlayerControllerB FindHurt()
    {
        PlayerControllerB best = null;
        float bestKey = float.MaxValue;
        foreach (var p in InsidePlayers())
        {
            if (p.health >= C.SenseHP.Value) continue;
            float key = C.TargetNearest.Value ? Vector3.Distance(p.transform.position, transform.position) : p.health;
            if (key < bestKey) { bestKey = key; best = p; }
        }
        return best;
    }

    private void AmbientVoice(bool hunting)
    {
        // Wails at most once per random 50–110 s window.
        if (Time.time < sobTimer) return;
        sobTimer = Time.time + R(rng, 50f, 110f);
        WailClientRpc();
        Log("WAIL");
    }

    [ClientRpc]
    public void WailClientRpc()
    {
        // Uses the loop source only while it is idle, so an active loop is not cut off.
        if (loopSource != null && !loopSource.isPlaying) PlayOneShot(loopSource, Pick("sob"), 0.85f);
    }

    //  roaming / hunting

    private void DoRoaming()
    {
        Roam(C.WalkSpeed.Value);
        AmbientVoice(false);
        PlayerControllerB hurt = FindHurt();
        if (hurt != null)
        {
            SetTarget(hurt, $"sensed {hurt.health} HP");
            // Forgets any old search point so the next one is rolled around the new target.
            hasArea = false; areaTimer = 0f;
            SetState(State.Hunting, "sensed a hurt player");
        }
    }

    private void DoHunting()
    {
        AmbientVoice(true);
        PlayerControllerB hurt = FindHurt();
        if (hurt == null)
        {
            SetTarget(null, "nobody hurt any more");
            SetState(State.Roaming, "target healed, dead or gone");
            return;
        }
        // The target is re-evaluated every interval, so a more hurt or closer player takes over at
        // once.
        if (hurt != targetPlayer)
        {
            SetTarget(hurt, $"better target ({hurt.health} HP)");
            hasArea = false; areaTimer = 0f;
        }
        PlayerControllerB t = targetPlayer;
        float dist = Vector3.Distance(transform.position, t.transform.position);
        bool sees = CanSee(t, 35f, 140f);
        if (sees)
        {
            if (Time.time - lastSeenTime > 2f) Log($"SEES {Who(t)} at {dist:0.0} m, following");
            lastSeenTime = Time.time;
            lastSeenPos = t.transform.position;
            hasArea = false;
            StopRoam();
            agent.speed = C.FollowSpeed.Value;
            SetMovingTowardsTargetPlayer(t);
            // The range scales with the model; at scale 1.2 it is 10.8 m. The 12 s cooldown stops
            // the line repeating.
            if (dist <= ComeHereRange * modelScale && Time.time >= comeHereUntil)
            {
                comeHereUntil = Time.time + 12f;
                VoiceClientRpc("aww");
                Log($"VOICE aww (come here) at {dist:0.0} m");
            }
            if (dist <= C.HugRange.Value) StartHug(t);
            return;
        }
        // Without sight it first walks to the last seen spot for up to 10 s; arriving within 1.5 m
        // ends that early.
        movingTowardsTargetPlayer = false;
        agent.speed = C.FollowSpeed.Value;
        if (Time.time - lastSeenTime < 10f)
        {
            StopRoam();
            SetDestinationToPosition(lastSeenPos, false);
            if (Vector3.Distance(transform.position, lastSeenPos) < 1.5f) lastSeenTime = -100f;
            return;
        }
        // A new rough point is rolled when there is none, when the refresh time has run out, or
        // when it is within 2 m of the current one. Each point is rolled around the target's real
        // position, so searches drift toward them without sight.
        if (!hasArea || Time.time >= areaTimer || Vector3.Distance(transform.position, areaPoint) < 2f)
        {
            areaPoint = RoundManager.Instance.GetRandomNavMeshPositionInRadius(t.transform.position, C.SenseAreaRadius.Value);
            hasArea = true;
            areaTimer = Time.time + C.SenseAreaRefresh.Value;
            Log($"AREA new rough search point {V(areaPoint)} ({Vector3.Distance(areaPoint, t.transform.position):0} m from {Who(t)})");
        }
        StopRoam();
        SetDestinationToPosition(areaPoint, false);
    }

    protected override void OnDamaged(int dmg, PlayerControllerB by)
    {
        // Only the first hit that counts acts. A hit from a player that Affects rejects is
        // ignored, but a null attacker still provokes.
        if (provoked || (by != null && !Affects(by))) return;
        provoked = true;
        Log($"PROVOKED by {Who(by)}: scream, rampage for the rest of the day");
        TriggerClientRpc("scream");
        VoiceClientRpc("scream");
        LoopClientRpc("sob", false);
        FearClientRpc(C.FearOnScream.Value, 30f, false);
        rampageStart = Time.time;
        if (currentBehaviourStateIndex != (int)State.Rampage)
        {
            // The attacker becomes the target with a fresh last seen spot, so the rampage heads
            // for them even unseen.
            if (by != null && !by.isPlayerDead && !Spared(by))
            {
                SetTarget(by, "hit me");
                lastSeenPos = by.transform.position;
                lastSeenTime = Time.time;
            }
            // A hold that has not killed yet ends on every client before the rampage.
            if (currentBehaviourStateIndex == (int)State.Hug && hugPhase < 2) { HugEndClientRpc(); hugVictim = null; }
            SetState(State.Rampage, "took damage");
        }
    }

    private void DoRampage()
    {
        LoopClientRpcIfChanged("breath_loop");
        // Stands still for 1.6 s after the scream before charging.
        if (Time.time - rampageStart < 1.6f)
        {
            agent.speed = 0f;
            StopRoam();
            return;
        }
        PlayerControllerB sees = null;
        float best = float.MaxValue;
        foreach (var p in InsidePlayers())
        {
            float key = Vector3.Distance(transform.position, p.transform.position);
            // With this bias, the current target at 8 m scores 3 and beats another player at 6 m.
            if (p == targetPlayer) key -= 5f; // keep beating the one she is chasing
            // Line of sight is only tested for players who would win on distance.
            if (key < best && CanSee(p, 40f, 140f)) { best = key; sees = p; }
        }
        if (sees != null)
        {
            if (sees != targetPlayer) SetTarget(sees, "rampage: saw them");
            lastSeenTime = Time.time;
            lastSeenPos = sees.transform.position;
            StopRoam();
            agent.speed = C.RunSpeed.Value;
            SetMovingTowardsTargetPlayer(sees);
            if (Vector3.Distance(transform.position, sees.transform.position) <= C.HugRange.Value) StartHug(sees);
            return;
        }
        movingTowardsTargetPlayer = false;
        if (Time.time - lastSeenTime < 10f)
        {
            StopRoam();
            agent.speed = C.RunSpeed.Value;
            SetDestinationToPosition(lastSeenPos, false);
            if (Vector3.Distance(transform.position, lastSeenPos) < 1.5f) lastSeenTime = -100f;
            return;
        }
        if (targetPlayer != null) SetTarget(null, "rampage: lost everyone");
        // Having lost everyone, it keeps prowling at 75% of run speed.
        Roam(C.RunSpeed.Value * 0.75f, false);
    }

    private void SetState(State s, string why) => SetState((int)s, why);

    private void LoopClientRpcIfChanged(string slot)
    {
        if (loopNow == slot) return;
        loopNow = slot;
        LoopClientRpc(slot, true);
    }

    //  hug and kill

    private void StartHug(PlayerControllerB p)
    {
        // Skips players another enemy is already holding, and spared players.
        if (p.inAnimationWithEnemy != null || Spared(p)) return; // someone already has them, or Hung to Dry
        StopRoam();
        movingTowardsTargetPlayer = false;
        agent.speed = 0f;
        hugVictim = p;
        hugStart = Time.time;
        hugPhase = 0;
        shhhDone = false;
        SetState(State.Hug, "caught " + Who(p));
        Log($"HUG begins on {Who(p)} ({p.health} HP)");
        // Clearing this makes Rampage resend its breathing loop after the hug, since the clients'
        // loop is cleared at hug start.
        loopNow = "";
        HugBeginClientRpc((int)p.playerClientId, C.FearOnPoorThing.Value);
    }

    private void DoHug()
    {
        agent.speed = 0f;
        PlayerControllerB p = hugVictim;
        float t = Time.time - hugStart;
        // Spared is only checked before the kill; after the kill the victim is expected to be
        // dead.
        if (p == null || p.isPlayerDead || !p.isPlayerControlled || (hugPhase < 2 && Spared(p)))
        {
            if (hugPhase < 2)
            {
                Log("HUG aborted (" + (p == null ? "no victim" : Spared(p) ? "victim wrapped (Hung to Dry)" : "victim died or left") + ")");
                HugEndClientRpc();
            }
            // Before the kill the state ends at once. After it, the wait runs to 4.7 s, matching
            // the normal end.
            if (t > (hugPhase == 2 ? HugRecover + 3.3f : 0f)) EndHugState();
            return;
        }
        if (hugPhase == 0 && !shhhDone && t >= ShhhAt) { shhhDone = true; VoiceClientRpc("shhh"); Log("VOICE shhh"); }
        // The phase changes happen in order because each check needs the phase set by the one
        // before.
        if (hugPhase == 0 && t >= PoorThingSeconds) { hugPhase = 1; TriggerClientRpc("hug"); Log("HUG squeeze"); }
        if (hugPhase == 1 && t >= PoorThingSeconds + SqueezeKillAt)
        {
            hugPhase = 2;
            Log($"KILL {Who(p)}: hug burst, no body");
            // Kills the victim, then plays the burst 1 m above where they stood.
            KillPlayerClientRpc((int)p.playerClientId, false, 8, 0, Vector3.zero);
            HugBurstClientRpc(p.transform.position + Vector3.up * 1f, C.FearOnKill.Value);
        }
        if (hugPhase == 2 && t >= PoorThingSeconds + SqueezeKillAt + HugRecover) EndHugState();
    }

    private void EndHugState()
    {
        hugVictim = null;
        // A provoked creature goes back to Rampage with rampageStart set 10 s back, which skips
        // the 1.6 s standstill. In Hunting, the next interval re-picks the target through
        // FindHurt.
        if (provoked) { rampageStart = Time.time - 10f; SetState(State.Rampage, "hug done, still provoked"); }
        else if (FindHurt() != null) SetState(State.Hunting, "hug done, another hurt player");
        else { SetTarget(null, "hug done"); SetState(State.Roaming, "hug done"); }
    }

    [ClientRpc]
    public void HugBeginClientRpc(int playerId, float fear)
    {
        // Runs on every client, turning flat toward the victim before the hold begins.
        PlayerControllerB p = PlayerById(playerId);
        if (p == null) return;
        Vector3 faceP = p.transform.position - transform.position;
        faceP.y = 0;
        // A near-zero direction is skipped because LookRotation needs a nonzero vector.
        if (faceP.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(faceP);
        SetLoop("", false);
        BeginHold(p, false);
        PlayOneShot(creatureVoice, Pick("poorthing"), 1.0f);
        StartCoroutine(FearLater(fear, FearAfterGrab));
    }

    private IEnumerator FearLater(float fear, float s)
    {
        yield return new WaitForSeconds(s);
        // Fear is applied only if this client still holds someone after 0.5 s, so an aborted hug
        // causes no fear.
        if (heldPlayer != null) ApplyLocalFear(fear, 20f, true);
    }

    [ClientRpc]
    public void HugBurstClientRpc(Vector3 at, float fear)
    {
        // The hold is released before the gore so the victim is no longer posed.
        EndHold(false);
        PlayOneShot(creatureSFX, Pick("kill"), 1.0f);
        TTIBlood.GoreSound(creatureSFX, 1f);
        TTIBlood.Splash(at, 3);
        // The blood ring is centred 0.7 m in front of the creature.
        TTIBlood.Ring(blood, transform.TransformPoint(new Vector3(0f, 0f, 0.7f)), 10, 1.6f, 1.3f);
        ApplyLocalFear(fear, 30f, true);
    }

    [ClientRpc]
    public void HugEndClientRpc()
    {
        EndHold(false);
    }

    // holds the victim at arm's length, facing her
    protected override (Vector3, Quaternion) HoldPose(PlayerControllerB p, float t)
    {
        // The victim is placed 0.65 m (scaled) ahead of the creature and turned flat to face its
        // pivot. If the two points coincide, the victim keeps their own rotation.
        Vector3 pos = transform.TransformPoint(new Vector3(0f, 0f, 0.65f * modelScale));
        Vector3 face = transform.position - pos;
        face.y = 0;
        return (pos, face.sqrMagnitude > 0.001f ? Quaternion.LookRotation(face) : p.transform.rotation);
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // Clears the victim reference so a dead creature keeps no hold on a player.
        hugVictim = null;
    }
}
