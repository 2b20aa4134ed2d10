/*
 * Registers the mod with BepInEx and Jotunn, binds its server-synced settings, and builds the
 * Blighted World Heart prefab from a clone of the vanilla "TheHive". Awake binds the configuration
 * before anything else, since the damage patch reads MagicDamageMultiplier and BiomeConfigs is
 * filled during that binding. Prefab work waits for Jotunn's vanilla-prefab event because the
 * donor assets are not loaded earlier. Damage reaches the Heart directly or through
 * BlightedDamageForwarder. Sub-bosses are tagged with BlightedSubBoss, and a Harmony prefix on
 * Character.RPC_Damage scales their elemental and untyped damage.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BlightedHeart
{
    /// <summary>
    /// Keeps every BepInEx entry in a static field so any class can read current values; the fields
    /// stay null until SetupConfig runs, which is why the damage patch checks for null.
    /// </summary>
    public static class BlightedConfigManager
    {
        /// <summary>
        /// One set of entries per biome, all bound in a config section named after that biome.
        /// </summary>
        public class BiomeConfig
        {
            public ConfigEntry<float> BossHP;
            public ConfigEntry<float> SubBossThreshold1;
            public ConfigEntry<float> SubBossThreshold2;
            public ConfigEntry<float> SubBoss1HP;
            public ConfigEntry<float> SubBoss2HP;
            public ConfigEntry<float> LootScaleFactor;
            public ConfigEntry<int> MaxEnemiesPerWave;
            public ConfigEntry<float> WaveTimerSeconds;
            public ConfigEntry<string> AltarSummonItem;
            public ConfigEntry<int> AltarSummonAmount;
        }

        /// <summary>
        /// Filled by SetupBiomeConfig and keyed by biome; a biome that never went through
        /// SetupBiomeConfig has no entry, and reading it with the indexer would throw
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<Heightmap.Biome, BiomeConfig> BiomeConfigs = new Dictionary<Heightmap.Biome, BiomeConfig>();

        public static ConfigEntry<bool> DebugMode;
        public static ConfigEntry<bool> EnableWaveAnnouncement;
        public static ConfigEntry<MessageHud.MessageType> WaveAnnouncementLocation;
        public static ConfigEntry<float> MagicDamageMultiplier;
        public static ConfigEntry<bool> UseBlightedFaction;
        public static ConfigEntry<int> SubBossLevel;
        public static ConfigEntry<float> SubBossDamageMultiplier;
        public static ConfigEntry<float> SubBossGearDropChance;
        public static ConfigEntry<bool> AllowRefinementForgeUpgrades;
        public static ConfigEntry<bool> EnableAlteTecExport;
        public static ConfigEntry<float> AlteTecExportIntervalSeconds;

        public static void SetupConfig(BlightedHeartPlugin plugin)
        {
            // With this on, BepInEx writes the file each time any entry's value is set, instead of
            // waiting for an explicit Save.
            plugin.Config.SaveOnConfigSet = true;

            // General
            DebugMode = plugin.Config.Bind("General", "Debug Mode", false, new ConfigDescription(
                "Enable verbose debug logging.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            // IsAdminOnly, set on every entry in this class, makes Jotunn sync the value from the
            // server and lets only admins change it.
            EnableWaveAnnouncement = plugin.Config.Bind("General", "Enable Wave Announcement", true, new ConfigDescription(
                "Toggle for wave spawn text.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            WaveAnnouncementLocation = plugin.Config.Bind("General", "Wave Announcement Location", MessageHud.MessageType.Center, new ConfigDescription(
                "Where the wave text displays.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            // Read by BlightedSubBossDamagePatch on each hit; 0.25 keeps a quarter of the affected
            // damage, and 1 leaves it unchanged.
            MagicDamageMultiplier = plugin.Config.Bind("General", "Magic Damage Multiplier", 0.25f, new ConfigDescription(
                "Damage multiplier for elemental/magic damage (Fire, Frost, Lightning, Poison, Spirit, Pure) against the Blighted Heart.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            UseBlightedFaction = plugin.Config.Bind("General", "Use Blighted Faction", true, new ConfigDescription(
                "Summoned creatures join the Blighted faction, hostile to every other faction but training dummies.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            SubBossLevel = plugin.Config.Bind("General", "Sub-Boss Level", 3, new ConfigDescription(
                "Level (stars + 1) given to each spawned sub-boss.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            SubBossDamageMultiplier = plugin.Config.Bind("General", "Sub-Boss Damage Multiplier", 1f, new ConfigDescription(
                "Damage factor of sub-boss attacks, capped per biome by the weapon's base hit.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            SubBossGearDropChance = plugin.Config.Bind("General", "Sub-Boss Gear Drop Chance", 0.25f, new ConfigDescription(
                "Chance (0 to 1) that a dying sub-boss drops one piece of its biome's Blighted gear.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            AllowRefinementForgeUpgrades = plugin.Config.Bind("General", "Allow Refinement Forge Upgrades", false, new ConfigDescription(
                "Carry the base item's upgrader materials over into the Blighted recipes.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            EnableAlteTecExport = plugin.Config.Bind("General", "Enable AlteTec Export", true, new ConfigDescription(
                "On a server, periodically write the Heart state and history to BlightedHeart/altetec_blightedheart.json.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            AlteTecExportIntervalSeconds = plugin.Config.Bind("General", "AlteTec Export Interval Seconds", 60f, new ConfigDescription(
                "Seconds between two exports; never less than 15.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }
            ));

            // Defaults grow with biome progression. Boss HP is 3450 times 1, 2, 3, 4, 6, 8, 10 and
            // 12.5, and max enemies rise by one from 6 to 13. In every biome but DeepNorth,
            // sub-boss 1 HP is a quarter of boss HP and sub-boss 2 HP is five twelfths, e.g.
            // Meadows 3450 gives 862.5 and 1437.5. DeepNorth uses 10350 and 17250 of 43125, which
            // is 24% and 40%.
            SetupBiomeConfig(plugin, Heightmap.Biome.Meadows, 3450f, 0.50f, 0.20f, 862.5f, 1437.5f, 1.5f, 6, 8.0f, "HardAntler", 1);
            
            SetupBiomeConfig(plugin, Heightmap.Biome.BlackForest, 6900f, 0.50f, 0.20f, 1725f, 2875f, 2.0f, 7, 8.0f, "CryptKey", 1);
            
            SetupBiomeConfig(plugin, Heightmap.Biome.Swamp, 10350f, 0.50f, 0.20f, 2587.5f, 4312.5f, 2.5f, 8, 8.0f, "Wishbone", 1);

            SetupBiomeConfig(plugin, Heightmap.Biome.Mountain, 13800f, 0.50f, 0.20f, 3450f, 5750f, 3.0f, 9, 8.0f, "DragonTear", 1);
            
            SetupBiomeConfig(plugin, Heightmap.Biome.Plains, 20700f, 0.50f, 0.20f, 5175f, 8625f, 3.5f, 10, 8.0f, "YagluthDrop", 1);
            
            SetupBiomeConfig(plugin, Heightmap.Biome.Mistlands, 27600f, 0.50f, 0.20f, 6900f, 11500f, 4.5f, 11, 8.0f, "QueenDrop", 1);
            
            SetupBiomeConfig(plugin, Heightmap.Biome.AshLands, 34500f, 0.50f, 0.20f, 8625f, 14375f, 5.5f, 12, 8.0f, "FaderDrop", 1);

            // DeepNorth reuses the AshLands summon item.
            SetupBiomeConfig(plugin, Heightmap.Biome.DeepNorth, 43125f, 0.50f, 0.20f, 10350f, 17250f, 6.0f, 13, 8.0f, "FaderDrop", 1);
        }

        /// <summary>
        /// Binds the ten entries of one biome and stores the set in BiomeConfigs; a value already
        /// saved in the file wins over these defaults, which only fill entries not yet present.
        /// </summary>
        private static void SetupBiomeConfig(
            BlightedHeartPlugin plugin, 
            Heightmap.Biome biome, 
            float defaultHP, 
            float defaultThreshold1, 
            float defaultThreshold2, 
            float defaultSubBoss1HP, 
            float defaultSubBoss2HP, 
            float defaultLootScale, 
            int defaultMaxEnemies, 
            float defaultWaveTimer,
            string defaultSummonItem,
            int defaultSummonAmount)
        {
            // Section titles come from the enum names, e.g. "Meadows" or "AshLands", so each
            // biome's entries sit apart in the file.
            string section = biome.ToString();

            // Each AcceptableValueRange makes BepInEx clamp an out-of-range value, e.g. a Boss HP
            // of 500000 becomes 100000; the summon item string carries no such check.
            var config = new BiomeConfig
            {
                BossHP = plugin.Config.Bind(section, "Boss HP", defaultHP, new ConfigDescription(
                    $"Base maximum Health of the Blighted World Heart when summoned in the {section}. This determines the overall duration and difficulty of the raid event.",
                    new AcceptableValueRange<float>(100f, 100000f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                SubBossThreshold1 = plugin.Config.Bind(section, "Sub-Boss Threshold 1", defaultThreshold1, new ConfigDescription(
                    "The health percentage remaining (e.g., 0.5 = 50%) at which the Heart retaliates by summoning the first massive sub-boss.",
                    new AcceptableValueRange<float>(0.01f, 0.99f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                SubBossThreshold2 = plugin.Config.Bind(section, "Sub-Boss Threshold 2", defaultThreshold2, new ConfigDescription(
                    "The health percentage remaining (e.g., 0.2 = 20%) at which the Heart retaliates by summoning the second massive sub-boss in a final desperate stand.",
                    new AcceptableValueRange<float>(0.01f, 0.99f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                SubBoss1HP = plugin.Config.Bind(section, "Sub-Boss 1 HP", defaultSubBoss1HP, new ConfigDescription(
                    "Total maximum Health of the first sub-boss spawned at Threshold 1.",
                    new AcceptableValueRange<float>(100f, 50000f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                SubBoss2HP = plugin.Config.Bind(section, "Sub-Boss 2 HP", defaultSubBoss2HP, new ConfigDescription(
                    "Total maximum Health of the second sub-boss spawned at Threshold 2.",
                    new AcceptableValueRange<float>(100f, 50000f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                LootScaleFactor = plugin.Config.Bind(section, "Loot Scale Factor", defaultLootScale, new ConfigDescription(
                    "Determines the power, rarity, and drop quantity of Blighted Gear upon defeating the Heart.",
                    new AcceptableValueRange<float>(0.1f, 10.0f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                MaxEnemiesPerWave = plugin.Config.Bind(section, "Max Enemies Per Wave", defaultMaxEnemies, new ConfigDescription(
                    "The absolute maximum number of standard horde enemies that can be alive simultaneously during a wave.",
                    new AcceptableValueRange<int>(1, 100),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                WaveTimerSeconds = plugin.Config.Bind(section, "Wave Timer Seconds", defaultWaveTimer, new ConfigDescription(
                    "The exact time in seconds between each successive wave of enemies spawned by the Heart.",
                    new AcceptableValueRange<float>(1f, 300f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                AltarSummonItem = plugin.Config.Bind(section, "Altar Summon Item", defaultSummonItem, new ConfigDescription(
                    "The exact prefab name of the item required to be sacrificed to invoke the Heart.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                )),

                AltarSummonAmount = plugin.Config.Bind(section, "Altar Summon Amount", defaultSummonAmount, new ConfigDescription(
                    "The required quantity of the summon item to successfully corrupt the altar.",
                    new AcceptableValueRange<int>(1, 100),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }
                ))
            };

            // The indexer overwrites an existing entry where Add would throw, so a second call for
            // the same biome replaces the first set.
            BiomeConfigs[biome] = config;
        }
    }

    /// <summary>
    /// Jotunn's network check requires the mod on client and server, with versions matching at
    /// major and minor level, so builds differing only in the last number can still connect.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class BlightedHeartPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "weldevex.blightedworldheart";
        public const string PluginName = "BlightedWorldHeart";
        public const string PluginVersion = "1.0.7";

        /// <summary>
        /// The Harmony ID equals the plugin GUID, which keys this mod's patches.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);
        /// <summary>
        /// Set once in Awake from PluginLookup; stays false when no plugin with that GUID is
        /// loaded.
        /// </summary>
        public static bool IsWackyDBInstalled = false;
        /// <summary>
        /// Assigned first in Awake, so code that runs later can reach the plugin through this
        /// static.
        /// </summary>
        public static BlightedHeartPlugin Instance;

        /// <summary>
        /// Order matters: configuration binds before localization and before any handler or patch
        /// is registered, so the config fields are non-null by the time vanilla prefabs arrive or a
        /// patched method runs.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            BlightedConfigManager.SetupConfig(this);
            BlightedLocalization.Setup();

            IsWackyDBInstalled = PluginLookup.IsLoaded("WackyMole.WackysDatabase");
            if (IsWackyDBInstalled)
            {
                Jotunn.Logger.LogInfo("Wacky's Database detected! Enabling WackyDB compatibility mode for Blighted items.");
            }

            // The handlers run when vanilla prefabs are ready, because cloning "TheHive" and the
            // sub-boss donors needs the game's assets loaded.
            PrefabManager.OnVanillaPrefabsAvailable += SetupBlightedHeartPrefab;
            PrefabManager.OnVanillaPrefabsAvailable += BlightedItemsManager.Setup;
            PrefabManager.OnVanillaPrefabsAvailable += BlightedSubBosses.Setup;
            // Applies every [HarmonyPatch] class in this assembly, including
            // BlightedSubBossDamagePatch.
            _harmony.PatchAll();
            Jotunn.Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void SetupBlightedHeartPrefab()
        {
            // Unsubscribes itself first, so a later raise of the event neither clones the prefab
            // again nor adds a second BlightedUIManager object.
            PrefabManager.OnVanillaPrefabsAvailable -= SetupBlightedHeartPrefab;
            Jotunn.Logger.LogInfo("Setting up Blighted World Heart prefab...");
            
            // The clone takes PluginName as its name, so the registered prefab is
            // "BlightedWorldHeart".
            GameObject heartPrefab = PrefabManager.Instance.CreateClonedPrefab(PluginName, "TheHive");
            if (heartPrefab == null)
            {
                Jotunn.Logger.LogError("Could not create cloned prefab BlightedWorldHeart!");
                return;
            }

            // Passing true asks Jotunn to fix up mock references on the prefab when it is
            // registered.
            CustomPrefab customPrefab = new CustomPrefab(heartPrefab, true);

            // Shrinks the clone to a tenth of the donor's size on every axis.
            heartPrefab.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);

            // Networked objects need a ZNetView; one is added only when the donor lacks it, so the
            // clone keeps exactly one.
            if (heartPrefab.GetComponent<ZNetView>() == null)
            {
                heartPrefab.AddComponent<ZNetView>();
            }

            heartPrefab.AddComponent<BlightedWorldHeartAI>();

            PrefabManager.Instance.AddPrefab(customPrefab);
            Jotunn.Logger.LogInfo("BlightedWorldHeart prefab registered. Runtime cleanup will happen on spawn.");

            // A standalone object, not part of the prefab, created only when cloning succeeded;
            // DontDestroyOnLoad keeps the BlightedUIManager alive across scene loads, and the
            // unsubscribe above keeps it to one.
            GameObject uiManagerGo = new GameObject("BlightedUIManager");
            UnityEngine.Object.DontDestroyOnLoad(uiManagerGo);
            uiManagerGo.AddComponent<BlightedUIManager>();
        }
    }

    /// <summary>
    /// Lets hits on the object carrying this component count against the Heart: as an
    /// IDestructible, it passes type queries and damage to m_heart.
    /// </summary>
    public class BlightedDamageForwarder : MonoBehaviour, IDestructible
    {
        public BlightedWorldHeartAI m_heart;

        public DestructibleType GetDestructibleType()
        {
            // With no heart assigned it reports DestructibleType.Default.
            return m_heart != null ? m_heart.GetDestructibleType() : DestructibleType.Default;
        }

        /// <summary>
        /// The hit is dropped when m_heart is unset; nothing is stored or retried.
        /// </summary>
        public void Damage(HitData hit)
        {
            if (m_heart != null)
            {
                m_heart.Damage(hit);
            }
        }
    }

    /// <summary>
    /// Marker for sub-boss creatures; BlightedSubBossDamagePatch recognises them by this component.
    /// </summary>
    public class BlightedSubBoss : MonoBehaviour
    {
        public Character m_character;

        private void Awake()
        {
            m_character = GetComponent<Character>();
            if (m_character != null)
            {
                // Clears the boss flag of the Character on the same object, so game code keyed on
                // m_boss does not treat the sub-boss as a boss.
                m_character.m_boss = false;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BlightedSubBossDamagePatch
    {
        /// <summary>
        /// Harmony runs this before each call of Character.RPC_Damage, and through the ref
        /// parameter the original method applies the scaled hit. Only characters carrying
        /// BlightedSubBoss are affected.
        /// </summary>
        public static void Prefix(Character __instance, ref HitData hit)
        {
            if (__instance.GetComponent<BlightedSubBoss>() != null && hit != null)
            {
                // Falls back to 0.25, the entry's default, if the config has not been bound yet.
                float multiplier = BlightedConfigManager.MagicDamageMultiplier != null ? BlightedConfigManager.MagicDamageMultiplier.Value : 0.25f;

                // Example at 0.25: fire 40 becomes 10. Blunt, slash, pierce, chop and pickaxe
                // damage pass through unchanged, while m_damage, the untyped part, is scaled too.
                hit.m_damage.m_fire *= multiplier;
                hit.m_damage.m_frost *= multiplier;
                hit.m_damage.m_lightning *= multiplier;
                hit.m_damage.m_poison *= multiplier;
                hit.m_damage.m_spirit *= multiplier;
                hit.m_damage.m_damage *= multiplier;
            }
        }
    }
}
