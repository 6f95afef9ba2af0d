// Stand-in for the mod loader (BepInEx): the plug-in attribute, its base class, a console logger
// and a config file that is read on start and written back with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// This stub takes Version and drops it, whereas BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    /// <summary>Logger and Config are made from the plug-in's own BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        /// <summary>
        /// Setting Value here only stores it, with no save and no SettingChanged event. BepInEx, by
        /// default, saves the file on each set and raises that event.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads the file when made; each Bind takes the saved value of [section] key, else the default,
    /// and writes the file back. Saved entries that nothing binds stay in the file.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _values = new();
        private readonly Dictionary<(string Section, string Key), string> _descriptions = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;

            string section = "";
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && equals > 0) _values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_values.TryGetValue((section, key), out string saved))
            {
                try
                {
                    value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception exception) when (exception is FormatException or OverflowException)
                {
                }
            }

            _values[(section, key)] = Convert.ToString(value, CultureInfo.InvariantCulture);
            _descriptions[(section, key)] = description;
            Save();
            // Each Bind here returns a new entry, so two binds of one key share no value. BepInEx
            // hands back the entry already bound.
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using StreamWriter writer = new(_path);
            foreach (IGrouping<string, (string Section, string Key)> section in _values.Keys.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                writer.WriteLine();
                foreach ((string Section, string Key) entry in section)
                {
                    if (_descriptions.TryGetValue(entry, out string description)) writer.WriteLine($"## {description}");
                    writer.WriteLine($"{entry.Key} = {_values[entry]}");
                    writer.WriteLine();
                }
            }
        }
    }
}
