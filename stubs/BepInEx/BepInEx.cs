// Stand-in for BepInEx 5: the plugin base class, its attribute, config files and the part of the
// chainloader that a host needs to load the plugins of one assembly. Plain text cfg files.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // In this stub Info is the plugin's BepInPlugin attribute itself, and a plugin class
            // without one fails with a NullReferenceException on Info.GUID; in BepInEx 5 Info is a
            // PluginInfo, and a missing attribute throws an InvalidOperationException.
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(Info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's part: every [BepInPlugin] class of an assembly on one GameObject.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        public static GameObject LoadPlugins(Assembly assembly)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Every non-abstract plugin type of the one assembly is added in reflection order. It
            // makes none of the dependency ordering, duplicate-GUID, incompatibility or process
            // checks that BepInEx's chainloader makes. A second call adds the components again.
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
                         && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            return ManagerObject;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => UnityEngine.Debug.Record("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// The bounds are not checked in this stub; BepInEx throws an ArgumentException unless the
        /// minimum is below the maximum, and also throws on null bounds.
        /// </summary>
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
        /// <summary>
        /// The tags are dropped in this stub; BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // Only format, argument and overflow errors are caught here, and silently; BepInEx
            // catches any exception and logs a warning that the value is ignored. Either way the
            // entry keeps its current value.
            try { BoxedValue = ConfigFile.Deserialize(text, SettingType); } catch (FormatException) { } catch (ArgumentException) { } catch (OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        T Clamp(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A cfg file of "[Section]" headers and "Key = Value" lines; '#' starts a comment.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigEntryBase> Values => entries.Values;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (orphans.TryGetValue((section, key), out var text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove((section, key));
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue((section, key), out var entry))
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    entry.SetSerializedValue(text);
                    SaveOnConfigSet = save;
                }
                else orphans[(section, key)] = text;
            }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var lines = new List<string>();
            var all = entries.Keys.Concat(orphans.Keys).Distinct().GroupBy(k => k.Item1);
            foreach (var group in all)
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var k in group)
                {
                    if (entries.TryGetValue(k, out var e))
                    {
                        if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description.Replace("\n", "\n## "));
                        lines.Add("# Setting type: " + e.SettingType.Name);
                        lines.Add("# Default value: " + Serialize(e.DefaultValue));
                        lines.Add(k.Item2 + " = " + e.GetSerializedValue());
                    }
                    else lines.Add(k.Item2 + " = " + orphans[k]);
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Serialize(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
