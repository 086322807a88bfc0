/*
 * Lands a round whose config text enables the debug spawn keys and places a player with AI nodes
 * 10 m and 20 m ahead. Keys are pressed for a single tick through the keyboard, and the checks
 * read the spawned enemies, the player's health, the log and the HUD tips.
 */
using System.Linq;
using GameNetcodeStuff;
using TrueTerrorInside;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class DebugSpawnerTests
{
    /// <summary>Landed with the debug keys on, a local player and inside AI nodes 10 m and 20 m away.</summary>
    static (RoundManager rm, PlayerControllerB me) Round()
    {
        // The config text given to the round is what turns the debug keys on.
        var rm = SpawnRulesTests.Landed("41 Experimentation", 8f, "[Debug]\nDebugSpawnKeyEnabled = true\n");
        var me = new GameObject("Me").AddComponent<PlayerControllerB>();
        me.transform.position = new Vector3(0f, -200f, 0f);
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = me;
        new GameObject("HUDManager").AddComponent<HUDManager>();
        // The two nodes lie straight ahead of the player at z 10 and z 20, so the node chosen
        // decides where a spawn appears.
        foreach (var z in new[] { 10f, 20f }) new GameObject("AINode") { tag = "AINode" }.transform.position = new Vector3(0f, -200f, z);
        return (rm, me);
    }

    static void Press(params string[] keys)
    {
        // Set(true) marks the press for the coming frame, so the one tick below sees
        // wasPressedThisFrame, and the release afterwards stops the key from counting again.
        foreach (var k in keys) Keyboard.current[k].Set(true);
        Engine.Tick(0.05f);
        foreach (var k in keys) Keyboard.current[k].Set(false);
    }

    [Fact]
    public void F6SpawnsAPratfallAtTheVisibleNodeNearTwentyMetres()
    {
        var (rm, _) = Round();
        Press("f6");
        var pratfall = Assert.Single(rm.SpawnedEnemies);
        Assert.IsType<PratfallAI>(pratfall);
        // The spawn lands on the node at 20 m, not the nearer one at 10 m.
        Assert.Equal(new Vector3(0f, -200f, 20f), pratfall.transform.position);
    }

    [Fact]
    public void F11StopsAtTenAndAKeyInsideTheCooldownIsLost()
    {
        var (_, me) = Round();
        Press("f11");
        Assert.Equal(10, me.health);
        // This press falls inside the cooldown started by F11, so whatever F1 does is lost and
        // health stays 10.
        Press("f1");
        Assert.Equal(10, me.health);
        // Waiting 0.6 seconds outlasts the cooldown, so the next F11 is handled, and at 10 HP it
        // only logs.
        Engine.Run(0.6f);
        Press("f11");
        Assert.Equal(10, me.health);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("F11: already at 10 HP."));
    }

    [Fact]
    public void APratfallKeyWithoutAPratfallOnlyWarns()
    {
        var (rm, _) = Round();
        Press("f3");
        Assert.Empty(rm.SpawnedEnemies);
        Assert.Equal("Pratfall debug: No Pratfall yet: F6 spawns one.", HUDManager.Instance.tips.Last());
    }
}
