// Stand-in for Jotunn's CustomPrefab: a prefab handed to PrefabManager.AddPrefab.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>fixReference is not kept: this stand-in has no mock references to fix.</summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }
    }
}
