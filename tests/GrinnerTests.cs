using GameNetcodeStuff;
using TrueTerrorInside;
using UnityEngine;
using Xunit;

public class GrinnerTests
{
    static int State(EnemyAI g) => g.currentBehaviourStateIndex;

    [Fact]
    public void ASpottedPlayerIsChargedSlammedAndSwallowed()
    {
        var (grinner, me) = PianistTests.Round("Grinner");
        for (int i = 0; i < 90 * 20 && !me.isPlayerDead; i++) Engine.Tick(0.05f);
        Assert.True(me.isPlayerDead);
        Assert.Null(me.deadBody);
    }

    [Fact]
    public void EnoughHitsWhileItEatsDropTheVictimAlive()
    {
        var (grinner, me) = PianistTests.Round("Grinner");
        var friend = new GameObject("Friend").AddComponent<PlayerControllerB>();
        for (int i = 0; i < 90 * 20 && !me.isPlayerDead && State(grinner) != (int)GrinnerAI.State.Devour; i++) Engine.Tick(0.05f);
        for (int i = 0; i < 10 * 20 && !me.isPlayerDead && State(grinner) == (int)GrinnerAI.State.Devour; i++)
        {
            if (i % 4 == 0) grinner.HitEnemy(1, friend);
            Engine.Tick(0.05f);
        }
        Assert.False(me.isPlayerDead);
        Assert.Equal(20, me.health);
    }

    [Fact]
    public void ChargingIntoAWallStunsIt()
    {
        var (grinner, _) = PianistTests.Round("Grinner");
        for (int i = 0; i < 60 * 20 && State(grinner) != (int)GrinnerAI.State.Charge; i++) Engine.Tick(0.05f);
        Engine.Run(0.5f);
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.gameObject.layer = 8;
        wall.transform.position = grinner.transform.position + grinner.transform.forward * 3f + Vector3.up;
        wall.size = new Vector3(30f, 2f, 0.5f);
        wall.transform.rotation = grinner.transform.rotation;
        bool stunned = false;
        for (int i = 0; i < 5 * 20 && !stunned; i++) { Engine.Tick(0.05f); stunned = State(grinner) == (int)GrinnerAI.State.Stunned; }
        Assert.True(stunned);
    }
}
