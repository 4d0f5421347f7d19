// Stand-in for the BepInEx plug-in loader: only the members the plug-in calls. Not the real loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
    }

    /// <summary>The loader builds Info, Logger and Config from the plug-in's BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A plug-in without a BepInPlugin attribute gets its type names and version 0.0.0
            // here, where the real loader refuses to create it.
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Info = new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message to the console as "[Level: Source] message".</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        private void Write(string level, object data) => Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;
        public ConfigDescription Description { get; }
        public T DefaultValue { get; }
        public ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description) { _file = file; DefaultValue = defaultValue; Description = description; _value = defaultValue; }

        /// <summary>Setting a value clamps it to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                _file.Save();
            }
        }
    }

    /// <summary>
    /// A plain "[Section]" / "Key = value" file: values a user wrote are read on Bind, and the file
    /// is written again with every bound entry, so missing defaults appear in it.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, Func<string> Read)> _entries = new List<(string, string, Func<string>)>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice creates a second entry, and both are written
            // on save; the real ConfigFile returns the entry it already holds.
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            _entries.Add((section, key, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            if (_stored.TryGetValue((section, key), out string text))
            {
                // Only a FormatException falls back to the default here, so a number out of range
                // or an enum setting throws out of Bind; the real loader logs a warning and keeps
                // the default.
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { entry.Value = defaultValue; }
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only section headers and key = value lines, without the descriptions and default
        /// values the real file carries as comments.
        /// </summary>
        public void Save()
        {
            foreach (var e in _entries) _stored[(e.Section, e.Key)] = e.Read();
            var lines = new List<string>();
            string section = null;
            foreach (var pair in _stored)
            {
                if (pair.Key.Item1 != section) { section = pair.Key.Item1; lines.Add(""); lines.Add("[" + section + "]"); }
                lines.Add(pair.Key.Item2 + " = " + pair.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
