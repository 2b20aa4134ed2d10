/*
 * Runs a periodic, server-only export of per-biome Heart state to a JSON file under the BepInEx
 * config folder, and feeds summon and defeat counts into BlightedHeartStats. A postfix on
 * ZNet.Start calls OnZNetStart, which clears earlier state, starts the export coroutine on the
 * plugin instance and subscribes to ZDO destruction. A postfix on ZNet.Shutdown calls Reset to
 * undo both. Summons are inferred by comparing which biomes hold a live Heart between successive
 * writes, while defeats come from destroyed ZDOs of the Heart prefab. Each write lands in a
 * temporary file that then replaces the export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace BlightedHeart
{
    public static class AlteTecExport
    {
        /// <summary>
        /// Handle of the running export coroutine; it is kept so Reset can stop it.
        /// </summary>
        private static Coroutine _routine;
        /// <summary>
        /// Biomes that held a Heart at the previous Write; a biome present now but absent here
        /// counts as one new summon.
        /// </summary>
        private static HashSet<Heightmap.Biome> _previouslyActive = new HashSet<Heightmap.Biome>();
        /// <summary>
        /// Set only when the handler was attached, so Reset never detaches a handler it did not
        /// add.
        /// </summary>
        private static bool _subscribedToZDODestroyed;
        /// <summary>
        /// Compared against ZDO.GetPrefab, which holds a prefab's stable hash.
        /// </summary>
        private static readonly int BlightedHeartPrefabHash = "BlightedWorldHeart".GetStableHashCode();

        private static string ExportDir => Path.Combine(BepInEx.Paths.ConfigPath, "BlightedHeart");
        private static string ExportPath => Path.Combine(ExportDir, "altetec_blightedheart.json");

        public static void OnZNetStart()
        {
            try
            {
                // Reset runs first so that starting ZNet again never leaves two coroutines or a
                // doubled destroy handler.
                Reset();
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (!BlightedConfigManager.EnableAlteTecExport.Value) return;
                // The coroutine is hosted on the plugin's MonoBehaviour because a static class
                // cannot run coroutines itself.
                _routine = BlightedHeartPlugin.Instance.StartCoroutine(ExportRoutine());
                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
                    _subscribedToZDODestroyed = true;
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"BlightedHeart: could not start the AlteTec export (non-fatal). Reason: {ex}");
            }
        }

        public static void Reset()
        {
            if (_routine != null && BlightedHeartPlugin.Instance != null)
                BlightedHeartPlugin.Instance.StopCoroutine(_routine);
            _routine = null;
            // A fresh empty set makes the next Write count every Heart it finds as newly summoned.
            _previouslyActive = new HashSet<Heightmap.Biome>();
            if (_subscribedToZDODestroyed && ZDOMan.instance != null)
                ZDOMan.instance.m_onZDODestroyed -= OnZDODestroyed;
            _subscribedToZDODestroyed = false;
        }

        private static void OnZDODestroyed(ZDO zdo)
        {
            try
            {
                // Every destroyed ZDO passes through here, so anything that is not the Heart
                // prefab is ignored.
                if (zdo == null || zdo.GetPrefab() != BlightedHeartPrefabHash) return;
                // The biome is taken from the ZDO's stored position, because the Heart's
                // GameObject may already be gone.
                BlightedHeartStats.RecordDefeat(BiomeAt(zdo.GetPosition()));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("BlightedHeart: could not record a Heart defeat (non-fatal). Reason: " + ex.Message);
            }
        }

        private static Heightmap.Biome BiomeAt(Vector3 position)
        {
            // When FindBiome gives None, the world generator's biome for the same position is used
            // instead.
            Heightmap.Biome b = Heightmap.FindBiome(position);
            if (b == Heightmap.Biome.None && WorldGenerator.instance != null)
                b = WorldGenerator.instance.GetBiome(position);
            return b;
        }

        private static IEnumerator ExportRoutine()
        {
            // The first write comes 5 s after start.
            yield return new WaitForSeconds(5f);
            while (true)
            {
                Write();
                // The interval is read on every pass, so config changes apply from the next cycle;
                // it is floored at 15 s, so a setting of 5 waits 15 s.
                yield return new WaitForSeconds(Mathf.Max(15f, BlightedConfigManager.AlteTecExportIntervalSeconds.Value));
            }
        }

        private static void Write()
        {
            try
            {
                Dictionary<Heightmap.Biome, BlightedWorldHeartAI> active = new Dictionary<Heightmap.Biome, BlightedWorldHeartAI>();
                // Only loaded Heart objects are seen; if two share a biome, the later one in
                // enumeration order replaces the earlier one.
                foreach (BlightedWorldHeartAI ai in UnityEngine.Object.FindObjectsOfType<BlightedWorldHeartAI>())
                {
                    if (ai == null) continue;
                    Heightmap.Biome b = BiomeAt(ai.transform.position);
                    active[b] = ai;
                }

                HashSet<Heightmap.Biome> currentlyActive = new HashSet<Heightmap.Biome>(active.Keys);
                foreach (Heightmap.Biome b in currentlyActive)
                    if (!_previouslyActive.Contains(b))
                        BlightedHeartStats.RecordSummon(b);
                _previouslyActive = currentlyActive;

                Dictionary<string, object> biomes = new Dictionary<string, object>();
                // Biomes that have recorded history but no live Heart are still exported, with
                // active false.
                HashSet<Heightmap.Biome> all = new HashSet<Heightmap.Biome>(currentlyActive);
                foreach (Heightmap.Biome b in BlightedHeartStats.Records.Keys)
                    all.Add(b);

                foreach (Heightmap.Biome b in all)
                {
                    // ai stays null when no Heart is active here, and every use below is guarded
                    // by isActive.
                    bool isActive = active.TryGetValue(b, out BlightedWorldHeartAI ai);
                    BlightedHeartStats.BiomeRecord rec;
                    BlightedHeartStats.Records.TryGetValue(b, out rec);

                    // For example, health 4500 of 6000 gives current_hp_percent 75.0; the value is
                    // null when no Heart is active or max health is zero. last_defeated is a
                    // round-trip ("o") UTC string or null.
                    biomes[b.ToString()] = new Dictionary<string, object>
                    {
                        ["active"] = isActive,
                        ["current_hp_percent"] = isActive && ai.m_maxHealth > 0f
                            ? Math.Round(ai.m_health / ai.m_maxHealth * 100.0, 1)
                            : (object)null,
                        ["subboss_1_active"] = isActive && ai.SubBoss1Active,
                        ["subboss_2_active"] = isActive && ai.SubBoss2Active,
                        ["times_summoned"] = rec != null ? rec.TimesSummoned : 0,
                        ["times_defeated"] = rec != null ? rec.TimesDefeated : 0,
                        ["last_defeated"] = rec?.LastDefeatedUtc?.ToString("o", CultureInfo.InvariantCulture)
                    };
                }

                Dictionary<string, object> root = new Dictionary<string, object>
                {
                    ["generated_at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    ["source"] = "BlightedWorldHeart 1.2.3",
                    ["biomes"] = biomes
                };

                Save(JsonConvert.SerializeObject(root, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Catching here keeps the coroutine loop alive after a failed pass.
                Jotunn.Logger.LogError($"BlightedHeart: the AlteTec export could not be built (non-fatal, the previous file stands). Reason: {ex}");
            }
        }

        private static void Save(string json)
        {
            Directory.CreateDirectory(ExportDir);
            // Readers see either the old file or the complete new one. File.Replace needs an
            // existing destination, which is why the first write uses Move instead.
            string tmp = ExportPath + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(ExportPath))
                File.Replace(tmp, ExportPath, null);
            else
                File.Move(tmp, ExportPath);
        }
    }

    [HarmonyPatch]
    public static class AlteTecExportPatches
    {
        [HarmonyPatch(typeof(ZNet), "Start")]
        [HarmonyPostfix]
        public static void ZNet_Start_Postfix()
        {
            AlteTecExport.OnZNetStart();
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPostfix]
        public static void ZNet_Shutdown_Postfix()
        {
            AlteTecExport.Reset();
        }
    }
}
