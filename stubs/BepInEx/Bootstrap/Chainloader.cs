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
        /// plug-in loads after the plug-ins it depends on (hard or soft); one whose hard dependency is
        /// neither loaded nor loadable here, whose GUID is already loaded, or whose Awake throws is
        /// skipped with a logged line. Returns the plug-ins loaded by this call, in load order.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var candidates = new Dictionary<string, (Type type, BepInPlugin meta)>();
            var order = new List<string>();
            foreach (Assembly assembly in (assemblies ?? Array.Empty<Assembly>()).Where(a => a != null).Distinct())
            {
                foreach (Type type in LoadableTypes(assembly).OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    if (string.IsNullOrEmpty(meta.GUID))
                    {
                        Log("Warning", $"Skipping {type.FullName}: its [BepInPlugin] has no GUID.");
                        continue;
                    }
                    if (PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log("Warning", $"Skipping [{meta}] ({type.FullName}): a plug-in with GUID {meta.GUID} is already loaded.");
                        continue;
                    }
                    if (candidates.ContainsKey(meta.GUID))
                    {
                        Log("Warning", $"Skipping [{meta}] ({type.FullName}): GUID {meta.GUID} is also used by {candidates[meta.GUID].type.FullName}.");
                        continue;
                    }
                    candidates[meta.GUID] = (type, meta);
                    order.Add(meta.GUID);
                }
            }

            // Depth-first: each plug-in after those it depends on; a cycle leaves its members unsorted and they fail the check below.
            var sorted = new List<string>();
            var state = new Dictionary<string, int>(); // 1 = visiting, 2 = done
            void Visit(string guid)
            {
                if (state.TryGetValue(guid, out int s))
                {
                    if (s == 1) Log("Warning", $"Dependency cycle through {guid}.");
                    return;
                }
                state[guid] = 1;
                foreach (var dep in candidates[guid].type.GetCustomAttributes<BepInDependency>())
                {
                    if (dep.DependencyGUID != null && candidates.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                }
                state[guid] = 2;
                sorted.Add(guid);
            }
            foreach (string guid in order) Visit(guid);

            var loaded = new List<BaseUnityPlugin>();
            foreach (string guid in sorted)
            {
                var (type, meta) = candidates[guid];
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                                && (d.DependencyGUID == null || !PluginInfos.TryGetValue(d.DependencyGUID, out var i) || i?.Instance == null))
                    .Select(d => d.DependencyGUID)
                    .ToList();
                if (missing.Count > 0)
                {
                    Log("Error", $"Could not load [{meta}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                PluginInfos[guid] = info;
                Log("Info", $"Loading [{meta}]");
                var go = new UnityEngine.GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try
                {
                    var plugin = (BaseUnityPlugin)go.AddComponent(type);
                    info.Instance = plugin;
                    loaded.Add(plugin);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(guid);
                    UnityEngine.Object.DestroyImmediate(go);
                    Log("Error", $"Error loading [{meta}]: {(ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex)}");
                }
            }
            Log("Info", $"{loaded.Count} plugin{(loaded.Count == 1 ? "" : "s")} loaded");
            return loaded;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }

        private static void Log(string level, string message) => ConsoleLog.Write(level, message);
    }
}
