// Stand-in for LethalLib: a plug-in that records the network prefabs and enemies registered with it
// and, when the host loads a level, adds each enabled enemy with its rarity for that level's type to
// the level's Enemies list. Not the library.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin(ModGUID, "LethalLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "LethalLib";
        private SelectableLevel? loaded;

        // A level counts as loaded once it is the round's current level.
        private void Update()
        {
            var level = RoundManager.Instance ? RoundManager.Instance.currentLevel : null;
            if (level == null || level == loaded) return;
            loaded = level;
            Modules.Enemies.AddTo(level);
        }
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Registered = new List<GameObject>();
        public static void RegisterNetworkPrefab(GameObject prefab) { if (!Registered.Contains(prefab)) Registered.Add(prefab); }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 0, ExperimentationLevel = 1 << 0, AssuranceLevel = 1 << 1, VowLevel = 1 << 2, OffenseLevel = 1 << 3,
            MarchLevel = 1 << 4, RendLevel = 1 << 5, DineLevel = 1 << 6, TitanLevel = 1 << 7, AdamanceLevel = 1 << 8,
            ArtificeLevel = 1 << 9, EmbrionLevel = 1 << 10, Modded = 1 << 11
        }

        /// <summary>The level's type from its planet name ("85 Rend" is RendLevel); any other is Modded.</summary>
        public static LevelTypes TypeOf(SelectableLevel level)
        {
            foreach (LevelTypes t in Enum.GetValues(typeof(LevelTypes)))
                if (t != LevelTypes.None && t != LevelTypes.Modded && level.PlanetName.Contains(t.ToString().Replace("Level", ""))) return t;
            return LevelTypes.Modded;
        }
    }

    public static class Enemies
    {
        public enum SpawnType { Default }

        public class SpawnableEnemy
        {
            public EnemyType enemy = null!;
            public SpawnType spawnType;
            public Dictionary<Levels.LevelTypes, int> levelRarities = new Dictionary<Levels.LevelTypes, int>();
            public TerminalNode? terminalNode;
            public TerminalKeyword? terminalKeyword;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, SpawnType spawnType, Dictionary<Levels.LevelTypes, int> levelRarities,
            Dictionary<string, int>? customLevelRarities, TerminalNode? infoNode, TerminalKeyword? infoKeyword) =>
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, spawnType = spawnType, levelRarities = levelRarities,
                terminalNode = infoNode, terminalKeyword = infoKeyword
            });

        /// <summary>Adds each registered enemy that has a rarity for the level's type and is not there yet.</summary>
        public static void AddTo(SelectableLevel level)
        {
            var type = Levels.TypeOf(level);
            foreach (var e in spawnableEnemies)
                if (e.levelRarities.TryGetValue(type, out int rarity) && !level.Enemies.Any(x => x.enemyType == e.enemy))
                    level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = e.enemy, rarity = rarity });
        }
    }
}
