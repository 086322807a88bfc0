/*
 * Runs a Caregiver round on the shared engine clock and checks its state index: it ignores a
 * healthy player, hunts and hugs a hurt one to death and then goes back to roaming, and any hit
 * while roaming or hugging turns it to rampage, freeing the victim.
 */
using TrueTerrorInside;
using UnityEngine;
using Xunit;

public class CaregiverTests
{
    static int State(EnemyAI c) => c.currentBehaviourStateIndex;

    [Fact]
    public void AHurtPlayerIsHuntedAndHuggedToDeath()
    {
        var (caregiver, me) = PianistTests.Round("Caregiver");
        // 10 health makes the player count as hurt, which is what draws the hunt.
        me.health = 10;
        // Up to 180 seconds in 0.05 second ticks, ending early at death.
        for (int i = 0; i < 180 * 20 && !me.isPlayerDead; i++) Engine.Tick(0.05f);
        Assert.True(me.isPlayerDead);
        // The hug kill is checked against the raw enum value 8.
        Assert.Equal((CauseOfDeath)8, me.causeOfDeath);
        Engine.Run(3f);
        Assert.Equal((int)CaregiverAI.State.Roaming, State(caregiver));
    }

    [Fact]
    public void AHitDuringTheHugLetsTheVictimGo()
    {
        var (caregiver, me) = PianistTests.Round("Caregiver");
        me.health = 10;
        for (int i = 0; i < 180 * 20 && State(caregiver) != (int)CaregiverAI.State.Hug; i++) Engine.Tick(0.05f);
        caregiver.HitEnemy(1, me);
        Assert.Null(me.inAnimationWithEnemy);
        Assert.Equal((int)CaregiverAI.State.Rampage, State(caregiver));
    }

    [Fact]
    public void AHealthyPlayerIsIgnoredUntilAHitStartsTheRampage()
    {
        var (caregiver, me) = PianistTests.Round("Caregiver");
        Engine.Run(10f);
        Assert.Equal((int)CaregiverAI.State.Roaming, State(caregiver));
        caregiver.HitEnemy(1, me);
        Engine.Run(1f);
        Assert.Equal((int)CaregiverAI.State.Rampage, State(caregiver));
        // One point of damage leaves 59, so the Caregiver starts at 60 HP.
        Assert.Equal(59, caregiver.enemyHP);
    }
}
