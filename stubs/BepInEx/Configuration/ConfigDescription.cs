// Stand-in for BepInEx's ConfigDefinition and ConfigDescription: where a setting lives and what it says about itself.
using System;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("A section is needed.", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A key is needed.", nameof(key));
            if (section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0 || section.Trim() != section)
                throw new ArgumentException("A section may not hold [ ] or line breaks, nor start or end with spaces.", nameof(section));
            if (key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0 || key.Trim() != key || key.StartsWith("#"))
                throw new ArgumentException("A key may not hold = or line breaks, start with #, nor start or end with spaces.", nameof(key));
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>Values the setting accepts; null for any.</summary>
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Extra objects for other plug-ins (e.g. ConfigurationManagerAttributes).</summary>
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }
}
