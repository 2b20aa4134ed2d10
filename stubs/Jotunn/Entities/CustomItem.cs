// Stand-in for Jotunn's CustomItem: an item prefab cloned from a vanilla one (through PrefabManager.CreateClonedPrefab),
// whose ItemDrop drops the clone. Registered with ItemManager.AddItem.
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>The clone; null when the base prefab was not found.</summary>
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no prefab)";
    }
}
