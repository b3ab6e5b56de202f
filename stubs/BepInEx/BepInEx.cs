// Stand-in for BepInEx 5, the mod loader that starts the plug-in inside the game. Only the members
// that the plug-in, the example and the tests call; written from those callers.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored here, whereas BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The base of every plug-in: a logger named after it and its config file.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The game folder is where the running program lives.
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes one console line per message.</summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of "[Section]" and "Key = Value" lines. The lines are read when the file is
    /// opened; Save writes every bound entry back.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _readValues = new();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }

            string section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') is var split and > 0)
                {
                    _readValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>Binding a key twice gives the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(section, key, description, defaultValue);
            if (_readValues.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.Value = (T)(typeof(T).IsEnum
                        ? Enum.Parse(typeof(T), text)
                        : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    // An unreadable value keeps the default, as a new file would.
                }
            }

            _entries[(section, key)] = entry;
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var writer = new StreamWriter(_path);
            string section = null;
            foreach (var entry in _entries.Values)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    writer.WriteLine($"[{section}]");
                }

                writer.WriteLine($"# {entry.Description}");
                writer.WriteLine($"{entry.Key} = {entry.ValueText}");
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, string description, T value)
        {
            Section = section;
            Key = key;
            Description = description;
            _value = value;
        }

        /// <summary>Raised after Value changes.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            // Setting Value here only raises the entry's SettingChanged. In BepInEx, a config file
            // with the default SaveOnConfigSet also writes itself to disk on each change, so in
            // this stub a change reaches the file only through Save.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string ValueText => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}
