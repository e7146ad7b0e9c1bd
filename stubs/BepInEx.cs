// Stand-in for BepInEx, the plugin loader: plugin attributes, BaseUnityPlugin with its Logger and
// Config, config files read from and written to BepInEx/config/<GUID>.cfg in BepInEx's format,
// log sources that write to the console, and the Chainloader's list of loaded plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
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
        private static GameObject _manager;

        // Loads one plugin as the Chainloader does: listed first, then created on the manager object
        // so that its Awake runs. A plugin whose hard dependencies are not loaded is skipped.
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            var missing = type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0)
            {
                Console.WriteLine($"[Error  :   BepInEx] Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return null;
            }
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            if (_manager == null) _manager = new GameObject("BepInEx_Manager");
            Console.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
            info.Instance = (BaseUnityPlugin)_manager.AddComponent(type);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes straight to the console; BepInEx instead hands each message to its registered log
        /// listeners, such as the console and its log file.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check that minValue is below maxValue here, while BepInEx throws an ArgumentException
        /// when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Text(MinValue)} to {Text(MaxValue)}";
        private static string Text(object o) => Convert.ToString(o, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; internal set; }

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void SetSerializedValue(string text)
        {
            // Only a FormatException is caught, and silently: an enum or out-of-range number makes
            // Convert.ChangeType throw InvalidCastException or OverflowException out of Bind here,
            // while BepInEx reads enums and logs a warning on any parse failure.
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        // Kept within the acceptable values; the file is written when it changes.
        public T Value
        {
            get => _value;
            set
            {
                // Saves on every set, even to the same value; BepInEx returns early when the
                // clamped value equals the current one and otherwise raises SettingChanged before
                // saving.
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Only fills the values that later Bind calls read; entries already bound keep their
        /// values here, while BepInEx's Reload sets them from the file.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding the same section and key again adds a second entry, which Save writes twice;
            // BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            _entries.Add(entry);
            if (_read.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            else entry.Value = defaultValue;
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            // Sections come out in bind order, and keys read from the file but never bound are
            // dropped; BepInEx sorts sections and keeps unbound keys.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append($"[{group.Key}]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append($"## {e.Description.Description}\n");
                    sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.Serialize(e.DefaultValue)}\n");
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    sb.Append($"{e.Key} = {ConfigEntryBase.Serialize(e.BoxedValue)}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX (which BepInEx ships) has UnpatchSelf; Lib.Harmony has UnpatchAll(id).
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
