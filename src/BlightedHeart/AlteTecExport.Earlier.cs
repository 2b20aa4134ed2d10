/*
 * Keeps a JSON snapshot of live Heart state per biome on disk, refreshed on a timer while a server
 * runs. The ZNet.Start postfix calls OnZNetStart, which resets all state and then, on a server
 * with the export enabled, starts a coroutine and hooks ZDO destruction. Each Write scans the live
 * Heart objects and records a summon for each biome newly holding one. It merges them with the
 * stored counters in BlightedHeartStats, and replaces the file. Destroyed Heart ZDOs are counted
 * as defeats through the same stats class. The Shutdown postfix calls Reset, which stops the
 * coroutine and unhooks the handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Newtonsoft.Json;
using UnityEngine;

namespace BlightedHeart
{
    /// <summary>
    /// Keeps a JSON file up to date with every Heart's current state, per
    /// biome, so the AlteTec Discord bot can read it.
    ///
    ///   config/BlightedHeart/altetec_blightedheart.json
    ///   { "generated_at": ..., "source": ...,
    ///     "biomes": { "<Biome>": { "active", "current_hp_percent",
    ///                 "subboss_1_active", "subboss_2_active",
    ///                 "times_summoned", "times_defeated", "last_defeated" } } }
    /// Server-only.
    /// </summary>
    public static class AlteTecExport
    {
        /// <summary>
        /// Handle of the running export coroutine, or null when none runs; Reset stops it through
        /// this handle.
        /// </summary>
        private static Coroutine _routine;
        /// <summary>
        /// Computed once; each destroyed ZDO's prefab hash is compared against it.
        /// </summary>
        private static readonly int BlightedHeartPrefabHash =
            StringExtensionMethods.GetStableHashCode("BlightedWorldHeart");
        /// <summary>
        /// Biomes that held a live Heart at the previous Write. A biome found now but missing here
        /// counts as a new summon. Reset empties it, so the first Write after a start counts every
        /// Heart already present as summoned.
        /// </summary>
        private static HashSet<Heightmap.Biome> _previouslyActive = new HashSet<Heightmap.Biome>();
        // True only once the ZDOMan.m_onZDODestroyed subscription is in, so
        // Reset only unsubscribes what was actually subscribed.
        private static bool _subscribedToZDODestroyed;

        private static string ExportDir => Path.Combine(Paths.ConfigPath, "BlightedHeart");
        private static string ExportPath => Path.Combine(ExportDir, "altetec_blightedheart.json");

        /// <summary>
        /// Reset runs first, so a repeated start never leaves a second coroutine or a second
        /// destruction handler behind.
        /// </summary>
        public static void OnZNetStart()
        {
            try
            {
                Reset();

                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                if (!BlightedConfigManager.EnableAlteTecExport.Value)
                {
                    return;
                }

                _routine = BlightedHeartPlugin.Instance.StartCoroutine(ExportRoutine());
                // Without a ZDOMan the export still runs, but no defeats are recorded for this
                // session.
                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
                    _subscribedToZDODestroyed = true;
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"BlightedHeart: could not start the AlteTec export (non-fatal). Reason: {e}");
            }
        }

        /// <summary>
        /// Also runs from the Shutdown postfix; a second call finds nothing to stop and leaves the
        /// same empty state.
        /// </summary>
        public static void Reset()
        {
            if (_routine != null && BlightedHeartPlugin.Instance != null)
            {
                BlightedHeartPlugin.Instance.StopCoroutine(_routine);
            }
            _routine = null;
            _previouslyActive = new HashSet<Heightmap.Biome>();
            if (_subscribedToZDODestroyed && ZDOMan.instance != null)
            {
                ZDOMan.instance.m_onZDODestroyed -= OnZDODestroyed;
            }
            _subscribedToZDODestroyed = false;
        }

        private static void OnZDODestroyed(ZDO zdo)
        {
            // Listener on every ZDO destruction, filtered by prefab hash
            // before any real work happens.
            try
            {
                if (zdo == null || zdo.GetPrefab() != BlightedHeartPrefabHash)
                {
                    return;
                }
                // Any removal of a Heart ZDO counts as a defeat, whatever removed it; the biome is
                // read from its last position.
                BlightedHeartStats.RecordDefeat(BiomeAt(zdo.GetPosition()));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"BlightedHeart: could not record a Heart defeat (non-fatal). Reason: {e.Message}");
            }
        }

        /// <summary>
        /// The Heightmap's biome at the position, falling back to the world
        /// generator's answer where the Heightmap reports none.
        /// </summary>
        private static Heightmap.Biome BiomeAt(Vector3 position)
        {
            var biome = Heightmap.FindBiome(position);
            // None from the Heightmap, for example where no heightmap covers the point, falls back
            // to the world generator.
            if (biome == Heightmap.Biome.None && WorldGenerator.instance != null)
            {
                biome = WorldGenerator.instance.GetBiome(position);
            }
            return biome;
        }

        private static IEnumerator ExportRoutine()
        {
            // The first file is written five seconds after start, then once per interval.
            yield return new WaitForSeconds(5f);
            while (true)
            {
                Write();
                // The interval is read again on each pass and clamped: a setting of 10 waits 15
                // seconds, 60 waits 60.
                yield return new WaitForSeconds(
                    Mathf.Max(15f, BlightedConfigManager.AlteTecExportIntervalSeconds.Value));
            }
        }

        private static void Write()
        {
            try
            {
                var heartsByBiome = new Dictionary<Heightmap.Biome, BlightedWorldHeartAI>();
                // FindObjectsOfType sees only active instantiated objects, so a Heart with no
                // loaded object reads as inactive.
                foreach (var ai in UnityEngine.Object.FindObjectsOfType<BlightedWorldHeartAI>())
                {
                    if (ai == null) continue;
                    var biome = BiomeAt(ai.transform.position);
                    // With two Hearts in one biome the later one found overwrites the earlier, so
                    // only one is reported.
                    heartsByBiome[biome] = ai;
                }

                // Example: previous {Swamp}, now {Swamp, Plains} records one summon for Plains. A
                // Heart that vanishes from a scan and returns is counted again.
                var current = new HashSet<Heightmap.Biome>(heartsByBiome.Keys);
                foreach (var biome in current)
                {
                    if (!_previouslyActive.Contains(biome))
                    {
                        BlightedHeartStats.RecordSummon(biome);
                    }
                }
                _previouslyActive = current;

                var biomes = new Dictionary<string, object>();
                // The union keeps biomes with stored counters but no live Heart in the file, shown
                // with active false.
                var allBiomes = new HashSet<Heightmap.Biome>(current);
                foreach (var key in BlightedHeartStats.Records.Keys)
                {
                    allBiomes.Add(key);
                }

                foreach (var biome in allBiomes)
                {
                    var active = heartsByBiome.TryGetValue(biome, out var ai);
                    BlightedHeartStats.Records.TryGetValue(biome, out var record);
                    // HP example: health 450 of max 600 gives 75.0. A max of zero yields null
                    // rather than dividing. Biomes without a record report 0 and null.
                    biomes[biome.ToString()] = new Dictionary<string, object>
                    {
                        ["active"] = active,
                        ["current_hp_percent"] = (active && ai.m_maxHealth > 0f)
                            ? (object)Math.Round(ai.m_health / ai.m_maxHealth * 100.0, 1)
                            : null,
                        ["subboss_1_active"] = active && ai.SubBoss1Active,
                        ["subboss_2_active"] = active && ai.SubBoss2Active,
                        ["times_summoned"] = record?.TimesSummoned ?? 0,
                        ["times_defeated"] = record?.TimesDefeated ?? 0,
                        ["last_defeated"] = record?.LastDefeatedUtc?.ToString("o", CultureInfo.InvariantCulture),
                    };
                }

                // Timestamps use the round-trip "o" format with invariant culture, in UTC.
                var doc = new Dictionary<string, object>
                {
                    ["generated_at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    ["source"] = "BlightedWorldHeart 1.1.2",
                    ["biomes"] = biomes,
                };

                // Exceptions from Save land in the catch below, leaving the last written file in
                // place.
                Save(JsonConvert.SerializeObject(doc, Formatting.Indented));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"BlightedHeart: the AlteTec export could not be built (non-fatal, the previous file stands). Reason: {e}");
            }
        }

        /// <summary>
        /// Write-temp-then-replace: a crash mid-write never leaves a
        /// truncated JSON behind.
        /// </summary>
        private static void Save(string json)
        {
            Directory.CreateDirectory(ExportDir);
            var tmp = ExportPath + ".tmp";
            // The temp file sits beside the target, so File.Replace works within one volume.
            File.WriteAllText(tmp, json);
            if (File.Exists(ExportPath))
            {
                // The null backup argument means no copy of the old file is kept.
                File.Replace(tmp, ExportPath, null);
            }
            else
            {
                // File.Replace needs an existing destination, so the first write moves the temp
                // file into place instead.
                File.Move(tmp, ExportPath);
            }
        }
    }

    [HarmonyPatch]
    public static class AlteTecExportPatches
    {
        /// <summary>
        /// Runs after ZNet.Start has finished, so ZNet.instance and its server flag are set by
        /// then.
        /// </summary>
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
