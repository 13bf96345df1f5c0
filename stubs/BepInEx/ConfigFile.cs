// Stand-in for BepInEx's ConfigFile (BepInEx loader, not available here): binds settings and reads
// and writes them in a real .cfg file of the BepInEx format ("[Section]", "## description",
// "Key = value", invariant culture), so that a player turns features on by editing the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>One .cfg file and the settings bound in it.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Values read from the file whose settings nobody has bound yet. They are written back
        // unchanged, and become the value of the setting once it is bound.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        private readonly BepInPlugin _owner;
        private bool _quiet;

        public string ConfigFilePath { get; }

        /// <summary>Whether a changed value is written to the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>The setting under this definition, made on first call; a value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.CanHold(typeof(T))) throw new ArgumentException("A setting of type " + typeof(T).Name + " cannot be written to a .cfg file.");
            if (_entries.TryGetValue(definition, out ConfigEntryBase had))
            {
                if (had is ConfigEntry<T> same) return same;
                throw new ArgumentException("The setting " + definition + " is already bound as " + had.SettingType.Name + ".");
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out string text))
            {
                _orphans.Remove(definition);
                _quiet = true;
                try { entry.SetSerializedValue(text); }
                finally { _quiet = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        /// <summary>The bound setting of type T under this definition, if there is one.</summary>
        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(definition, out ConfigEntryBase found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries[key]; } }

        public bool ContainsKey(ConfigDefinition key) { return _entries.ContainsKey(key); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return _entries.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal void Changed(ConfigEntryBase entry)
        {
            if (!_quiet && SaveOnConfigSet && _entries.ContainsKey(entry.Definition)) Save();
        }

        /// <summary>Writes every setting, bound or only read, to the file, section by section.</summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            if (_owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            }
            IEnumerable<ConfigDefinition> all = _entries.Keys.Concat(_orphans.Keys);
            foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        string about = entry.Description.Description;
                        if (about.Length > 0) foreach (string line in about.Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(ConfigText.Write(entry.DefaultValue, entry.SettingType)).Append('\n');
                        if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        text.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                    }
                    else
                    {
                        text.Append(definition.Key).Append(" = ").Append(_orphans[definition]).Append("\n\n");
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // Lines of the file: "[Section]" opens a section, "#" starts a comment, "Key = value" sets.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }
    }

    /// <summary>How setting values are written in and read from a .cfg file.</summary>
    internal static class ConfigText
    {
        /// <summary>
        /// Only text, bool, enum, KeyboardShortcut, primitive and decimal settings can be bound in
        /// this stub, and any other type makes Bind throw. BepInEx itself also binds Unity's Color,
        /// Vector2, Vector3, Vector4 and Quaternion, and any type given a converter through
        /// TomlTypeConverter, so such a setting fails here although it binds under BepInEx.
        /// </summary>
        internal static bool CanHold(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
                || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type)) || type == typeof(decimal);
        }

        internal static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string))
            {
                return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            }
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable && !type.IsEnum) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = text ?? "";
            if (type == typeof(string))
            {
                value = Unescape(text);
                return true;
            }
            if (type == typeof(bool))
            {
                bool ok = bool.TryParse(text, out bool flag);
                value = flag;
                return ok;
            }
            if (type.IsEnum) return Enum.TryParse(type, text, true, out value);
            if (type == typeof(KeyboardShortcut))
            {
                value = KeyboardShortcut.Deserialize(text);
                return true;
            }
            try
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        private static string Unescape(string text)
        {
            StringBuilder plain = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    plain.Append(c);
                    continue;
                }
                char next = text[++i];
                plain.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return plain.ToString();
        }
    }
}
