// Stand-in for the game's content: a plain prefab for every name the plug-in uses (creatures,
// weapons, armour, materials, trophies, summon items, crafting stations, TheHive, the player, an
// effect) and a recipe per base item, built once from the tables below by a few builders by
// kind. Prefabs live under an inactive root, as assets do, so they never wake; their clones do.
// Names show through the game's own English words: "$item_<name>" / "$enemy_<name>" (lower
// case) read as the prefab name split into words.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class GameContent
{
    // ---- tables -------------------------------------------------------------------------

    // Per land biome, in WorldGenerator.Bands order: base weapons, base armour (the plug-in's
    // lists), and the two materials of their recipes.
    private static readonly string[] Weapons =
    {
        "Club SpearFlint Bow AxeFlint KnifeFlint",
        "SwordBronze MaceBronze AxeBronze AtgeirBronze SpearBronze KnifeCopper BowFineWood",
        "SwordIron MaceIron Battleaxe AtgeirIron BowHuntsman",
        "SwordSilver BowDraugrFang MaceSilver KnifeSilver SpearWolfFang",
        "SwordBlackmetal MaceNeedle AtgeirBlackmetal AxeBlackMetal",
        "SwordMistwalker BowSpineSnap AtgeirHimminAfl CrossbowArbalest",
        "AxeJotunBane THSwordKrom AxeBerzerkr MaceEldner SwordNiedhogg SpearSplitner BowAshlands",
        "SwordGold_FrostFire MaceGold_FrostFire AxeGold_FrostFire AtgeirGold_FrostFire SpearGold_FrostFire KnifeGold_FrostFire BowGold_FrostFire CrossbowGold_FrostFire THSwordGold_FrostFire BattleaxeGold_FrostFire FistGold_FrostFire SledgeGold_FrostFire",
    };

    private static readonly string[] Armour =
    {
        "ArmorLeatherChest ArmorLeatherLegs HelmetLeather CapeDeerHide ShieldWood ShieldWoodTower",
        "ArmorBronzeChest ArmorBronzeLegs HelmetBronze CapeTrollHide ShieldBronzeBuckler",
        "ArmorIronChest ArmorIronLegs HelmetIron ShieldBanded ShieldIronTower ShieldIronSquare ShieldBoneTower ShieldSerpentscale",
        "ArmorWolfChest ArmorWolfLegs HelmetDrake CapeWolf ShieldSilver",
        "ArmorPaddedCuirass ArmorPaddedGreaves HelmetPadded CapeLox ShieldBlackmetal ShieldBlackmetalTower",
        "ArmorCarapaceChest ArmorCarapaceLegs HelmetCarapace CapeFeather ShieldCarapace ShieldCarapaceBuckler",
        "ArmorFlametalChest ArmorFlametalLegs HelmetFlametal CapeAsh ShieldFlametal ShieldFlametalTower ArmorAshlandsMediumChest ArmorAshlandsMediumlegs HelmetAshlandsMediumHood",
        "ArmorDeepNorthHeavyChest ArmorDeepNorthHeavylegs HelmetDNHeavy ArmorDeepNorthMediumChest ArmorDeepNorthMediumlegs HelmetDNMediumHood CapeDeepNorth ShieldGold ShieldGoldBuckler ShieldGoldTower",
    };

    private static readonly string[] MainMaterial = { "Wood", "Bronze", "Iron", "Silver", "BlackMetal", "Carapace", "Flametal", "Gold" };
    private static readonly string[] SecondMaterial = { "LeatherScraps", "Copper", "ElderBark", "WolfPelt", "LinenThread", "Eitr", "CeramicPlate", "FrostShard" };

    /// <summary>The upgrader material: the first weapon and first armour piece of each biome
    /// need it for upgrades (m_upgraderResource).</summary>
    public const string UpgraderMaterial = "RefinedEitr";

    private static readonly string[] OtherMaterials = { "Resin", "TrollHide", "BoneFragments", "Ooze", "Chain", "LoxPelt", UpgraderMaterial };

    private static readonly string[] Trophies =
    {
        "TrophyBoar", "TrophyNeck", "TrophyDeer", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophyDraugr", "TrophyLeech",
        "TrophyWolf", "TrophyHatchling", "TrophyGoblin", "TrophyDeathsquito", "TrophySeeker", "TrophyTick",
        "TrophyCharredMelee", "TrophyCharredArcher", "TrophyElaking", "TrophyWrithan",
    };

    // The plug-in's summon items (boss drops) and the vanilla altar offerings.
    private static readonly string[] BossItems =
    {
        "HardAntler", "CryptKey", "Wishbone", "DragonTear", "YagluthDrop", "QueenDrop", "FaderDrop",
        "AncientSeed", "WitheredBone", "DragonEgg", "GoblinTotem", "DvergrKeyFragment", "BellFragment",
    };

    // Per land biome: the vanilla altar's boss, offering and amount.
    private static readonly string[] Altar =
    {
        "Eikthyr TrophyDeer 2", "gd_king AncientSeed 3", "Bonemass WitheredBone 10", "Dragon DragonEgg 3",
        "GoblinKing GoblinTotem 5", "SeekerQueen DvergrKeyFragment 3", "Fader BellFragment 3", "Fader BellFragment 3",
    };

    // Creatures: name:faction:health:drop:flags (t = tameable, breeds and grows; p = particles).
    // Every creature is a Humanoid with MonsterAI (monsters attack with items); TrainingDummy is
    // a plain Character without AI.
    private static readonly string[] Creatures =
    {
        "Boar:AnimalsVeg:10:TrophyBoar:t", "Neck:AnimalsVeg:5:TrophyNeck:", "Greyling:ForestMonsters:20:Resin:",
        "Greydwarf:ForestMonsters:40:Resin:", "Greydwarf_Elite:ForestMonsters:300:TrophyGreydwarfBrute:",
        "Greydwarf_Shaman:ForestMonsters:60:TrophyGreydwarfShaman:p", "Troll:ForestMonsters:600:TrollHide:",
        "Skeleton:Undead:40:BoneFragments:", "Skeleton_Poison:Undead:100:BoneFragments:", "Draugr:Undead:100:TrophyDraugr:",
        "Draugr_Elite:Undead:200:TrophyDraugr:", "Blob:Undead:50:Ooze:", "Leech:Undead:60:TrophyLeech:",
        "Wraith:Undead:100:Chain:p", "Abomination:Undead:800:ElderBark:",
        "Wolf:MountainMonsters:80:TrophyWolf:t", "Hatchling:MountainMonsters:100:TrophyHatchling:",
        "Fenring:MountainMonsters:150:WolfPelt:", "StoneGolem:MountainMonsters:800:Silver:",
        "Goblin:PlainsMonsters:175:TrophyGoblin:", "GoblinBrute:PlainsMonsters:800:BlackMetal:",
        "GoblinShaman:PlainsMonsters:100:BlackMetal:p", "Deathsquito:PlainsMonsters:10:TrophyDeathsquito:",
        "Lox:PlainsMonsters:1000:LoxPelt:t",
        "Seeker:MistlandsMonsters:200:TrophySeeker:p", "SeekerBrood:MistlandsMonsters:20:Carapace:",
        "SeekerBrute:MistlandsMonsters:1500:Carapace:",
        "Charred_Melee:Demon:600:TrophyCharredMelee:p", "Charred_Archer:Demon:300:TrophyCharredArcher:p",
        "Morgen:Demon:2400:Flametal:",
        "Greydwarf_Frozen:MountainMonsters:400:FrostShard:", "Skeleton_DeepNorth:Undead:400:BoneFragments:",
        "Elaking:MountainMonsters:1200:TrophyElaking:", "JotunWarrior:MountainMonsters:2500:Gold:",
        "JotunWitch:MountainMonsters:1500:Gold:p", "Barka:MountainMonsters:2000:TrophyWrithan:",
        "TrollFrost:MountainMonsters:1800:FrostShard:",
        "Eikthyr:Boss:500:HardAntler:p", "gd_king:Boss:2500:CryptKey:p", "Bonemass:Boss:5000:Wishbone:p",
        "Dragon:Boss:7500:DragonTear:p", "GoblinKing:Boss:10000:YagluthDrop:p", "SeekerQueen:Boss:12500:QueenDrop:p",
        "Fader:Boss:15000:FaderDrop:p",
        "TrainingDummy:TrainingDummy:1000::",
    };

    // Station per biome band: the workbench for Meadows, the forge up to the Plains, then the black forge.
    private static readonly string[] Stations = { "piece_workbench", "forge", "blackforge" };

    public const string StartEffect = "vfx_offering_start";

    // ---- built content -----------------------------------------------------------------

    private static GameObject s_root;
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();

    /// <summary>Every networked prefab (what ZNetScene holds).</summary>
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    /// <summary>Every item prefab (what ObjectDB holds).</summary>
    public static readonly List<GameObject> Items = new List<GameObject>();
    /// <summary>The vanilla recipe of each base weapon and armour piece.</summary>
    public static readonly List<Recipe> Recipes = new List<Recipe>();

    public static GameObject Get(string name) => s_byName.TryGetValue(name, out GameObject go) ? go : null;

    /// <summary>Builds the content once; later calls do nothing.</summary>
    public static void Build()
    {
        if (s_root != null) return;
        s_root = new GameObject("_GamePrefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);

        for (int i = 0; i < WorldGenerator.Bands.Length; i++)
        {
            MaterialItem(MainMaterial[i]);
            MaterialItem(SecondMaterial[i]);
        }
        foreach (string name in OtherMaterials) MaterialItem(name);
        foreach (string name in Trophies) Item(name, 20);
        foreach (string name in BossItems) MaterialItem(name);

        foreach (string name in Stations) Station(name);

        for (int i = 0; i < WorldGenerator.Bands.Length; i++)
        {
            CraftingStation station = Get(Stations[i == 0 ? 0 : i < 5 ? 1 : 2]).GetComponent<CraftingStation>();
            string[] weapons = Weapons[i].Split(' ');
            string[] armour = Armour[i].Split(' ');
            for (int w = 0; w < weapons.Length; w++)
                AddRecipe(Weapon(weapons[w], i), station, i, w == 0);
            for (int a = 0; a < armour.Length; a++)
                AddRecipe(ArmourPiece(armour[a], i), station, i, a == 0);
        }

        foreach (string row in Creatures) Creature(row.Split(':'));
        Hive();
        PlayerPrefab();
        Effect();
    }

    // ---- builders ----------------------------------------------------------------------

    private static GameObject NewPrefab(string name, bool networked = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (networked) go.AddComponent<ZNetView>();
        s_byName[name] = go;
        Prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static Material NewMaterial(string name, string shader, Color color)
    {
        Material material = new Material(Shader.Find(shader)) { name = name };
        material.color = color;
        return material;
    }

    private static void Model(GameObject parent, string name, Color color)
    {
        GameObject model = Child(parent, "model", Vector3.zero);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_mesh" };
        model.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial(name + "_mat", "Standard", color);
    }

    private static void Particles(GameObject parent)
    {
        Child(parent, "fx", Vector3.up).AddComponent<ParticleSystemRenderer>().sharedMaterial =
            NewMaterial(parent.name + "_fx_mat", "Standard", Color.white);
    }

    private static void Words(string token, string text)
    {
        Localization.s_gameWords[token] = text;
    }

    /// <summary>"Greydwarf_Shaman" -> "Greydwarf Shaman", "HardAntler" -> "Hard Antler".</summary>
    private static string Display(string name)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '_') { sb.Append(' '); continue; }
            if (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1])) sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static ItemDrop Item(string name, int maxStack)
    {
        GameObject go = NewPrefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        Model(go, name, new Color(0.6f, 0.5f, 0.4f));

        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        string token = "item_" + name.ToLowerInvariant();
        shared.m_name = "$" + token;
        shared.m_description = "$" + token + "_description";
        shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = go;
        Words(token, Display(name));
        Words(token + "_description", "A plain " + Display(name).ToLowerInvariant() + ".");
        Items.Add(go);
        return drop;
    }

    private static ItemDrop MaterialItem(string name) => Get(name)?.GetComponent<ItemDrop>() ?? Item(name, 50);

    /// <summary>Damage by tier (Club: 12 blunt) and kind: maces, clubs, sledges and fists blunt;
    /// spears, atgeirs and bows pierce; the rest slash (axes also chop).</summary>
    private static ItemDrop Weapon(string name, int tier)
    {
        ItemDrop drop = Item(name, 1);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // Every weapon of a tier gets the same damage and durability, unlike the game's items,
        // whose values differ weapon by weapon: SwordIron at tier 2 gets 12 + 20 × 2 = 52 slash
        // and 100 + 50 × 2 = 200 durability.
        float damage = 12f + 20f * tier;
        if (name.StartsWith("Mace") || name.StartsWith("Club") || name.StartsWith("Sledge") || name.StartsWith("Fist"))
            shared.m_damages.m_blunt = damage;
        else if (name.StartsWith("Bow") || name.StartsWith("Crossbow") || name.StartsWith("Spear") || name.StartsWith("Atgeir"))
            shared.m_damages.m_pierce = damage;
        else
            shared.m_damages.m_slash = damage;
        if (name.StartsWith("Axe") || name.StartsWith("Battleaxe")) shared.m_damages.m_chop = damage;
        shared.m_maxDurability = 100f + 50f * tier;
        return drop;
    }

    /// <summary>Armour by tier (capes 1); worn pieces (not shields) carry an overlay material.</summary>
    private static ItemDrop ArmourPiece(string name, int tier)
    {
        ItemDrop drop = Item(name, 1);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // Armour likewise depends only on the tier, unlike the game's pieces, whose values differ
        // piece by piece: ArmorIronChest at tier 2 gets 2 + 6 × 2 = 14 armour and 200 + 100 × 2 =
        // 400 durability.
        shared.m_armor = name.StartsWith("Cape") ? 1f : 2f + 6f * tier;
        shared.m_maxDurability = 200f + 100f * tier;
        if (!name.StartsWith("Shield"))
            shared.m_armorMaterial = NewMaterial(name + "_armor_mat", "Standard", new Color(0.7f, 0.6f, 0.5f));
        return drop;
    }

    /// <summary>The base item's recipe: the biome's two materials (a base amount and more per
    /// level), plus the upgrader material for the first item of each kind.</summary>
    private static void AddRecipe(ItemDrop item, CraftingStation station, int tier, bool withUpgrader)
    {
        // Every base item of a tier costs the same 4 and 2 of the tier's two materials, with 2 and
        // 1 more per level, unlike the game, whose recipes differ item by item.
        List<Piece.Requirement> resources = new List<Piece.Requirement>
        {
            new Piece.Requirement { m_resItem = MaterialItem(MainMaterial[tier]), m_amount = 4, m_amountPerLevel = 2 },
            new Piece.Requirement { m_resItem = MaterialItem(SecondMaterial[tier]), m_amount = 2, m_amountPerLevel = 1 },
        };
        if (withUpgrader)
            resources.Add(new Piece.Requirement { m_resItem = MaterialItem(UpgraderMaterial), m_amount = 1, m_amountPerLevel = 1, m_upgraderResource = true });
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.gameObject.name;
        recipe.m_item = item;
        recipe.m_craftingStation = station;
        recipe.m_resources = resources.ToArray();
        Recipes.Add(recipe);
    }

    private static void Station(string name)
    {
        GameObject go = NewPrefab(name);
        string token = "piece_" + name.Replace("piece_", "");
        go.AddComponent<Piece>().m_name = "$" + token;
        go.AddComponent<CraftingStation>().m_name = "$" + token;
        go.AddComponent<BoxCollider>();
        Model(go, name, new Color(0.5f, 0.35f, 0.2f));
        Words(token, Display(name.Replace("piece_", "")));
    }

    private static void Creature(string[] row)
    {
        string name = row[0];
        Character.Faction faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), row[1]);
        bool dummy = faction == Character.Faction.TrainingDummy;
        GameObject go = NewPrefab(name);

        Character character = dummy ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
        string token = "enemy_" + name.ToLowerInvariant();
        character.m_name = "$" + token;
        character.m_faction = faction;
        character.m_health = float.Parse(row[2], System.Globalization.CultureInfo.InvariantCulture);
        character.m_boss = faction == Character.Faction.Boss;
        // The shown name comes from the prefab name, so gd_king reads "gd king" and Dragon reads
        // "Dragon", where the game's English calls these bosses The Elder and Moder.
        Words(token, Display(name));

        if (!dummy) go.AddComponent<MonsterAI>();
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        // Each creature drops exactly one of a single item every time, unlike the game's
        // creatures, which have several drops, many of them with a chance below one.
        if (row[3].Length > 0)
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(row[3]), m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
        if (row[4].Contains("t"))
        {
            go.AddComponent<Tameable>();
            go.AddComponent<Procreation>();
            go.AddComponent<Growup>();
        }
        Body(go, name, new Color(0.8f, 0.7f, 0.6f)).AddComponent<CharacterAnimEvent>();
        if (row[4].Contains("p")) Particles(go);
    }

    /// <summary>What every creature and the player carry: movement parts, a body collider and a
    /// skinned body under "Visual" (returned).</summary>
    private static GameObject Body(GameObject go, string name, Color color)
    {
        go.AddComponent<FootStep>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Rigidbody>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(1f, 2f, 1f);
        box.center = new Vector3(0f, 1f, 0f);
        GameObject visual = Child(go, "Visual", Vector3.zero);
        visual.AddComponent<Animator>();
        SkinnedMeshRenderer body = Child(visual, "body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = name + "_mesh" };
        body.sharedMaterial = NewMaterial(name + "_mat", "Custom/Creature", color);
        return visual;
    }

    private static void Hive()
    {
        GameObject go = NewPrefab("TheHive");
        go.AddComponent<MineRock5>();
        go.AddComponent<Destructible>();
        go.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 10f);

        GameObject model = Child(go, "model", Vector3.zero);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "TheHive_mesh" };
        Material material = NewMaterial("TheHive_Mat", "Custom/Creature", new Color(0.4f, 0.3f, 0.2f));
        material.SetColor("_EmissionColor", new Color(0.5f, 0.2f, 0.1f));
        material.EnableKeyword("_EMISSION");
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        Particles(go);

        GameObject hitArea = Child(go, "hitarea", new Vector3(0f, 2f, 0f));
        hitArea.AddComponent<HitArea>();
        hitArea.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);

        GameObject aoe = Child(go, "aoe", Vector3.zero);
        aoe.AddComponent<Aoe>();
        BoxCollider trigger = aoe.AddComponent<BoxCollider>();
        trigger.size = new Vector3(12f, 12f, 12f);
        trigger.isTrigger = true;
    }

    private static void PlayerPrefab()
    {
        GameObject go = NewPrefab("Player");
        global::Player player = go.AddComponent<global::Player>();
        player.m_name = "$player_human";
        player.m_faction = Character.Faction.Players;
        player.m_health = 25f;
        Words("player_human", "Human");
        Body(go, "Player", new Color(0.9f, 0.8f, 0.7f));
    }

    private static void Effect()
    {
        GameObject go = NewPrefab(StartEffect);
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = NewMaterial(StartEffect + "_mat", "Standard", Color.white);
    }

    /// <summary>The altar of a biome (not a prefab: a world object). Its boss prefab and offering
    /// come from the table, with the start effect, no delay, a spawn point 10 m ahead and 2 m up,
    /// and grounding with no extra height.</summary>
    internal static OfferingBowl MakeAltar(Heightmap.Biome biome, Vector3 position, List<GameObject> track)
    {
        string[] row = Altar[Array.IndexOf(WorldGenerator.Bands, biome)].Split(' ');
        GameObject go = new GameObject("offeraltar_" + biome);
        track.Add(go);
        go.transform.position = position;
        GameObject spawnPoint = Child(go, "spawnpoint", new Vector3(0f, 2f, 10f));
        OfferingBowl bowl = go.AddComponent<OfferingBowl>();
        bowl.m_bossPrefab = Get(row[0]);
        bowl.m_bossItem = Get(row[1]).GetComponent<ItemDrop>();
        bowl.m_bossItems = int.Parse(row[2]);
        bowl.m_spawnPoints.Add(spawnPoint);
        bowl.m_spawnBossDelay = 0f;
        bowl.m_spawnYOffset = 0f;
        bowl.m_spawnBossStartEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Get(StartEffect) } };
        return bowl;
    }
}
