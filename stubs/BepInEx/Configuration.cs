// Stand-in for BepInEx's configuration: settings bound to a plain .cfg file in BepInEx's format, values read
// back on Bind and the file saved whenever a value is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public Type SettingType { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        internal static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? ""
        };

        /// <summary>
        /// Only string, bool, int and float are read back, so a setting of any other type, such as
        /// an enum or a double, keeps its default on Bind and Reload here, while BepInEx converts
        /// those types too.
        /// </summary>
        internal static bool TryRead(Type t, string s, out object v)
        {
            v = null;
            if (t == typeof(string)) v = s;
            else if (t == typeof(bool) && bool.TryParse(s, out var b)) v = b;
            else if (t == typeof(int) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) v = i;
            else if (t == typeof(float) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) v = f;
            return v != null;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                // Each change is written to disk, as BepInEx does by default, but no
                // SettingChanged event is raised here.
                _file.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file, by "section\nkey", handed to entries as they are bound.
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            _read.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in _entries)
                if (_read.TryGetValue(e.Section + "\n" + e.Key, out var s) && ConfigEntryBase.TryRead(e.SettingType, s, out var v))
                    e.BoxedValue = v;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            foreach (var old in _entries)
                if (old.Section == section && old.Key == key) return (ConfigEntry<T>)old;
            var value = _read.TryGetValue(section + "\n" + key, out var s) && ConfigEntryBase.TryRead(typeof(T), s, out var v)
                ? (T)v : defaultValue;
            var e = new ConfigEntry<T>(this, value)
            {
                Section = section, Key = key, Description = description, SettingType = typeof(T), DefaultValue = defaultValue
            };
            _entries.Add(e);
            Save();
            return e;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            // Values read from the file that nothing has bound yet are kept, as BepInEx keeps orphaned entries.
            var orphans = new List<string>(_read.Keys);
            orphans.RemoveAll(k => _entries.Exists(e => e.Section + "\n" + e.Key == k));
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var k in orphans) if (!sections.Contains(k.Split('\n')[0])) sections.Add(k.Split('\n')[0]);
            sections.Sort(StringComparer.Ordinal);
            foreach (var sec in sections)
            {
                sb.Append($"[{sec}]\n\n");
                foreach (var e in _entries)
                {
                    if (e.Section != sec) continue;
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append($"## {e.Description.Replace("\n", "\n## ")}\n");
                    sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.Write(e.DefaultValue)}\n");
                    sb.Append($"{e.Key} = {ConfigEntryBase.Write(e.BoxedValue)}\n\n");
                }
                foreach (var k in orphans)
                    if (k.Split('\n')[0] == sec) sb.Append($"{k.Split('\n')[1]} = {_read[k]}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
