// Stand-in for the plug-in loader (BepInEx*): a small working replacement with the plug-in base class,
// its attributes, a log source that records each line, and a config file kept as plain text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    /// <summary>Folders the host chooses; each plug-in's config file is written under ConfigPath.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "plugin-config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    /// <summary>Writes each line to the console and keeps it, with its level, in Lines for the host and tests.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public List<(LogLevel Level, string Message)> Lines { get; } = new();
        public void Log(LogLevel level, object data)
        {
            string message = data?.ToString() ?? "";
            Lines.Add((level, message));
            Console.WriteLine($"[{level,-7}:{SourceName}] {message}");
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description) { ConfigFile = file; Definition = definition; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) { DefaultValue = defaultValue; _value = Clamp(defaultValue); }
        public T DefaultValue { get; }
        /// <summary>Setting a value clamps it to the acceptable range and writes the file.</summary>
        public T Value
        {
            get => _value;
            set { _value = Clamp(value); ConfigFile.Save(); }
        }
        internal void Load(T value) => _value = Clamp(value);
        internal override string Text => ConfigFile.Format(_value);
        private T Clamp(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
    }

    /// <summary>
    /// Settings kept as "[Section]" and "Key = Value" lines. Lines from the file that no Bind claims
    /// are kept and written back, so a setting survives a run that does not bind it.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _stored = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (var existing in _entries)
                if (existing.Definition.Section == section && existing.Definition.Key == key) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            // A value the file cannot parse leaves the default in place.
            if (_stored.TryGetValue((section, key), out string text) && TryParse(text, out T value)) entry.Load(value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _stored.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) _stored[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public void Save()
        {
            foreach (var entry in _entries) _stored[(entry.Definition.Section, entry.Definition.Key)] = entry.Text;
            var lines = new List<string>();
            foreach (var group in _stored.GroupBy(pair => pair.Key.Section))
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add($"[{group.Key}]");
                foreach (var pair in group)
                {
                    var entry = _entries.FirstOrDefault(e => e.Definition.Section == pair.Key.Section && e.Definition.Key == pair.Key.Key);
                    if (!string.IsNullOrEmpty(entry?.Description.Description))
                        foreach (string comment in entry.Description.Description.Split('\n')) lines.Add("## " + comment.TrimEnd());
                    lines.Add($"{pair.Key.Key} = {pair.Value}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Format<T>(T value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException) { return false; }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    /// <summary>
    /// The class the loader constructs and calls Load on. Log is named after the plug-in, and Config
    /// lives at Paths.ConfigPath/&lt;GUID&gt;.cfg, both taken from the [BepInPlugin] attribute.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().FullName) + ".cfg"), false);
        }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;

        /// <summary>
        /// Puts a new component on its own game object, named after the type. The loader keeps that
        /// object alive across scene changes; this stand-in has no scene unloads, so nothing more is needed.
        /// </summary>
        public T AddComponent<T>() where T : UnityEngine.Component =>
            new UnityEngine.GameObject(typeof(T).Name).AddComponent<T>();
    }
}
