/*
 * Checks what loading set up in the booted game from the shared fixture: the config file and its
 * per-biome sections, that a changed setting is saved straight to disk, the registered Heart
 * prefab and HUD manager, and the Blighted item variants with their stats, names, recipes and
 * biome drop lists. The config test changes one value and puts it back in a finally block, because
 * the same process and file serve every other test in the "game" collection.
 */
using System.IO;
using System.Linq;
using BlightedHeart;
using UnityEngine;
using Xunit;

namespace BlightedHeart.Tests
{
    /// <summary>What loading the plug-in and booting the world set up.</summary>
    [Collection("game")]
    public class LoadTests
    {
        /// <summary>
        /// Shared game fixture, which xUnit gives to every class in the "game" collection; only its
        /// config directory is read here.
        /// </summary>
        private readonly GameFixture _game;
        public LoadTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Reads the file afresh on every call, so a read taken after a setting changes sees what
        /// was saved to disk.
        /// </summary>
        private string ConfigText() => File.ReadAllText(Path.Combine(_game.ConfigDir, "weldevex.blightedworldheart.cfg"));

        [Fact]
        public void ConfigFileHoldsEverySettingAndSavesOnSet()
        {
            string cfg = ConfigText();
            // General keys may appear anywhere from the [General] header to the end of the file;
            // some entries also include their expected default, such as a level of 3 and a drop
            // chance of 0.25.
            foreach (string key in new[] { "Debug Mode", "Enable Wave Announcement", "Wave Announcement Location", "Magic Damage Multiplier",
                "Use Blighted Faction = true", "Sub-Boss Level = 3", "Sub-Boss Damage Multiplier = 1", "Sub-Boss Gear Drop Chance = 0.25",
                "Allow Refinement Forge Upgrades = false", "Enable AlteTec Export = true", "AlteTec Export Interval Seconds = 60" })
                Assert.Contains(key, cfg.Substring(cfg.IndexOf("[General]")));
            foreach (string biome in new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" })
            {
                // Skips the header itself: for Meadows, IndexOf finds '[', and adding 7 + 2 lands
                // just past ']', so the section text begins with the header's line break.
                string section = cfg.Substring(cfg.IndexOf("[" + biome + "]") + biome.Length + 2);
                // Cuts the text at the next header so a key only counts for its own biome; the
                // last section runs to the end of the file.
                section = section.Contains("\n[") ? section.Substring(0, section.IndexOf("\n[")) : section;
                // Each key is matched with a leading line break and " = ", so it must start a line
                // in that section rather than sit inside a longer key name.
                foreach (string key in new[] { "Boss HP", "Sub-Boss Threshold 1", "Sub-Boss Threshold 2", "Sub-Boss 1 HP", "Sub-Boss 2 HP",
                    "Loot Scale Factor", "Max Enemies Per Wave", "Wave Timer Seconds", "Altar Summon Item", "Altar Summon Amount" })
                    Assert.Contains("\n" + key + " = ", section);
            }
            // The Meadows default, which the raid tests read as the Heart's 3450 health.
            Assert.Contains("Boss HP = 3450", cfg);

            try
            {
                BlightedConfigManager.SubBossLevel.Value = 5;
                Assert.Contains("Sub-Boss Level = 5", ConfigText());
            }
            finally
            {
                // Set back to 3 even when an assert fails, since later tests read both the level
                // and this file.
                BlightedConfigManager.SubBossLevel.Value = 3;
            }
        }

        [Fact]
        public void HeartPrefabIsRegisteredWithItsAiAndTheHudManagerExists()
        {
            GameObject heart = ZNetScene.instance.GetPrefab("BlightedWorldHeart");
            Assert.NotNull(heart);
            Assert.NotNull(heart.GetComponent<ZNetView>());
            Assert.NotNull(heart.GetComponent<BlightedWorldHeartAI>());
            // The prefab is scaled to a tenth on every axis.
            Assert.Equal(new Vector3(0.1f, 0.1f, 0.1f), heart.transform.localScale);
            Assert.NotNull(BlightedUIManager.Instance);
            Assert.Equal("BlightedUIManager", BlightedUIManager.Instance.gameObject.name);
        }

        [Fact]
        public void BlightedVariantsCarryTheirStatsNamesRecipesAndDrops()
        {
            const float scale = 1.5f;
            var club = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData.m_shared;
            var serpent = ObjectDB.instance.GetItemPrefab("BlightedMeadows_Club_Serpent").GetComponent<ItemDrop>().m_itemData.m_shared;
            // At scale 1.5, blunt is multiplied by 1 + 0.075 = 1.075 and poison gains 10 × 1.5 =
            // 15; both are compared to 4 decimal places.
            Assert.Equal(club.m_damages.m_blunt * (1f + 0.05f * scale), serpent.m_damages.m_blunt, 4);
            Assert.Equal(club.m_damages.m_poison + 10f * scale, serpent.m_damages.m_poison, 4);
            // The name and description are built from localization tokens around the base item's
            // own name.
            Assert.Equal("$bwh_item_blighted " + club.m_name + " $bwh_suffix_serpent", serpent.m_name);
            Assert.StartsWith("<color=yellow>$bwh_effect_weapon_serpent</color>\n", serpent.m_description);

            var chest = ObjectDB.instance.GetItemPrefab("BlightedMeadows_ArmorLeatherChest_Bastion").GetComponent<ItemDrop>().m_itemData.m_shared;
            var leather = ObjectDB.instance.GetItemPrefab("ArmorLeatherChest").GetComponent<ItemDrop>().m_itemData.m_shared;
            // The two percentage boosts multiply: 1.075 × 1.15 ≈ 1.236 times the leather armor;
            // durability gets half again.
            Assert.Equal(leather.m_armor * (1f + 0.05f * scale) * (1f + 0.1f * scale), chest.m_armor, 3);
            Assert.Equal(leather.m_maxDurability * 1.5f, chest.m_maxDurability, 3);

            // Single also fails if two recipes make this item.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.gameObject.name == "BlightedMeadows_Club_Serpent");
            Assert.Equal("piece_workbench", recipe.m_craftingStation.gameObject.name);
            Assert.Equal(new[] { "TrophyBoar", "TrophyNeck" }, recipe.m_resources.Take(2).Select(r => r.m_resItem.gameObject.name));
            // The two trophies cost nothing to craft and 2 per upgrade level; the next assert then
            // requires a zero base amount for every resource, not only these two.
            Assert.All(recipe.m_resources.Take(2), r => Assert.Equal((0, 2), (r.m_amount, r.m_amountPerLevel)));
            Assert.All(recipe.m_resources, r => Assert.Equal(0, r.m_amount));

            // Meadows must list exactly 15 weapon drops and 24 armor drops, and each list must
            // include the variant checked above.
            Assert.Equal(5 * 3, BlightedItemsManager.BiomeWeaponDrops[Heightmap.Biome.Meadows].Count);
            Assert.Equal(6 * 4, BlightedItemsManager.BiomeArmorDrops[Heightmap.Biome.Meadows].Count);
            Assert.Contains("BlightedMeadows_Club_Serpent", BlightedItemsManager.BiomeWeaponDrops[Heightmap.Biome.Meadows]);
            Assert.Contains("BlightedMeadows_ArmorLeatherChest_Bastion", BlightedItemsManager.BiomeArmorDrops[Heightmap.Biome.Meadows]);
        }
    }
}
