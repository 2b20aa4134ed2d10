/*
 * Keeps lifetime counts of Heart summons and defeats per biome, plus the last defeat time, in
 * stats.json under the BepInEx config folder. The file is loaded lazily on the first access to
 * Records or to a Record method. Every change is written back at once through a temp-file swap. In
 * the file, biomes are keyed by enum name through RawRecord, and entries whose key does not parse
 * are dropped on load. Read and write failures are logged and never thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace BlightedHeart
{
    public static class BlightedHeartStats
    {
        public class BiomeRecord
        {
            public int TimesSummoned;
            public int TimesDefeated;
            public DateTime? LastDefeatedUtc;
        }

        /// <summary>
        /// Null until EnsureLoaded runs; after that it is never null again.
        /// </summary>
        private static Dictionary<Heightmap.Biome, BiomeRecord> _records;

        private static string StatsPath => Path.Combine(BepInEx.Paths.ConfigPath, "BlightedHeart", "stats.json");

        public static IReadOnlyDictionary<Heightmap.Biome, BiomeRecord> Records
        {
            get
            {
                // Returns the live dictionary, so callers see later changes.
                EnsureLoaded();
                return _records;
            }
        }

        public static void RecordSummon(Heightmap.Biome biome)
        {
            EnsureLoaded();
            GetOrAdd(biome).TimesSummoned++;
            Save();
        }

        public static void RecordDefeat(Heightmap.Biome biome)
        {
            EnsureLoaded();
            BiomeRecord r = GetOrAdd(biome);
            r.TimesDefeated++;
            // Stored in UTC to match the "o" format written by Save and the universal parsing in
            // EnsureLoaded.
            r.LastDefeatedUtc = DateTime.UtcNow;
            Save();
        }

        private static BiomeRecord GetOrAdd(Heightmap.Biome biome)
        {
            if (!_records.TryGetValue(biome, out BiomeRecord r))
            {
                r = new BiomeRecord();
                _records[biome] = r;
            }

            return r;
        }

        // ---- persistence (stats.json, not a .cfg: this is state, not configuration) ----

        private static void EnsureLoaded()
        {
            if (_records != null) return;
            // Assigned before the read, so even a failed load leaves an empty dictionary and the
            // read is never retried.
            _records = new Dictionary<Heightmap.Biome, BiomeRecord>();
            try
            {
                if (!File.Exists(StatsPath)) return;
                Dictionary<string, RawRecord> raw = JsonConvert.DeserializeObject<Dictionary<string, RawRecord>>(File.ReadAllText(StatsPath));
                if (raw == null) return;
                foreach (KeyValuePair<string, RawRecord> kv in raw)
                {
                    // Enum.TryParse is case-sensitive here and also accepts numeric strings.
                    if (Enum.TryParse(kv.Key, out Heightmap.Biome b))
                        _records[b] = new BiomeRecord
                        {
                            TimesSummoned = kv.Value.times_summoned,
                            TimesDefeated = kv.Value.times_defeated,
                            LastDefeatedUtc = string.IsNullOrEmpty(kv.Value.last_defeated)
                                ? (DateTime?)null
                                : DateTime.Parse(kv.Value.last_defeated, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                        };
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("BlightedHeart: could not read stats.json (non-fatal, starting fresh). Reason: " + ex.Message);
                // Discards any entries added before the failure, so a bad file yields an empty
                // record set.
                _records = new Dictionary<Heightmap.Biome, BiomeRecord>();
            }
        }

        private static void Save()
        {
            try
            {
                Dictionary<string, RawRecord> raw = new Dictionary<string, RawRecord>();
                // The whole dictionary is rewritten on each save.
                foreach (KeyValuePair<Heightmap.Biome, BiomeRecord> kv in _records)
                    raw[kv.Key.ToString()] = new RawRecord
                    {
                        times_summoned = kv.Value.TimesSummoned,
                        times_defeated = kv.Value.TimesDefeated,
                        last_defeated = kv.Value.LastDefeatedUtc?.ToString("o", CultureInfo.InvariantCulture)
                    };

                Directory.CreateDirectory(Path.Combine(BepInEx.Paths.ConfigPath, "BlightedHeart"));
                string tmp = StatsPath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(raw, Formatting.Indented));
                // File.Replace needs an existing target, which is why the first save uses Move
                // instead.
                if (File.Exists(StatsPath))
                    File.Replace(tmp, StatsPath, null);
                else
                    File.Move(tmp, StatsPath);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("BlightedHeart: could not save stats.json (non-fatal, previous file stands). Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// The field names become the JSON keys, which EnsureLoaded reads back.
        /// </summary>
        private class RawRecord
        {
            public int times_summoned;
            public int times_defeated;
            public string last_defeated;
        }
    }
}
