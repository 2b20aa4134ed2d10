// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour with its own ConfigFile (<ConfigPath>/<GUID>.cfg).
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>This plug-in's config, at Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
    }
}
