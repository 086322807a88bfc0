/*
 * Sets up a GutterWisp round with two vents and one scrap item, and waits until it has baited a
 * vent and hidden. Lifting the bait near it must start an ambush, while standing by without
 * lifting must not. A victim above the drain floor is dragged and drained down to it, while one
 * already at it is shredded.
 */
using System.Linq;
using TrueTerrorInside;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class GutterWispTests
{
    /// <summary>A GutterWisp with two inside vents and one scrap item; returns once it has baited a vent and hidden.</summary>
    static (EnemyAI wisp, GameNetcodeStuff.PlayerControllerB me, GrabbableObject bait) Baited()
    {
        var (wisp, me) = PianistTests.Round("GutterWisp");
        // Zip pairs the round's vents with x -10 and x 10 and stops at the shorter list, so only
        // the first two vents are placed.
        foreach (var (vent, x) in RoundManager.Instance.allEnemyVents.Zip(new[] { -10f, 10f }))
        {
            vent.transform.position = new Vector3(x, -200f, 25f);
            // Each vent's floor node is the vent itself.
            vent.floorNode = vent.transform;
        }
        StartOfRound.Instance.propsContainer = new GameObject("Props").transform;
        var scrap = new GameObject("Scrap").AddComponent<GrabbableObject>();
        scrap.gameObject.AddComponent<NetworkObject>().Spawn();
        scrap.itemProperties = new Item { itemName = "Large axle", isScrap = true };
        // The scrap lies at z 15, 10 m short of the vents at z 25.
        scrap.transform.position = new Vector3(0f, -200f, 15f);
        // The player waits 60 m behind the spawn, away from the bait while the wisp sets up.
        me.transform.position = new Vector3(0f, -200f, -60f);
        for (int i = 0; i < 120 * 20 && wisp.currentBehaviourStateIndex != (int)GutterWispAI.State.Hidden; i++) Engine.Tick(0.05f);
        Assert.Equal((int)GutterWispAI.State.Hidden, wisp.currentBehaviourStateIndex);
        return (wisp, me, scrap);
    }

    [Fact]
    public void LiftingTheBaitNearItsVentSetsOffTheAmbush()
    {
        var (wisp, me, bait) = Baited();
        me.transform.position = bait.transform.position + Vector3.back;
        // Lifting is imitated by setting the held flag and the holder directly.
        bait.isHeld = true;
        bait.playerHeldBy = me;
        for (int i = 0; i < 20 * 20 && wisp.currentBehaviourStateIndex == (int)GutterWispAI.State.Hidden; i++) Engine.Tick(0.05f);
        Assert.Equal((int)GutterWispAI.State.Ambush, wisp.currentBehaviourStateIndex);
    }

    [Fact]
    public void APlayerWhoLeavesTheBaitIsNotAmbushed()
    {
        var (wisp, me, bait) = Baited();
        // The player stands 1 m from the bait but never lifts it.
        me.transform.position = bait.transform.position + Vector3.back;
        Engine.Run(5f);
        Assert.NotEqual((int)GutterWispAI.State.Ambush, wisp.currentBehaviourStateIndex);
        // Untouched, the player keeps the full 100 health.
        Assert.Equal(100, me.health);
    }

    /// <summary>
    /// Health 100 is drained down to 20 and survives, while health 10 is already at or under that
    /// floor and is shredded.
    /// </summary>
    [Theory]
    [InlineData(100, false)]
    [InlineData(10, true)]
    public void AVictimAboveTheDrainFloorIsDraggedAndDrainedAndOneAtItIsShredded(int health, bool shredded)
    {
        var (wisp, me, bait) = Baited();
        me.health = health;
        me.transform.position = bait.transform.position + Vector3.back;
        bait.isHeld = true;
        bait.playerHeldBy = me;
        Engine.Run(40f);
        Assert.Equal(shredded, me.isPlayerDead);
        if (!shredded) Assert.Equal(20, me.health);
    }
}
