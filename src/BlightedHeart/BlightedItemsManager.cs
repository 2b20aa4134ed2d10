/*
 * Builds stat-boosted, green-tinted "Blighted" copies of vanilla weapons and armor for each biome,
 * registers them and their recipes with Jotunn, and records the created prefab names per biome in
 * public weapon and armor drop lists. Setup runs once, when vanilla prefabs become available. Each
 * variant's recipe starts with only the biome's trophies, and its base prefab and biome are stored
 * in two deferred maps. Later, once ObjectDB exists, ResolveVanillaRecipeMaterials reads those
 * maps, appends the vanilla upgrade materials and then strips broken blighted recipes. A
 * legacy-name map kept during naming lets old saves still match the localized names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using UnityEngine;

namespace BlightedHeart
{
    public static class BlightedItemsManager
    {
        /// <summary>
        /// Filled only by CreateBiomeItems with the prefab names of weapon variants that were
        /// actually created; a variant whose vanilla base prefab is missing gets no entry here.
        /// </summary>
        public static Dictionary<Heightmap.Biome, List<string>> BiomeWeaponDrops = new Dictionary<Heightmap.Biome, List<string>>();
        public static Dictionary<Heightmap.Biome, List<string>> BiomeArmorDrops = new Dictionary<Heightmap.Biome, List<string>>();
        /// <summary>
        /// Maps each blighted prefab name to the vanilla prefab it was cloned from;
        /// ResolveVanillaRecipeMaterials uses it to find the vanilla recipe whose materials it
        /// copies.
        /// </summary>
        private static Dictionary<string, string> _deferredRecipeLookups = new Dictionary<string, string>();
        /// <summary>
        /// Biome of each blighted item, kept so the resolve pass can rebuild the expected trophy
        /// list and tell an untouched recipe from one replaced by synced YAML.
        /// </summary>
        private static Dictionary<string, Heightmap.Biome> _deferredRecipeBiomes = new Dictionary<string, Heightmap.Biome>();
        /// <summary>
        /// Set only once ObjectDB is available, so an early call with no ObjectDB can be retried,
        /// but a completed pass never runs again.
        /// </summary>
        private static bool _recipesResolved = false;

        // Legacy display names (pre-localization) keyed by prefab name, so saved KnownMaterial
        // entries keep working.
        private static readonly Dictionary<string, string> _legacyNames = new Dictionary<string, string>();

        /// <summary>
        /// Must run after vanilla prefabs exist, because every variant is cloned from a vanilla
        /// prefab and skipped if that prefab is not found.
        /// </summary>
        public static void Setup()
        {
            // Unsubscribing first means a later raise of the event does not register every item
            // and recipe a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Setup;
            Jotunn.Logger.LogInfo("Setting up Blighted custom items...");

            // Each call gives every base weapon three variants (Serpent, Wraith, Blight) and every
            // base armor four (Bastion, Serpent, Wraith, Blight). For Meadows that is at most 5×3
            // = 15 weapons and 6×4 = 24 armors.
            CreateBiomeItems(Heightmap.Biome.Meadows, new[] { "Club", "SpearFlint", "Bow", "AxeFlint", "KnifeFlint" },
                new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide", "ShieldWood", "ShieldWoodTower" });

            CreateBiomeItems(Heightmap.Biome.BlackForest, new[] { "SwordBronze", "MaceBronze", "AxeBronze", "AtgeirBronze", "SpearBronze", "KnifeCopper", "BowFineWood" },
                new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeTrollHide", "ShieldBronzeBuckler" });

            CreateBiomeItems(Heightmap.Biome.Swamp, new[] { "SwordIron", "MaceIron", "Battleaxe", "AtgeirIron", "BowHuntsman" },
                new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "ShieldBanded", "ShieldIronTower", "ShieldIronSquare", "ShieldBoneTower", "ShieldSerpentscale" });

            CreateBiomeItems(Heightmap.Biome.Mountain, new[] { "SwordSilver", "BowDraugrFang", "MaceSilver", "KnifeSilver", "SpearWolfFang" },
                new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", "ShieldSilver" });

            CreateBiomeItems(Heightmap.Biome.Plains, new[] { "SwordBlackmetal", "MaceNeedle", "AtgeirBlackmetal", "AxeBlackMetal" },
                new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox", "ShieldBlackmetal", "ShieldBlackmetalTower" });

            CreateBiomeItems(Heightmap.Biome.Mistlands, new[] { "SwordMistwalker", "BowSpineSnap", "AtgeirHimminAfl", "CrossbowArbalest" },
                new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather", "ShieldCarapace", "ShieldCarapaceBuckler" });

            CreateBiomeItems(Heightmap.Biome.AshLands, new[] { "AxeJotunBane", "THSwordKrom", "AxeBerzerkr", "MaceEldner", "SwordNiedhogg", "SpearSplitner", "BowAshlands" },
                new[] { "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "CapeAsh", "ShieldFlametal", "ShieldFlametalTower", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "HelmetAshlandsMediumHood" });

            CreateBiomeItems(Heightmap.Biome.DeepNorth, new[] { "SwordGold_FrostFire", "MaceGold_FrostFire", "AxeGold_FrostFire", "AtgeirGold_FrostFire", "SpearGold_FrostFire", "KnifeGold_FrostFire", "BowGold_FrostFire", "CrossbowGold_FrostFire", "THSwordGold_FrostFire", "BattleaxeGold_FrostFire", "FistGold_FrostFire", "SledgeGold_FrostFire" },
                new[] { "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "HelmetDNHeavy", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "HelmetDNMediumHood", "CapeDeepNorth", "ShieldGold", "ShieldGoldBuckler", "ShieldGoldTower" });

            Jotunn.Logger.LogInfo("Blighted custom items created.");
        }

        /// <summary>
        /// Reads the biome's loot scale, rebuilds that biome's drop lists, and creates every
        /// variant. Each lambda adds its suffix-specific bonus on top of the base bonus that
        /// CreateWeaponVariant or CreateArmorVariant has already applied.
        /// </summary>
        private static void CreateBiomeItems(Heightmap.Biome biome, string[] weapons, string[] armors)
        {
            // Falls back to 1 when the biome has no config entry, so the bonuses below stay at
            // their nominal size.
            float scale = 1f;
            if (BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var biomeConf))
            {
                scale = biomeConf.LootScaleFactor.Value;
            }


            // Assignment replaces any earlier list, so calling this twice for one biome keeps only
            // the second run's names.
            BiomeWeaponDrops[biome] = new List<string>();
            BiomeArmorDrops[biome] = new List<string>();

            foreach (var w in weapons)
            {
                // Serpent variant
                var serpent = CreateWeaponVariant(biome, w, "Serpent", BlightedText.SuffixSerpent, BlightedText.EffectWeaponSerpent, scale,
                    shared =>
                    {
                        // Flat bonus that scales linearly: scale 1 adds 10 poison, scale 2 adds
                        // 20, and scale 0 adds nothing.
                        shared.m_damages.m_poison += 10f * scale;
                    });
                if (serpent != null)
                    BiomeWeaponDrops[biome].Add(serpent);

                // Wraith variant
                var wraith = CreateWeaponVariant(biome, w, "Wraith", BlightedText.SuffixWraith, BlightedText.EffectWeaponWraith, scale,
                    shared =>
                    {
                        shared.m_damages.m_spirit += 10f * scale;
                    });
                if (wraith != null)
                    BiomeWeaponDrops[biome].Add(wraith);

                // Blight variant
                var blight = CreateWeaponVariant(biome, w, "Blight", BlightedText.SuffixBlight, BlightedText.EffectWeaponBlight, scale,
                    shared =>
                    {
                        shared.m_damages.m_poison += 5f * scale;
                        shared.m_damages.m_spirit += 5f * scale;
                        // Stacks on the base multiplier. At scale 1, physical damage becomes 1.05
                        // × 1.05 = 1.1025, about 10.25% above vanilla, plus 5 poison and 5 spirit.
                        shared.m_damages.m_blunt *= 1f + 0.05f * scale;
                        shared.m_damages.m_slash *= 1f + 0.05f * scale;
                        shared.m_damages.m_pierce *= 1f + 0.05f * scale;
                    });
                if (blight != null)
                    BiomeWeaponDrops[biome].Add(blight);
            }

            foreach (var a in armors)
            {
                // Bastion variant
                var bastion = CreateArmorVariant(biome, a, "Bastion", BlightedText.SuffixBastion, BlightedText.EffectArmorBastion, scale,
                    shared =>
                    {
                        // Combined with the base 5%, scale 1 gives armor of 1.05 × 1.1 = 1.155
                        // times vanilla. The 1.5× durability does not depend on scale.
                        shared.m_armor *= 1f + 0.1f * scale;
                        shared.m_maxDurability *= 1.5f;
                    });
                if (bastion != null)
                    BiomeArmorDrops[biome].Add(bastion);

                // Serpent variant
                var serpent = CreateArmorVariant(biome, a, "Serpent", BlightedText.SuffixSerpent, BlightedText.EffectArmorSerpent, scale,
                    shared =>
                    {
                        // Some items come with no modifier list, so one is created before
                        // appending to it.
                        if (shared.m_damageModifiers == null)
                            shared.m_damageModifiers = new List<HitData.DamageModPair>();
                        shared.m_damageModifiers.Add(new HitData.DamageModPair
                        {
                            m_type = HitData.DamageType.Poison,
                            m_modifier = HitData.DamageModifier.Resistant
                        });
                    });
                if (serpent != null)
                    BiomeArmorDrops[biome].Add(serpent);

                // Wraith variant
                var wraith = CreateArmorVariant(biome, a, "Wraith", BlightedText.SuffixWraith, BlightedText.EffectArmorWraith, scale,
                    shared =>
                    {
                        if (shared.m_damageModifiers == null)
                            shared.m_damageModifiers = new List<HitData.DamageModPair>();
                        shared.m_damageModifiers.Add(new HitData.DamageModPair
                        {
                            m_type = HitData.DamageType.Spirit,
                            m_modifier = HitData.DamageModifier.Resistant
                        });
                    });
                if (wraith != null)
                    BiomeArmorDrops[biome].Add(wraith);

                // Blight variant
                var blight = CreateArmorVariant(biome, a, "Blight", BlightedText.SuffixBlight, BlightedText.EffectArmorBlight, scale,
                    shared =>
                    {
                        // The armor multiplier stacks with the base one (1.05 × 1.05 at scale 1).
                        // Both resistances are appended even if the base item already lists one
                        // for that damage type.
                        shared.m_armor *= 1f + 0.05f * scale;
                        if (shared.m_damageModifiers == null)
                            shared.m_damageModifiers = new List<HitData.DamageModPair>();
                        shared.m_damageModifiers.Add(new HitData.DamageModPair
                        {
                            m_type = HitData.DamageType.Poison,
                            m_modifier = HitData.DamageModifier.Resistant
                        });
                        shared.m_damageModifiers.Add(new HitData.DamageModPair
                        {
                            m_type = HitData.DamageType.Spirit,
                            m_modifier = HitData.DamageModifier.Resistant
                        });
                    });
                if (blight != null)
                    BiomeArmorDrops[biome].Add(blight);
            }
        }

        /// <summary>
        /// Meadows uses the workbench. Mistlands, Ash Lands and Deep North use the black forge, and
        /// every other biome, including unlisted ones, uses the forge.
        /// </summary>
        private static string GetStationName(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return "piece_workbench";
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth:
                case Heightmap.Biome.Mistlands: return "blackforge";
                default: return "forge";
            }
        }

        // The trophies each biome's variants upgrade with.
        private static string[] GetBiomeTrophies(Heightmap.Biome biome)
        {
            switch (biome)
            {
                // Every case returns exactly two trophies, and the default repeats Meadows.
                // IsUntouchedTrophyOnlyRecipe compares against this same list, so any change here
                // changes what counts as an untouched recipe.
                case Heightmap.Biome.Meadows: return new[] { "TrophyBoar", "TrophyNeck" };
                case Heightmap.Biome.BlackForest: return new[] { "TrophyGreydwarfBrute", "TrophyGreydwarfShaman" };
                case Heightmap.Biome.Swamp: return new[] { "TrophyDraugr", "TrophyLeech" };
                case Heightmap.Biome.Mountain: return new[] { "TrophyWolf", "TrophyHatchling" };
                case Heightmap.Biome.Plains: return new[] { "TrophyGoblin", "TrophyDeathsquito" };
                case Heightmap.Biome.Mistlands: return new[] { "TrophySeeker", "TrophyTick" };
                case Heightmap.Biome.AshLands: return new[] { "TrophyCharredMelee", "TrophyCharredArcher" };
                case Heightmap.Biome.DeepNorth: return new[] { "TrophyElaking", "TrophyWrithan" };
                default: return new[] { "TrophyBoar", "TrophyNeck" };
            }
        }

        /// <summary>
        /// For each deferred blighted item, finds its recipe and the recipe of its vanilla base. It
        /// then appends the vanilla materials to the trophy requirements and finally runs
        /// validation. WackyDB-owned recipes are skipped when WackyDB is present.
        /// </summary>
        public static void ResolveVanillaRecipeMaterials()
        {
            if (_recipesResolved) return;

            if (ObjectDB.instance == null)
            {
                Jotunn.Logger.LogWarning("ResolveVanillaRecipeMaterials called but ObjectDB.instance is null!");
                return;
            }

            // Set before the loop, so items that fail to resolve inside it are logged but never
            // retried.
            _recipesResolved = true;
            int resolvedCount = 0;
            int failCount = 0;
            int wackyQueuedCount = 0;
            int syncedYamlCount = 0;

            // With WackyDB installed, recipes defined by its YAML files are left alone.
            bool wackyDbInstalled = BlightedHeartPlugin.IsWackyDBInstalled;
            if (wackyDbInstalled)
            {
                Jotunn.Logger.LogInfo($"WackyDB detected: {WackyDbCompat.RecipeYamlCount} recipe YAML(s) under '{WackyDbCompat.RecipesDir}'. " +
                    "Blighted recipes named there are left to the YAML.");
            }

            foreach (var kvp in _deferredRecipeLookups)
            {
                string blightedName = kvp.Key;
                string basePrefab = kvp.Value;

                // Items whose recipe was never registered in ObjectDB are skipped silently and are
                // not counted in any tally.
                var blightedRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == blightedName);
                if (blightedRecipe == null)
                    continue;

                if (wackyDbInstalled)
                {
                    // Checks both the conventional "Recipe_" name and the recipe's actual name, so
                    // a YAML under either one keeps this code from changing the recipe.
                    if (WackyDbCompat.HasRecipeYaml("Recipe_" + blightedName) || WackyDbCompat.HasRecipeYaml(blightedRecipe.name))
                    {
                        wackyQueuedCount++;
                        continue;
                    }

                    // A recipe that no longer holds just the biome's trophies was replaced by server-synced YAML.
                    if (_deferredRecipeBiomes.TryGetValue(blightedName, out var biomeForProof)
                        && !IsUntouchedTrophyOnlyRecipe(blightedRecipe, biomeForProof))
                    {
                        syncedYamlCount++;
                        continue;
                    }
                }

                // Takes the first recipe that produces the base prefab. When several recipes make
                // the same item, only that first one's materials are mirrored.
                var baseRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == basePrefab);
                if (baseRecipe == null || baseRecipe.m_resources == null)
                {
                    // The blighted recipe keeps its trophy-only requirements in this case, so it
                    // can still be upgraded with trophies alone.
                    Jotunn.Logger.LogWarning($"Could not find vanilla recipe for '{basePrefab}', upgrade for '{blightedName}' will only require trophies.");
                    failCount++;
                    continue;
                }

                // Mirror the vanilla recipe: keep the trophy entries and append each material. Upgrader materials are
                // gated by AllowRefinementForgeUpgrades.
                var newResources = blightedRecipe.m_resources != null
                    ? new List<Piece.Requirement>(blightedRecipe.m_resources)
                    : new List<Piece.Requirement>();

                // Read per item at resolve time, so a later config change has no effect on recipes
                // already resolved.
                bool includeUpgraderUpgrades = BlightedConfigManager.AllowRefinementForgeUpgrades.Value;

                foreach (var vanillaResource in baseRecipe.m_resources)
                {
                    if (vanillaResource.m_resItem == null)
                        continue;

                    // Upgrader materials are copied with all their fields when the option is on,
                    // and dropped entirely when it is off.
                    if (vanillaResource.m_upgraderResource)
                    {
                        if (includeUpgraderUpgrades)
                            newResources.Add(new Piece.Requirement
                            {
                                m_resItem = vanillaResource.m_resItem,
                                m_amount = vanillaResource.m_amount,
                                m_amountPerLevel = vanillaResource.m_amountPerLevel,
                                m_upgraderResource = true,
                                m_recover = vanillaResource.m_recover
                            });
                        continue;
                    }

                    // Other materials only count per upgrade level; the base amount is zeroed out.
                    if (vanillaResource.m_amountPerLevel > 0)
                        newResources.Add(new Piece.Requirement
                        {
                            m_resItem = vanillaResource.m_resItem,
                            m_amount = 0,
                            m_amountPerLevel = vanillaResource.m_amountPerLevel,
                            m_recover = true
                        });
                }

                // Example: a vanilla material with amount 6 and 3 per level is added as amount 0,
                // 3 per level, recoverable, while one with 0 per level is not added. The whole
                // array is replaced, and the resolve flag keeps this append from happening twice.
                blightedRecipe.m_resources = newResources.ToArray();
                resolvedCount++;
            }

            if (wackyDbInstalled)
            {
                Jotunn.Logger.LogInfo($"Resolved vanilla recipe materials for {resolvedCount} blighted items " +
                    $"({failCount} could not be resolved, {wackyQueuedCount} left to WackyDB YAML on disk, {syncedYamlCount} left to WackyDB server-synced YAML).");
            }
            else
            {
                Jotunn.Logger.LogInfo($"Resolved vanilla recipe materials for {resolvedCount} blighted items ({failCount} could not be resolved).");
            }

            // Runs at the end of every resolve pass that reached ObjectDB, including one in which
            // nothing was resolved.
            ValidateBlightedRecipes();
        }

        /// <summary>
        /// Removes any blighted recipe whose item has no item data, no shared data or no shared name, since such an
        /// entry breaks the rendering of the crafting list. A missing DLC string is filled with an empty one.
        /// Vanilla recipes are never touched.
        /// </summary>
        private static void ValidateBlightedRecipes()
        {
            if (ObjectDB.instance == null) return;

            int removed = 0;
            // Only recipes whose item prefab name starts with "Blighted" are examined. Null
            // recipes and recipes without an item are kept. As a side effect, the predicate
            // replaces a null DLC string on kept items.
            ObjectDB.instance.m_recipes.RemoveAll(r =>
            {
                if (r == null) return false;
                if (r.m_item == null) return false;
                if (!r.m_item.gameObject.name.StartsWith("Blighted")) return false;

                bool broken = false;
                // Any exception while reading the item data counts as broken, so the recipe is
                // removed rather than left to fail later.
                try
                {
                    var itemData = r.m_item.m_itemData;
                    if (itemData == null || itemData.m_shared == null)
                    {
                        broken = true;
                    }
                    else
                    {
                        if (itemData.m_shared.m_dlc == null)
                            itemData.m_shared.m_dlc = string.Empty;
                        if (itemData.m_shared.m_name == null)
                            broken = true;
                    }
                }
                catch
                {
                    broken = true;
                }

                if (broken)
                {
                    Jotunn.Logger.LogWarning($"Removing corrupted blighted recipe for '{r.m_item.gameObject.name}' to prevent crafting list crash.");
                    removed++;
                }
                return broken;
            });

            if (removed > 0)
            {
                Jotunn.Logger.LogWarning($"Removed {removed} corrupted blighted recipe(s) from ObjectDB.");
            }
        }

        /// <summary>
        /// True when the recipe is still exactly the trophy-only resource set: one entry per trophy for the biome,
        /// each with a base amount of 0 and 2 per level. Anything else makes this false.
        /// </summary>
        private static bool IsUntouchedTrophyOnlyRecipe(Recipe recipe, Heightmap.Biome biome)
        {
            // Example for Swamp: TrophyDraugr and TrophyLeech, each with amount 0 and 2 per level,
            // returns true. Once materials have been appended, the length no longer matches and it
            // returns false.
            var trophies = GetBiomeTrophies(biome);
            var resources = recipe.m_resources;

            if (resources == null || resources.Length != trophies.Length)
                return false;

            // Rejects duplicates, so two TrophyDraugr entries fail even though the count of two
            // matches.
            var seen = new HashSet<string>();
            foreach (var req in resources)
            {
                if (req == null || req.m_resItem == null)
                    return false;
                if (req.m_amount != 0 || req.m_amountPerLevel != 2)
                    return false;

                var prefab = req.m_resItem.gameObject.name;
                if (Array.IndexOf(trophies, prefab) < 0 || !seen.Add(prefab))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Clones the base prefab, applies the name, the base 5% physical bonus, the caller's
        /// modifier and the tint, then registers the item and a trophy-only recipe. Returns the new
        /// prefab name, or null with nothing registered when the base prefab is missing.
        /// </summary>
        private static string CreateWeaponVariant(Heightmap.Biome biome, string basePrefab, string suffixId, string suffixName, string effectDescription, float scale, Action<ItemDrop.ItemData.SharedData> modify)
        {
            // Uses the biome enum's name, e.g. Swamp, SwordIron and Serpent give
            // "BlightedSwamp_SwordIron_Serpent". This "Blighted" prefix is what the validation and
            // the Harmony patches match on.
            string blightedName = $"Blighted{biome}_{basePrefab}_{suffixId}";

            var vanillaPrefab = PrefabManager.Instance.GetPrefab(basePrefab);
            if (vanillaPrefab == null) return null;

            var customItem = new CustomItem(blightedName, basePrefab);
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            // Never leave the DLC string null.
            if (shared.m_dlc == null)
                shared.m_dlc = string.Empty;

            SetNameAndDescription(blightedName, shared, suffixName, effectDescription);

            // 5% stat increase base
            shared.m_damages.m_blunt *= (1f + 0.05f * scale);
            shared.m_damages.m_slash *= (1f + 0.05f * scale);
            shared.m_damages.m_pierce *= (1f + 0.05f * scale);

            // Runs after the base bonus, so multiplicative changes in the modifier compound with
            // it.
            if (modify != null) modify(shared);

            TintItemPrefab(customItem);

            ItemManager.Instance.AddItem(customItem);

            var trophies = GetBiomeTrophies(biome);
            var reqs = new List<RequirementConfig>();

            // Recorded here so the later resolve pass can add vanilla materials to this recipe; a
            // repeated name overwrites the earlier entry.
            _deferredRecipeLookups[blightedName] = basePrefab;
            _deferredRecipeBiomes[blightedName] = biome;

            foreach (var t in trophies)
            {
                // Base amount 0 with 2 per level must stay in step with
                // IsUntouchedTrophyOnlyRecipe. The zero base also makes the recipe count as free
                // at level 1, which is what the craft-tab filter hides.
                reqs.Add(new RequirementConfig { Item = t, Amount = 0, AmountPerLevel = 2 });
            }

            var recipe = new CustomRecipe(new RecipeConfig
            {
                Item = blightedName,
                Amount = 1,
                CraftingStation = GetStationName(biome),
                Enabled = true,
                Requirements = reqs.ToArray()
            });
            ItemManager.Instance.AddRecipe(recipe);

            return blightedName;
        }

        /// <summary>
        /// Same flow as CreateWeaponVariant, but the base bonus is 5% armor instead of physical
        /// damage.
        /// </summary>
        private static string CreateArmorVariant(Heightmap.Biome biome, string basePrefab, string suffixId, string suffixName, string effectDescription, float scale, Action<ItemDrop.ItemData.SharedData> modify)
        {
            string blightedName = $"Blighted{biome}_{basePrefab}_{suffixId}";

            var vanillaPrefab = PrefabManager.Instance.GetPrefab(basePrefab);
            if (vanillaPrefab == null) return null;

            var customItem = new CustomItem(blightedName, basePrefab);
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            // Never leave the DLC string null.
            if (shared.m_dlc == null)
                shared.m_dlc = string.Empty;

            SetNameAndDescription(blightedName, shared, suffixName, effectDescription);

            // 5% stat increase base
            shared.m_armor *= (1f + 0.05f * scale);

            // Runs after the base armor bonus, so multiplicative changes in the modifier compound
            // with it.
            if (modify != null) modify(shared);

            TintItemPrefab(customItem);

            ItemManager.Instance.AddItem(customItem);

            var trophies = GetBiomeTrophies(biome);
            var reqs = new List<RequirementConfig>();

            _deferredRecipeLookups[blightedName] = basePrefab;
            _deferredRecipeBiomes[blightedName] = biome;

            foreach (var t in trophies)
            {
                reqs.Add(new RequirementConfig { Item = t, Amount = 0, AmountPerLevel = 2 });
            }

            var recipe = new CustomRecipe(new RecipeConfig
            {
                Item = blightedName,
                Amount = 1,
                CraftingStation = GetStationName(biome),
                Enabled = true,
                Requirements = reqs.ToArray()
            });
            ItemManager.Instance.AddRecipe(recipe);

            return blightedName;
        }

        /// <summary>
        /// The legacy name is built from the original m_name, so it must be stored before m_name is
        /// overwritten. The new name becomes prefix + original name + suffix token, and the effect
        /// line is placed above the existing description.
        /// </summary>
        private static void SetNameAndDescription(string prefabName, ItemDrop.ItemData.SharedData shared, string suffixToken, string effectToken)
        {
            // Remember the old plain-text name before switching to localization tokens.
            _legacyNames[prefabName] = "Blighted " + shared.m_name + " " + BlightedText.Wire(suffixToken);
            shared.m_name = BlightedText.ItemPrefix + " " + shared.m_name + " " + suffixToken;
            // Effect line on top, in yellow.
            shared.m_description = "<color=yellow>" + effectToken + "</color>\n" + shared.m_description;
        }

        /// <summary>
        /// Returns null for a null prefab name or one that never went through
        /// SetNameAndDescription.
        /// </summary>
        public static string LegacyName(string prefabName)
        {
            return prefabName != null && _legacyNames.TryGetValue(prefabName, out var name) ? name : null;
        }

        /// <summary>
        /// Tints every renderer material under the prefab, including inactive children, and the
        /// armor overlay material when the item has one.
        /// </summary>
        private static void TintItemPrefab(CustomItem customItem)
        {
            // Dark green, fully opaque. It is used both as the lerp target for base colours and as
            // a per-channel multiplier for emission.
            var blightedTint = new Color(0.1f, 0.4f, 0.1f, 1f);
            var prefab = customItem.ItemPrefab;

            // Tint visual model meshes
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                // accessing renderer.materials instantiates new ones for the prefab instance
                var materials = renderer.materials;
                foreach (var mat in materials)
                {
                    TintMaterial(mat, blightedTint);
                }
            }

            // Tint the equipment overlay material
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            if (shared != null && shared.m_armorMaterial != null)
            {
                // Prevent altering vanilla materials by instantiating a copy
                shared.m_armorMaterial = new Material(shared.m_armorMaterial);
                // Only the copy is tinted and stored back on the shared data, leaving the original
                // material object unchanged.
                TintMaterial(shared.m_armorMaterial, blightedTint);
            }
        }

        /// <summary>
        /// Example: a white base colour lerped 0.8 toward the tint becomes (0.28, 0.52, 0.28, 1).
        /// Emission is multiplied per channel, so its red drops to 10% and its green to 40%.
        /// </summary>
        private static void TintMaterial(Material mat, Color blightedTint)
        {
            if (mat == null)
                return;

            if (mat.HasProperty("_Color"))
            {
                mat.color = Color.Lerp(mat.color, blightedTint, 0.8f);
            }
            // Emission is tinted only when the property exists and the keyword is enabled, so
            // materials that do not use emission keep their values.
            if (mat.HasProperty("_EmissionColor") && mat.IsKeywordEnabled("_EMISSION"))
            {
                mat.SetColor("_EmissionColor", mat.GetColor("_EmissionColor") * blightedTint);
            }
        }
    }
}
