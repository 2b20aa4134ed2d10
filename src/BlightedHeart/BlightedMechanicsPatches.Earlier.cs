using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using Jotunn.Managers;

namespace BlightedHeart
{
    // ============================================================
    // HARMONY PATCHES: BLIGHTED MECHANICS (DAMAGE & CRAFTING)
    // ============================================================

    [HarmonyPatch]
    public static class BlightedMechanicsPatches
    {
        // 0. Resolve deferred vanilla recipe materials once a player has spawned
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void PlayerOnSpawnedPostfix()
        {
            // Runs on every spawn. The resolver's own flag makes every call after the first do
            // nothing.
            BlightedItemsManager.ResolveVanillaRecipeMaterials();
        }

        // 1. Damage immunity for the Blighted World Heart against non-player sources
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        public static bool DamagePrefix(Character __instance, HitData hit)
        {
            // Only player-sourced damage should hit the Heart
            if (__instance.GetComponent<BlightedWorldHeartAI>() != null && hit != null)
            {
                // Damage with no attacker, such as falls or environmental damage, is blocked as
                // well.
                if (hit.GetAttacker() == null || !hit.GetAttacker().IsPlayer())
                {
                    return false; // Block damage
                }
            }

            return true; // Continue with normal damage
        }

        // 2. Crafting Menu Clutter Fix (hide free Blighted recipes from the craft tab)
        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void HideBlightedCrafting(Player __instance, ref List<Recipe> available)
        {
            try
            {
                // If WackyDB is installed, do not hide any recipes - defer complete crafting control
                // to WackyDB so it can dynamically map and control Blighted costs / crafting stations.
                if (BlightedHeartPlugin.IsWackyDBInstalled)
                {
                    return;
                }

                // Check if player has NoCost / NoCraftingCost cheat enabled
                if (__instance != null && __instance.NoCostCheat())
                {
                    return; // Show all Blighted items normally if they are in No Cost mode
                }

                // Only filters while the craft tab is open, so the upgrade tab still lists
                // blighted recipes.
                if (available != null && InventoryGui.instance != null && InventoryGui.instance.InCraftTab())
                {
                    // Hides only blighted recipes with no level-1 cost. Dropped items can
                    // therefore be upgraded but not crafted from nothing.
                    available.RemoveAll(r => r != null && r.m_item != null && r.m_item.gameObject.name.StartsWith("Blighted") && IsRecipeFreeAtLevel1(r));
                }
            }
            catch (System.Exception ex)
            {
                // Safely catch any NullReferenceException or internal Jotunn / Unity NRE to prevent crash
                Jotunn.Logger.LogWarning($"HideBlightedCrafting postfix failed (non-fatal): {ex.Message}");
            }
        }

        private static bool IsRecipeFreeAtLevel1(Recipe r)
        {
            // A recipe with no requirements counts as free.
            if (r.m_resources == null || r.m_resources.Length == 0)
            {
                return true;
            }
            foreach (var req in r.m_resources)
            {
                // Only m_amount is checked, so per-level costs do not make a recipe count as
                // non-free.
                if (req != null && req.m_amount > 0)
                {
                    return false;
                }
            }
            return true;
        }

        // 3. Automatic Material Discovery (Learn Actual Upgrade Materials)
        [HarmonyPatch(typeof(Player), "AddKnownItem", new System.Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        public static void AddKnownItemPrefix(Player __instance, ItemDrop.ItemData item)
        {
            // Non-blighted items return early, so vanilla discovery is untouched.
            if (item == null || item.m_dropPrefab == null || !item.m_dropPrefab.name.StartsWith("Blighted"))
            {
                return;
            }

            string prefabName = item.m_dropPrefab.name;
            
            // Find the actual recipe assigned to this Blighted item inside ObjectDB
            if (ObjectDB.instance == null) return;

            Recipe blightedRecipe = ObjectDB.instance.m_recipes.Find(r => 
                r != null && r.m_item != null && r.m_item.gameObject.name == prefabName);

            if (blightedRecipe == null || blightedRecipe.m_resources == null) return;

            // Add the shared item names of the recipe's materials to the player's known materials
            foreach (var req in blightedRecipe.m_resources)
            {
                if (req.m_resItem != null)
                {
                    // Marks each upgrade material as known, so the recipe's materials show up once
                    // the item is first picked up.
                    __instance.m_knownMaterial.Add(req.m_resItem.m_itemData.m_shared.m_name);
                }
            }
        }
    }
}
