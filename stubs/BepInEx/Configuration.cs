// Stand-in for the BepInEx plug-in loader: the config file, its entries, value ranges and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub takes any section and key, while BepInEx rejects ones holding characters such
        /// as '=', '[', ']' or line breaks with an ArgumentException.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing here checks the bounds, while BepInEx throws an ArgumentException unless the
        /// minimum is lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty list is accepted here, while BepInEx throws an ArgumentException because it
        /// needs at least one acceptable value.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) { AcceptableValues = acceptableValues; }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here; BepInEx drops it too but logs
            // a warning that names the setting.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { _value = ClampValue(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath; _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public int Count => _entries.Count;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(new ConfigDefinition(section, key), out var e);
            entry = e as ConfigEntry<T>;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
            => Bind(def.Section, def.Key, defaultValue, configDescription);
        /// <summary>
        /// Any T is accepted here, while BepInEx first checks that TomlTypeConverter can convert T
        /// and throws an ArgumentException if it can't.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out var text)) { _orphans.Remove(def); _loading = true; entry.SetSerializedValue(text); _loading = false; }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (_loading) return;
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Reads the file again; changed entries raise SettingChanged, then ConfigReloaded is raised.</summary>
        public void Reload()
        {
            string section = "";
            bool save = SaveOnConfigSet; SaveOnConfigSet = false;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var val = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(val);
                else _orphans[def] = val;
            }
            SaveOnConfigSet = save;
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}").AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            var all = _entries.Values.Select(e => (e.Definition, (ConfigEntryBase)e, (string)null))
                .Concat(_orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var grp in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + grp.Key + "]").AppendLine();
                foreach (var (def, e, text) in grp)
                {
                    if (e != null)
                    {
                        if (e.Description.Description.Length > 0) sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                        if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    sb.AppendLine(def.Key + " = " + (e != null ? e.GetSerializedValue() : text)).AppendLine();
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Types without a converter fall back to ToString here, and to Convert.ChangeType when
        /// read back; BepInEx throws for a type that has no registered converter.
        /// </summary>
        public static string ConvertToString(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f && !(value is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            if (value is KeyboardShortcut k) return k.Serialize();
            return value.ToString();
        }
        public static object ConvertToValue(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] _keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray(); }
        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public string Serialize() => string.Join(" + ", (_keys ?? new[] { KeyCode.None }).Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string s)
        {
            // A key name that Enum.Parse rejects throws out of this stub, while BepInEx catches
            // the error, logs it and returns Empty.
            var keys = s.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override string ToString() => Serialize();
        public override bool Equals(object o) => o is KeyboardShortcut k && k.Serialize() == Serialize();
        public override int GetHashCode() => Serialize().GetHashCode();
    }
}
