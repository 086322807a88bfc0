/*
 * Tests put a flashlight with a given item name in the player's hand and aim the camera at a Wick
 * every tick. A lit "Flashlight" gets the holder killed, after which the Wick returns to Searching
 * with its "fly" value set. An unlit flashlight or a lit "Laser pointer" leaves it Creeping and
 * the player at 100 health.
 */
using GameNetcodeStuff;
using TrueTerrorInside;
using UnityEngine;
using Xunit;

public class WickTests
{
    /// <summary>Puts a flashlight of that item name in the player's hand, on or off.</summary>
    static void Hold(PlayerControllerB me, string itemName, bool on)
    {
        var light = new GameObject(itemName).AddComponent<FlashlightItem>();
        light.itemProperties = new Item { itemName = itemName };
        light.flashlightBulb = light.gameObject.AddComponent<Light>();
        // Parenting with false keeps the light's local pose, so it sits at the camera and faces
        // where the camera looks.
        light.transform.SetParent(me.gameplayCamera.transform, false);
        light.playerHeldBy = me;
        light.isHeld = true;
        // The item's holder, its held flag and the player's held object are all set, so either
        // side reports it as held.
        me.currentlyHeldObjectServer = light;
        light.SwitchFlashlight(on);
    }

    [Fact]
    public void ALitFlashlightPointedAtItGetsItsHolderWrappedAndKilled()
    {
        var (wick, me) = PianistTests.Round("Wick");
        Hold(me, "Flashlight", true);
        me.transform.position = new Vector3(0f, -200f, 5f);
        for (int i = 0; i < 60 * 20 && !me.isPlayerDead; i++)
        {
            // Re-aimed each tick, since the Wick may move; aiming 1 m up points at its body rather
            // than its base.
            me.gameplayCamera.transform.LookAt(wick.transform.position + Vector3.up);
            Engine.Tick(0.05f);
        }
        Assert.True(me.isPlayerDead);
        Engine.Run(3f);
        Assert.Equal((int)WickAI.State.Searching, wick.currentBehaviourStateIndex);
        Assert.Equal(true, wick.creatureAnimator.values["fly"]);
    }

    [Theory]
    [InlineData("Flashlight", false)]
    [InlineData("Laser pointer", true)]
    public void AnUnlitOrUnlistedLightIsNoTarget(string itemName, bool on)
    {
        var (wick, me) = PianistTests.Round("Wick");
        Hold(me, itemName, on);
        me.transform.position = new Vector3(0f, -200f, 5f);
        for (int i = 0; i < 30 * 20; i++)
        {
            me.gameplayCamera.transform.LookAt(wick.transform.position + Vector3.up);
            Engine.Tick(0.05f);
        }
        // After 30 s of being lit this way it is still Creeping.
        Assert.Equal((int)WickAI.State.Creeping, wick.currentBehaviourStateIndex);
        Assert.Equal(100, me.health);
    }
}
