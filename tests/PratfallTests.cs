using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using TrueTerrorInside;
using TrueTerrorInside.Configuration;
using UnityEngine;
using Xunit;

public class PratfallTests
{
    static int State(EnemyAI a) => a.currentBehaviourStateIndex;

    /// <summary>The round with a Pratfall whose kill meter fills within seconds and whose kill is a trip at this chance.</summary>
    static (EnemyAI pratfall, PlayerControllerB me) Round(float tripKillChance) => PianistTests.Round("Pratfall", () =>
    {
        var cfg = (PluginConfig)typeof(Plugin).GetProperty("Cfg", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        cfg.Pratfall.MeterFillSeconds.Value = 0f;
        cfg.Pratfall.TripKillChance.Value = tripKillChance;
    });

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
        for (int i = 0; i < 120 * 20 && !me.isPlayerDead; i++) Engine.Tick(0.05f);
        Assert.True(me.isPlayerDead);
        Assert.Equal(CauseOfDeath.Stabbing, me.causeOfDeath);
        Engine.Run(2f);
        Assert.Equal((int)PratfallAI.State.Flee, State(pratfall));
    }

    [Fact]
    public void TheTripKillWiresTheDoorwayAheadOfTheWalkingPlayerAndTakesBothEyes()
    {
        var (pratfall, me) = Round(1f);
        Box(new Vector3(0f, -200.5f, 0f), new Vector3(200f, 1f, 200f));
        var door = new GameObject("Door");
        door.transform.position = new Vector3(0f, -200f, -20f);
        door.AddComponent<DoorLock>();
        Box(new Vector3(-1.25f, -198f, -20f), new Vector3(0.5f, 4f, 0.5f));
        Box(new Vector3(1.25f, -198f, -20f), new Vector3(0.5f, 4f, 0.5f));
        me.transform.rotation = Quaternion.LookRotation(Vector3.back);
        var states = new HashSet<int>();
        for (int i = 0; i < 90 * 20 && !me.isPlayerDead; i++)
        {
            // Once the kill begins, the player walks toward the doorway until something stops them.
            if (State(pratfall) == (int)PratfallAI.State.KillTrip && !me.disableMoveInput && me.inAnimationWithEnemy == null && me.transform.position.z > -35f)
                me.transform.position += Vector3.back * 0.1f;
            Engine.Tick(0.05f);
            states.Add(State(pratfall));
        }
        Assert.True(me.isPlayerDead);
        Assert.True(me.transform.position.z > -21f && me.transform.position.z < -19f);
        Assert.DoesNotContain((int)PratfallAI.State.KillRush, states);
    }

    [Fact]
    public void AStunInterruptsItAndItFleesOnceItWearsOff()
    {
        var (pratfall, me) = PianistTests.Round("Pratfall");
        Engine.Run(1f);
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

        for (int i = 0; i < 120 * 20 && State(pratfall) != (int)PratfallAI.State.KillRush; i++) Engine.Tick(0.05f);
        // Once the charge is under way (at RushSpeed, 21 m/s), a hit a tick: they add up to RushBreakDamage (5).
        for (int i = 0; i < 20 * 20 && pratfall.agent.speed < 20f; i++) Engine.Tick(0.05f);
        for (int i = 0; i < 5; i++) { pratfall.HitEnemy(1, me, true); Engine.Tick(0.05f); }
        Assert.Equal((int)PratfallAI.State.Flee, State(pratfall));
        Assert.False(me.isPlayerDead);
    }
}
