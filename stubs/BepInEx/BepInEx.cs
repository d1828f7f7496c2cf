// Stand-in for the BepInEx mod loader's plug-in, logging and configuration types, written from the
// plug-in's calls; not BepInEx. Settings are kept in memory: no config file is written.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Only the name is kept; BepInEx's attribute also keeps the GUID and version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Logger = new ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name);
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console; BepInEx's log source passes each message to its
        /// registered log listeners instead.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigEntryBase this[string section, string key] => entries[(section, key)];
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));
        // Binding a key that is already bound returns the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!entries.TryGetValue((section, key), out ConfigEntryBase entry))
                entries.Add((section, key), entry = new ConfigEntry<T>(this, defaultValue, configDescription));
            return (ConfigEntry<T>)entry;
        }
        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// Only the acceptable values are kept; BepInEx's class also keeps the description text and
        /// the tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags) { AcceptableValues = acceptableValues; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDescription description) { ConfigFile = configFile; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        // Parses the text invariantly; text that does not parse is reported and the value kept.
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Convert.ChangeType(value, BoxedValue.GetType(), CultureInfo.InvariantCulture); }
            catch (FormatException error) { Console.WriteLine($"[Warning:   BepInEx] The text \"{value}\" given for a setting did not parse ({error.Message}), so the setting keeps its value {BoxedValue}."); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;
        internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription description) : base(configFile, description) { typedValue = defaultValue; }
        // A set value is clamped to the acceptable range; only a change raises SettingChanged.
        public T Value
        {
            get => typedValue;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
