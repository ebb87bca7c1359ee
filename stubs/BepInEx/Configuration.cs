// Stand-in for the loader's configuration (BepInEx.Configuration): a ConfigFile that really reads and
// writes <ConfigPath>/<GUID>.cfg in the "[Section]" / "Key = value" form, typed entries bound with a
// default and a description, and keyboard shortcuts such as "G + LeftControl" read from the engine's input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        /// <summary>
        /// A null description becomes an empty string here, whereas BepInEx's ConfigDescription
        /// throws ArgumentNullException for it.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently, and the entry keeps its current
            // value; BepInEx's entry also logs a warning naming the setting.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // This only saves the file. Unlike BepInEx, the ConfigFile raises no
                // SettingChanged event of its own, and the value is not clamped to acceptable
                // values before it is stored.
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys that nothing has bound yet.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, description);
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description ?? new ConfigDescription(""));
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string raw))
            {
                entry.SetSerializedValue(raw);
                orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        /// <summary>Reads the file again: bound entries take its values, unknown keys are kept for a later Bind.</summary>
        public void Reload()
        {
            string section = "";
            orphans.Clear();
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (string line0 in File.ReadAllLines(ConfigFilePath))
                {
                    string line = line0.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                    else orphans[def] = value;
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                  .Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var all = entries.Select(kv => new { kv.Key, Entry = kv.Value, Raw = (string)null })
                .Concat(orphans.Select(kv => new { kv.Key, Entry = (ConfigEntryBase)null, Raw = kv.Value }));
            foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var x in group)
                {
                    if (x.Entry != null)
                    {
                        if (x.Entry.Description.Description.Length > 0) sb.Append("## ").Append(x.Entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(x.Entry.SettingType.Name).Append('\n')
                          .Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(x.Entry.DefaultValue, x.Entry.SettingType)).Append('\n')
                          .Append(x.Key.Key).Append(" = ").Append(x.Entry.GetSerializedValue()).Append("\n\n");
                    }
                    else sb.Append(x.Key.Key).Append(" = ").Append(x.Raw).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub supports fewer types than BepInEx's converter, which also handles the other
        /// integer types, decimal, and Unity's colours, vectors and quaternions. Any type not
        /// listed here makes Bind throw.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(float)
            || t == typeof(double) || t == typeof(long) || t.IsEnum || t == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type t)
        {
            if (t == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            if (t == typeof(string)) return Escape((string)value);
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string s, Type t)
        {
            if (t == typeof(string)) return Unescape(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(int)) return int.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(s, CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            throw new ArgumentException("Unsupported type " + t);
        }

        static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t").Replace("\\\\", "\\");
    }

    /// <summary>A main key with modifier keys, written as "G + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }
        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string s)
        {
            try
            {
                KeyCode[] parsed = s.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x.Trim())).ToArray();
                return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }
    }
}
