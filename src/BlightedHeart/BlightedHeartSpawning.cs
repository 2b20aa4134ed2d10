using System.Collections;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace BlightedHeart
{
    [HarmonyPatch(typeof(OfferingBowl))]
    public static class BlightedHeartSpawning
    {
        [HarmonyPatch(nameof(OfferingBowl.Interact))]
        [HarmonyPrefix]
        public static bool InteractPrefix(OfferingBowl __instance, Humanoid user, bool hold, bool alt)
        {
            if (hold) return true; // Let vanilla handle hold interactions
            return true; // Let UseItem handle the actual summoning
        }

        [HarmonyPatch(nameof(OfferingBowl.UseItem))]
        [HarmonyPrefix]
        public static bool UseItemPrefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only bowls with a boss prefab in a configured biome are handled here. Everything
            // else goes to vanilla.
            if (__instance.m_bossPrefab == null) return true; // Original game logic
            Heightmap.Biome biome = Heightmap.FindBiome(__instance.transform.position);

            // Custom logic for our offering bowls
            if (!BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var config)) return true;

            string expectedItem = config.AltarSummonItem.Value;
            int requiredAmount = config.AltarSummonAmount.Value;

            // Matched by prefab name. Any other item falls through to vanilla.
            if (item.m_dropPrefab.name == expectedItem)
            {
                // A short stack shows the required amount, marks the use as handled and skips
                // vanilla.
                if (item.m_stack < requiredAmount)
                {
                    user.Message(MessageHud.MessageType.Center, BlightedText.L(BlightedText.MsgNeedOffering, requiredAmount.ToString(), BlightedText.L(item.m_shared.m_name)));
                    __result = true;
                    return false; // Skip original/vanilla UseItem
                }

                // Consume item
                user.GetInventory().RemoveItem(item, requiredAmount);

                // Announce
                user.Message(MessageHud.MessageType.Center, BlightedText.MsgAwakens);

                // Spawn boss
                SpawnBlightedHeart(__instance, user);

                __result = true;
                return false; // Skip original/vanilla UseItem
            }

            return true;
        }

        private static void SpawnBlightedHeart(OfferingBowl bowl, Humanoid user)
        {
            // The coroutine runs on the bowl, so destroying the bowl during the delay stops the
            // spawn.
            bowl.StartCoroutine(SpawnBlightedHeartCoroutine(bowl, user));
        }

        private static IEnumerator SpawnBlightedHeartCoroutine(OfferingBowl bowl, Humanoid user)
        {
            // 1. Get the actual boss prefab we'll spawn
            GameObject heartPrefab = PrefabManager.Instance.GetPrefab("BlightedWorldHeart");
            if (heartPrefab == null)
            {
                Jotunn.Logger.LogError("Failed to get BlightedWorldHeart prefab for spawning.");
                yield break;
            }

            // 2. Calculate a safe spawn position near the bowl
            Vector3 spawnPos;
            // Only the first spawn point is ever used.
            bool hasSpawnPoint = bowl.m_spawnPoints != null && bowl.m_spawnPoints.Count > 0 && bowl.m_spawnPoints[0] != null;
            
            if (hasSpawnPoint)
            {
                // Use configured spawn point
                spawnPos = bowl.m_spawnPoints[0].transform.position;
            }
            else
            {
                // Fallback to spawn area offset
                Vector3 localSpawn = bowl.transform.localToWorldMatrix * bowl.m_spawnAreaOffset;
                // The Vector3 becomes a Vector4 with w 0, so the matrix rotates and scales the
                // offset without translating it. The bowl position is added here.
                spawnPos = bowl.transform.position + localSpawn + Vector3.up * 1f; // Start slightly up
            }

            // Swamp specific adjustments
            if (Heightmap.FindBiome(spawnPos) == Heightmap.Biome.Swamp)
            {
                // Without a spawn point, move the spawn away from the bowl towards the player
                if (user != null && !hasSpawnPoint)
                {
                    Vector3 toPlayer = (user.transform.position - bowl.transform.position);
                    // Only the horizontal direction is used. If the player stands straight above
                    // the bowl, normalized gives zero and the spawn does not move.
                    toPlayer.y = 0;
                    spawnPos = spawnPos + toPlayer.normalized * 12f; // 12m away from bowl towards player
                }
            }

            // Solid height check
            float solidHeight;
            // When enabled, snaps to solid ground plus the bowl's offset. Otherwise the raised
            // position stands.
            if (bowl.m_enableSolidHeightCheck && ZoneSystem.instance.GetSolidHeight(spawnPos, out solidHeight, bowl.m_getSolidHeightMargin))
            {
                spawnPos.y = solidHeight + bowl.m_spawnYOffset;
            }

            // 3. Visual Start Effect at the spawn position
            if (bowl.m_spawnBossStartEffects != null)
            {
                bowl.m_spawnBossStartEffects.Create(spawnPos, Quaternion.identity);
            }

            // 4. Wait for the bowl's delay, or 8 seconds if it has none
            float delay = bowl.m_spawnBossDelay > 0 ? bowl.m_spawnBossDelay : 8f;
            // The start effect plays at once and the boss appears after the delay, e.g. 8 seconds
            // for a bowl with no delay set.
            yield return new WaitForSeconds(delay);

            // 5. Instantiate the boss from our stored prefab
            GameObject heartObj = Object.Instantiate(heartPrefab, spawnPos, Quaternion.identity);
            
            // 6. Initialize AI and Biome Scaling
            Heightmap.Biome biome = Heightmap.FindBiome(spawnPos);
            // The biome is read again at the final position, which after the swamp shift can
            // differ from the bowl's biome.
            BlightedWorldHeartAI ai = heartObj.GetComponent<BlightedWorldHeartAI>();
            if (ai != null)
            {
                ai.Initialize(biome);
            }
        }
    }
}
