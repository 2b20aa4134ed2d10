/*
 * Builds Blighted variants of vanilla weapons and armor for each biome, registers them and their
 * upgrade recipes through Jotunn, and finishes those recipes once ObjectDB's vanilla recipes
 * exist. Setup runs when vanilla prefabs become available. Through CreateBiomeItems and the two
 * Create*Variant methods it clones each base item, boosts and tints it, lists its name in the
 * per-biome drop tables read by the Heart's loot drop, and stores a Blighted-to-base name pair.
 * ResolveVanillaRecipeMaterials, called from the player spawn patch, uses those pairs to append
 * vanilla materials as per-level costs. ValidateBlightedRecipes then prunes entries with unusable
 * item data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace BlightedHeart
{
    public static class BlightedItemsManager
    {
        /// <summary>
        /// Maps each biome to its Blighted weapon prefab names. CreateBiomeItems fills it, and the
        /// loot drop reads it, picking from weapons and armor of the Heart's biome together.
        /// </summary>
        public static Dictionary<Heightmap.Biome, List<string>> BiomeWeaponDrops = new Dictionary<Heightmap.Biome, List<string>>();
        public static Dictionary<Heightmap.Biome, List<string>> BiomeArmorDrops = new Dictionary<Heightmap.Biome, List<string>>();

        // Maps blightedItemName (PrefabName) -> vanilla base PrefabName for deferred recipe lookup
        private static Dictionary<string, string> _deferredRecipeLookups = new Dictionary<string, string>();
        /// <summary>
        /// Set once resolution has run, or been skipped for WackyDB. It stays false when ObjectDB
        /// was missing, so a later call retries.
        /// </summary>
        private static bool _recipesResolved = false;

        public static void Setup()
        {
            // Unsubscribes first, so a later raise of the event doesn't build and register every
            // item a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Setup;
            Jotunn.Logger.LogInfo("Setting up Blighted custom items...");

            // --- Biome 1: Meadows ---
            CreateBiomeItems(Heightmap.Biome.Meadows, new[] { "Club", "SpearFlint", "Bow" }, new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide", "ShieldWood" });

            // --- Biome 8: Black Forest ---
            CreateBiomeItems(Heightmap.Biome.BlackForest, new[] { "SwordBronze", "MaceBronze", "AxeBronze" }, new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeTrollHide", "ShieldBronzeBuckler" });

            // --- Biome 2: Swamp ---
            CreateBiomeItems(Heightmap.Biome.Swamp, new[] { "SwordIron", "MaceIron", "Battleaxe" }, new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "ShieldBanded" });

            // --- Biome 4: Mountains ---
            CreateBiomeItems(Heightmap.Biome.Mountain, new[] { "SwordSilver", "BowDraugrFang" }, new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", "ShieldSilver" });

            // --- Biome 16: Plains ---
            CreateBiomeItems(Heightmap.Biome.Plains, new[] { "SwordBlackmetal", "MaceNeedle", "AtgeirBlackmetal" }, new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox", "ShieldBlackmetal" });

            // --- Biome 512: Mistlands ---
            CreateBiomeItems(Heightmap.Biome.Mistlands, new[] { "SwordMistwalker", "BowSpineSnap" }, new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather", "ShieldCarapace" });

            // --- Biome 32: Ashlands ---
            CreateBiomeItems(Heightmap.Biome.AshLands, new[] { "SwordFlametal", "MaceFlametal" }, new[] { "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "CapeAsh", "ShieldFlametal" });

            // --- Biome 64: Deep North ---
            CreateBiomeItems(Heightmap.Biome.DeepNorth, new[] { "SwordSilver", "BowDraugrFang" }, new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", "ShieldSilver" });

            Jotunn.Logger.LogInfo("Blighted custom items created.");
        }

        private static void CreateBiomeItems(Heightmap.Biome biome, string[] weapons, string[] armors)
        {
            // Scale defaults to 1 for a biome without config and is read only here. Stat bonuses
            // are therefore fixed at setup, while the loot drop count reads the config again at
            // each death.
            float scale = 1.0f;
            if (BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var config))
            {
                scale = config.LootScaleFactor.Value;
            }

            // Each call replaces the biome's lists. A variant whose base prefab is missing returns
            // null and is left out. With every base present, Meadows yields 3 weapons × 3 variants
            // + 5 armors × 4 variants = 29 names.
            BiomeWeaponDrops[biome] = new List<string>();
            BiomeArmorDrops[biome] = new List<string>();

            foreach (var basePrefab in weapons)
            {
                // Variant 1: Serpent (Poison)
                var itemName = CreateWeaponVariant(biome, basePrefab, "Serpent", "of the Serpent", "Attacks deal additional poison damage.", scale,
                    (shared) => {
                        // The lambdas capture scale and run after the common physical boost. At
                        // scale 1.5, Serpent adds 15 poison.
                        shared.m_damages.m_poison += 10f * scale;
                    });
                if (itemName != null) BiomeWeaponDrops[biome].Add(itemName);

                // Variant 2: Wraith (Spirit)
                itemName = CreateWeaponVariant(biome, basePrefab, "Wraith", "of the Wraith", "Attacks deal additional spirit damage.", scale,
                    (shared) => {
                        shared.m_damages.m_spirit += 10f * scale;
                    });
                if (itemName != null) BiomeWeaponDrops[biome].Add(itemName);

                // Variant 3: Blight (Hybrid)
                itemName = CreateWeaponVariant(biome, basePrefab, "Blight", "of the Blight", "Attacks deal increased physical, poison, and spirit damage.", scale,
                    (shared) => {
                        shared.m_damages.m_poison += 5f * scale;
                        shared.m_damages.m_spirit += 5f * scale;
                        // These multiply on top of the 5% × scale boost already applied in
                        // CreateWeaponVariant. At scale 1, slash ends at 1.05 × 1.05 = 1.1025
                        // times the base.
                        shared.m_damages.m_slash *= 1.0f + (0.05f * scale);
                        shared.m_damages.m_blunt *= 1.0f + (0.05f * scale);
                        shared.m_damages.m_pierce *= 1.0f + (0.05f * scale);
                    });
                if (itemName != null) BiomeWeaponDrops[biome].Add(itemName);
            }

            foreach (var basePrefab in armors)
            {
                // Variant 1: Bastion (Armor)
                var itemName = CreateArmorVariant(biome, basePrefab, "Bastion", "of the Bastion", "Increased armor rating and durability.", scale,
                    (shared) => {
                        // The common 5% armor boost runs first, so Bastion at scale 1 gives 1.05 ×
                        // 1.1 = 1.155 times the base armor. Durability is multiplied by 1.5
                        // whatever the scale.
                        shared.m_armor *= 1.0f + (0.1f * scale);
                        shared.m_maxDurability *= 1.5f;
                    });
                if (itemName != null) BiomeArmorDrops[biome].Add(itemName);

                // Variant 2: Serpent (Poison Resistance)
                itemName = CreateArmorVariant(biome, basePrefab, "Serpent", "of the Serpent", "Grants resistance to Poison.", scale,
                    (shared) => {
                        // A base item may have no modifier list. The resistance is appended after
                        // any entries the base already has.
                        if (shared.m_damageModifiers == null)
                        {
                            shared.m_damageModifiers = new List<HitData.DamageModPair>();
                        }
                        shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant });
                    });
                if (itemName != null) BiomeArmorDrops[biome].Add(itemName);

                // Variant 3: Wraith (Spirit Resistance)
                itemName = CreateArmorVariant(biome, basePrefab, "Wraith", "of the Wraith", "Grants resistance to Spirit damage.", scale,
                    (shared) => {
                        if (shared.m_damageModifiers == null)
                        {
                            shared.m_damageModifiers = new List<HitData.DamageModPair>();
                        }
                        shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Resistant });
                    });
                if (itemName != null) BiomeArmorDrops[biome].Add(itemName);

                // Variant 4: Blight (Hybrid)
                itemName = CreateArmorVariant(biome, basePrefab, "Blight", "of the Blight", "Increased armor and resistance to Poison and Spirit.", scale,
                    (shared) => {
                        // At scale 1, armor ends at 1.05 × 1.05 = 1.1025 times the base, plus both
                        // resistances.
                        shared.m_armor *= 1.0f + (0.05f * scale);
                        if (shared.m_damageModifiers == null)
                        {
                            shared.m_damageModifiers = new List<HitData.DamageModPair>();
                        }
                        shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant });
                        shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Resistant });
                    });
                if (itemName != null) BiomeArmorDrops[biome].Add(itemName);
            }
        }

        /// <summary>
        /// Chooses the station by case-sensitive substring of the base prefab name. The blackforge
        /// test runs first, so names containing Ash or Feather, such as CapeAsh or CapeFeather,
        /// never reach the forge test. Names matching neither list, such as CapeWolf or
        /// ArmorWolfChest, fall to the workbench.
        /// </summary>
        private static string GetStationName(string basePrefab)
        {
            // Requires Black Forge to craft high tier metals (Carapace, Flametal, Mistwalker, SpineSnap)
            if (basePrefab.Contains("Carapace") || 
                basePrefab.Contains("Flametal") || 
                basePrefab.Contains("Mistwalker") || 
                basePrefab.Contains("SpineSnap") ||
                basePrefab.Contains("Ash") || 
                basePrefab.Contains("Feather"))
            {
                return "blackforge";
            }
            // Regular Forge (Bronze, Iron, Silver, Blackmetal)
            if (basePrefab.Contains("Bronze") || 
                basePrefab.Contains("Iron") || 
                basePrefab.Contains("Silver") || 
                basePrefab.Contains("Blackmetal") ||
                basePrefab.Contains("Banded") ||
                basePrefab.Contains("Padded") ||
                basePrefab.Contains("Needle") ||
                basePrefab.Contains("DraugrFang") ||
                basePrefab.Contains("Battleaxe") ||
                basePrefab.Contains("Drake"))
            {
                return "forge";
            }
            // Workbench (Wood, Leather)
            return "piece_workbench";
        }

        /// <summary>
        /// Returns two trophy prefab names per biome. Deep North reuses the Mountain pair, and any
        /// unlisted biome gets the Meadows pair. Each trophy becomes a requirement of 2 per upgrade
        /// level.
        /// </summary>
        private static string[] GetBiomeTrophies(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new[] { "TrophyBoar", "TrophyNeck" };
                case Heightmap.Biome.BlackForest: return new[] { "TrophyGreydwarfBrute", "TrophyGreydwarfShaman" };
                case Heightmap.Biome.Swamp: return new[] { "TrophyDraugr", "TrophyLeech" };
                case Heightmap.Biome.Mountain: return new[] { "TrophyWolf", "TrophyHatchling" };
                case Heightmap.Biome.Plains: return new[] { "TrophyGoblin", "TrophyDeathsquito" };
                case Heightmap.Biome.Mistlands: return new[] { "TrophySeeker", "TrophyTick" };
                case Heightmap.Biome.AshLands: return new[] { "TrophyCharredMelee", "TrophyCharredArcher" };
                case Heightmap.Biome.DeepNorth: return new[] { "TrophyWolf", "TrophyHatchling" };
                default: return new[] { "TrophyBoar", "TrophyNeck" };
            }
        }

        /// <summary>
        /// Called on first player spawn. Reads vanilla recipe materials and distributes
        /// them as a smaller cost in Blighted item recipes. 
        /// </summary>
        public static void ResolveVanillaRecipeMaterials()
        {
            // After the first completed run, every later player spawn returns here at once.
            if (_recipesResolved)
            {
                return;
            }

            // Marks the work done without touching any recipe, so recipes keep only their trophy
            // costs.
            if (BlightedHeartPlugin.IsWackyDBInstalled)
            {
                Jotunn.Logger.LogInfo("WackyDB Recipe Compatibility mode is active. Skipping vanilla recipe material injection.");
                _recipesResolved = true;
                return;
            }

            if (ObjectDB.instance == null)
            {
                Jotunn.Logger.LogWarning("ResolveVanillaRecipeMaterials called but ObjectDB.instance is null!");
                // Returns without setting the flag, so the next spawn tries again.
                return;
            }

            // The flag is set before the loop, so the merge is never attempted a second time.
            _recipesResolved = true;
            int resolved = 0;
            int failed = 0;

            foreach (var kvp in _deferredRecipeLookups)
            {
                string blightedName = kvp.Key;
                string basePrefab = kvp.Value;

                // Find the Blighted recipe
                Recipe blightedRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => 
                    r != null && r.m_item != null && r.m_item.gameObject.name == blightedName);

                // Both lookups scan the whole recipe list and take the first item GameObject with
                // a matching name. A variant with no recipe of its own is skipped and counted
                // neither as resolved nor failed.
                if (blightedRecipe == null) continue;

                // Find the vanilla base recipe
                Recipe vanillaRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => 
                    r != null && r.m_item != null && r.m_item.gameObject.name == basePrefab);

                // Without a vanilla recipe, the variant keeps its trophy-only upgrade cost.
                if (vanillaRecipe == null || vanillaRecipe.m_resources == null)
                {
                    Jotunn.Logger.LogWarning($"Could not find vanilla recipe for '{basePrefab}', upgrade for '{blightedName}' will only require trophies.");
                    failed++;
                    continue;
                }

                // Build combined requirements:
                // Keep existing trophy requirements, then add vanilla materials as cost-matching components.
                var combinedReqs = new List<Piece.Requirement>(blightedRecipe.m_resources ?? new Piece.Requirement[0]);

                // Add vanilla base materials as per-level upgrade requirements
                foreach (var vanillaReq in vanillaRecipe.m_resources)
                {
                    // Vanilla requirements without an item are dropped.
                    if (vanillaReq.m_resItem == null) continue;

                    // Use the vanilla per-level amount, or half the base amount (at least 1)
                    int amountPerLevel = vanillaReq.m_amountPerLevel > 0 ? vanillaReq.m_amountPerLevel : Mathf.Max(1, vanillaReq.m_amount / 2);
                    // A vanilla per-level amount above 0 is kept as is. Otherwise half the base
                    // amount is used, so 20 wood becomes 10 per level and an amount of 1 gives
                    // max(1, 0) = 1. The craft amount stays 0, so the craft-tab filter in
                    // BlightedMechanicsPatches, which hides recipes whose every amount is 0, still
                    // hides these.
                    combinedReqs.Add(new Piece.Requirement
                    {
                        m_resItem = vanillaReq.m_resItem,
                        m_amount = 0,
                        m_amountPerLevel = amountPerLevel,
                        m_recover = true
                    });
                }

                // The array is replaced with the trophy requirements first, followed by the
                // vanilla materials in vanilla order.
                blightedRecipe.m_resources = combinedReqs.ToArray();
                resolved++;
            }

            Jotunn.Logger.LogInfo($"Resolved vanilla recipe materials for {resolved} blighted items ({failed} could not be resolved).");

            // Defensive validation: remove any blighted recipes with corrupted, null, or broken data
            // that could cause Jotunn's OnObjectDBReady AddRecipes to crash with NullReferenceException.
            ValidateBlightedRecipes();
        }

        /// <summary>
        /// Validates all registered blighted recipes and removes any that have broken/null resource data.
        /// This prevents Jotunn's AddRecipes from crashing with NullReferenceException on corrupted entries.
        /// </summary>
        private static void ValidateBlightedRecipes()
        {
            if (ObjectDB.instance == null) return;

            int removed = 0;
            // The predicate visits every recipe. Null recipes, recipes without an item, and items
            // whose name lacks the Blighted prefix are always kept.
            ObjectDB.instance.m_recipes.RemoveAll(r => 
            {
                if (r == null) return false;

                // Only validate our own recipes
                if (r.m_item == null) return false;
                if (!r.m_item.gameObject.name.StartsWith("Blighted")) return false;

                bool shouldRemove = false;

                try
                {
                    // Check for internally broken fields that cause NRE in Jotunn's AddRecipes
                    var itemData = r.m_item.m_itemData;
                    if (itemData != null && itemData.m_shared != null)
                    {
                        // Fix any missing required fields in the SharedData
                        if (itemData.m_shared.m_dlc == null)
                        {
                            // This fixes the field in place as a side effect, including on recipes
                            // that are kept.
                            itemData.m_shared.m_dlc = string.Empty;
                        }
                    }
                    
                    // Check m_itemData / SharedData is accessible
                    var name = itemData?.m_shared?.m_name;
                    // A recipe is removed when its item data or display name is missing, or when
                    // any access above throws.
                    if (itemData == null || name == null)
                    {
                        shouldRemove = true;
                    }
                }
                catch
                {
                    shouldRemove = true;
                }

                if (shouldRemove)
                {
                    Jotunn.Logger.LogWarning($"Removing corrupted blighted recipe for '{r.m_item.gameObject.name}' to prevent crafting list crash.");
                    // The lambda updates this counter, and the summary warning is logged only when
                    // at least one recipe was removed.
                    removed++;
                }

                return shouldRemove;
            });

            if (removed > 0)
            {
                Jotunn.Logger.LogWarning($"Removed {removed} corrupted blighted recipe(s) from ObjectDB.");
            }
        }

        private static string CreateWeaponVariant(Heightmap.Biome biome, string basePrefab, string suffixId, string suffixName, string effectDescription, float scale, Action<ItemDrop.ItemData.SharedData> modify)
        {
            // Names follow biome, base and suffix, for example BlightedSwamp_SwordIron_Serpent.
            // The biome part keeps Mountain and Deep North variants of the same base distinct. The
            // Blighted prefix is what the validation, craft-tab and known-item code match on.
            string name = $"Blighted{biome}_{basePrefab}_{suffixId}";
            // Skip creation if base prefab does not exist in ObjectDB
            if (PrefabManager.Instance.GetPrefab(basePrefab) == null)
            {
                return null;
            }

            // Jotunn's CustomItem builds the new item from the named base prefab, and every edit
            // below goes to its shared data.
            var customItem = new CustomItem(name, basePrefab);
            var shared = customItem.ItemDrop.m_itemData.m_shared;

            // This is the same null-to-empty fixup that ValidateBlightedRecipes applies later.
            if (shared.m_dlc == null)
            {
                shared.m_dlc = string.Empty;
            }

            shared.m_name = $"Blighted {shared.m_name} {suffixName}";
            // The effect line comes first in yellow rich text, followed by the base description.
            shared.m_description = $"<color=yellow>{effectDescription}</color>\n" + shared.m_description;

            // Boost base damages by 5% times the scale factor
            shared.m_damages.m_blunt *= 1.0f + (0.05f * scale);
            shared.m_damages.m_slash *= 1.0f + (0.05f * scale);
            shared.m_damages.m_pierce *= 1.0f + (0.05f * scale);

            // Variant edits run after the common boost, so multiplicative edits compound with it.
            modify?.Invoke(shared);

            // Tinting happens before AddItem, so the registered prefab already carries the tint.
            TintItemPrefab(customItem);
            ItemManager.Instance.AddItem(customItem);

            // Upgrade recipe: biome trophies per level; vanilla materials are added once ObjectDB is ready
            string[] trophies = GetBiomeTrophies(biome);
            var requirements = new List<RequirementConfig>();
            // The pair is stored before ObjectDB holds the recipe. ResolveVanillaRecipeMaterials
            // later uses it to find the base recipe.
            _deferredRecipeLookups[name] = basePrefab;
            foreach (var trophy in trophies)
            {
                // With an amount of 0, crafting costs no trophies, and trophies are charged only
                // through the per-level amount on upgrades.
                requirements.Add(new RequirementConfig { Item = trophy, Amount = 0, AmountPerLevel = 2 });
            }
            var recipe = new CustomRecipe(new RecipeConfig
            {
                Item = name,
                Amount = 1,
                CraftingStation = GetStationName(basePrefab),
                Enabled = true,
                Requirements = requirements.ToArray()
            });
            ItemManager.Instance.AddRecipe(recipe);

            // The caller adds this name to the biome's drop list.
            return name;
        }

        /// <summary>
        /// Mirrors CreateWeaponVariant, except that the common boost multiplies only armor. At
        /// scale 2, base armor becomes 1.1 times the original.
        /// </summary>
        private static string CreateArmorVariant(Heightmap.Biome biome, string basePrefab, string suffixId, string suffixName, string effectDescription, float scale, Action<ItemDrop.ItemData.SharedData> modify)
        {
            string name = $"Blighted{biome}_{basePrefab}_{suffixId}";
            // Skip creation if base prefab does not exist in ObjectDB
            if (PrefabManager.Instance.GetPrefab(basePrefab) == null)
            {
                return null;
            }

            var customItem = new CustomItem(name, basePrefab);
            var shared = customItem.ItemDrop.m_itemData.m_shared;

            if (shared.m_dlc == null)
            {
                shared.m_dlc = string.Empty;
            }

            shared.m_name = $"Blighted {shared.m_name} {suffixName}";
            shared.m_description = $"<color=yellow>{effectDescription}</color>\n" + shared.m_description;

            // Boost base armor by 5% times the scale factor
            shared.m_armor *= 1.0f + (0.05f * scale);

            modify?.Invoke(shared);

            TintItemPrefab(customItem);
            ItemManager.Instance.AddItem(customItem);

            // Upgrade recipe: biome trophies per level; vanilla materials are added once ObjectDB is ready
            string[] trophies = GetBiomeTrophies(biome);
            var requirements = new List<RequirementConfig>();
            _deferredRecipeLookups[name] = basePrefab;
            foreach (var trophy in trophies)
            {
                requirements.Add(new RequirementConfig { Item = trophy, Amount = 0, AmountPerLevel = 2 });
            }
            var recipe = new CustomRecipe(new RecipeConfig
            {
                Item = name,
                Amount = 1,
                CraftingStation = GetStationName(basePrefab),
                Enabled = true,
                Requirements = requirements.ToArray()
            });
            ItemManager.Instance.AddRecipe(recipe);

            return name;
        }

        private static void TintItemPrefab(CustomItem customItem)
        {
            // Blighted / Corrupted dark green tint
            Color blightedTint = new Color(0.1f, 0.4f, 0.1f, 1f);

            // Tint world model materials (Renderers)
            var renderers = customItem.ItemPrefab.GetComponentsInChildren<Renderer>(true);
            // Unity's Renderer.materials hands back per-renderer material instances, so tinting
            // them leaves the base item's shared materials unchanged. The true argument includes
            // inactive children.
            foreach (var renderer in renderers)
            {
                foreach (var mat in renderer.materials)
                {
                    TintMaterial(mat, blightedTint);
                }
            }

            // Tint armor material
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            if (shared != null && shared.m_armorMaterial != null)
            {
                // A copy is tinted, so the base armor's own material is not recoloured.
                shared.m_armorMaterial = new Material(shared.m_armorMaterial);
                TintMaterial(shared.m_armorMaterial, blightedTint);
            }
        }

        private static void TintMaterial(Material mat, Color blightedTint)
        {
            // Null material slots are skipped.
            if (mat == null) return;

            // Tint main color if it has a color property
            if (mat.HasProperty("_Color"))
            {
                // Moves 80% of the way to the tint. White becomes (0.28, 0.52, 0.28), and alpha
                // stays 1.
                mat.color = Color.Lerp(mat.color, blightedTint, 0.8f);
            }

            // Tint emission color if it has emission
            if (mat.HasProperty("_EmissionColor") && mat.IsKeywordEnabled("_EMISSION"))
            {
                // Multiplies the emission color per channel, so white emission becomes (0.1, 0.4,
                // 0.1). It applies only when the emission keyword is enabled.
                mat.SetColor("_EmissionColor", mat.GetColor("_EmissionColor") * blightedTint);
            }
        }
    }
}
