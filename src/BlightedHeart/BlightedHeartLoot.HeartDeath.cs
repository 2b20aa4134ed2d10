/*
 * Drops a random selection of biome-specific Blighted gear when the Blighted World Heart dies. A
 * Harmony prefix on Character.OnDeath recognises the Heart by its AI component. DropLoot then
 * builds a pool from BlightedItemsManager's per-biome weapon and armor lists and sets the drop
 * count from that biome's loot scale config.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using Jotunn.Managers;

namespace BlightedHeart
{
    // ============================================================
    // HARMONY PATCHES: BOSS LOOT DROP HANDLING
    // ============================================================
    
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static partial class BlightedHeartLoot
    {
        public static void Prefix(Character __instance)
        {
            BlightedWorldHeartAI ai = __instance.GetComponent<BlightedWorldHeartAI>();
            // Characters without the Heart's AI component pass through untouched. Peers that don't
            // own the Heart skip the drop, so a single death is handled by the owning peer only.
            if (ai != null && __instance.IsOwner())
            {
                Jotunn.Logger.LogInfo($"Blighted World Heart defeated! Dropping loot...");
                // The drop center sits 2 m above the Heart. The biome comes from the AI, not from
                // where the Heart died.
                DropLoot(ai.CurrentBiome, __instance.transform.position + Vector3.up * 2f);
            }
        }

        private static void DropLoot(Heightmap.Biome biome, Vector3 dropPosition)
        {
            // A biome with no config entry drops nothing.
            if (!BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var config))
            {
                return;
            }

            float scale = config.LootScaleFactor.Value;

            // Collect items available for this biome
            var available = new List<string>();
            if (BlightedItemsManager.BiomeWeaponDrops.TryGetValue(biome, out var weapons))
            {
                available.AddRange(weapons);
            }
            if (BlightedItemsManager.BiomeArmorDrops.TryGetValue(biome, out var armors))
            {
                available.AddRange(armors);
            }

            // If neither list exists, or every variant was skipped at setup, nothing drops.
            if (available.Count == 0) return;

            // Scale 1 gives 2 drops, and 1.3 gives ceil(2.6) = 3. A scale of 0 or below gives
            // none.
            int dropsCount = Mathf.CeilToInt(2f * scale);

            for (int i = 0; i < dropsCount; i++)
            {
                // Picks uniformly from weapons and armor together, with replacement, so the same
                // item can drop twice. The int overload's upper bound is exclusive.
                string itemName = available[Random.Range(0, available.Count)];
                // Falls back to ObjectDB when ZNetScene has no prefab by that name. A name found
                // in neither place is skipped, so that roll drops nothing.
                GameObject prefab = ZNetScene.instance.GetPrefab(itemName);
                if (prefab == null)
                {
                    prefab = ObjectDB.instance.GetItemPrefab(itemName);
                }

                if (prefab != null)
                {
                    // Drop at random offset position
                    Vector3 spawnPos = dropPosition + Random.insideUnitSphere * 2f;
                    // The offset lies inside a 2 m sphere around the drop center. Together with
                    // the 2 m lift, an item can start anywhere from the Heart's own height up to 4
                    // m above it.
                    Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                }
            }
        }
    }
}
