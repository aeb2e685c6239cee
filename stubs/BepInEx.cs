// Stand-in for the BepInEx plug-in loader: plugin attributes, BaseUnityPlugin, config files, logging and the Chainloader.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the folder hangs off the process's current directory; BepInEx bases it on its own
        /// root folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        public static void LoadPlugin(string path)
        {
            ManagerObject ??= new GameObject("BepInEx_Manager");
            // BepInDependency is never read, so plugins load in type order; the real Chainloader
            // orders plugins by their dependencies and skips any whose hard dependencies are
            // missing.
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            {
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() is not { } metadata) continue;
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[metadata.GUID] = plugin.Info;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new();
        private readonly Dictionary<(string, string), string> m_file = new();

        /// <summary>
        /// saveOnInit is ignored and this stub never writes the file, while BepInEx saves on init
        /// when asked and, by default, after each Bind or value change.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }

        public void Reload()
        {
            m_file.Clear();
            string section = "";
            foreach (string raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (equals > 0 && !line.StartsWith("#")) m_file[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
            foreach (KeyValuePair<(string, string), ConfigEntryBase> entry in m_entries) Read(entry.Key, entry.Value);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            m_entries[(section, key)] = entry;
            Read((section, key), entry);
            return entry;
        }

        private void Read((string, string) key, ConfigEntryBase entry)
        {
            entry.BoxedValue = entry.DefaultValue;
            if (!m_file.TryGetValue(key, out string text)) return;
            try
            {
                entry.BoxedValue = Convert.ChangeType(text, entry.DefaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public object DefaultValue { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set => m_value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that the minimum lies below the maximum; BepInEx throws an
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
