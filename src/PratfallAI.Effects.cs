/*
 * A partial class of a networked monster that replays its effects on every client. Server-write
 * variables share its state flags, and ClientRpc methods run the visible and audible parts on each
 * machine: a flickering flashlight, a wire object, stab and grin effects, an egg blast with local
 * damage and knockback, and grabbing, honking and dropping a horn. A coroutine echoes the local
 * player's own footsteps from behind them. The horn in `held` links the grab, honk and drop calls,
 * so a honk plays only between a grab and a drop. KillEnemy and OnDestroy tear down the wire and
 * horn before the base teardown runs.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TrueTerrorInside;

public partial class PratfallAI : TTIMonsterAI
{
    /// <summary>
    /// Only the host can write these four variables, and every client reads them through Netcode
    /// sync. KillEnemy puts SoloViewer back to -1 and Vanished back to false.
    /// </summary>
    public NetworkVariable<int> SoloViewer =
        new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public NetworkVariable<bool> Vanished =
        new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public NetworkVariable<bool> Noisy =
        new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public NetworkVariable<bool> NeedleOut =
        new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private int debugTauntIndex = -1;

    /// <summary>
    /// Nine taunt kinds in a fixed order.
    /// </summary>
    private static readonly TauntKind[] AllTaunts =
    {
        TauntKind.Trip, TauntKind.Friend, TauntKind.Footsteps, TauntKind.Applause,
        TauntKind.Closer, TauntKind.Flashlight, TauntKind.Balloon, TauntKind.Laugh, TauntKind.Horn,
    };

    /// <summary>
    /// A y of -9999 marks "no position"; hideSpot and spot start equal to it.
    /// </summary>
    private static readonly Vector3 NoSpot = new(0f, -9999f, 0f);
    private Vector3 hideSpot = NoSpot;
    private Vector3 spot = NoSpot;
    private float killEyeH = 2.3f;
    /// <summary>
    /// These timestamps start at -1, below any Time.time value.
    /// </summary>
    private float corneredUnseenSince = -1f;
    private float strandedSince = -1f;
    private float wireSearchSince = -1f;
    private float exitPrev = -1f;
    private List<Vector3> exits = new();
    private float frozenSince = -1f;
    /// <summary>
    /// The -99 starting values lie well before the first frame's Time.time.
    /// </summary>
    private float lastFreeze = -99f;
    private float dummyTurnAt = -1f;
    private int[] frillShape = new int[0];
    private Texture2D[] frillTex = new Texture2D[4];
    private float frillRate = 7f;
    private int frillStageShown = -1;
    private bool needleShown = true;
    private float clapPhase = -1f;
    private bool shownLocal = true;
    private Renderer[] modelRenderers = new Renderer[0];
    private float stabStart = -1f;
    private float needleTip = -1f;
    private int killLookId = -1;
    private float doorsAt = -99f;
    private float wireSearchAt = -99f;
    private float wireFailLogAt = -99f;
    private float windupStart = -1f;
    private float lureSeenSince = -1f;

    // Mirror running: slow quick steps behind them for a while.
    private IEnumerator MirrorSteps(float seconds)
    {
        // Reads the local player, so each client echoes only its own player's steps.
        var me = GameNetworkManager.Instance.localPlayerController;
        float end = Time.time + seconds;
        float next = -1f;
        // It hears what they hear: the steps come back only in the time they
        // travelled, at the pace they moved.
        var prev = me.transform.position;
        // The side is picked once per run, so every echo comes from the same side.
        float side = rng.NextDouble() < 0.5 ? -1f : 1f;
        // moveStart is when movement began, stopAt is when it ended, and stepping says whether
        // echoes are playing.
        float moveStart = -1f, stopAt = -1f; bool stepping = false; float interval = 0.5f;
        Log($"MIRROR STEPS for {seconds:0.0} s");
        while (Time.time < end && me != null && !me.isPlayerDead)
        {
            yield return null;
            // Horizontal speed comes from the displacement per frame. deltaTime is floored at
            // 0.001 so a zero delta can't divide by zero. For example, 0.1 m in 0.02 s gives 5
            // m/s.
            var v = (me.transform.position - prev) / Mathf.Max(Time.deltaTime, 0.001f); v.y = 0f;
            prev = me.transform.position;
            bool moving = v.magnitude > 1.2f;
            if (moving)
            {
                // Echoes come every 0.33 s while sprinting and every 0.5 s otherwise.
                interval = me.isSprinting ? 0.33f : 0.5f;
                stopAt = -1f;
                moveStart = moveStart < 0f ? Time.time : moveStart;
                // Echoes start only after 0.5 s of steady movement, and the first one plays at
                // once because next is set to now.
                if (!stepping && Time.time - moveStart >= 0.5f) { stepping = true; next = Time.time; }
            }
            else
            {
                moveStart = -1f;
                stopAt = stopAt < 0f ? Time.time : stopAt;
                // Echoes stop only after 0.65 s of standing still, so brief pauses don't cut them
                // off.
                if (stepping && Time.time - stopAt >= 0.65f) stepping = false;
            }
            // With no behindSrc the sound is skipped, but movement tracking keeps running until
            // the time runs out.
            if (stepping && Time.time >= next && behindSrc != null)
            {
                next = Time.time + interval;
                // The camera's forward is flattened. If the player looks almost straight up or
                // down, the flat vector is near zero, so the body's forward is used instead.
                var f = me.gameplayCamera.transform.forward; f.y = 0f;
                f = f.sqrMagnitude > 0.0001f ? f.normalized : me.transform.forward;
                // Cross(up, forward) gives the flat right-hand direction.
                var r = Vector3.Cross(Vector3.up, f);
                // Places the sound 3.5–5 m behind the player, 1.4–2.2 m to the chosen side and 0.2
                // m up. For example, 4 m back and 1.8 m left.
                behindSrc.transform.position = me.transform.position - f * R(rng, 3.5f, 5f)
                    + r * side * R(rng, 1.4f, 2.2f) + Vector3.up * 0.2f;
                PlayOneShot(behindSrc, Pick("step"), me.isSprinting ? 0.75f : ClapAnimSpeed);
            }
        }
    }

    // --- light flicker: the player's flashlight or helmet light.
    [ClientRpc]
    public void FlickerClientRpc(int playerId, float seconds, float off)
    {
        var p = PlayerById(playerId);
        if (p == null) return;
        // If a flicker is already running for this player, this call only moves flickerUntil and
        // flickerOff, so one coroutine serves every call; one for another player ends the old
        // flicker and starts its own. Passing 0 seconds ends a running flicker, because it sets
        // flickerUntil to now.
        bool wasFlick = Time.time < flickerUntil && flickerFor == p;
        flickerUntil = Time.time + seconds; flickerOff = off;
        if (seconds > 0f && !wasFlick)
        {
            flickerFor = p;
            StartCoroutine(Flicker(p));
        }
    }

    private IEnumerator Flicker(PlayerControllerB p)
    {
        // Only a held or pocketed flashlight flickers; a player with neither gets nothing.
        var fl = (p.currentlyHeldObjectServer as FlashlightItem) ?? (p.pocketedFlashlight as FlashlightItem);
        if (fl == null) yield break;
        Log("FLICKER " + p.playerUsername + "'s " + fl.itemProperties.itemName);
        while (Time.time < flickerUntil && flickerFor == p)
        {
            // The light is lit on a tick when Random.value beats off. With off at 0.7 it is lit
            // about 30% of the time, and each tick lasts 30–120 ms.
            bool bit = Random.value > flickerOff;
            // Each state is ANDed with isBeingUsed, so a light that is switched off stays dark.
            if (fl.flashlightBulb != null) fl.flashlightBulb.enabled = bit && fl.isBeingUsed;
            if (fl.flashlightBulbGlow != null) fl.flashlightBulbGlow.enabled = bit && fl.isBeingUsed;
            if (p.helmetLight != null && fl.usingPlayerHelmetLight)
                p.helmetLight.enabled = bit && fl.isBeingUsed;
            yield return new WaitForSeconds(Random.Range(0.03f, 0.12f));
        }
        // When the window ends, the light goes back to the item's real on or off state.
        bool on = fl.isBeingUsed;
        if (fl.usingPlayerHelmetLight) { if (p.helmetLight != null) p.helmetLight.enabled = on; }
        else { if (fl.flashlightBulb != null) fl.flashlightBulb.enabled = on;
               if (fl.flashlightBulbGlow != null) fl.flashlightBulbGlow.enabled = on; }
    }

    // --- wire: rebuilt on each client.
    [ClientRpc]
    public void WireClientRpc(bool on, Vector3 at, Vector3 dir)
    {
        // The old wire is destroyed first, so each client holds at most one. A call with on false
        // only removes it.
        if (wire != null) { Destroy(wire); wire = null; }
        if (on) wire = PratfallFx.Wire(at, dir);
    }

    // --- needle: the stab, and the wound when the eye was open ---------
    [ClientRpc]
    public void StabEyeClientRpc(int playerId, int eye, Vector3 eyePos)
    {
        // Eye 1 plays "stab" and leaves a blood drop, and any other value plays "kill". Every
        // client gets the sound and the splash.
        PlayOneShot(creatureSFX, Pick(eye == 1 ? "stab" : "kill"), 1f);
        TTIBlood.Splash(eyePos + Vector3.up * 0.1f, 1);
        if (eye == 1) { TTIBlood.Drop(blood, eyePos, 0.6f); }
        // Half-blindness and the big shake apply only on the stabbed player's own client.
        if (!IsLocalId(playerId)) return;
        if (eye == 1) { TTIHalfBlind.Set(true); Shake(ScreenShakeType.Big); }
    }

    // --- grin: paint on the player's face -----------------
    [ClientRpc]
    public void GrinClientRpc(int playerId, Vector3 faceDir)
    {
        var p = PlayerById(playerId);
        if (p == null) return;
        TTIBlood.GoreSound(creatureSFX, 0.8f);
        StartCoroutine(PratfallFx.PaintGrin(p, faceDir, Log));
    }

    // Egg: the vanilla egg's explosion and sound, with a small knockback.
    [ClientRpc]
    public void EggClientRpc(Vector3 at, int damage, float knock)
    {
        GameObject vis = null;
        AudioClip clip = null;
        // Uses the first item whose name contains "egg" in any case and that has a
        // StunGrenadeItem, taking its explosion prefab and sound.
        var items = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList.itemsList : null;
        if (items != null)
            foreach (var it in items)
            {
                if (it == null || it.spawnPrefab == null) continue;
                if (!it.itemName.ToLowerInvariant().Contains("egg")) continue;
                var st = it.spawnPrefab.GetComponent<StunGrenadeItem>();
                if (st == null) continue;
                vis = st.stunGrenadeExplosion;
                clip = st.explodeSFX;
                break;
            }
        if (vis != null)
            Object.Instantiate(vis, at, Quaternion.identity, RoundManager.Instance.mapPropsContainer.transform);
        else
            Landmine.SpawnExplosion(at, true, 0f, 0f, 0);
        if (clip != null && creatureSFX != null)
        {
            creatureSFX.PlayOneShot(clip, 1f);
            TTIPresence.RelayWalkie(creatureSFX, clip, 1f);
        }
        Log($"EGG effect at {V(at)} (vanilla egg {(vis != null ? "found" : "NOT found, landmine effect instead")})");
        var local = GameNetworkManager.Instance.localPlayerController;
        // The effect above shows everywhere; from here on, each client handles only its own living
        // player, if that player is affected and not spared.
        if (local == null || local.isPlayerDead || !Affects(local) || Spared(local)) return;
        float dd = Vector3.Distance(local.transform.position, at);
        // Screen shake reaches 14 m and is big under 6 m, while damage and knockback reach only 4
        // m.
        if (dd < 14f) Shake(dd < 6f ? ScreenShakeType.Big : ScreenShakeType.Small);
        if (dd > 4f) return;
        var d = local.transform.position - at; d.y = 0f;
        // Pushes the player away from the blast, plus 35% of knock upward. A player standing at
        // the centre is pushed backward. With knock 10 the push is 10 sideways and 3.5 up, about
        // 10.6 in all.
        d = (d.sqrMagnitude > 0.01f ? d.normalized : -local.transform.forward) * knock + Vector3.up * knock * 0.35f;
        // Damage is capped at health − 1 so the egg never kills. A player at 1 health takes 0
        // damage and only the knockback.
        int dmg = Mathf.Min(damage, local.health - 1);
        if (dmg > 0) local.DamagePlayer(dmg, true, true, CauseOfDeath.Blast, 0, false, d);
        local.externalForceAutoFade += d;
        Log($"EGG hit this client: {dmg} damage, knockback {d.magnitude:0}");
    }

    // --- horn: the client holding it honks it on the host's order ---
    [ClientRpc]
    public void GrabHornClientRpc(NetworkObjectReference r)
    {
        // Does nothing if the reference doesn't resolve on this client.
        if (!r.TryGet(out var no)) return;
        var g = no.GetComponent<GrabbableObject>();
        if (g == null) return;
        held = g;
        // The horn follows hornHold when it is set, otherwise the monster's own transform.
        g.parentObject = hornHold != null ? hornHold : transform;
        g.hasHitGround = false;
        g.isInShipRoom = false;
        g.GrabItemFromEnemy(this);
        g.isHeldByEnemy = true;
        g.EnablePhysics(false);
        // While the monster is hidden on this client, the horn is hidden with it; dropping it
        // shows it again.
        if (!shownLocal)
            foreach (var rr in g.GetComponentsInChildren<Renderer>(true)) rr.enabled = false;
    }

    [ClientRpc]
    public void DropHornClientRpc(Vector3 at)
    {
        var g = held;
        // held is cleared before the null check, so a stale reference never survives.
        held = null;
        if (g == null) return;
        foreach (var rr in g.GetComponentsInChildren<Renderer>(true)) rr.enabled = true;
        g.parentObject = null;
        g.transform.SetParent(StartOfRound.Instance.propsContainer, true);
        g.EnablePhysics(true);
        g.fallTime = 0f;
        // Both fall positions are stored relative to the props container, which became the parent
        // just above.
        g.startFallingPosition = g.transform.parent.InverseTransformPoint(g.transform.position);
        // The landing point is the navmesh point nearest to `at` within 2 m, raised by the item's
        // verticalOffset.
        var floorPos = RoundManager.Instance.GetNavMeshPosition(at, default, 2f);
        g.targetFloorPosition = g.transform.parent.InverseTransformPoint(floorPos + Vector3.up * (g.itemProperties != null ? g.itemProperties.verticalOffset : 0f));
        g.floorYRot = -1;
        g.DiscardItemFromEnemy();
        g.isHeldByEnemy = false;
    }

    [ClientRpc]
    public void HonkClientRpc()
    {
        var np = held as NoisemakerProp;
        // A honk needs a NoisemakerProp in hand that has at least one clip.
        if (np == null || np.noiseSFX == null || np.noiseSFX.Length == 0) { Log("HONK: no horn in hand"); return; }
        // The same index picks both the near and the far clip so they match; the far clip plays
        // only if its array is long enough.
        int i = Random.Range(0, np.noiseSFX.Length);
        float loud = Random.Range(np.minLoudness, np.maxLoudness);
        float pitch = Random.Range(np.minPitch, np.maxPitch);
        if (np.noiseAudio != null) { np.noiseAudio.pitch = pitch; np.noiseAudio.PlayOneShot(np.noiseSFX[i], loud); WalkieTalkie.TransmitOneShotAudio(np.noiseAudio, np.noiseSFX[i], loud); }
        if (np.noiseAudioFar != null && np.noiseSFXFar != null && i < np.noiseSFXFar.Length) { np.noiseAudioFar.pitch = pitch; np.noiseAudioFar.PlayOneShot(np.noiseSFXFar[i], loud); }
        if (np.triggerAnimator != null) np.triggerAnimator.SetTrigger("playAnim");
    }

    public override void KillEnemy(bool destroy = false)
    {
        if (IsServer)
        {
            var kt = T;
            // Only on the server: if the monster dies in behaviour state 2 at phase 3 or later and
            // the kill isn't done, its target is released through EndTripClientRpc.
            if (kt != null && currentBehaviourStateIndex == 2 && phase >= 3 && !killDone)
            {
                Log("killed during the trip kill: " + Who(kt) + " gets up (one eye if it was taken)");
                EndTripClientRpc((int)kt.playerClientId);
            }
            if (SoloViewer.Value != -1) SoloViewer.Value = -1;
            if (Vanished.Value) Vanished.Value = false; // rides the syncvar: every client reveals it
        }
        // This cleanup runs on every instance, not only on the server.
        if (wire != null) { Destroy(wire); wire = null; }
        if (held != null) DropHornClientRpcLocal();
        if (balloon != null) balloon.SetActive(false);
        base.KillEnemy(destroy);
        // Animator flags are cleared after the base kill. The frill heads to 0 at the slower rate
        // of 2, and the model counts as not shown on this client.
        SafeBool("rush", false); SafeBool("clap", false); SafeBool("stare", false); SafeBool("present", false);
        frillTarget = 0f; frillRate = 2f; shownLocal = false;
    }

    /// <summary>
    /// Drops the horn on this machine only, with no RPC. Unlike DropHornClientRpc, the landing
    /// point comes from the item's own floor position rather than the navmesh.
    /// </summary>
    private void DropHornClientRpcLocal()
    {
        var g = held; held = null;
        if (g == null) return;
        foreach (var rr in g.GetComponentsInChildren<Renderer>(true)) rr.enabled = true;
        g.parentObject = null;
        g.transform.SetParent(StartOfRound.Instance.propsContainer, true);
        g.EnablePhysics(true); g.fallTime = 0f;
        g.startFallingPosition = g.transform.parent.InverseTransformPoint(g.transform.position);
        g.targetFloorPosition = g.transform.parent.InverseTransformPoint(g.GetItemFloorPosition());
        g.floorYRot = -1; g.DiscardItemFromEnemy(); g.isHeldByEnemy = false;
    }

    public override void OnDestroy()
    {
        // The wire, the horn and the dummy are cleaned up before the base OnDestroy runs.
        if (wire != null) { Destroy(wire); }
        if (held != null) DropHornClientRpcLocal();
        ClearDummy();
        base.OnDestroy();
    }
}
