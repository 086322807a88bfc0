/*
 * Runs once at mod load: reads the config, invokes the assembly's runtime-initialize methods, then
 * loads the asset bundle beside the DLL and registers the Pianist and five configured creatures.
 * Each gets the same inside-only, killable, stunnable settings, a spawn curve from SpawnRules and
 * a network prefab registration, while only enabled ones get a spawn entry with their terminal
 * node and keyword. Loaded types are collected in Types by name. Afterwards a persistent hidden
 * object carrying SpawnRules is created, and a second carrying DebugSpawner when any debug option
 * is on.
 */
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TrueTerrorInside.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace TrueTerrorInside
{
#pragma warning disable BepInEx002 // Classes with BepInPlugin attribute must inherit from BaseUnityPlugin
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency(LethalLib.Plugin.ModGUID)]
    [BepInDependency(HungToDryCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned at the start of Awake; null until then.
        /// </summary>
        internal static new ManualLogSource Logger = null!;
        internal static PluginConfig Cfg { get; private set; } = null!;
        public static AssetBundle? ModAssets;
        /// <summary>
        /// Also stored in Types under "Pianist"; stays null if the bundle or the Pianist asset
        /// fails to load.
        /// </summary>
        public static EnemyType? PianistType;

        // EnemyType.enemyName -> asset, for every creature that loaded.
        public static readonly Dictionary<string, EnemyType> Types = new Dictionary<string, EnemyType>();

        /// <summary>
        /// File name of the bundle, looked up in the folder holding the plugin DLL.
        /// </summary>
        public const string BundleName = "ttiassets";

        private void Awake()
        {
            Logger = base.Logger;
            Cfg = new PluginConfig(base.Config);
            InitializeNetworkBehaviours();
            string bundlePath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), BundleName);
            ModAssets = AssetBundle.LoadFromFile(bundlePath);
            if (ModAssets == null)
            {
                Logger.LogError($"Failed to load asset bundle 'ttiassets' next to the DLL ({bundlePath}). Pianist will not be registered.");
                // Returning here also skips the other creatures, the spawn-rules object and the
                // debug object.
                return;
            }

            EnemyType pianist = ModAssets.LoadAsset<EnemyType>("Pianist");
            TerminalNode pianistNode = ModAssets.LoadAsset<TerminalNode>("PianistTN");
            TerminalKeyword pianistKeyword = ModAssets.LoadAsset<TerminalKeyword>("PianistTK");
            // A missing Pianist stops the whole load too, so the five other creatures are not
            // registered even if their assets exist.
            if (pianist == null || pianist.enemyPrefab == null)
            {
                Logger.LogError("Asset bundle loaded but EnemyType 'Pianist' (or its prefab) is missing.");
                return;
            }

            // The Pianist honours its master switch: off = network prefab
            // registered for host compatibility, no spawn entry.
            PianistType = pianist;
            Types["Pianist"] = pianist;
            pianist.PowerLevel = Cfg.PowerLevel.Value;
            // MaxCount is fixed at 99 for each type; the configured limit is what MaxAtOnce
            // returns, not this field.
            pianist.MaxCount = 99;
            pianist.probabilityCurve = SpawnRules.Curve("Pianist");
            pianist.isOutsideEnemy = false;
            pianist.isDaytimeEnemy = false;
            pianist.canDie = true;
            pianist.canBeStunned = true;
            NetworkPrefabs.RegisterNetworkPrefab(pianist.enemyPrefab);
            if (Cfg.PianistEnabled.Value)
            {
                var rarities = SpawnRules.Rarities("Pianist", Cfg.SpawnWeights.Value);
                Enemies.RegisterEnemy(pianist, Enemies.SpawnType.Default, rarities, null,
                    pianistNode, pianistKeyword);
                Logger.LogInfo($"Registered Pianist (inside only, power {pianist.PowerLevel}, " +
                               $"at once {MaxAtOnce("Pianist")}, weights {Cfg.SpawnWeights.Value}).");
            }
            else
            {
                Logger.LogInfo("Pianist is disabled in config on this machine: network prefab " +
                               "registered (so a host that has it enabled still works), no spawn " +
                               "entry added here.");
            }

            // Null config entries are skipped; each creature that loads is added to Types even
            // when disabled.
            foreach (var cc in new CreatureConfig[] { Cfg.Wick, Cfg.Caregiver, Cfg.Grinner, Cfg.GutterWisp, Cfg.Pratfall })
                if (cc != null) RegisterCreature(cc);

            GameObject spawnRules = new GameObject("TTI_SpawnRules");
            // DontDestroyOnLoad keeps the object across scene changes, and HideAndDontSave hides
            // it from the hierarchy and keeps it out of saved scenes.
            Object.DontDestroyOnLoad(spawnRules);
            spawnRules.hideFlags = HideFlags.HideAndDontSave;
            spawnRules.AddComponent<SpawnRules>();

            // Any one of the four debug options creates the debugger; DebugCredits counts only
            // when above zero.
            if (Cfg.DebugSpawnKeyEnabled.Value || Cfg.DebugTestItems.Value ||
                Cfg.DebugNoNaturalSpawns.Value || Cfg.DebugCredits.Value > 0)
            {
                GameObject debugger = new GameObject("TTI_DebugSpawner");
                Object.DontDestroyOnLoad(debugger);
                debugger.hideFlags = HideFlags.HideAndDontSave;
                debugger.AddComponent<DebugSpawner>();

                if (Cfg.DebugNoNaturalSpawns.Value)
                    Logger.LogInfo("Debug: natural enemy spawning is OFF (DebugNoNaturalSpawns); " +
                                   "only the debug keys spawn monsters.");
                if (Cfg.DebugCredits.Value > 0)
                    Logger.LogInfo($"Debug credits ON: the host's group credits are set to " +
                                   $"{Cfg.DebugCredits.Value} once on load.");
                if (Cfg.DebugTestItems.Value)
                    Logger.LogInfo("Debug test items ON: the host gets " +
                                   Cfg.DebugTestItemNames.Value + " in the ship every time it is in orbit.");
                if (Cfg.DebugSpawnKeyEnabled.Value)
                    Logger.LogInfo("Debug spawn key is ON: host presses F6 = spawn Pratfall (Shift+F6 = list keys), " +
                                   "F3 Trip, Shift+F3 Friend, F4 Balloon, Shift+F4 Horn, F5 Footsteps, Shift+F5 Applause, " +
                                   "F7 Laugh, Shift+F7 next taunt, F8 Closer, Shift+F8 interrupted trip kill, F9 Flashlight, " +
                                   "F10 trip kill, Shift+F10 rush kill; " +
                                   "anyone: F2 = teleport inside the facility, F11 = set your own health to 10, F1 = back to full health.");
            }

            Logger.LogInfo("Plugin " + MyPluginInfo.PLUGIN_GUID + " v" + MyPluginInfo.PLUGIN_VERSION + " is loaded!");
        }
        // Effective spawn cap per creature; 0 = no limit (vanilla behaviour).
        public static int MaxAtOnce(string name)
        {
            // The Pianist uses the global MaxAtOnce setting instead of a CreatureConfig; negatives
            // clamp to 0, so -3 means no limit.
            if (name == "Pianist") return Mathf.Max(0, Cfg.MaxAtOnce.Value);
            // Any name other than these five and Pianist ends as null and returns 0, no limit.
            CreatureConfig? c = name == "Wick" ? Cfg.Wick :
                    name == "Caregiver" ? Cfg.Caregiver :
                    name == "Grinner" ? Cfg.Grinner :
                    name == "GutterWisp" ? Cfg.GutterWisp :
                    name == "Pratfall" ? Cfg.Pratfall : null;
            return c == null ? 0 : Mathf.Max(0, c.MaxAtOnce.Value);
        }
        private void RegisterCreature(CreatureConfig cc)
        {
            // The creature's name is its asset key; its terminal node and keyword use the suffixes
            // TN and TK, like the Pianist's.
            var type = ModAssets!.LoadAsset<EnemyType>(cc.Name);
            var node = ModAssets.LoadAsset<TerminalNode>(cc.Name + "TN");
            var kw = ModAssets.LoadAsset<TerminalKeyword>(cc.Name + "TK");
            // Unlike the Pianist, a missing creature only logs a warning and the rest of the load
            // goes on.
            if (type == null || type.enemyPrefab == null)
            {
                Logger.LogWarning($"{cc.Name}: not in the asset bundle, skipped.");
                return;
            }
            type.PowerLevel = cc.PowerLevel.Value;
            type.MaxCount = 99;
            type.probabilityCurve = SpawnRules.Curve(cc.Name);
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            type.canDie = true;
            type.canBeStunned = true;
            NetworkPrefabs.RegisterNetworkPrefab(type.enemyPrefab);
            // Added only after the prefab check, so Types holds only creatures that loaded.
            Types[cc.Name] = type;
            if (cc.Enabled.Value)
            {
                var rarities = SpawnRules.Rarities(cc.Name, cc.SpawnWeights.Value);
                Enemies.RegisterEnemy(type, Enemies.SpawnType.Default, rarities, null, node, kw);
                Logger.LogInfo($"Registered {cc.Name} (inside only, power {type.PowerLevel}, " +
                               $"at once {(MaxAtOnce(cc.Name) > 0 ? MaxAtOnce(cc.Name).ToString() : "no limit")}, " +
                               $"weights {cc.SpawnWeights.Value}).");
            }
            else
            {
                Logger.LogInfo($"{cc.Name}: network prefab registered, spawning disabled in config on this machine.");
            }
        }

        /// <summary>
        /// Finds every non-public method in this assembly marked RuntimeInitializeOnLoadMethod and
        /// calls it at once, so they have run before Awake registers any prefab.
        /// </summary>
        private static void InitializeNetworkBehaviours()
        {
            System.Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in types)
            {
                MethodInfo[] methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                foreach (var method in methods)
                {
                    object[] attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                    if (attributes.Length > 0)
                        method.Invoke(null, null);
                }
            }
        }
    }
#pragma warning restore BepInEx002
}
