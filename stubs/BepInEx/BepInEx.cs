// Stand-in for BepInEx, the plugin loader: the plugin attribute, the plugin base class, its logger
// and its config file. The loader itself is the example's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version is kept as the given text, while BepInEx parses the plugin's version string
        /// into a version object.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        // Set by the loader: GAME/BepInEx/config.
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Unity.Mono
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        // Written to the console as BepInEx's console writes it.
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// These are plain strings in this stub, while a BepInEx entry holds a ConfigDefinition and
        /// a ConfigDescription.
        /// </summary>
        public string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file) => _file = file;

        // Setting the value saves the file, so it survives a restart.
        public T Value
        {
            get => _value;
            set { _value = value; _file.Save(); }
        }

        internal override string Text
        {
            get => Convert.ToString(_value, CultureInfo.InvariantCulture);
            set => _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    // A .cfg file of [Section] headers and "Key = value" lines; values read but not bound are kept.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var at = line.IndexOf('=');
                    _read[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = description };
            entry.Text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (_read.TryGetValue((section, key), out var saved))
                try { entry.Text = saved; }
                catch (FormatException) { }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (var e in _entries) _read[(e.Section, e.Key)] = e.Text;
            var lines = new List<string>();
            foreach (var section in _read.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add($"[{section}]");
                foreach (var pair in _read.Where(p => p.Key.Item1 == section).OrderBy(p => p.Key.Item2, StringComparer.Ordinal))
                {
                    var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Item2);
                    lines.Add("");
                    // Each setting is written with only its description line, without the
                    // setting-type and default-value comments that BepInEx writes.
                    if (entry != null) lines.Add("## " + entry.Description);
                    lines.Add($"{pair.Key.Item2} = {pair.Value}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}
