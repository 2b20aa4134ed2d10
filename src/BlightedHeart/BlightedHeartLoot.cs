/*
 * Stops creatures spawned for the Heart from dropping their normal loot, and gives sub-bosses a
 * configurable chance to drop one piece of biome weapon or armor gear on death. Both patches use
 * IsSummon or the sub-boss biome tag stored in the creature's ZDO to decide which creatures are
 * affected.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BlightedHeart
{
    public static partial class BlightedHeartLoot
    {
        private static bool IsSummon(Character c)
        {
            if (c == null || c.m_nview == null) return false;
            ZDO zdo = c.m_nview.GetZDO();
            if (zdo == null) return false;
            // A creature counts as a summon if it carries the summoned flag or a nonzero sub-boss
            // biome tag.
            return zdo.GetInt(BlightedWorldHeartAI.ZDO_Summoned, 0) == 1
                || zdo.GetInt(BlightedSubBosses.ZdoBiome, 0) != 0;
        }

        internal static string PickGear(Heightmap.Biome biome)
        {
            // Weapons and armor share one pool, so each name is equally likely; with 3 weapons and
            // 2 armor pieces, armor comes up 2 times in 5.
            List<string> pool = new List<string>();
            if (BlightedItemsManager.BiomeWeaponDrops.TryGetValue(biome, out List<string> w)) pool.AddRange(w);
            if (BlightedItemsManager.BiomeArmorDrops.TryGetValue(biome, out List<string> ar)) pool.AddRange(ar);
            return pool.Count == 0 ? null : pool[Random.Range(0, pool.Count)];
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        public static class NoVanillaDrops
        {
            public static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                // Returning false skips the game's own drop list generation and hands back an
                // empty list instead.
                if (!IsSummon(__instance.GetComponent<Character>())) return true;
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        public static class SubBossGearRoll
        {
            public static void Prefix(Character __instance)
            {
                // Only the ZDO owner rolls, so a death seen by several clients yields at most one
                // drop.
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo == null) return;
                int b = zdo.GetInt(BlightedSubBosses.ZdoBiome, 0);
                if (b == 0) return;

                // The chance falls back to 0.25 when the config entry is null. Random.value lies
                // in [0,1], so 0.25 drops roughly one time in four, and any value of 1 or more
                // always drops.
                float chance = BlightedConfigManager.SubBossGearDropChance?.Value ?? 0.25f;
                if (chance <= 0f || Random.value >= chance) return;

                string prefabName = PickGear((Heightmap.Biome)b);
                if (prefabName == null) return;
                // The name is looked up in ZNetScene first, then in ObjectDB's item prefabs.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                if (prefab == null && ObjectDB.instance != null)
                    prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab == null) return;

                // The item spawns within 0.5 m of the creature's center.
                Vector3 pos = __instance.GetCenterPoint() + Random.insideUnitSphere * 0.5f;
                Object.Instantiate(prefab, pos, Quaternion.identity);
                Jotunn.Logger.LogInfo($"[BlightedHeart] Sub-Boss {__instance.m_name} dropped {prefabName}.");
            }
        }
    }
}
