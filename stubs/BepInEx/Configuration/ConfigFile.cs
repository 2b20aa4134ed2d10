// Stand-in for BepInEx's ConfigFile: a .cfg file of [Section] / "Key = value" settings, read on creation, bound by plug-ins, written whole.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values found in the file that no Bind has claimed yet; they are kept when the file is written.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), Bind and every change of an entry's Value write the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        internal ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
        }

        /// <summary>
        /// Binds a setting. A value for it already in the file wins over the default (clamped by the
        /// description's acceptable values); binding the same key again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string text) && !entry.TryLoad(text, out string error))
                BepInEx.ConsoleLog.Write("Warning", $"{Path.GetFileName(ConfigFilePath)}: value '{text}' of {definition} is not a {typeof(T).Name} ({error}); the default is used.");

            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every bound entry (and values the file had that nothing bound) to the file.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
            sb.AppendLine();

            var all = _entries.Select(kv => (def: kv.Key, entry: kv.Value, orphan: (string)null))
                .Concat(_orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, orphan: kv.Value)));

            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]");
                sb.AppendLine();
                foreach (var item in section.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                {
                    if (item.entry != null) WriteEntry(sb, item.entry);
                    else sb.AppendLine(item.def.Key + " = " + item.orphan);
                    sb.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        private static void WriteEntry(StringBuilder sb, ConfigEntryBase entry)
        {
            string description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                foreach (string line in description.Replace("\r", string.Empty).Split('\n'))
                    sb.AppendLine("## " + line);
            }
            sb.AppendLine("# Setting type: " + entry.SettingType.Name);
            sb.AppendLine("# Default value: " + TomlText.Write(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
                sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            else if (entry.SettingType.IsEnum)
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }
}
