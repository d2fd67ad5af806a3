// Stand-in for BepInEx.Configuration: one .cfg file per plug-in, with sections, descriptions and ranges; a value
// already in the file wins over the default, and setting a new value raises SettingChanged. Not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> fromFile = new Dictionary<(string, string), string>();
        internal readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        /// <summary>
        /// Binding the same section and key again adds a second entry here, while BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (fromFile.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text, false);
            Entries.Add(entry);
            return entry;
        }

        internal ConfigEntryBase Find(string key) => Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            sb.AppendLine("## Plugin GUID: " + owner.GUID);
            foreach (IGrouping<string, ConfigEntryBase> section in Entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    sb.AppendLine().AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(e.Key + " = " + ConfigEntryBase.Write(e.BoxedValue));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; set; }

        internal void SetSerializedValue(string text, bool save)
        {
            // Text is converted with Convert.ChangeType, and a bad value throws; BepInEx converts
            // through its TOML type converters, which also read enums, and ignores with a warning
            // a value it cannot parse.
            BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            if (save) File.Save();
        }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                // A change here only raises SettingChanged; BepInEx also saves the file on each
                // change while SaveOnConfigSet is on, as it is by default.
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override Type SettingType => typeof(T);
        internal override object BoxedValue { get => value; set => Value = (T)value; }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigDescription
    {
        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }

        internal override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigEntryBase.Write(min) + " to " + ConfigEntryBase.Write(max);
    }
}
