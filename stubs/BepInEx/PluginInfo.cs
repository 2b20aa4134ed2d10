// Stand-in for BepInEx's PluginInfo: what the chainloader records about a loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        /// <summary>The plug-in's [BepInPlugin] attribute.</summary>
        public BepInPlugin Metadata { get; internal set; }

        public override string ToString() => Metadata.ToString();
    }
}
