// Stand-in for Jotunn's CustomPrefab: a prefab handed to PrefabManager.AddPrefab.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>Recorded only: this stand-in has no mock references to fix.</summary>
        public bool FixReference { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public override string ToString() => Prefab != null ? Prefab.name : "(no prefab)";
    }
}
