/*
 * Takes over offering bowl summons in biomes configured for the Blighted World Heart.
 * UseItemPrefix checks the offered item against the biome's configured summon item and amount,
 * consumes it, and starts a coroutine on the bowl. The coroutine picks a grounded spawn point,
 * plays the bowl's start effects, waits the bowl's delay and instantiates the Heart with its
 * biome. Bowls without a boss prefab, unconfigured biomes and any other item fall through to
 * vanilla behavior.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Utils;

namespace BlightedHeart
{
    // ============================================================
    // HARMONY PATCHES: OFFERING BOWL SPAWNER
    // ============================================================

    [HarmonyPatch(typeof(OfferingBowl))]
    public static class BlightedHeartSpawning
    {
        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        public static bool InteractPrefix(OfferingBowl __instance, Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return true; // Run vanilla
            }

            return true;
        }

        [HarmonyPatch("UseItem")]
        [HarmonyPrefix]
        public static bool UseItemPrefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only bowls that already summon a boss are taken over.
            if (__instance.m_bossPrefab == null)
            {
                return true; // Run vanilla
            }

            // The biome at the bowl selects which config's summon item and amount apply.
            Heightmap.Biome biome = Heightmap.FindBiome(__instance.transform.position);
            if (!BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var config))
            {
                return true; // Run vanilla
            }

            // Summon item check (configurable item and amount)
            string summonItem = config.AltarSummonItem.Value;
            int summonAmount = config.AltarSummonAmount.Value;
            if (item.m_dropPrefab.name == summonItem)
            {
                // The whole amount must sit in the single stack being offered. With 5 required,
                // one stack of 3 plus another of 2 is still refused.
                if (item.m_stack < summonAmount)
                {
                    user.Message(MessageHud.MessageType.Center, $"Need {summonAmount} {item.m_shared.m_name}");
                    // Setting the result and returning false marks the use as handled, so vanilla
                    // neither runs nor consumes the item.
                    __result = true;
                    return false;
                }

                // The items are paid immediately, while the Heart only appears after the
                // coroutine's delay.
                user.GetInventory().RemoveItem(item, summonAmount);
                user.Message(MessageHud.MessageType.Center, "The Blighted World Heart awakens!");

                // Start delayed spawn
                SpawnBlightedHeart(__instance, user);
                __result = true;
                return false; // Skip vanilla
            }

            return true; // Run vanilla
        }

        private static void SpawnBlightedHeart(OfferingBowl bowl, Humanoid user)
        {
            // The coroutine is hosted by the bowl, so Unity stops it if the bowl's object is
            // destroyed or disabled before it finishes.
            bowl.StartCoroutine(SpawnBlightedHeartCoroutine(bowl, user));
        }

        private static IEnumerator SpawnBlightedHeartCoroutine(OfferingBowl bowl, Humanoid user)
        {
            GameObject heartPrefab = PrefabManager.Instance.GetPrefab("BlightedWorldHeart");
            if (heartPrefab == null)
            {
                Jotunn.Logger.LogError("Failed to get BlightedWorldHeart prefab for spawning.");
                yield break;
            }

            // The starting point is 1 m above the bowl.
            Vector3 spawnPos = bowl.transform.position + Vector3.up * 1f;

            // If located in the Swamp biome, shift the spawn point 12m toward the player
            if (Heightmap.FindBiome(spawnPos) == Heightmap.Biome.Swamp && user != null)
            {
                // Y is zeroed so the 12 m shift stays horizontal. If the player stands directly
                // above the bowl, the direction normalizes to zero and no shift happens.
                Vector3 dir = user.transform.position - bowl.transform.position;
                dir.y = 0f;
                spawnPos += dir.normalized * 12f;
            }

            // Height correction
            if (ZoneSystem.instance.GetSolidHeight(spawnPos, out float height, 1000))
            {
                // When no solid ground is found, the point keeps its previous height.
                spawnPos.y = height;
            }

            // Play visual effects
            if (bowl.m_spawnBossStartEffects != null)
            {
                // Effects play at the final point before the wait, marking where the Heart will
                // appear.
                bowl.m_spawnBossStartEffects.Create(spawnPos, Quaternion.identity, null, 1f);
            }

            // Bowl's spawn delay (default 8s)
            yield return new WaitForSeconds(bowl.m_spawnBossDelay > 0 ? bowl.m_spawnBossDelay : 8f);

            GameObject instance = Object.Instantiate(heartPrefab, spawnPos, Quaternion.identity);
            
            // The biome is read again at the final spawn point. After the Swamp shift this can
            // differ from the bowl's biome used for the summon check, and it is this value the AI
            // is initialized with.
            Heightmap.Biome biome = Heightmap.FindBiome(spawnPos);
            var ai = instance.GetComponent<BlightedWorldHeartAI>();
            if (ai != null)
            {
                ai.Initialize(biome);
            }
        }
    }
}
