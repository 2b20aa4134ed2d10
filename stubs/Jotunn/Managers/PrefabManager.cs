// Stand-in for Jotunn's PrefabManager: raises OnVanillaPrefabsAvailable at the game's vanilla-prefab moment, clones
// prefabs as inactive copies, registers custom prefabs with the game's ZNetScene (again in each new world) and finds
// prefabs by name.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised when the game's own prefabs are in ZNetScene and ObjectDB (every world start).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _container;

        private PrefabManager() { }

        /// <summary>
        /// Called by the game's boot once its prefabs are in ZNetScene and ObjectDB. What was added
        /// on an earlier world start goes into this world's ZNetScene and ObjectDB again, then the
        /// event is raised; a handler that throws is logged and the rest still run.
        /// </summary>
        internal void InvokeOnVanillaPrefabsAvailable()
        {
            foreach (CustomPrefab custom in _prefabs.Values) RegisterToZNetScene(custom.Prefab);
            ItemManager.Instance.RegisterAgain();

            // The list is taken first: handlers unsubscribe themselves while it runs.
            Delegate[] handlers = OnVanillaPrefabsAvailable?.GetInvocationList() ?? Array.Empty<Delegate>();
            foreach (Action handler in handlers)
            {
                try { handler(); }
                catch (Exception ex)
                {
                    Logger.LogError($"Exception in OnVanillaPrefabsAvailable handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name}: {ex}");
                }
            }
        }

        /// <summary>
        /// A copy of the prefab named <paramref name="baseName"/>, named <paramref name="name"/>, kept
        /// under a hidden inactive container so none of its components wake. Null (with a warning)
        /// when the base is not found.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning($"Failed to clone prefab {baseName} as {name}: base prefab not found.");
                return null;
            }
            GameObject clone = Object.Instantiate(source, Container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Registers a prefab with the game's ZNetScene (by name and name hash). A second prefab of the same name is refused.</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab.Prefab;
            if (_prefabs.ContainsKey(prefab.name))
            {
                Logger.LogWarning($"AddPrefab: a custom prefab named {prefab.name} is already added.");
                return;
            }
            _prefabs[prefab.name] = customPrefab;
            RegisterToZNetScene(prefab);
        }

        /// <summary>A prefab by name: custom prefabs first, then ZNetScene's, then ObjectDB's items; null when none.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var custom)) return custom.Prefab;
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            if (ObjectDB.instance != null)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(name);
                if (item != null) return item;
            }
            return null;
        }

        /// <summary>Adds the prefab to ZNetScene's list and its name-hash lookup, unless a prefab of that name is there.</summary>
        internal static void RegisterToZNetScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                Logger.LogWarning($"{prefab.name} not added to ZNetScene: there is no ZNetScene.");
                return;
            }
            if (scene.GetPrefab(prefab.name) != null)
            {
                Logger.LogDebug($"{prefab.name} is already in ZNetScene.");
                return;
            }
            scene.AddPrefab(prefab);
        }

        private GameObject Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("JotunnPrefabContainer");
                    _container.SetActive(false);
                }
                return _container;
            }
        }
    }
}
