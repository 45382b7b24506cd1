// Stand-in for BepInEx, the mod loader that hosts the plug-in; not BepInEx itself. It holds the
// plug-in base class with its logger, config file and plugin info, the plugin attributes, a config
// file kept as plain "key = value" lines, and a log source that writes to the console.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        /// <summary>The path of the plug-in's assembly inside its plugin folder.</summary>
        public string Location { get; set; }
    }

    /// <summary>
    /// Takes its info from what the loader found for its GUID, its config file from the plugin
    /// folder ("GUID.cfg") and a log source named after the plug-in.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)
                ? info
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Metadata ??= metadata;
            Logger = new ManualLogSource(metadata.Name);
            var folder = Path.GetDirectoryName(Info.Location) ?? ".";
            // The config file sits beside the plug-in's assembly in this stub, whereas BepInEx
            // keeps it as GUID.cfg in its own config folder.
            Config = new ConfigFile(Path.Combine(folder, metadata.GUID + ".cfg"), true);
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
        /// <summary>What the loader found in the plugins folder, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal object DefaultValueBoxed;

        internal abstract string SerializedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T DefaultValue => (T)DefaultValueBoxed;

        /// <summary>Setting a value saves the file.</summary>
        public T Value
        {
            get => _value;
            // This stub stores and saves every assignment as it is; BepInEx also clamps the value
            // through AcceptableValues and raises SettingChanged.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string SerializedValue => Convert.ToString(_value, CultureInfo.InvariantCulture)!;
    }

    /// <summary>
    /// "[Section]" headers and "Key = value" lines, each entry preceded by its description as "##"
    /// comment lines. Values found in the file when an entry is bound win over the default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _valuesInFile = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                var section = string.Empty;
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        section = line[1..^1].Trim();
                    }
                    else if (!line.StartsWith('#') && line.Contains('='))
                    {
                        var split = line.IndexOf('=');
                        _valuesInFile[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
                    }
                }
            }

            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key);
            if (existing != null)
            {
                return (ConfigEntry<T>)existing;
            }

            var value = defaultValue;
            if (_valuesInFile.TryGetValue((section, key), out var text))
            {
                try
                {
                    // Convert.ChangeType replaces BepInEx's TOML converter: an enum setting throws
                    // InvalidCastException here, which the catch does not take, while BepInEx
                    // parses enums.
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }

            var entry = new ConfigEntry<T>(this, value)
            {
                Section = section,
                Key = key,
                Description = configDescription,
                DefaultValueBoxed = defaultValue,
            };
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Only bound entries are written, so lines in the file for keys not yet bound drop off
            // disk at the first save, though their values stay in memory for later binds; BepInEx
            // writes such orphaned values back and also adds a plug-in header and setting-type
            // lines.
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in _entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var entry in group)
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                    {
                        writer.WriteLine($"## {entry.Description.Description}");
                    }

                    writer.WriteLine($"# Default value: {Convert.ToString(entry.DefaultValueBoxed, CultureInfo.InvariantCulture)}");
                    writer.WriteLine($"{entry.Key} = {entry.SerializedValue}");
                    writer.WriteLine();
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level   :Source] message" lines to the console.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
