// Stand-in for BepInEx (plug-in base, configuration files, logging) and HarmonyX's UnpatchSelf:
// plain versions of what the mod calls, so it builds and runs here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    // OWN: where plug-in config files go (the host and tests point it at their data folder).
    public static class Paths
    {
        /// <summary>
        /// This stub makes the property settable, with a data folder under the working directory as
        /// its default. In BepInEx it has a private setter and points at the config folder of the
        /// BepInEx install.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("data", "BepInEx", "config");
    }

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
        /// <summary>
        /// Both arguments are dropped in this stub. BepInEx's attribute keeps the dependency GUID
        /// and the minimum version, and its chain loader uses them to order and check plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        }

        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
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
        /// <summary>
        /// This stub does not check the bounds. BepInEx's range throws an ArgumentException when
        /// the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        // Invariant culture, bools in lower case, as the file holds them.
        public string GetSerializedValue()
        {
            object v = BoxedValue;
            return v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public void SetSerializedValue(string text)
        {
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { } // an unreadable value keeps the current one
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        private T Clamp(T v)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null ? v : (T)range.Clamp(v);
        }
    }

    public class ConfigFile
    {
        // Bound entries in bind order; values read from the file that are not bound (yet) are kept
        // and written back, as BepInEx does.
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            fileValues.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (ConfigEntryBase entry in entries)
            {
                if (fileValues.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetSerializedValue(text);
            }
            SaveOnConfigSet = save;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries) fileValues[(entry.Section, entry.Key)] = entry.GetSerializedValue();
            var text = new StringBuilder();
            foreach (string section in fileValues.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var pair in fileValues.Where(p => p.Key.Item1 == section))
                {
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Item2);
                    string description = entry?.Description.Description;
                    // Only the '## ' description lines come before each key here. BepInEx also
                    // writes comment lines with the setting type, the default value and the
                    // acceptable values before each entry.
                    if (!string.IsNullOrEmpty(description))
                    {
                        foreach (string line in description.Split('\n')) text.Append("## ").Append(line).Append('\n');
                    }
                    text.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);

        private void Log(string level, object data)
        {
            // This stub writes straight to standard output. BepInEx hands each entry to its
            // registered log listeners, such as the console, the disk log and the Unity log.
            System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX (which BepInEx ships) has Harmony.UnpatchSelf; Lib.Harmony 2.4.3 has not.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
