// Stand-in for BepInEx: plug-in attributes and base class, a Chainloader that loads plug-in classes
// as BepInEx does, a real .cfg ConfigFile, and a ManualLogSource printing "[Level: Source] message".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>
    /// ConfigPath here can be set and starts under the working directory, while in BepInEx it is
    /// read-only and lies inside the BepInEx folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    /// <summary>As in BepInEx, the constructor fills Info, Config and Logger before Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault()
                       ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Dependencies = new BepInDependency[0] };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject manager;

        /// <summary>
        /// Loads the plug-in classes of the given assemblies as BepInEx does: dependencies first, a
        /// plug-in whose hard dependency is missing is skipped; each gets its PluginInfo, then its
        /// component on the manager object (constructor, then Awake).
        /// </summary>
        public static void Load(string configPath, params string[] assemblyPaths)
        {
            Paths.ConfigPath = configPath;
            var log = Logger.CreateLogSource("BepInEx");
            var found = new List<(PluginInfo info, Type type)>();
            foreach (var path in assemblyPaths)
                foreach (var type in Assembly.LoadFrom(path).GetTypes())
                {
                    var meta = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var deps = type.GetCustomAttributes(typeof(BepInDependency), false).Cast<BepInDependency>().ToArray();
                    found.Add((new PluginInfo { Metadata = meta, Dependencies = deps, Location = Path.GetFullPath(path) }, type));
                }
            if (!manager) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            var pending = found.ToList();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(p => p.info.Dependencies.All(d => !pending.Any(o => o.info.Metadata.GUID == d.DependencyGUID)));
                if (next.type == null) next = pending[0];
                pending.Remove(next);
                // Only presence is checked: BepInEx also refuses a hard dependency whose version
                // is below the attribute's minimum, which this stub's BepInDependency has no
                // constructor for.
                var missing = next.info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { log.LogError($"Could not load [{next.info}] because it has missing dependencies: {missing.DependencyGUID}"); continue; }
                log.LogInfo($"Loading [{next.info}]");
                // A second plug-in with the same GUID overwrites the first entry and both are
                // loaded, whereas BepInEx keeps only the highest version and skips the others with
                // a warning.
                PluginInfos[next.info.Metadata.GUID] = next.info;
                next.info.Instance = (BaseUnityPlugin)manager.AddComponent(next.type);
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>Every line printed, for the host to read back.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Logger.Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken as given, while BepInEx's ConfigDefinition throws on
        /// characters that would break a .cfg line, such as '=', brackets or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public Type SettingType { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // A value that cannot be parsed is dropped silently, while BepInEx logs a warning
            // naming the setting; in both the previous value stays.
            try { BoxedValue = ConfigFile.Read(text, SettingType); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (File.SaveOnConfigSet) File.Save();
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: "[Section]" headers, "## description" and "# Default value" comments, "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (System.IO.File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = (section, line.Substring(0, eq).Trim());
                string val = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(key, out var e)) e.SetSerializedValue(val);
                else orphans[key] = val;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            // Bind accepts any T here, while BepInEx throws ArgumentException when T is not a type
            // its converter supports.
            var entry = new ConfigEntry<T> { File = this, Definition = new ConfigDefinition(section, key), Description = description, SettingType = typeof(T), DefaultValue = defaultValue };
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            entry.Value = defaultValue;
            if (orphans.TryGetValue((section, key), out var text)) { entry.SetSerializedValue(text); orphans.Remove((section, key)); }
            SaveOnConfigSet = save;
            entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var w = new StreamWriter(ConfigFilePath))
            {
                if (owner != null) w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
                var all = entries.Keys.Concat(orphans.Keys);
                foreach (var section in all.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    w.WriteLine($"[{section}]\n");
                    foreach (var e in entries.Values.Where(e => e.Definition.Section == section))
                    {
                        if (!string.IsNullOrEmpty(e.Description)) w.WriteLine("## " + e.Description.Replace("\n", "\n## "));
                        w.WriteLine($"# Setting type: {e.SettingType.Name}\n# Default value: {Write(e.DefaultValue)}\n{e.Definition.Key} = {e.GetSerializedValue()}\n");
                    }
                    foreach (var o in orphans.Where(o => o.Key.Item1 == section)) w.WriteLine($"{o.Key.Item2} = {o.Value}\n");
                }
            }
        }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        internal static object Read(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }
}
