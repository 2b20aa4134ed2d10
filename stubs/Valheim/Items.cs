// Stand-in for the game's items, hits, crafting and altars: ItemDrop (ItemData, SharedData),
// HitData, Recipe, Piece.Requirement, CraftingStation, ObjectDB, Inventory, EffectList and
// OfferingBowl. Written from what the plug-in and the tests call; plain data classes are
// [Serializable] with public fields so that Instantiate copies them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public string m_dlc = "";
            public int m_maxStackSize = 1;
            public float m_armor;
            public float m_maxDurability = 100f;
            public HitData.DamageTypes m_damages;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            /// <summary>The overlay material of worn armour.</summary>
            public Material m_armorMaterial;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        /// <summary>The item's prefab (set by ItemDrop.Awake and Inventory.AddItem).</summary>
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares m_shared, as the game's item copies do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    protected void Awake()
    {
        if (ObjectDB.instance == null) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(ZNetView.GetPrefabName(gameObject));
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public enum DamageType
    {
        Poison = 256,
        Spirit = 512,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The attacker, resolved from its ZDOID through ZNetScene.</summary>
    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public HitData Clone() => (HitData)MemberwiseClone();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        /// <summary>Needed only by the upgrade of an item, never by its first craft.</summary>
        public bool m_upgraderResource;
    }

    public string m_name = "";
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>Every item prefab and every recipe.</summary>
public class ObjectDB : Singleton<ObjectDB>
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>Scans m_items each time, so items added later are found.</summary>
    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }
}

/// <summary>A bag of items. Stackable items (max stack above 1) of one prefab share a stack.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Adds an amount of the ObjectDB item with that prefab name; returns the item
    /// (the last one for an unstackable item), or null if there is no such item.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;
        if (drop.m_itemData.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData existing in m_inventory)
            {
                if (existing.m_dropPrefab == prefab)
                {
                    existing.m_stack += stack;
                    return existing;
                }
            }
            return Add(drop, prefab, stack);
        }
        ItemDrop.ItemData last = null;
        for (int i = 0; i < stack; i++) last = Add(drop, prefab, 1);
        return last;
    }

    private ItemDrop.ItemData Add(ItemDrop drop, GameObject prefab, int stack)
    {
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Counts the items whose shared name ($item_...) or prefab name is the given one.</summary>
    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name))
                count += item.m_stack;
        return count;
    }
}

/// <summary>Effects to spawn at a place.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates each effect prefab at the place.</summary>
    public void Create(Vector3 basePos, Quaternion baseRot)
    {
        foreach (EffectData effect in m_effectPrefabs)
            UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
    }
}

/// <summary>A boss altar. Vanilla: offering m_bossItems of m_bossItem consumes them, plays the
/// start effect at the spawn point and, after m_spawnBossDelay seconds, spawns m_bossPrefab there.</summary>
public class OfferingBowl : MonoBehaviour
{
    public string m_useItemText = "$piece_offerbowl_offeritem";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;

    public List<GameObject> m_spawnPoints = new List<GameObject>();
    public Vector3 m_spawnAreaOffset;
    public bool m_enableSolidHeightCheck = true;
    public int m_getSolidHeightMargin = 1000;
    public float m_spawnYOffset = 1f;
    public float m_spawnBossDelay = 5f;
    public EffectList m_spawnBossStartEffects = new EffectList();

    /// <summary>A press tells the user what the altar wants; a hold does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        user.Message(MessageHud.MessageType.Center, m_useItemText + " " + m_bossItem.m_itemData.m_shared.m_name + " x" + m_bossItems);
        return true;
    }

    /// <summary>Vanilla: only this altar's boss item counts; too few says so; enough are consumed
    /// and the boss comes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_offerwrong");
            return true;
        }
        if (item.m_stack < m_bossItems)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering: " + item.m_shared.m_name + " " + item.m_stack + " / " + m_bossItems);
            return true;
        }
        user.GetInventory().RemoveItem(item, m_bossItems);
        user.Message(MessageHud.MessageType.Center, "$msg_offerdone");
        // Every altar here has a spawn point (m_spawnAreaOffset is read by the plug-in only).
        Vector3 position = m_spawnPoints[0].transform.position;
        if (m_enableSolidHeightCheck && ZoneSystem.instance.GetSolidHeight(position, out float height, m_getSolidHeightMargin))
            position.y = height + m_spawnYOffset;
        m_spawnBossStartEffects.Create(position, Quaternion.identity);
        StartCoroutine(DelayedSpawnBoss(position));
        return true;
    }

    private IEnumerator DelayedSpawnBoss(Vector3 position)
    {
        if (m_spawnBossDelay > 0f) yield return new WaitForSeconds(m_spawnBossDelay);
        UnityEngine.Object.Instantiate(m_bossPrefab, position, Quaternion.identity);
    }
}
