// Stand-in for BepInEx 5, only as far as Television and the example call it: the plug-in's attributes, its base
// class with a logger and a settings file, and the game's folders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, while BepInEx parses it and keeps it as the attribute's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    // Set by whoever starts the game
    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string sourceName) => name = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // The values under [Section] as Key = value lines in the file; a setting that isn't there keeps its default
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> saved = new();
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();

        /// <summary>
        /// This only reads the file, while BepInEx also saves it, by default on every Bind and
        /// every change.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path))
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2);
                else if (!text.StartsWith("#") && text.IndexOf('=') is var at and > 0) saved[(section, text.Substring(0, at).Trim())] = text.Substring(at + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key makes a new entry and replaces the first
            // in the lookup, while BepInEx returns the existing entry.
            var entry = new ConfigEntry<T>((section, key), defaultValue);
            if (saved.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            entries[(section, key)] = entry;
            return entry;
        }

        // How a config manager finds a setting to change; null when there is none
        public ConfigEntryBase this[string section, string key] => entries.TryGetValue((section, key), out var entry) ? entry : null;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase((string Section, string Key) definition) => Definition = definition;
        public (string Section, string Key) Definition { get; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry((string Section, string Key) definition, T value) : base(definition) => this.value = value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal static T Parse(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);
        /// <summary>
        /// A value that won't convert throws here, while BepInEx logs a warning and ignores it.
        /// </summary>
        public override void SetSerializedValue(string value) => Value = Parse(value);
    }
}
