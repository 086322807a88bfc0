/*
 * Tests run a Pratfall enemy through rounds built by PianistTests.Round, with config values set in
 * the callback passed to it. They tick the engine at 0.05 s per tick, 20 ticks per game second,
 * and assert on the player's death, cause of death, health and position and on the enemy's
 * behaviour state index. Doorway lays out a floor, a door carrying a DoorLock and two posts around
 * it. WalkThroughDoorwayDuring steps the player toward that door only while the enemy is in one
 * chosen state, and collects every state the enemy passes through.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using TrueTerrorInside;
using TrueTerrorInside.Configuration;
using UnityEngine;
using Xunit;

public class PratfallTests
{
    /// <summary>
    /// Returns the raw index so it can be compared with a PratfallAI.State cast to int.
    /// </summary>
    static int State(EnemyAI a) => a.currentBehaviourStateIndex;

    /// <summary>
    /// The round with a Pratfall whose kill meter fills within seconds (or as given) and whose kill is a
    /// trip at this chance; with taunts given, only those, one every 2 s.
    /// </summary>
    static (EnemyAI pratfall, PlayerControllerB me) Round(float tripKillChance, string? taunts = null, float meterFillSeconds = 0f) => PianistTests.Round("Pratfall", () =>
    {
        // Cfg is a non-public static property, so it is read by reflection; if it is missing, the
        // null-forgiving GetValue call throws here.
        var cfg = (PluginConfig)typeof(Plugin).GetProperty("Cfg", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        cfg.Pratfall.MeterFillSeconds.Value = meterFillSeconds;
        cfg.Pratfall.TripKillChance.Value = tripKillChance;
        // Without taunts the taunt settings are left as the round already has them.
        if (taunts == null) return;
        cfg.Pratfall.Taunts.Value = taunts;
        // The chained assignment sets both the minimum and maximum gap to 2, so the gap between
        // taunts is fixed rather than random.
        cfg.Pratfall.TauntMinGap.Value = cfg.Pratfall.TauntMaxGap.Value = 2f;
    });

    /// <summary>A floor, and a door in a 2 m gap 10 m behind the player, who faces it.</summary>
    static void Doorway(PlayerControllerB me)
    {
        // A 1 m slab centred at y = -200.5 has its top at y = -200, the height the tests stand the
        // player at.
        Box(new Vector3(0f, -200.5f, 0f), new Vector3(200f, 1f, 200f));
        var door = new GameObject("Door");
        door.transform.position = new Vector3(0f, -200f, -20f);
        door.AddComponent<DoorLock>();
        // Posts 0.5 m wide centred at x = ±1.25 have inner faces at ±1.0, leaving the 2 m gap
        // around the door at z = -20; being 4 m tall and centred at y = -198, they rise from the
        // floor top.
        Box(new Vector3(-1.25f, -198f, -20f), new Vector3(0.5f, 4f, 0.5f));
        Box(new Vector3(1.25f, -198f, -20f), new Vector3(0.5f, 4f, 0.5f));
        me.transform.rotation = Quaternion.LookRotation(Vector3.back);
    }

    /// <summary>Ticks up to the given seconds; the player walks toward the doorway while the Pratfall is in the state and nothing holds them.</summary>
    static HashSet<int> WalkThroughDoorwayDuring(EnemyAI pratfall, PlayerControllerB me, PratfallAI.State state, float seconds, System.Func<bool> done)
    {
        var states = new HashSet<int>();
        // One tick is 0.05 s, so 90 s gives 1800 ticks; done() is checked before each tick and
        // ends the walk early.
        for (int i = 0; i < seconds * 20 && !done(); i++)
        {
            // The player steps 0.1 m only while input is free and no enemy animation holds them,
            // and stops past z = -35, 15 m beyond the door.
            if (State(pratfall) == (int)state && !me.disableMoveInput && me.inAnimationWithEnemy == null && me.transform.position.z > -35f)
                me.transform.position += Vector3.back * 0.1f;
            Engine.Tick(0.05f);
            // The state is recorded after every tick, so the set holds each state seen; the trip
            // test relies on this to prove KillRush never occurred.
            states.Add(State(pratfall));
        }
        return states;
    }

    static void Box(Vector3 at, Vector3 size)
    {
        var box = new GameObject("Box").AddComponent<BoxCollider>();
        box.gameObject.layer = 8;
        box.transform.position = at;
        box.size = size;
    }

    [Fact]
    public void AFullKillMeterRushesTheLonePlayerAndKillsThem()
    {
        var (pratfall, me) = Round(0f);
        // Up to 120 s at 20 ticks a second, stopping as soon as the player dies.
        for (int i = 0; i < 120 * 20 && !me.isPlayerDead; i++) Engine.Tick(0.05f);
        Assert.True(me.isPlayerDead);
        Assert.Equal(CauseOfDeath.Stabbing, me.causeOfDeath);
        // Two further seconds after the kill show that it then turns to Flee.
        Engine.Run(2f);
        Assert.Equal((int)PratfallAI.State.Flee, State(pratfall));
    }

    [Fact]
    public void TheTripKillWiresTheDoorwayAheadOfTheWalkingPlayerAndTakesBothEyes()
    {
        var (pratfall, me) = Round(1f);
        Doorway(me);
        var states = WalkThroughDoorwayDuring(pratfall, me, PratfallAI.State.KillTrip, 90f, () => me.isPlayerDead);
        Assert.True(me.isPlayerDead);
        // Dying within 1 m of the door's z = -20 shows the kill landed at the doorway.
        Assert.True(me.transform.position.z > -21f && me.transform.position.z < -19f);
        Assert.DoesNotContain((int)PratfallAI.State.KillRush, states);
    }

    [Fact]
    public void TheTripTauntTripsTheWalkerAtTheDoorwayAndLetsThemGetUp()
    {
        // A fill time of 1e6 s keeps the kill meter from filling during the 60 s run, so only the
        // "trip" taunt can act.
        var (pratfall, me) = Round(0f, "trip", 1e6f);
        Doorway(me);
        bool tripped = false;
        // The condition latches tripped when move input is first disabled and ends the loop only
        // once input returns, after the player is back up.
        WalkThroughDoorwayDuring(pratfall, me, PratfallAI.State.Taunt, 60f, () => (tripped |= me.disableMoveInput) && !me.disableMoveInput);
        Assert.True(tripped);
        Assert.False(me.isPlayerDead);
        Assert.Equal(100, me.health);
    }

    [Fact]
    public void AStunInterruptsItAndItFleesOnceItWearsOff()
    {
        // No overrides: the round uses its default config.
        var (pratfall, me) = PianistTests.Round("Pratfall");
        Engine.Run(1f);
        // A 2 s stun: after 0.5 s it is still in effect, and after 2 s more it has worn off.
        pratfall.SetEnemyStunned(true, 2f, me);
        Engine.Run(0.5f);
        Assert.Equal((int)PratfallAI.State.Stunned, State(pratfall));
        Engine.Run(2f);
        Assert.Equal((int)PratfallAI.State.Flee, State(pratfall));
    }

    [Fact]
    public void AHitWhileStalkingSendsItFleeingAndEnoughRushDamageBreaksOffTheRush()
    {
        var (pratfall, me) = Round(0f);
        Engine.Run(1f);
        pratfall.HitEnemy(1, me, true);
        Engine.Run(0.5f);
        Assert.Equal((int)PratfallAI.State.Flee, State(pratfall));

        // Waits up to 120 s for it to come back from fleeing and begin its rush.
        for (int i = 0; i < 120 * 20 && State(pratfall) != (int)PratfallAI.State.KillRush; i++) Engine.Tick(0.05f);
        // Once the charge is under way (at RushSpeed, 21 m/s), a hit a tick: they add up to RushBreakDamage (5).
        for (int i = 0; i < 20 * 20 && pratfall.agent.speed < 20f; i++) Engine.Tick(0.05f);
        // Five hits of 1, one per tick, sum to the 5 that breaks the rush.
        for (int i = 0; i < 5; i++) { pratfall.HitEnemy(1, me, true); Engine.Tick(0.05f); }
        Assert.Equal((int)PratfallAI.State.Flee, State(pratfall));
        // The player is still alive, so the rush broke off before it killed them.
        Assert.False(me.isPlayerDead);
    }
}
