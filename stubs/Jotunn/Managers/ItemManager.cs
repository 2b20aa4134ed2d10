// Stand-in for Jotunn's ItemManager: adds custom items to the game's ObjectDB and ZNetScene, and resolves
// custom recipes (prefab names) into game Recipes in ObjectDB; both go into each new world's ObjectDB again.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();

        private ItemManager() { }

        /// <summary>Adds the item prefab to ObjectDB's items and to ZNetScene. False (logged) when it cannot.</summary>
        public bool AddItem(CustomItem customItem)
        {
            GameObject prefab = customItem.ItemPrefab;
            if (prefab == null)
            {
                Logger.LogWarning("AddItem: the custom item has no prefab.");
                return false;
            }
            ObjectDB db = ObjectDB.instance;
            if (db.GetItemPrefab(prefab.name) != null)
            {
                Logger.LogWarning($"AddItem: an item named {prefab.name} is already in ObjectDB.");
                return false;
            }
            db.m_items.Add(prefab);
            PrefabManager.RegisterToZNetScene(prefab);
            _items.Add(customItem);
            return true;
        }

        /// <summary>
        /// Resolves the recipe's names (item, station, materials) into a game Recipe and adds it to
        /// ObjectDB's recipes. A name that does not resolve is logged and the recipe is not added.
        /// </summary>
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            RecipeConfig config = customRecipe.RecipeConfig;
            string recipeName = config.Name ?? "Recipe_" + config.Item;

            ItemDrop item = ComponentOf<ItemDrop>(config.Item);
            if (item == null)
            {
                Logger.LogWarning($"AddRecipe: {recipeName} not added, item '{config.Item}' not found.");
                return false;
            }

            CraftingStation station = null;
            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                station = ComponentOf<CraftingStation>(config.CraftingStation);
                if (station == null)
                {
                    Logger.LogWarning($"AddRecipe: {recipeName} not added, crafting station '{config.CraftingStation}' not found.");
                    return false;
                }
            }

            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig req in config.Requirements)
            {
                ItemDrop material = ComponentOf<ItemDrop>(req.Item);
                if (material == null)
                {
                    Logger.LogWarning($"AddRecipe: {recipeName} not added, requirement '{req.Item}' not found.");
                    return false;
                }
                resources.Add(new Piece.Requirement
                {
                    m_resItem = material,
                    m_amount = req.Amount,
                    m_amountPerLevel = req.AmountPerLevel,
                    m_recover = req.Recover,
                });
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = item;
            recipe.m_amount = config.Amount;
            recipe.m_enabled = config.Enabled;
            recipe.m_craftingStation = station;
            recipe.m_resources = resources.ToArray();

            ObjectDB.instance.m_recipes.Add(recipe);
            customRecipe.Recipe = recipe;
            _recipes.Add(customRecipe);
            return true;
        }

        /// <summary>Puts the items and recipes added so far into the current ObjectDB and ZNetScene where missing (a new world).</summary>
        internal void RegisterAgain()
        {
            ObjectDB db = ObjectDB.instance;
            foreach (CustomItem item in _items)
            {
                if (db.GetItemPrefab(item.ItemPrefab.name) == null) db.m_items.Add(item.ItemPrefab);
                PrefabManager.RegisterToZNetScene(item.ItemPrefab);
            }
            foreach (CustomRecipe recipe in _recipes)
                if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
        }

        private static T ComponentOf<T>(string prefabName) where T : Component
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            return prefab != null ? prefab.GetComponent<T>() : null;
        }
    }
}
