// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour with its own ConfigFile (<ConfigPath>/<GUID>.cfg) and Info.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>This plug-in's config, at Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        /// <summary>What the chainloader recorded for this plug-in (null when made outside it).</summary>
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");

            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);

            // The chainloader records the info before it adds the component.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && info != null)
            {
                info.Instance = this;
                Info = info;
            }
        }
    }
}
