// Stand-in for BepInEx's Chainloader: finds the plug-in types of the given assemblies, loads them dependencies first,
// records them in PluginInfos and wakes each one on its own GameObject. LoadPlugins is the host's entry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every non-abstract BaseUnityPlugin type with [BepInPlugin] in the assemblies. A
        /// plug-in loads after the plug-ins it depends on; one whose GUID is already taken, or whose
        /// dependency is neither loaded nor loadable here (a dependency cycle included), is skipped
        /// with a logged line. An exception in a plug-in's Awake is logged by the frame loop.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            var candidates = new Dictionary<string, (Type type, BepInPlugin meta)>();
            var order = new List<string>();
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes().OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    if (PluginInfos.ContainsKey(meta.GUID) || candidates.ContainsKey(meta.GUID))
                    {
                        Log("Warning", $"Skipping [{meta}] ({type.FullName}): GUID {meta.GUID} is already taken.");
                        continue;
                    }
                    candidates[meta.GUID] = (type, meta);
                    order.Add(meta.GUID);
                }

            // Depth-first: each plug-in after those it depends on (in a cycle, one of them comes first and fails below).
            var sorted = new List<string>();
            var visited = new HashSet<string>();
            void Visit(string guid)
            {
                if (!visited.Add(guid)) return;
                foreach (var dep in candidates[guid].type.GetCustomAttributes<BepInDependency>())
                    if (candidates.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                sorted.Add(guid);
            }
            foreach (string guid in order) Visit(guid);

            int loaded = 0;
            foreach (string guid in sorted)
            {
                var (type, meta) = candidates[guid];
                var missing = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID)
                    .Where(dep => !PluginInfos.ContainsKey(dep)).ToList();
                if (missing.Count > 0)
                {
                    Log("Error", $"Could not load [{meta}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                PluginInfos[guid] = new PluginInfo { Metadata = meta };
                Log("Info", $"Loading [{meta}]");
                var go = new UnityEngine.GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
                loaded++;
            }
            Log("Info", $"{loaded} plugin{(loaded == 1 ? "" : "s")} loaded");
        }

        private static void Log(string level, string message) => ConsoleLog.Write(level, message);
    }
}
