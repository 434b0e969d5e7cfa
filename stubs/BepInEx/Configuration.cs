// Stand-in for BepInEx.Configuration: settings bound by section and key, kept in range, loaded from
// and saved to a .cfg file, with change events and keyboard shortcuts read from Unity's Input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Minimum and maximum are not checked in this stub, unlike BepInEx, which throws
        /// ArgumentException unless the minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract string Serialized { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        private T Clamp(T candidate) =>
            Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);

        public T Value
        {
            get => value;
            set
            {
                var next = Clamp(value);
                if (Equals(this.value, next)) return;
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override string Serialized => Convert.Write(value);
        internal void Load(string text) { if (Convert.TryRead(text, typeof(T), out var read)) value = Clamp((T)read); }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            if (stored.TryGetValue((section, key), out var text)) entry.Load(text);
            entries.Add((section, key), entry);
            // This stub saves on every new bind, even when SaveOnConfigSet is false; BepInEx saves
            // after a bind only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        private void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.IndexOf('=');
                if (split > 0) stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>
        /// This stub writes only section headers, descriptions and "key = value" lines; BepInEx
        /// also writes a file header and comment lines with each setting's type, default value and
        /// acceptable values.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                    text.Append("## ").Append(entry.Description.Description).Append('\n')
                        .Append(entry.Definition.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", (Modifiers ?? Array.Empty<KeyCode>()).Append(MainKey));
    }

    internal static class Convert
    {
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable and not Enum => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type == typeof(int)) value = int.Parse(text, CultureInfo.InvariantCulture);
                else if (type == typeof(float)) value = float.Parse(text, CultureInfo.InvariantCulture);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(KeyboardShortcut))
                {
                    var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                    value = keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
                }
                return value != null;
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException)
            {
                return false;
            }
        }
    }
}
