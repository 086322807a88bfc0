/*
 * Round sets up one inside player with a camera and a body trigger, six AI nodes and one creature
 * spawned through the round manager, and is shared by the other creature tests. The Pianist tests
 * check that watching it enrages it into a strangling kill, then a labelled body and a retreat,
 * and that hits while it stalks add rage and can kill it.
 */
using GameNetcodeStuff;
using TrueTerrorInside;
using UnityEngine;
using Xunit;

public class PianistTests
{

    /// <summary>A landed round with one local player 30 m from the creature, spawned through the round.</summary>
    internal static (EnemyAI creature, PlayerControllerB me) Round(string creature = "Pianist", System.Action? beforeSpawn = null)
    {
        // The landed round supplies the round manager that spawns and lists the creature.
        var rm = SpawnRulesTests.Landed("41 Experimentation", 8f);
        var me = new GameObject("Me").AddComponent<PlayerControllerB>();
        // The player at z -10 and the spawn at z 20 are 30 m apart.
        me.transform.position = new Vector3(0f, -200f, -10f);
        me.isInsideFactory = true;
        me.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        me.gameplayCamera.transform.SetParent(me.transform, false);
        // Eye height is 1.6 m above the player's feet.
        me.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        // The trigger box spans from the floor up to 2 m, 0.8 m wide and deep.
        var body = me.gameObject.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 1f, 0f);
        body.size = new Vector3(0.8f, 2f, 0.8f);
        body.isTrigger = true;
        // One player script with a matching stats entry at the same index.
        StartOfRound.Instance.allPlayerScripts = new[] { me };
        StartOfRound.Instance.gameStats.allPlayerStats = new[] { new PlayerStats() };
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = me;
        new GameObject("HUDManager").AddComponent<HUDManager>();
        // Six nodes in a row at z 20, with x running from -25 to 25 in steps of 10.
        for (int i = 0; i < 6; i++) new GameObject("AINode") { tag = "AINode" }.transform.position = new Vector3(-25f + 10f * i, -200f, 20f);
        // beforeSpawn lets a caller change the scene before the creature appears.
        beforeSpawn?.Invoke();
        rm.SpawnEnemyGameObject(new Vector3(0f, -200f, 20f), 0f, -1, Plugin.Types[creature]);
        // One tick lets the new creature update once before the caller reads it.
        Engine.Tick(0.05f);
        // The first spawned enemy is taken, so the round must spawn only this one.
        return (rm.SpawnedEnemies[0], me);
    }

    [Fact]
    public void WatchedItEnragesChargesKillsLabelsTheBodyAndRetreats()
    {
        var (creature, me) = Round();
        var pianist = (PianistAI)creature;
        for (int i = 0; i < 120 * 20 && !me.isPlayerDead; i++)
        {
            // Looking at a point 1.2 m above its base each tick keeps the creature watched.
            me.gameplayCamera.transform.LookAt(pianist.transform.position + Vector3.up * 1.2f);
            Engine.Tick(0.05f);
        }
        Assert.True(me.isPlayerDead);
        Assert.Equal(CauseOfDeath.Strangulation, me.causeOfDeath);
        Engine.Run(1f);
        // A second after the kill, the body's scan node carries the cause of death.
        Assert.StartsWith("Cause of death: ", me.deadBody.GetComponentInChildren<ScanNodeProperties>().subText);
        Assert.Equal((int)PianistAI.State.Retreat, pianist.currentBehaviourStateIndex);
    }

    [Fact]
    public void AHitWhileStalkingProvokesAndEnoughHitsKillIt()
    {
        var (creature, me) = Round();
        var pianist = (PianistAI)creature;
        // Waits at most 200 ticks, which is 10 seconds, for stalking to begin.
        for (int i = 0; i < 200 && pianist.currentBehaviourStateIndex != (int)PianistAI.State.Stalk; i++) Engine.Tick(0.05f);
        Assert.Equal((int)PianistAI.State.Stalk, pianist.currentBehaviourStateIndex);
        pianist.HitEnemy(1, me);
        // One point of damage leaves 29, so the Pianist starts at 30 HP.
        Assert.Equal(29, pianist.enemyHP);
        Assert.True(pianist.Rage.Value >= 25f);
        Engine.Run(8f);
        Assert.Equal((int)PianistAI.State.Enraged, pianist.currentBehaviourStateIndex);
        // 40 damage is more than the 29 left, so this hit kills it.
        pianist.HitEnemy(40, me);
        Assert.True(pianist.isEnemyDead);
    }
}
