/*
 * Runs the plugin loader against temporary folders and checks what gets registered: a config that
 * disables Wick leaves the other five creatures spawnable, in order and with their rarities and
 * terminal nodes, and adds the spawn-rules object. Without the asset bundle beside the plugin,
 * nothing is registered and the failure is logged.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using TrueTerrorInside;
using UnityEngine;
using Xunit;

// The engine stand-in is one static scene, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoadTests
{
    static string NewFolder()
    {
        // A random folder name gives each test a fresh, empty config location.
        string dir = Path.Combine(Path.GetTempPath(), "tti-load-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void LoadRegistersTheCreaturesThatTheCfgEnables()
    {
        Engine.Reset();
        string config = NewFolder();
        File.WriteAllText(Path.Combine(config, "TrueTerrorInside.cfg"), "[Wick]\nEnabled = false\n");
        int before = Enemies.spawnableEnemies.Count;

        // The loader reads the config from this folder and loads the two plugin assemblies by
        // path.
        Chainloader.Load(config, typeof(LethalLib.Plugin).Assembly.Location, typeof(Plugin).Assembly.Location);

        var added = Enemies.spawnableEnemies.Skip(before).ToList();
        // Wick is missing from the spawnable list, yet the next checks show it is still built and
        // registered as a network prefab, so disabling only keeps it from spawning.
        Assert.Equal(new[] { "Pianist", "Caregiver", "Grinner", "GutterWisp", "Pratfall" }, added.Select(e => e.enemy.enemyName));
        Assert.Equal(300, added[0].levelRarities[Levels.LevelTypes.RendLevel]);
        Assert.Equal("CaregiverTN", added[1].terminalNode!.name);
        Assert.Equal(6, Plugin.Types.Count);
        Assert.Contains(Plugin.Types["Wick"].enemyPrefab, NetworkPrefabs.Registered);
        Assert.NotNull(GameObject.Find("TTI_SpawnRules"));
        // No debug spawner exists because this config never enables the debug keys.
        Assert.Null(GameObject.Find("TTI_DebugSpawner"));
        // Loading writes the full config back, adding sections such as Pianist to the one-line
        // file.
        Assert.Contains("[Pianist]", File.ReadAllText(Path.Combine(config, "TrueTerrorInside.cfg")));
    }

    [Fact]
    public void WithoutTheBundleNothingIsRegistered()
    {
        Engine.Reset();
        string plugins = NewFolder();
        // Only the plugin assembly is copied, so no asset bundle sits beside it.
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "TrueTerrorInside.dll"));
        int before = Enemies.spawnableEnemies.Count;

        // The config folder does not exist yet.
        Chainloader.Load(Path.Combine(plugins, "config"), typeof(LethalLib.Plugin).Assembly.Location, Path.Combine(plugins, "TrueTerrorInside.dll"));

        Assert.Equal(before, Enemies.spawnableEnemies.Count);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Failed to load asset bundle"));
        Assert.Null(GameObject.Find("TTI_SpawnRules"));
    }
}
