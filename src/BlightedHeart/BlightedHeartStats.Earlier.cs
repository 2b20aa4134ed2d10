/*
 * Holds lifetime summon and defeat counters per biome, persisted as stats.json under the config
 * folder. Records, RecordSummon and RecordDefeat each load the file lazily through EnsureLoaded on
 * first use. Each Record call mutates one entry and rewrites the whole file through Save. The file
 * keys entries by biome enum name and stores dates as round-trip UTC strings. A missing or
 * unreadable file yields an empty set of counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Jotunn;
using Newtonsoft.Json;

namespace BlightedHeart
{
    /// <summary>
    /// Per-biome lifetime counters for the Heart. stats.json is read once on
    /// first use and rewritten in full on every recorded summon or defeat.
    /// </summary>
    public static class BlightedHeartStats
    {
        /// <summary>
        /// In-memory counters. Records hands these objects out directly, so callers can see later
        /// increments.
        /// </summary>
        public class BiomeRecord
        {
            public int TimesSummoned;
            public int TimesDefeated;
            public DateTime? LastDefeatedUtc;
        }

        /// <summary>
        /// On-disk shape; the snake_case field names become the JSON keys.
        /// </summary>
        private class RawRecord
        {
            public int times_summoned;
            public int times_defeated;
            public string last_defeated;
        }

        /// <summary>
        /// Null until the first EnsureLoaded. GetOrAdd and Save assume it has been loaded.
        /// </summary>
        private static Dictionary<Heightmap.Biome, BiomeRecord> _records;

        private static string StatsPath
            => Path.Combine(Paths.ConfigPath, "BlightedHeart", "stats.json");

        /// <summary>
        /// Returns the live dictionary itself behind a read-only interface, not a copy.
        /// </summary>
        public static IReadOnlyDictionary<Heightmap.Biome, BiomeRecord> Records
        {
            get
            {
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
            var record = GetOrAdd(biome);
            record.TimesDefeated++;
            // Overwritten on each defeat, so only the latest time survives.
            record.LastDefeatedUtc = DateTime.UtcNow;
            Save();
        }

        private static BiomeRecord GetOrAdd(Heightmap.Biome biome)
        {
            if (!_records.TryGetValue(biome, out var record))
            {
                record = new BiomeRecord();
                _records[biome] = record;
            }
            return record;
        }

        private static void EnsureLoaded()
        {
            if (_records != null)
            {
                return;
            }
            // Assigned before reading, so a missing or failing file still leaves a usable empty
            // dictionary and loading is never retried.
            _records = new Dictionary<Heightmap.Biome, BiomeRecord>();
            try
            {
                if (!File.Exists(StatsPath))
                {
                    return;
                }
                var raw = JsonConvert.DeserializeObject<Dictionary<string, RawRecord>>(File.ReadAllText(StatsPath));
                if (raw == null)
                {
                    return;
                }
                foreach (var kv in raw)
                {
                    // Names that do not parse as a biome are skipped. Save writes only what was
                    // loaded, so they disappear on the next save.
                    if (!Enum.TryParse(kv.Key, out Heightmap.Biome biome))
                    {
                        continue;
                    }
                    // AssumeUniversal with AdjustToUniversal keeps parsed times in UTC. A null
                    // entry or a bad date throws, and the catch then discards every record.
                    _records[biome] = new BiomeRecord
                    {
                        TimesSummoned = kv.Value.times_summoned,
                        TimesDefeated = kv.Value.times_defeated,
                        LastDefeatedUtc = string.IsNullOrEmpty(kv.Value.last_defeated)
                            ? (DateTime?)null
                            : DateTime.Parse(
                                kv.Value.last_defeated,
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                    };
                }
            }
            catch (Exception e)
            {
                // Unreadable stats.json: fall back to a clean slate rather than
                // crash the plugin.
                Jotunn.Logger.LogWarning($"BlightedHeart: could not read stats.json (non-fatal, starting fresh). Reason: {e.Message}");
                // Drops entries loaded before the failure, so a partly read file counts as empty.
                _records = new Dictionary<Heightmap.Biome, BiomeRecord>();
            }
        }

        // Write-temp-then-replace, exactly like AlteTecExport.Save.
        private static void Save()
        {
            // On failure the counts stay in memory and reach disk with the next successful save.
            try
            {
                var raw = new Dictionary<string, RawRecord>();
                foreach (var kv in _records)
                {
                    raw[kv.Key.ToString()] = new RawRecord
                    {
                        times_summoned = kv.Value.TimesSummoned,
                        times_defeated = kv.Value.TimesDefeated,
                        last_defeated = kv.Value.LastDefeatedUtc.HasValue
                            ? kv.Value.LastDefeatedUtc.Value.ToString("o", CultureInfo.InvariantCulture)
                            : null,
                    };
                }
                Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "BlightedHeart"));
                var tmp = StatsPath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(raw, Formatting.Indented));
                if (File.Exists(StatsPath))
                {
                    File.Replace(tmp, StatsPath, null);
                }
                else
                {
                    File.Move(tmp, StatsPath);
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"BlightedHeart: could not save stats.json (non-fatal, previous file stands). Reason: {e.Message}");
            }
        }
    }
}
