/*
 * Stand-in for the mod loader's configuration API (namespace BepInEx.Configuration), for building
 * and testing the plug-in. A ConfigFile holds one entry per section and key, reads its .cfg file
 * when created and writes it on Save (and on every set while SaveOnConfigSet is true). Values are
 * kept in the file as text: bools, numbers in the invariant culture, enums by name, strings as is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// The section and key are taken as given; BepInEx's ConfigDefinition throws
        /// ArgumentException when either contains characters such as '=', '[', ']', quotes or line
        /// breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them in ConfigDescription.Tags; a null
        /// description also becomes an empty text here, where BepInEx throws ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null,
            params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Only a maximum below the minimum is refused, so equal bounds pass here; BepInEx's
            // AcceptableValueRange also rejects equal bounds and null ones, requiring the minimum
            // to be strictly lower.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Serialize(MinValue, typeof(T))
            + " to " + ConfigFile.Serialize(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);

        public void SetSerializedValue(string value) =>
            BoxedValue = ConfigFile.Deserialize(value, SettingType);

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged() => ConfigFile.OnSettingChanged();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue,
            ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                value = ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet, as text.
        private readonly Dictionary<ConfigDefinition, string> m_orphans =
            new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase found;
            if (m_entries.TryGetValue(def, out found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            m_entries[def] = entry;
            string text;
            if (m_orphans.TryGetValue(def, out text))
            {
                m_orphans.Remove(def);
                try { entry.SetSerializedValue(text); } catch (FormatException) { } catch (ArgumentException) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file: "[Section]" lines, "Key = value" lines, "#" comments.</summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry;
                if (m_entries.TryGetValue(def, out entry))
                {
                    try { entry.SetSerializedValue(value); } catch (FormatException) { } catch (ArgumentException) { }
                }
                else m_orphans[def] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null) sb.Append("## Settings file was created by plugin ").Append(m_owner.Name)
                .Append(" v").Append(m_owner.Version).Append("\n## Plugin GUID: ").Append(m_owner.GUID).Append("\n\n");
            var sections = m_entries.Keys.Select(d => d.Section).Concat(m_orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var kv in m_entries.Where(kv => kv.Key.Section == section))
                {
                    ConfigEntryBase e = kv.Value;
                    if (e.Description.Description.Length > 0)
                        sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Serialize(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(kv.Key.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var kv in m_orphans.Where(kv => kv.Key.Section == section))
                    sb.Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            m_entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal static string Serialize(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Deserialize(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
