/*
 * Tests write a .cfg text into a fresh temporary folder and load the plug-in through the BepInEx
 * Chainloader. They then check the rarities and time-of-day curves SpawnRules and Plugin give each
 * enemy, the live drop of rarities for enemies already present, and the Rend guarantee of one
 * Pianist after 10:00. Landed clears the engine, LethalLib's spawnable list and TTIDeathCause's
 * static report map first, so no test sees another's state. Hours map to normalizedTimeOfDay as
 * (hour - 6) / 18, so 6:00 is 0 and 24:00 is 1.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using TrueTerrorInside;
using UnityEngine;
using Xunit;

public class SpawnRulesTests
{
    /// <summary>Loads the plug-in with the given .cfg text and lands on the moon at the hour; the round spawns nothing itself.</summary>
    internal static RoundManager Landed(string moon, float hour, string cfg = "")
    {
        Engine.Reset();
        // Enemies registered by an earlier test's load are dropped before this load registers its
        // own.
        Enemies.spawnableEnemies.Clear();
        // The once-a-minute death report is kept per player id across rounds; the clock restarts here, so a new round forgets it.
        ((System.Collections.IDictionary)typeof(TTIDeathCause).GetField("reportedAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!).Clear();
        // A random folder name gives each load its own config file.
        string config = Path.Combine(Path.GetTempPath(), "tti-spawn-" + Path.GetRandomFileName());
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "TrueTerrorInside.cfg"), cfg);
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        var rm = new GameObject("RoundManager").AddComponent<RoundManager>();
        // For example, hour 8 gives (8 - 6) / 18 ≈ 0.111.
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>().normalizedTimeOfDay = (hour - 6f) / 18f;
        // With so large an interval the game's own spawn cycle never fires, so anything in
        // SpawnedEnemies comes from the plug-in or the test.
        rm.spawnInterval = 1e6f;
        // Two vents let a test occupy one while the other stays free.
        rm.allEnemyVents = new[] { new GameObject("Vent").AddComponent<EnemyVent>(), new GameObject("Vent").AddComponent<EnemyVent>() };
        Chainloader.Load(config, typeof(LethalLib.Plugin).Assembly.Location, typeof(Plugin).Assembly.Location);
        rm.currentLevel = new SelectableLevel { PlanetName = moon };
        round.inShipPhase = false;
        round.shipHasLanded = true;
        // One second of ticks lets the plug-in react to the landing before any assertion.
        Engine.Run(1f);
        return rm;
    }

    /// <summary>
    /// First throws if the level lists no enemy of that name.
    /// </summary>
    static int Rarity(RoundManager rm, string name) => rm.currentLevel.Enemies.First(e => e.enemyType.enemyName == name).rarity;

    [Fact]
    public void RaritiesTakeTheConfigLineOverTheDefaultsAndCurvesFollowTheClock()
    {
        Landed("41 Experimentation", 8f);
        // The line mixes valid, repeated, malformed and unknown entries: Rend takes 40, Vow keeps
        // 0 since "abc" is logged and ignored, Titan's -3 comes out as 0, Moon9 is logged as
        // unknown, and unlisted Experimentation takes Wick's default of 20.
        var r = SpawnRules.Rarities("Wick", "Rend=40, Vow=0,Vow=abc,Rend,Moon9=5,Titan=-3");
        Assert.Equal(40, r[Levels.LevelTypes.RendLevel]);
        Assert.Equal(0, r[Levels.LevelTypes.VowLevel]);
        Assert.Equal(0, r[Levels.LevelTypes.TitanLevel]);
        Assert.Equal(20, r[Levels.LevelTypes.ExperimentationLevel]);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("ignored 'Vow=abc'"));
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("ignored 'Moon9=5'"));

        var grinner = SpawnRules.Curve("Grinner");
        // 11:00 is 5/18, where Grinner's curve is 0; 16:00 is 10/18, where it reaches 1 to three
        // decimals.
        Assert.Equal(0f, grinner.Evaluate((11f - 6f) / 18f));
        Assert.Equal(1f, grinner.Evaluate((16f - 6f) / 18f), 3);
        // 1/3 of the day is 12:00.
        Assert.Equal(1f, SpawnRules.Curve("Wick").Evaluate(1f / 3f), 3);
        // The registered enemy type carries the same curve, also 0 at 11:00.
        Assert.Equal(0f, Plugin.Types["Grinner"].probabilityCurve.Evaluate((11f - 6f) / 18f));
    }

    [Fact]
    public void LiveRaritiesDropAtTheCapOnceADayAndBeforeTheGrinnerHourThenRestore()
    {
        // Logger.Lines persists across tests, so later counts skip what was logged before this
        // point.
        int logFrom = BepInEx.Logging.Logger.Lines.Count;
        var rm = Landed("41 Experimentation", 8f);
        Assert.Equal(0, Rarity(rm, "Grinner"));

        // Three ways an enemy counts as present: a spawned Caregiver, a GutterWisp whose
        // numberSpawned is 1, and a vent occupied by a Pratfall due in 1e6 s. Each one's rarity
        // drops to 0, while Wick keeps 20.
        rm.SpawnEnemyGameObject(Vector3.zero, 0f, -1, Plugin.Types["Caregiver"]);
        Plugin.Types["GutterWisp"].numberSpawned = 1;
        rm.allEnemyVents[0].occupied = true;
        rm.allEnemyVents[0].enemyType = Plugin.Types["Pratfall"];
        rm.allEnemyVents[0].spawnTime = 1e6f;
        Engine.Run(1f);
        Assert.Equal(0, Rarity(rm, "Caregiver"));
        Assert.Equal(0, Rarity(rm, "GutterWisp"));
        Assert.Equal(0, Rarity(rm, "Pratfall"));
        Assert.Equal(20, Rarity(rm, "Wick"));

        // Killing the Caregiver and freeing the vent, now at 12:00, restores Caregiver and
        // Pratfall and lifts Grinner to 10. GutterWisp stays 0 because its daily count still
        // stands.
        rm.SpawnedEnemies[0].isEnemyDead = true;
        rm.allEnemyVents[0].occupied = false;
        TimeOfDay.Instance.normalizedTimeOfDay = (12f - 6f) / 18f;
        Engine.Run(1f);
        Assert.Equal(10, Rarity(rm, "Caregiver"));
        Assert.Equal(20, Rarity(rm, "Pratfall"));
        Assert.Equal(10, Rarity(rm, "Grinner"));
        Assert.Equal(0, Rarity(rm, "GutterWisp"));
        // The cap message appears once across both runs, not once per check.
        Assert.Single(BepInEx.Logging.Logger.Lines.Skip(logFrom), l => l.Contains("Caregiver: at its cap"));

        // Returning to the ship phase restores every weight, including GutterWisp's.
        StartOfRound.Instance.inShipPhase = true;
        Engine.Run(1f);
        Assert.Equal(10, Rarity(rm, "GutterWisp"));
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("weights restored (ship left)"));
    }

    [Fact]
    public void RendGuaranteeSpawnsOnePianistAfterTenOnlyWhenNoneCame()
    {
        // 9.9 is 9:54, just before the 10:00 guarantee, and nothing has spawned yet.
        var rm = Landed("85 Rend", 9.9f);
        Assert.Empty(rm.SpawnedEnemies);
        // 10.1 is 10:06, past the guarantee hour.
        TimeOfDay.Instance.normalizedTimeOfDay = (10.1f - 6f) / 18f;
        Engine.Run(1f);
        Assert.Equal("Pianist", Assert.Single(rm.SpawnedEnemies).enemyType.enemyName);
        Assert.Equal(1, Plugin.PianistType!.numberSpawned);
    }

    [Theory]
    [InlineData("already spawned")]
    [InlineData("capped")]
    [InlineData("debug")]
    public void RendGuaranteeHoldsBack(string why)
    {
        // The "debug" case writes a [Debug] section into the cfg text.
        var rm = Landed("85 Rend", 9.9f, why == "debug" ? "[Debug]\nDebugNoNaturalSpawns = true\n" : "");
        if (why == "already spawned") Plugin.PianistType!.numberSpawned = 1;
        // A vent holding a Pianist due in 1e6 s counts as one on its way.
        if (why == "capped") { rm.allEnemyVents[0].occupied = true; rm.allEnemyVents[0].enemyType = Plugin.PianistType; rm.allEnemyVents[0].spawnTime = 1e6f; }
        TimeOfDay.Instance.normalizedTimeOfDay = (10.1f - 6f) / 18f;
        // Twice the run time of the positive test, so a late spawn would still show.
        Engine.Run(2f);
        Assert.DoesNotContain(rm.SpawnedEnemies, e => e.enemyType == Plugin.PianistType);
    }
}
