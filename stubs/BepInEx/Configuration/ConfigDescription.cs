// Stand-in for BepInEx's ConfigDefinition and ConfigDescription: where a setting lives and what it says about itself.
namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>Values the setting accepts; null for any.</summary>
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>The tags (e.g. ConfigurationManagerAttributes) are for other plug-ins and are not kept here.</summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }
}
