// Stand-in for BepInEx and its IL2CPP loader, which no registry serves: the plug-in attribute, the
// plug-in base class with its log and settings file, and the settings file itself.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>Where settings files go: BepInEx/config under the working folder unless the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  : {sourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject manager;

        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        /// <summary>Adds T to the one object that the loader keeps across scene loads.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The entry holds the file's value where the file has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound; the file is not saved on bind either, only when
            // Save is called.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            return entry;
        }

        /// <summary>Writes every bound entry under its [section] with its description.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            string section = null;
            foreach (ConfigEntryBase e in entries)
            {
                if (e.Section != section) writer.WriteLine($"{(section == null ? "" : Environment.NewLine)}[{section = e.Section}]");
                writer.WriteLine();
                writer.WriteLine("## " + e.Description);
                writer.WriteLine($"# Setting type: {e.SettingType.Name}");
                writer.WriteLine($"# Default value: {Format(e.DefaultValue)}");
                writer.WriteLine($"{e.Key} = {Format(e.BoxedValue)}");
            }
        }

        private static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description) { Section = section; Key = key; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T defaultValue;
        internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, description)
        {
            this.defaultValue = defaultValue;
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value here raises no SettingChanged event and saves nothing, unlike BepInEx,
        /// which does both.
        /// </summary>
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object DefaultValue => defaultValue;
        public override object BoxedValue => Value;
    }
}
