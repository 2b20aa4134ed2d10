// Stand-in for BepInEx's PluginInfo: what the chainloader records about a loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        /// <summary>The plug-in's [BepInPlugin] attribute.</summary>
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The plug-in component; null until it is made.</summary>
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>Path of the assembly that holds the plug-in.</summary>
        public string Location { get; internal set; }

        public override string ToString() => Metadata?.ToString() ?? base.ToString();
    }
}
