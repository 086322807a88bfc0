/*
 * Runs a Grinner round with the player moved within its sight and checks that it charges, slams
 * and swallows a spotted player without leaving a body. Repeated hits from a second player while
 * it eats make it drop the victim alive, and a wall placed in its charge path stuns it.
 */
using GameNetcodeStuff;
using TrueTerrorInside;
using UnityEngine;
using Xunit;

public class GrinnerTests
{
    static int State(EnemyAI g) => g.currentBehaviourStateIndex;

    /// <summary>The round with the player 20 m from the Grinner, within its sight range.</summary>
    static (EnemyAI grinner, PlayerControllerB me) InSight()
    {
        var (grinner, me) = PianistTests.Round("Grinner");
        // Moving the player from z -10 to z 0 puts them 20 m from the spawn point at z 20.
        me.transform.position = new Vector3(0f, -200f, 0f);
        return (grinner, me);
    }

    [Fact]
    public void ASpottedPlayerIsChargedSlammedAndSwallowed()
    {
        var (grinner, me) = InSight();
        // Up to 90 seconds of ticks, ending early at death.
        for (int i = 0; i < 90 * 20 && !me.isPlayerDead; i++) Engine.Tick(0.05f);
        Assert.True(me.isPlayerDead);
        // A swallowed player leaves no body.
        Assert.Null(me.deadBody);
    }

    [Fact]
    public void EnoughHitsWhileItEatsDropTheVictimAlive()
    {
        var (grinner, me) = InSight();
        var friend = new GameObject("Friend").AddComponent<PlayerControllerB>();
        // Ticks until the Devour state begins, or until the player dies first.
        for (int i = 0; i < 90 * 20 && !me.isPlayerDead && State(grinner) != (int)GrinnerAI.State.Devour; i++) Engine.Tick(0.05f);
        for (int i = 0; i < 10 * 20 && !me.isPlayerDead && State(grinner) == (int)GrinnerAI.State.Devour; i++)
        {
            // Every fourth tick gives one hit each 0.2 seconds, dealt by another player rather
            // than the victim.
            if (i % 4 == 0) grinner.HitEnemy(1, friend);
            Engine.Tick(0.05f);
        }
        Assert.False(me.isPlayerDead);
        // The victim is dropped alive at 20 health.
        Assert.Equal(20, me.health);
    }

    [Fact]
    public void ChargingIntoAWallStunsIt()
    {
        var (grinner, _) = InSight();
        for (int i = 0; i < 60 * 20 && State(grinner) != (int)GrinnerAI.State.Charge; i++) Engine.Tick(0.05f);
        // Half a second into the charge, it is already moving along its facing.
        Engine.Run(0.5f);
        // The stand-in's agent walks through walls, so the wall is kept 2 m ahead of the charge.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.gameObject.layer = 8;
        wall.size = new Vector3(30f, 2f, 0.5f);
        // Matching the Grinner's rotation lays the 30 m width of the wall across its path.
        wall.transform.rotation = grinner.transform.rotation;
        bool stunned = false;
        for (int i = 0; i < 5 * 20 && !stunned; i++)
        {
            // With the centre 1 m up and a height of 2 m, the wall spans from the floor to 2 m
            // above it.
            wall.transform.position = grinner.transform.position + grinner.transform.forward * 2f + Vector3.up;
            Engine.Tick(0.05f);
            stunned = State(grinner) == (int)GrinnerAI.State.Stunned;
        }
        Assert.True(stunned);
    }
}
