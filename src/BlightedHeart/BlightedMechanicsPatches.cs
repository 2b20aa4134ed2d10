/*
 * Harmony patches that connect the blighted items to gameplay. They resolve deferred recipe
 * materials when the player spawns and let only player attacks damage characters carrying
 * BlightedWorldHeartAI. They also hide free-at-level-1 blighted recipes in the craft tab and
 * adjust known recipes and materials for items whose prefab name starts with "Blighted".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BlightedHeart
{
    [HarmonyPatch]
    public static class BlightedMechanicsPatches
    {
        /// <summary>
        /// Resolves the deferred blighted recipe materials once the player has spawned. The resolve runs only once,
        /// so this is a safe extra chance before the crafting panel can be opened.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        public static void PlayerOnSpawnedPostfix()
        {
            // ResolveVanillaRecipeMaterials does nothing after its first completed pass, so
            // calling it on every spawn costs only the flag check.
            BlightedItemsManager.ResolveVanillaRecipeMaterials();
        }

        // Make blighted mobs invulnerable to anything other than players
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        public static bool DamagePrefix(Character __instance, HitData hit)
        {
            // Returning false skips Character.Damage entirely. A null hit, or a character without
            // the component, falls through to vanilla.
            if (__instance.GetComponent<BlightedWorldHeartAI>() != null)
            {
                if (hit != null)
                {
                    var attacker = hit.GetAttacker();
                    // A hit with no attacker is blocked as well as one from a non-player.
                    if (attacker == null || !attacker.IsPlayer())
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// In the craft tab, hides blighted recipes that cost nothing at level 1, so the blighted items
        /// are only offered as upgrades. The no-cost cheat shows everything.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void HideBlightedCrafting(Player __instance, ref List<Recipe> available)
        {
            try
            {
                // Debug/noclip cheat: show everything, including the blighted items.
                if (__instance != null && __instance.NoCostCheat())
                {
                    return;
                }
                if (available != null && InventoryGui.instance != null && InventoryGui.instance.InCraftTab())
                {
                    // Runs at Priority.Last, after other postfixes, and only while the craft tab
                    // is open, so the same recipes still show for upgrades.
                    available.RemoveAll(r => r != null
                        && r.m_item != null
                        && r.m_item.gameObject.name.StartsWith("Blighted")
                        && IsRecipeFreeAtLevel1(r));
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"HideBlightedCrafting postfix failed (non-fatal): {ex.Message}");
            }
        }

        /// <summary>
        /// Null or empty resource lists count as free, and upgrader materials are ignored. After
        /// resolve, a blighted recipe has trophies at 0 plus materials at 0, so it counts as free
        /// and is hidden.
        /// </summary>
        private static bool IsRecipeFreeAtLevel1(Recipe r)
        {
            if (r.m_resources == null || r.m_resources.Length == 0)
                return true;
            foreach (var req in r.m_resources)
            {
                if (req == null) continue;
                if (req.m_upgraderResource) continue;
                if (req.m_amount > 0) return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddKnownRecipe))]
        [HarmonyPrefix]
        public static bool AddKnownRecipePrefix(Player __instance, Recipe recipe)
        {
            try
            {
                if (recipe == null || recipe.m_item == null)
                {
                    return true;
                }
                if (!recipe.m_item.gameObject.name.StartsWith("Blighted"))
                {
                    return true;
                }
                var itemData = recipe.m_item.m_itemData;
                var shared = itemData != null ? itemData.m_shared : null;
                if (shared == null || string.IsNullOrEmpty(shared.m_name))
                {
                    return true;
                }

                // Adds the item's shared name and returns false, skipping vanilla AddKnownRecipe.
                // Recipes with missing data fall back to vanilla instead.
                __instance.m_knownRecipes.Add(shared.m_name);
                return false;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"AddKnownRecipePrefix failed (non-fatal, using vanilla behaviour): {ex.Message}");
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem), new Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        public static void AddKnownItemPrefix(Player __instance, ItemDrop.ItemData item)
        {
            // Runs before vanilla AddKnownItem and returns at once for anything that is not a
            // blighted item.
            if (item == null || item.m_dropPrefab == null || !item.m_dropPrefab.name.StartsWith("Blighted"))
            {
                return;
            }

            var prefabName = item.m_dropPrefab.name;
            // Characters saved before localization know the item under its old plain-text name; carry that
            // over to the localized name.
            var legacyName = BlightedItemsManager.LegacyName(prefabName);
            // Migrates a character that knew the item under its old plain-text name to the new
            // localized name.
            if (legacyName != null && item.m_shared != null && __instance.m_knownMaterial.Contains(legacyName))
            {
                __instance.m_knownMaterial.Add(item.m_shared.m_name);
            }

            if (ObjectDB.instance == null)
                return;

            var recipe = ObjectDB.instance.m_recipes
                .FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == prefabName);

            if (recipe != null && recipe.m_resources != null)
            {
                foreach (var req in recipe.m_resources)
                {
                    if (req == null)
                        continue;
                    if (req.m_resItem == null)
                        continue;
                    if (req.m_resItem.m_itemData == null)
                        continue;
                    var resShared = req.m_resItem.m_itemData.m_shared;
                    if (resShared == null)
                        continue;
                    // Marks every requirement of the item's recipe as a known material, so the
                    // upgrade costs are known once the item is known.
                    __instance.m_knownMaterial.Add(resShared.m_name);
                }
            }
        }
    }
}
