// Stand-in for the game's creatures and players: Character, Humanoid, Player, the AI (BaseAI,
// MonsterAI), Attack, CharacterDrop, IDestructible, and the creature components that the Heart
// strips (empty here). Written from what the plug-in and the tests call; the rules are plain ones
// stated at each member.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum DestructibleType
{
    Default = 1,
    Character = 4,
}

/// <summary>Something a hit can damage.</summary>
public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy,
    }

    private static readonly int s_healthHash = "health".GetStableHashCode();
    private static readonly int s_maxHealthHash = "max_health".GetStableHashCode();
    private static readonly int s_levelHash = "level".GetStableHashCode();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    /// <summary>Base health; the max health of a fresh character is m_health times its level.</summary>
    public float m_health = 10f;

    public ZNetView m_nview;

    protected int m_level = 1;
    protected bool m_dead;
    // Used when the character has no ZDO.
    private float m_localHealth = -1f;
    private float m_localMaxHealth = -1f;

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = Zdo;
        if (zdo == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_level = zdo.GetInt(s_levelHash, m_level);
        // A fresh ZDO gets full health; a re-created object keeps what its ZDO holds.
        if (m_nview.IsOwner() && zdo.GetFloat(s_maxHealthHash, 0f) <= 0f)
        {
            SetMaxHealth(m_health * m_level);
            SetHealth(GetMaxHealth());
        }
    }

    public virtual bool IsPlayer() => false;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public bool IsTamed(float time) => m_tamed;
    public ZDOID GetZDOID() => Zdo != null ? Zdo.m_uid : ZDOID.None;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    /// <summary>Plain rule: the monster factions count as monsters unless tamed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsMonsterFaction(float time)
    {
        if (IsTamed(time)) return false;
        switch (m_faction)
        {
            case Faction.ForestMonsters:
            case Faction.Undead:
            case Faction.Demon:
            case Faction.MountainMonsters:
            case Faction.SeaMonsters:
            case Faction.PlainsMonsters:
            case Faction.Boss:
            case Faction.MistlandsMonsters:
                return true;
            default:
                return false;
        }
    }

    public int GetLevel() => m_level;

    /// <summary>Sets the level and, from it, a full max health of m_health times the level.</summary>
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        Zdo?.Set(s_levelHash, m_level);
        SetMaxHealth(m_health * m_level);
        SetHealth(GetMaxHealth());
    }

    public float GetMaxHealth()
    {
        float fallback = m_localMaxHealth > 0f ? m_localMaxHealth : m_health * m_level;
        ZDO zdo = Zdo;
        return zdo != null ? zdo.GetFloat(s_maxHealthHash, fallback) : fallback;
    }

    public void SetMaxHealth(float health)
    {
        m_localMaxHealth = health;
        Zdo?.Set(s_maxHealthHash, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        float fallback = m_localHealth >= 0f ? m_localHealth : GetMaxHealth();
        ZDO zdo = Zdo;
        return zdo != null ? zdo.GetFloat(s_healthHash, fallback) : fallback;
    }

    public void SetHealth(float health)
    {
        m_localHealth = health;
        Zdo?.Set(s_healthHash, health);
    }

    /// <summary>A hit goes to the owner as the RPC "RPC_Damage".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>On the owner: takes the hit's total damage (no resistances), shows it, dies at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || hit == null) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        SetHealth(health);
        if (DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, damage, IsPlayer());
        if (health <= 0f)
        {
            SetHealth(0f);
            OnDeath();
        }
    }

    /// <summary>Death: the CharacterDrop drops its list, then the object and its ZDO are
    /// destroyed. A player stays (dead) instead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        if (IsPlayer()) return;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    /// <summary>Shows the message on the HUD when this is the local player; others have no HUD here.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    // The weapon an attack uses (see EquipItem).
    private ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;

    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;

    /// <summary>The plain melee path: an Attack with the equipped weapon hits the target at once.</summary>
    public bool StartAttack(Character target)
    {
        Attack attack = new Attack();
        attack.Start(this, m_rightItem);
        attack.DoMeleeAttack(target.gameObject);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    /// <summary>The no-cost cheat.</summary>
    public bool m_noPlacementCost;

    protected override void Awake()
    {
        base.Awake();
        // Each player has its own sets, whatever the clone copied.
        m_knownRecipes = new HashSet<string>(m_knownRecipes);
        m_knownMaterial = new HashSet<string>(m_knownMaterial);
        s_players.Add(this);
    }

    protected void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public bool NoCostCheat() => m_noPlacementCost;

    /// <summary>The woken players (OnDestroy takes a player out).</summary>
    public static List<Player> GetAllPlayers() => s_players;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    private static IEnumerable<Player> InRange(Vector3 point, float range)
        => s_players.Where(player => Vector3.Distance(player.transform.position, point) < range);

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player player in InRange(point, range)) player.Message(type, msg, 0, icon);
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) => players.AddRange(InRange(point, range));

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float d = Vector3.Distance(player.transform.position, point);
            if (d < best)
            {
                best = d;
                closest = player;
            }
        }
        return closest;
    }

    /// <summary>Nothing to do here; the plug-in's patch runs on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false)
    {
    }

    /// <summary>Plain rule: the enabled recipes in ObjectDB whose item the player knows, or all
    /// enabled ones with the no-cost cheat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null) available = new List<Recipe>();
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            if (NoCostCheat() || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name))
                available.Add(recipe);
        }
    }

    /// <summary>A recipe learnt for the first time is announced as an unlock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownRecipe(Recipe recipe)
    {
        string name = recipe.m_item.m_itemData.m_shared.m_name;
        if (m_knownRecipes.Add(name) && MessageHud.instance != null)
            MessageHud.instance.QueueUnlockMsg(null, "$msg_newrecipe", name);
    }

    /// <summary>An item seen for the first time is announced as an unlock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name) && MessageHud.instance != null)
            MessageHud.instance.QueueUnlockMsg(null, "$msg_newitem", item.m_shared.m_name);
    }
}

public class BaseAI : MonoBehaviour
{
    private bool m_alerted;

    public void Alert() => m_alerted = true;
    public bool IsAlerted() => m_alerted;

    /// <summary>Plain rule: no one is its own enemy; players and tamed creatures are one side;
    /// that side is the enemy of every other faction, while the other factions leave each other
    /// alone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayerSide = a.m_faction == Character.Faction.Players || a.IsTamed();
        bool bPlayerSide = b.m_faction == Character.Faction.Players || b.IsTamed();
        return aPlayerSide != bPlayerSide;
    }
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;

    public void SetTarget(Character attacker)
    {
        if (attacker != null) m_targetCreature = attacker;
    }

    public Character GetTargetCreature() => m_targetCreature;
}

/// <summary>One attack of a humanoid with a weapon. Plain melee: the hit is the weapon's damage
/// times GetLevelDamageFactor(), dealt at once.</summary>
public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        return character != null && weapon != null;
    }

    /// <summary>1 + 0.5 per level above 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetLevelDamageFactor()
    {
        return 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;
    }

    /// <summary>Hits the first IDestructible on the target or its parents.</summary>
    public void DoMeleeAttack(GameObject target)
    {
        IDestructible destructible = FindDestructible(target);
        if (destructible == null) return;
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        hit.m_damage.Modify(GetLevelDamageFactor());
        hit.m_point = destructible is Character c ? c.GetCenterPoint() : target.transform.position;
        hit.SetAttacker(m_character);
        destructible.Damage(hit);
    }

    private static IDestructible FindDestructible(GameObject target)
    {
        for (Transform t = target.transform; t != null; t = t.parent)
            foreach (Component c in t.GetComponents<Component>())
                if (c is IDestructible d) return d;
        return null;
    }
}

/// <summary>What a creature drops on death.</summary>
public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>Each drop by its chance, with an amount in [min, max].</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            if (drop.m_chance < 1f && UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    /// <summary>Called by Character.OnDeath on the owner: instantiates the drop list within
    /// 0.5 m of the character's centre.</summary>
    public void OnDeath()
    {
        Vector3 center = GetComponent<Character>().GetCenterPoint();
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * 0.5f;
                UnityEngine.Object.Instantiate(drop.Key, center + new Vector3(r.x, 0f, r.y), Quaternion.identity);
            }
    }
}

// Creature and rock parts with no behaviour here; the Heart strips them from its clone.
public class CharacterAnimEvent : MonoBehaviour { }
public class FootStep : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
public class Aoe : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class HitArea : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class Tameable : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
public class Growup : MonoBehaviour { }
