/*
 * Gives the mod's text tokens an English fallback, registers built-in and user translations with
 * Jotunn, and turns known English HUD messages back into tokens. It also builds Sub-Boss prefabs
 * from vanilla creatures and tints and rebalances their instances by biome. BlightedText.English
 * is the master key list: Merge accepts only its keys, and the template is written from it.
 * BlightedSubBosses.Setup fills the Registered set, and PickFor draws only from that set, so
 * picking returns null until Setup has run. The ZdoBiome stamp on an instance's ZDO drives both
 * the damage factor in Attack.GetLevelDamageFactor and the one-time colour tint in
 * BlightedSubBossLook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace BlightedHeart
{
    /// <summary>
    /// Localization tokens used by the mod, with an English fallback when the game's
    /// localization is not available.
    /// </summary>
    public static class BlightedText
    {
        // Item description prefix.
        public const string ItemPrefix = "$bwh_item_blighted";

        // Legendary variant suffixes (tokens → localized per language).
        public const string SuffixSerpent = "$bwh_suffix_serpent";
        public const string SuffixWraith = "$bwh_suffix_wraith";
        public const string SuffixBlight = "$bwh_suffix_blight";
        public const string SuffixBastion = "$bwh_suffix_bastion";

        // Effect lines (tokens → localized per language).
        public const string EffectWeaponSerpent = "$bwh_effect_weapon_serpent";
        public const string EffectWeaponWraith = "$bwh_effect_weapon_wraith";
        public const string EffectWeaponBlight = "$bwh_effect_weapon_blight";
        public const string EffectArmorBastion = "$bwh_effect_armor_bastion";
        public const string EffectArmorSerpent = "$bwh_effect_armor_serpent";
        public const string EffectArmorWraith = "$bwh_effect_armor_wraith";
        public const string EffectArmorBlight = "$bwh_effect_armor_blight";

        // Boss name + HUD
        public const string HeartName = "$bwh_heart_name";
        public const string HudBlighted = "$bwh_hud_blighted"; // "Blighted $1"
        public const string HudUnknown = "$bwh_hud_unknown";
        public const string MsgNeedOffering = "$bwh_msg_need_offering"; // "Need $1 $2"
        public const string MsgAwakens = "$bwh_msg_awakens";
        public const string MsgPurified = "$bwh_msg_purified";
        public const string MsgWave = "$bwh_msg_wave";

        /// <summary>
        /// English fallback for any token not present in the current language. Keys without '$'.
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "bwh_item_blighted", "Blighted" },
            { "bwh_suffix_serpent", "of the Serpent" },
            { "bwh_suffix_wraith", "of the Wraith" },
            { "bwh_suffix_blight", "of the Blight" },
            { "bwh_suffix_bastion", "of the Bastion" },
            { "bwh_effect_weapon_serpent", "Attacks deal additional poison damage." },
            { "bwh_effect_weapon_wraith", "Attacks deal additional spirit damage." },
            { "bwh_effect_weapon_blight", "Attacks deal increased physical, poison, and spirit damage." },
            { "bwh_effect_armor_bastion", "Increased armor rating and durability." },
            { "bwh_effect_armor_serpent", "Grants resistance to Poison." },
            { "bwh_effect_armor_wraith", "Grants resistance to Spirit damage." },
            { "bwh_effect_armor_blight", "Increased armor and resistance to Poison and Spirit." },
            { "bwh_subboss_hivebrute", "Hive Brute" }, { "bwh_subboss_rootstalker", "Rootstalker" }, { "bwh_subboss_gorgemaw", "Gorgemaw" }, { "bwh_subboss_eyeblightseer", "Eyeblight Seer" }, { "bwh_subboss_barkboundhusk", "Barkbound Husk" }, { "bwh_subboss_broodhusk", "Broodhusk" },
            { "bwh_heart_name", "Blighted World Heart" },
            { "bwh_hud_blighted", "Blighted $1" },
            { "bwh_hud_unknown", "Unknown" },
            { "bwh_msg_need_offering", "Need $1 $2" },
            { "bwh_msg_awakens", "The Blighted World Heart awakens!" },
            { "bwh_msg_purified", "The Blighted World Heart has been purified!" },
            { "bwh_msg_wave", "The Blighted World Heart cries out for the fallen..." },
        };

        /// <summary>
        /// English sentence → token, for messages sent as plain English text.
        /// BlightedWireMessagePatch converts them back to tokens on ShowMessage so every
        /// player gets their own language.
        /// </summary>
        public static readonly Dictionary<string, string> WireToToken = new Dictionary<string, string>
        {
            { English["bwh_msg_purified"], MsgPurified },
            { English["bwh_msg_wave"], MsgWave },
        };

        /// <summary>The wire text for a token ($bwh_msg_wave → English value).</summary>
        public static string Wire(string token) => English[token.TrimStart('$')];

        /// <summary>
        /// The game's Localize with an English fallback.
        /// </summary>
        public static string L(string text, params string[] words)
        {
            // The game's Localize is used only when its instance exists. If the call throws, the
            // error is logged at debug level and control falls through to the English path below,
            // as it does when there is no instance.
            try
            {
                if (Localization.m_instance != null)
                    return Localization.instance.Localize(text, words);
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"[BlightedHeart] Localize('{text}') failed, using English: {ex.Message}");
            }
            // Keys are stored without '$'. A text that is not a known key is kept as it is, so
            // plain text still gets $n substitution. Example: L("$bwh_msg_need_offering", "3",
            // "Coins") without the game gives "Need 3 Coins".
            string key = text.TrimStart('$');
            return InsertWords(English.TryGetValue(key, out var fallback) ? fallback : text,
                words);
        }

        /// <summary>Valheim substitutes $1, $2, ... left to right.</summary>
        private static string InsertWords(string text, string[] words)
        {
            // A null words array leaves the text unchanged. Each Replace swaps every occurrence of
            // that placeholder, so a template that repeats "$1" gets the word in each place.
            if (words == null) return text;
            for (int i = 0; i < words.Length; i++)
                text = text.Replace("$" + (i + 1), words[i]);
            return text;
        }
    }

    /// <summary>
    /// Registers the English tokens plus built-in and user-supplied translations with Jotunn,
    /// and writes an English template for translators.
    /// </summary>
    public static class BlightedLocalization
    {
        /// <summary>
        /// Embedded resource names must have this prefix and end in ".json", and the part between
        /// them is the language. For example, "BlightedHeart.Translations.German.json" yields
        /// "German".
        /// </summary>
        public const string ResourcePrefix = "BlightedHeart.Translations.";
        public const string TemplateFile = "TEMPLATE-English.json";

        /// <summary>
        /// Maps a language name to the number of tokens passed to AddTranslation. The dictionary is
        /// static, so repeated Setup calls overwrite counts per language rather than clearing them.
        /// </summary>
        public static readonly Dictionary<string, int> Loaded = new Dictionary<string, int>();

        /// <summary>
        /// Each subfolder here is named after a language and holds that language's .json files. The
        /// template file sits at this top level, and LoadOverrides only scans subfolders, so the
        /// template is never loaded as a translation.
        /// </summary>
        public static string OverrideDir => Path.Combine(Paths.ConfigPath, "BlightedHeart", "Translations");

        public static void Setup()
        {
            // English is seeded from a copy, so later merges add keys to this copy and never
            // change BlightedText.English.
            var merged = new Dictionary<string, Dictionary<string, string>>();
            merged["English"] = new Dictionary<string, string>(BlightedText.English);

            try
            {
                LoadEmbedded(merged);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[BlightedHeart] Built-in translations not loaded (English stays): {ex.Message}");
            }

            // Overrides are merged after the built-ins, so a user file's value replaces the
            // built-in value for the same key and language.
            try
            {
                LoadOverrides(merged);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[BlightedHeart] Translation overrides not loaded: {ex.Message}");
            }

            // Each language is added in its own try, so a failing language is skipped and left out
            // of Loaded while the others are still registered.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            foreach (var lang in merged)
            {
                try
                {
                    localization.AddTranslation(lang.Key, lang.Value);
                    Loaded[lang.Key] = lang.Value.Count;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[BlightedHeart] Language '{lang.Key}' skipped: {ex.Message}");
                }
            }

            var counts = new List<string>();
            foreach (var entry in Loaded)
                counts.Add($"{entry.Key} {entry.Value}");
            // Example output: "Localization: 2 languages (English 26, German 26) of 26 tokens".
            Logger.LogInfo($"[BlightedHeart] Localization: {Loaded.Count} languages ({string.Join(", ", counts)}) of {BlightedText.English.Count} tokens.");

            // The template is written after registration; if writing fails, only a debug line is
            // logged.
            WriteTemplate();
        }

        private static void LoadEmbedded(Dictionary<string, Dictionary<string, string>> merged)
        {
            var assembly = typeof(BlightedLocalization).Assembly;
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                    || !resource.EndsWith(".json", StringComparison.Ordinal))
                    continue;

                // Strips the prefix and the five-character ".json" suffix to leave the language
                // name.
                string lang = resource.Substring(ResourcePrefix.Length,
                    resource.Length - ResourcePrefix.Length - ".json".Length);
                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // The source label appears only in Merge's warnings, to tell built-in
                        // files apart from override file paths.
                        Merge(merged, lang, reader.ReadToEnd(), "built-in " + lang);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[BlightedHeart] Built-in {lang} translation skipped: {ex.Message}");
                }
            }
        }

        private static void LoadOverrides(Dictionary<string, Dictionary<string, string>> merged)
        {
            string dir = OverrideDir;
            // A missing override folder simply means there are no overrides; no folder is created
            // here.
            if (!Directory.Exists(dir)) return;

            foreach (string langDir in Directory.GetDirectories(dir))
            {
                // The folder name is the language name. Several files in one folder merge into the
                // same language, and for a key set in two files the file read later wins.
                string lang = Path.GetFileName(langDir);
                foreach (string file in Directory.GetFiles(langDir, "*.json"))
                {
                    try
                    {
                        Merge(merged, lang, File.ReadAllText(file, Encoding.UTF8), file);
                        Logger.LogInfo($"[BlightedHeart] Translation override loaded: {lang}/{Path.GetFileName(file)}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"[BlightedHeart] Translation override {file} skipped: {ex.Message}");
                    }
                }
            }
        }

        private static void Merge(Dictionary<string, Dictionary<string, string>> merged, string lang, string json, string source)
        {
            // Rejects folder or resource names that do not start with an uppercase letter, such as
            // "german", before any JSON is parsed.
            if (string.IsNullOrEmpty(lang) || !char.IsUpper(lang[0]))
            {
                Logger.LogWarning($"[BlightedHeart] {source}: '{lang}' is not a Valheim language name (e.g. German, Portuguese_Brazilian); skipped.");
                return;
            }

            // Parsing comes before the language entry is created, so invalid JSON throws to the
            // caller's catch without leaving an empty language behind.
            JObject root = JObject.Parse(json);
            if (!merged.TryGetValue(lang, out var tokens))
                merged[lang] = tokens = new Dictionary<string, string>();

            int unknown = 0;
            foreach (JProperty property in root.Properties())
            {
                // Keys may be written with or without '$'. Non-string and empty values are skipped
                // silently and are not counted as unknown. Keys missing from English are counted
                // and dropped, so a translation can never add new tokens.
                string key = property.Name.TrimStart('$');
                if (property.Value.Type != JTokenType.String) continue;
                string value = (string)property.Value;
                if (value.Length == 0) continue;
                if (!BlightedText.English.ContainsKey(key))
                    unknown++;
                else
                    tokens[key] = value;
            }

            if (unknown > 0)
                Logger.LogWarning($"[BlightedHeart] {source}: {unknown} unknown key(s) ignored.");
        }

        private static void WriteTemplate()
        {
            try
            {
                // The JSON is built by hand. Backslashes are escaped before quotes, so the
                // backslashes added for quotes are not doubled. ++written puts a comma after every
                // entry except the last.
                var sb = new StringBuilder("{\n");
                int written = 0;
                foreach (var entry in BlightedText.English)
                {
                    sb.Append("  \"").Append(entry.Key).Append("\": \"")
                      .Append(entry.Value.Replace("\\", "\\\\").Replace("\"", "\\\""))
                      .Append(++written < BlightedText.English.Count ? "\",\n" : "\"\n");
                }
                sb.Append("}\n");

                string path = Path.Combine(OverrideDir, TemplateFile);
                // The file is rewritten only when its content differs from the generated text, so
                // a matching file is not touched on each launch. Any other content, including
                // local edits, is replaced.
                if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == sb.ToString())
                    return;

                Directory.CreateDirectory(OverrideDir);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"[BlightedHeart] Translation template not written (non-fatal): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Converts known English message sentences back to their tokens before the HUD shows
    /// them. Unknown sentences pass through.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    public static class BlightedWireMessagePatch
    {
        /// <summary>
        /// Runs before ShowMessage and replaces the text only on an exact, case-sensitive match.
        /// The null check is needed because a Dictionary lookup throws on a null key.
        /// </summary>
        public static void Prefix(ref string text)
        {
            if (text != null && BlightedText.WireToToken.TryGetValue(text, out string token))
                text = token;
        }
    }

    /// <summary>
    /// Sub-Boss damage dial: the configured multiplier, scaled down so a weapon's base hit
    /// never exceeds the biome's cap.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    public static class BlightedSubBossBalance
    {
        /// <summary>
        /// Biomes with no entry here, such as AshLands and DeepNorth, get no cap, so only the
        /// configured multiplier applies to them.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, float> BiomeHitCap =
            new Dictionary<Heightmap.Biome, float>
            {
                { Heightmap.Biome.Meadows,         20f },
                { Heightmap.Biome.BlackForest,     70f },
                { Heightmap.Biome.Swamp,           80f },
                { Heightmap.Biome.Mountain,       110f },
                { Heightmap.Biome.Plains,         130f },
                { Heightmap.Biome.Mistlands,      230f },
            };

        /// <summary>
        /// For stamped characters, the vanilla level factor is overwritten, not multiplied.
        /// Characters without a view, a ZDO or a stamp keep the vanilla result.
        /// </summary>
        public static void Postfix(Attack __instance, ref float __result)
        {
            Character character = __instance.m_character;
            if (character == null || character.m_nview == null) return;
            ZDO zdo = character.m_nview.GetZDO();
            if (zdo == null) return;
            // 0 is both the default and the "unstamped" value, so a biome whose enum value is 0
            // could not be told apart from no stamp.
            int stamp = zdo.GetInt(BlightedSubBosses.ZdoBiome, 0);
            if (stamp == 0) return; // spawned by hand / older world — full damage
            __result = Factor((Heightmap.Biome)stamp, BaseHit(__instance.m_weapon));
        }

        /// <summary>The dial for one biome and one base hit.</summary>
        internal static float Factor(Heightmap.Biome biome, float baseHit)
        {
            // If the config entry does not exist yet, the multiplier is 1. Example: multiplier
            // 1.5, Mountain cap 110 and base hit 165 give 1.5 × 110/165 = 1.0. A base hit of 90
            // stays below the cap and keeps 1.5, and a base hit of 0 skips the scaling.
            float f = BlightedConfigManager.SubBossDamageMultiplier != null
                ? BlightedConfigManager.SubBossDamageMultiplier.Value : 1f;
            if (baseHit > 0f && BiomeHitCap.TryGetValue(biome, out float cap) && baseHit > cap)
                f *= cap / baseHit;
            return f;
        }

        /// <summary>Sum of the weapon's base damage types.</summary>
        internal static float BaseHit(ItemDrop.ItemData weapon)
        {
            // A missing weapon or missing shared data counts as 0, which turns off cap scaling in
            // Factor.
            if (weapon == null || weapon.m_shared == null) return 0f;
            var d = weapon.m_shared.m_damages;
            // Sums nine damage types; chop and pickaxe damage are not part of the sum.
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
                 + d.m_lightning + d.m_poison + d.m_spirit;
        }
    }

    /// <summary>
    /// Sub-Boss prefabs cloned from vanilla creatures, without taming, breeding, growth or
    /// drops, and picked per biome from the registered ones.
    /// </summary>
    public static class BlightedSubBosses
    {
        /// <summary>
        /// Describes one Sub-Boss: its network prefab id, the vanilla prefab it is cloned from, and
        /// its plain name.
        /// </summary>
        public sealed class Def
        {
            public string Id;           // ZNet prefab name, BlightedSB_*
            public string Donor;        // vanilla prefab it clones
            public string DisplayName;

            /// <summary>
            /// The Id must begin with "BlightedSB_". For example, "BlightedSB_HiveBrute" becomes
            /// "$bwh_subboss_hivebrute", which matches the English key.
            /// </summary>
            public string NameToken =>
                "$bwh_subboss_" + Id.Substring("BlightedSB_".Length).ToLowerInvariant();
        }

        public static readonly Def HiveBrute       = new Def { Id = "BlightedSB_HiveBrute",       Donor = "Troll",             DisplayName = "Hive Brute" };
        public static readonly Def Rootstalker     = new Def { Id = "BlightedSB_Rootstalker",     Donor = "Wolf",              DisplayName = "Rootstalker" };
        public static readonly Def Gorgemaw        = new Def { Id = "BlightedSB_Gorgemaw",        Donor = "Lox",               DisplayName = "Gorgemaw" };
        public static readonly Def EyeblightSeer   = new Def { Id = "BlightedSB_EyeblightSeer",   Donor = "Greydwarf_Shaman",  DisplayName = "Eyeblight Seer" };
        public static readonly Def BarkboundHusk   = new Def { Id = "BlightedSB_BarkboundHusk",   Donor = "Draugr",            DisplayName = "Barkbound Husk" };
        public static readonly Def Broodhusk       = new Def { Id = "BlightedSB_Broodhusk",       Donor = "Seeker",            DisplayName = "Broodhusk" };

        /// <summary>
        /// Setup clones every Def in this array, and the AshLands and DeepNorth pools reuse it
        /// whole.
        /// </summary>
        public static readonly Def[] All = { HiveBrute, Rootstalker, Gorgemaw, EyeblightSeer, BarkboundHusk, Broodhusk };

        // Only registered Sub-Bosses are picked from these pools.
        private static readonly Dictionary<Heightmap.Biome, Def[]> ByBiome =
            new Dictionary<Heightmap.Biome, Def[]>
            {
                { Heightmap.Biome.Meadows,     new[] { Rootstalker } },
                { Heightmap.Biome.BlackForest, new[] { EyeblightSeer, HiveBrute } },
                { Heightmap.Biome.Swamp,       new[] { BarkboundHusk } },
                { Heightmap.Biome.Mountain,    new[] { Rootstalker, HiveBrute } },
                { Heightmap.Biome.Plains,      new[] { Gorgemaw } },
                { Heightmap.Biome.Mistlands,   new[] { Broodhusk } },
                { Heightmap.Biome.AshLands,    All },
                { Heightmap.Biome.DeepNorth,   All },
            };

        /// <summary>
        /// Key for the int biome stamp on an instance's ZDO. A nonzero value is cast to
        /// Heightmap.Biome by both the damage postfix and BlightedSubBossLook.
        /// </summary>
        public static readonly int ZdoBiome = "blighted_sb_biome".GetStableHashCode(); // int

        /// <summary>
        /// Holds the ids whose clone was created and added. PickFor filters its pools through this
        /// set.
        /// </summary>
        private static readonly HashSet<string> Registered = new HashSet<string>();

        public static void Setup()
        {
            // Unsubscribes itself first, so a later raise of the event does not clone the prefabs
            // a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Setup;
            foreach (Def def in All)
            {
                GameObject go = PrefabManager.Instance
                    .CreateClonedPrefab(def.Id, def.Donor);
                // A missing donor leaves the id out of Registered, so PickFor never returns it.
                if (go == null)
                {
                    Logger.LogWarning($"[BlightedHeart] Sub-Boss {def.Id}: donor '{def.Donor}' not found; this Sub-Boss is disabled.");
                    continue;
                }

                Character c = go.GetComponent<Character>();
                // The clone gets the localized name token and is not flagged as a boss.
                if (c != null) { c.m_name = def.NameToken; c.m_boss = false; }
                // Stripping on the prefab removes these parts from the template;
                // BlightedSubBossLook.Awake repeats it on every live instance.
                StripTaming(go);

                // No drop table.
                foreach (CharacterDrop drop in go.GetComponentsInChildren<CharacterDrop>(true))
                    UnityEngine.Object.DestroyImmediate(drop, true);

                // Every instance carries its Def id through this component, which does the
                // per-biome tint once the ZDO is stamped.
                go.AddComponent<BlightedSubBossLook>().DefId = def.Id;

                BlightedSubBossKit.Apply(go, def.Id);
                BlightedSubBossRepaint.Apply(go, def.Id);

                // The id is recorded as registered only after AddPrefab has returned without
                // throwing.
                PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                Registered.Add(def.Id);
                Logger.LogInfo($"[BlightedHeart] Sub-Boss prefab {def.Id} registered (clone of {def.Donor}).");
            }
        }

        /// <summary>Removes taming, breeding and growth from a clone.</summary>
        public static void StripTaming(GameObject go)
        {
            // includeInactive is true, so components on disabled child objects are destroyed as
            // well.
            foreach (Tameable tameable in go.GetComponentsInChildren<Tameable>(true))
                UnityEngine.Object.DestroyImmediate(tameable, true);
            foreach (Procreation procreation in go.GetComponentsInChildren<Procreation>(true))
                UnityEngine.Object.DestroyImmediate(procreation, true);
            foreach (Growup growup in go.GetComponentsInChildren<Growup>(true))
                UnityEngine.Object.DestroyImmediate(growup, true);
        }

        /// <summary>A random registered Sub-Boss id for the biome, or null if none.</summary>
        public static string PickFor(Heightmap.Biome biome)
        {
            // A biome with no pool returns null. Random.Range with int bounds excludes the
            // maximum, so BlackForest with both of its Defs registered picks index 0 or 1.
            if (!ByBiome.TryGetValue(biome, out Def[] pool)) return null;
            var available = new List<Def>();
            foreach (Def def in pool)
                if (Registered.Contains(def.Id))
                    available.Add(def);
            if (available.Count == 0) return null;
            return available[UnityEngine.Random.Range(0, available.Count)].Id;
        }

        public static bool IsOurs(string prefabName)
        {
            // Matches on the name prefix alone; a null name gives false.
            return prefabName != null && prefabName.StartsWith("BlightedSB_");
        }
    }

    /// <summary>
    /// Per-instance component that tints a Sub-Boss's materials to its stamped biome colour, once.
    /// </summary>
    public class BlightedSubBossLook : MonoBehaviour
    {
        public string DefId;

        private ZNetView _nview;
        private bool _applied;

        /// <summary>
        /// Stripping again on each instance covers objects whose components were not stripped in
        /// the prefab.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            BlightedSubBosses.StripTaming(gameObject);
        }

        private void Update()
        {
            // Update polls every frame until the view is valid and the biome stamp is nonzero.
            // _applied is set before the graphics check, so headless instances also stop polling
            // after that point.
            if (_applied) return;
            if (_nview == null || !_nview.IsValid()) return;
            int biome = _nview.GetZDO().GetInt(BlightedSubBosses.ZdoBiome, 0);
            if (biome == 0) return;
            _applied = true;
            // With no graphics device, as on a dedicated server, there are no materials to tint.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;

            ApplyBiomeTint((Heightmap.Biome)biome);
        }

        /// <summary>
        /// The material's colour multiplied by the tint in linear RGB, alpha untouched.
        /// </summary>
        internal static Vector4 Tinted(Vector4 own, Color tint)
        {
            // The tint is converted from sRGB to linear before multiplying. For example, a white
            // (1,1,1,1) material tinted sRGB grey 0.5 becomes about (0.21,0.21,0.21,1), with alpha
            // kept.
            Color c = tint.linear;
            return new Vector4(own.x * c.r, own.y * c.g, own.z * c.b, own.w);
        }

        private void ApplyBiomeTint(Heightmap.Biome biome)
        {
            Color color = BlightedWorldHeartAI.GetBiomeColor(biome);

            var renderers = GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                // Particle renderers keep their own colours.
                if (r is ParticleSystemRenderer) continue;
                // Reading Renderer.materials gives this renderer its own material instances, so
                // the tint changes only this creature and not the shared materials.
                Material[] mats = r.materials;
                foreach (var m in mats)
                {
                    // Materials without a _Color property are left as they are.
                    if (m == null || !m.HasProperty("_Color")) continue;
                    m.SetVector("_Color", Tinted(m.GetVector("_Color"), color));
                }
            }
        }

    }

}
