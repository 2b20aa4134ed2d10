/*
 * Tests the blighted-heart mod inside a shared game fixture: per-biome stats and their timed JSON
 * export, the one-time merge of vanilla materials into blighted recipes, the craft-tab and
 * learning rules, and translation of broadcast messages. The tests share global state: ObjectDB's
 * recipes, the local player, config entries, stats.json and private static caches. Each test
 * therefore puts back what it changes in finally blocks. Reflection clears two private static
 * fields to force a stats reload or a fresh merge. Restart and Frame drive the world and its
 * clock, and Capture collects console output so log lines can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BlightedHeart;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace BlightedHeart.Tests
{
    /// <summary>Stats and export, recipe merge, crafting rules, message localization.</summary>
    [Collection("game")]
    public class ServerCraftingTests
    {
        /// <summary>
        /// Reflection handles to private static state that the tests reset by hand.
        /// </summary>
        private const BindingFlags PrivateStatic = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Setting this to false makes the next OnSpawned run the recipe merge again, and Remerge
        /// sets it back to true afterwards.
        /// </summary>
        private static readonly FieldInfo RecipesResolved = typeof(BlightedItemsManager).GetField("_recipesResolved", PrivateStatic);
        /// <summary>
        /// Setting this to null drops the cached records, so the next read of
        /// BlightedHeartStats.Records loads stats.json again, as the stats test relies on.
        /// </summary>
        private static readonly FieldInfo StatsRecords = typeof(BlightedHeartStats).GetField("_records", PrivateStatic);

        private readonly GameFixture _game;
        public ServerCraftingTests(GameFixture game) { _game = game; }

        private string DataPath(string file) => Path.Combine(_game.ConfigDir, "BlightedHeart", file);
        private string ExportPath => DataPath("altetec_blightedheart.json");

        /// <summary>
        /// Starts the world in the given mode, then advances exactly one frame before the caller
        /// goes on.
        /// </summary>
        private static void Restart(WorldMode mode)
        {
            World.Start(mode);
            Frame.Step();
        }

        private static JObject ReadJson(string path)
        {
            // DateParseHandling.None keeps date values as their raw JSON text, so later asserts
            // can compare the exact written form, such as a round-trip string ending in Z, instead
            // of a DateTime Json.NET re-parsed.
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        /// <summary>
        /// Gives 0 when the biome has no record yet, so before-and-after counts also work when the
        /// stats file starts empty.
        /// </summary>
        private static int Count(Heightmap.Biome biome, Func<BlightedHeartStats.BiomeRecord, int> field)
            => BlightedHeartStats.Records.TryGetValue(biome, out var r) ? field(r) : 0;

        private static BlightedWorldHeartAI PlaceHeart(Heightmap.Biome biome)
        {
            // Puts the heart 200 units past the start of the biome's band on the x axis, at z = 0.
            var pos = new Vector3(WorldGenerator.BandStart(biome) + 200f, 0f, 0f);
            var ai = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("BlightedWorldHeart"), pos, Quaternion.identity).GetComponent<BlightedWorldHeartAI>();
            ai.Initialize(biome);
            return ai;
        }

        /// <summary>
        /// Redirects Console.Out for the duration of the action and returns everything written to
        /// it. The finally block restores the old writer even when an assert inside the action
        /// throws, so later output is not lost.
        /// </summary>
        private static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(old); }
            return log.ToString();
        }

        /// <summary>Runs the body and puts stats.json and the loaded records back as they were.</summary>
        private void KeepingStats(Action<string> body)
        {
            // A null saved value means no file existed before the test, so the cleanup deletes the
            // file instead of rewriting it.
            string path = DataPath("stats.json");
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try { body(path); }
            finally
            {
                if (saved != null) File.WriteAllText(path, saved);
                else File.Delete(path);
                // Clears the in-memory cache so the next access rereads the restored file rather
                // than the test's records.
                StatsRecords.SetValue(null, null);
            }
        }

        /// <summary>
        /// Matches on the item prefab's name and skips recipes with no item. First throws if no
        /// recipe matches, which fails the test.
        /// </summary>
        private static Recipe R(string item) => ObjectDB.instance.m_recipes.First(r => r != null && r.m_item != null && r.m_item.gameObject.name == item);

        /// <summary>
        /// Formats each requirement as prefab:amount:perLevel, with :u added for upgrader
        /// materials; for example, RefinedEitr at 1 (+1) as an upgrader becomes
        /// "RefinedEitr:1:1:u".
        /// </summary>
        private static string[] Names(Recipe r) => r.m_resources
            .Select(q => q.m_resItem.gameObject.name + ":" + q.m_amount + ":" + q.m_amountPerLevel + (q.m_upgraderResource ? ":u" : "")).ToArray();

        private static Piece.Requirement Req(string item, int amount, int perLevel, bool upgrader = false) => new Piece.Requirement
        {
            m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(),
            m_amount = amount,
            m_amountPerLevel = perLevel,
            m_upgraderResource = upgrader,
        };

        /// <summary>
        /// The merge as on the next start: every blighted recipe back to its trophies, then the
        /// player spawns. ObjectDB's recipes and their materials are put back afterwards.
        /// </summary>
        private static void Remerge(Action prepare, Action<string> check)
        {
            // The list is copied because prepare may add or remove recipes. Each recipe's original
            // requirement array is paired with it so the exact arrays can be put back.
            var recipes = new List<Recipe>(ObjectDB.instance.m_recipes);
            var saved = recipes.Select(r => (r, r.m_resources)).ToList();
            try
            {
                foreach (Recipe r in recipes)
                    if (r.m_item.gameObject.name.StartsWith("Blighted")) r.m_resources = r.m_resources.Take(2).ToArray();
                prepare();
                // The flag must be cleared before OnSpawned, or the once-only guard skips the
                // merge.
                RecipesResolved.SetValue(null, false);
                check(Capture(() => Player.m_localPlayer.OnSpawned()));
            }
            finally
            {
                ObjectDB.instance.m_recipes.Clear();
                ObjectDB.instance.m_recipes.AddRange(recipes);
                foreach (var (r, resources) in saved) r.m_resources = resources;
                // Restoring the flag to true stops any later spawn in other tests from merging
                // into the restored arrays.
                RecipesResolved.SetValue(null, true);
            }
        }

        // ---- stats and export -------------------------------------------------------------------

        [Fact]
        public void ServerExportsLiveHeartsAndHistoryEvery15sUntilShutdown() => KeepingStats(_ =>
        {
            try
            {
                // Sets a 5 s interval to show that the wait between later exports is still held at
                // 15 s.
                BlightedConfigManager.AlteTecExportIntervalSeconds.Value = 5f;
                Restart(WorldMode.PlayerHosted);
                File.Delete(ExportPath);
                int summoned = Count(Heightmap.Biome.Meadows, r => r.TimesSummoned);
                int defeated = Count(Heightmap.Biome.Meadows, r => r.TimesDefeated);

                BlightedWorldHeartAI heart = PlaceHeart(Heightmap.Biome.Meadows);
                heart.m_health = 0.4f * heart.m_maxHealth; // below threshold 1: sub-boss 1 comes
                // Together with the next Run, this brackets the first write: it is absent after
                // 4.8 s and present after 5.2 s.
                Frame.Run(4.8f);
                Assert.False(File.Exists(ExportPath));
                Frame.Run(0.4f);
                JObject meadows = (JObject)ReadJson(ExportPath)["biomes"]["Meadows"];
                Assert.True((bool)meadows["active"]);
                // The heart was set to 0.4 of its maximum health, so the export reports 40.0
                // percent.
                Assert.Equal(40.0, (double)meadows["current_hp_percent"]);
                Assert.True((bool)meadows["subboss_1_active"]);
                Assert.False((bool)meadows["subboss_2_active"]);
                // Only placing and initializing the heart happened, and that alone raised the
                // summon count by one.
                Assert.Equal(summoned + 1, (int)meadows["times_summoned"]);

                // Destroying the heart counts as a defeat and stamps LastDefeatedUtc, which the
                // next lines check against the last minute.
                heart.m_nview.Destroy();
                DateTime? last = BlightedHeartStats.Records[Heightmap.Biome.Meadows].LastDefeatedUtc;
                Assert.InRange(last.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
                File.Delete(ExportPath);
                // The previous write came at about the 5 s mark, so the next one must fall between
                // 14.5 s and 15.5 s later.
                Frame.Run(14.5f); // a setting of 5 s still waits 15
                Assert.False(File.Exists(ExportPath));
                Frame.Run(1f);
                meadows = (JObject)ReadJson(ExportPath)["biomes"]["Meadows"];
                Assert.False((bool)meadows["active"]);
                Assert.Equal(JTokenType.Null, meadows["current_hp_percent"].Type);
                Assert.Equal(summoned + 1, (int)meadows["times_summoned"]);
                Assert.Equal(defeated + 1, (int)meadows["times_defeated"]);
                // The "o" round-trip format must match the file text exactly; this works because
                // ReadJson leaves dates unparsed.
                Assert.Equal(last.Value.ToString("o"), (string)meadows["last_defeated"]);

                World.Stop();
                File.Delete(ExportPath);
                // After World.Stop, 20 s pass with no file, so exporting ends with the world.
                Frame.Run(20f);
                Assert.False(File.Exists(ExportPath));
            }
            finally
            {
                // Puts back the default interval and restarts, so later tests get a fresh
                // player-hosted world.
                BlightedConfigManager.AlteTecExportIntervalSeconds.Value = 60f;
                Restart(WorldMode.PlayerHosted);
            }
        });

        [Fact]
        public void ClientOrExportOffWritesAndCountsNothing()
        {
            try
            {
                // Two cases must both write nothing and count nothing: a client with export on,
                // and a host with export off.
                foreach (var (mode, on) in new[] { (WorldMode.Client, true), (WorldMode.PlayerHosted, false) })
                {
                    BlightedConfigManager.EnableAlteTecExport.Value = on;
                    Restart(mode);
                    File.Delete(ExportPath);
                    int defeated = Count(Heightmap.Biome.Swamp, r => r.TimesDefeated);
                    BlightedWorldHeartAI heart = PlaceHeart(Heightmap.Biome.Swamp);
                    Frame.Run(6f);
                    heart.m_nview.Destroy();
                    Frame.Run(16f);
                    // The mode name in the message shows which case failed.
                    Assert.False(File.Exists(ExportPath), mode.ToString());
                    Assert.Equal(defeated, Count(Heightmap.Biome.Swamp, r => r.TimesDefeated));
                }
            }
            finally
            {
                BlightedConfigManager.EnableAlteTecExport.Value = true;
                Restart(WorldMode.PlayerHosted);
            }
        }

        [Fact]
        public void StatsFileIsWrittenOnEachChangeReadOnTheNextStartAndABrokenOneStartsFresh() => KeepingStats(path =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{ \"Meadows\": { \"times_summoned\": 3, \"times_defeated\": 2, \"last_defeated\": \"2024-05-01T10:00:00\" },"
                + " \"Narnia\": { \"times_summoned\": 9 } }");
            // Drops the cache so Records parses the file just written.
            StatsRecords.SetValue(null, null);
            BlightedHeartStats.BiomeRecord meadows = BlightedHeartStats.Records[Heightmap.Biome.Meadows];
            Assert.Equal((3, 2), (meadows.TimesSummoned, meadows.TimesDefeated));
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), meadows.LastDefeatedUtc);
            Assert.Equal(DateTimeKind.Utc, meadows.LastDefeatedUtc.Value.Kind);
            Assert.Single(BlightedHeartStats.Records); // unknown biome names are skipped

            // Each record call writes stats.json right away, so ReadJson sees Swamp without a
            // separate save step.
            BlightedHeartStats.RecordSummon(Heightmap.Biome.Swamp);
            BlightedHeartStats.RecordDefeat(Heightmap.Biome.Swamp);
            JObject json = ReadJson(path);
            // The Meadows time is written back in round-trip UTC form, with seven fractional
            // digits and a Z.
            Assert.Equal("2024-05-01T10:00:00.0000000Z", (string)json["Meadows"]["last_defeated"]);
            Assert.Equal(1, (int)json["Swamp"]["times_summoned"]);
            // The write leaves no .tmp file next to stats.json.
            Assert.False(File.Exists(path + ".tmp"));
            StatsRecords.SetValue(null, null);
            BlightedHeartStats.BiomeRecord swamp = BlightedHeartStats.Records[Heightmap.Biome.Swamp];
            Assert.Equal((1, 1), (swamp.TimesSummoned, swamp.TimesDefeated));
            Assert.NotNull(swamp.LastDefeatedUtc);

            // Truncated JSON. Reading it must log the failure and start with no records rather
            // than throw.
            File.WriteAllText(path, "{ \"Meadows\": { \"times_summoned\": 3 }, \"Swamp\": [");
            StatsRecords.SetValue(null, null);
            Assert.Contains("could not read stats.json", Capture(() => Assert.Empty(BlightedHeartStats.Records)));
        });

        // ---- recipes ----------------------------------------------------------------------------

        [Fact]
        public void SpawnMergedBaseMaterialsOnceAndLeftTheYamlRecipeAlone()
        {
            // Club's vanilla recipe: Wood 4 (+2), LeatherScraps 2 (+1), RefinedEitr as upgrader (gate off).
            Recipe club = R("BlightedMeadows_Club_Serpent");
            // Merged materials keep their per-level amounts but cost 0 at level 1: Wood 4 (+2)
            // becomes Wood:0:2. The upgrader is left out because the gate is off.
            Assert.Equal(new[] { "TrophyBoar:0:2", "TrophyNeck:0:2", "Wood:0:2", "LeatherScraps:0:1" }, Names(club));
            // Every merged material beyond the two trophies is marked recoverable.
            Assert.All(club.m_resources.Skip(2), q => Assert.True(q.m_recover));
            Assert.Equal(new[] { "TrophyDraugr:0:2", "TrophyLeech:0:2", "Iron:0:2", "ElderBark:0:1" }, Names(R("BlightedSwamp_MaceIron_Wraith")));
            // mace.yaml names Recipe_BlightedSwamp_MaceIron_Blight.
            Assert.Equal(new[] { "TrophyDraugr:0:2", "TrophyLeech:0:2" }, Names(R("BlightedSwamp_MaceIron_Blight")));

            // Runs once: a second spawn merges nothing, even with no WackyDB check in the way.
            Piece.Requirement[] before = club.m_resources;
            try
            {
                // Turning WackyDB off shows that the once-only flag alone stops the second merge.
                BlightedHeartPlugin.IsWackyDBInstalled = false;
                Player.m_localPlayer.OnSpawned();
            }
            finally
            {
                BlightedHeartPlugin.IsWackyDBInstalled = true;
            }
            // The array reference is unchanged, so the second spawn built nothing new.
            Assert.Same(before, club.m_resources);
        }

        [Fact]
        public void MergeTakesUpgraderMaterialsOnlyWhenAllowedAndCountsEachKind()
        {
            Recipe bow = R("Bow");
            try
            {
                BlightedConfigManager.AllowRefinementForgeUpgrades.Value = true;
                // Removing Bow from ObjectDB means the Bow_Wraith recipe can't find its vanilla
                // base, and the log names it.
                Remerge(() => ObjectDB.instance.m_recipes.Remove(bow), log =>
                {
                    // With the gate on, the upgrader material RefinedEitr is merged with its own
                    // amounts, 1 (+1), and keeps its upgrader flag.
                    Assert.Equal(new[] { "TrophyBoar:0:2", "TrophyNeck:0:2", "Wood:0:2", "LeatherScraps:0:1", "RefinedEitr:1:1:u" },
                        Names(R("BlightedMeadows_Club_Serpent")));
                    Assert.Equal(4, R("BlightedMeadows_SpearFlint_Serpent").m_resources.Length); // no upgrader in its base recipe
                    Assert.Equal(new[] { "TrophyBoar:0:2", "TrophyNeck:0:2" }, Names(R("BlightedMeadows_Bow_Wraith")));
                    Assert.Contains("Could not find vanilla recipe for 'Bow'", log);
                    Assert.Contains("WackyDB detected: 3 recipe YAML(s)", log);
                    // The counts add up to the full set: 363 resolved + 3 unresolved + 1 left to
                    // YAML = 367, the total the second run resolves.
                    Assert.Contains("Resolved vanilla recipe materials for 363 blighted items (3 could not be resolved, "
                        + "1 left to WackyDB YAML on disk, 0 left to WackyDB server-synced YAML).", log);
                });

                BlightedConfigManager.AllowRefinementForgeUpgrades.Value = false;
                // With WackyDB off, the YAML-named mace is merged too, so all 367 resolve and
                // WackyDB is never mentioned in the log.
                BlightedHeartPlugin.IsWackyDBInstalled = false;
                Remerge(() => { }, log =>
                {
                    Assert.Equal(4, R("BlightedSwamp_MaceIron_Blight").m_resources.Length);
                    Assert.Contains("Resolved vanilla recipe materials for 367 blighted items (0 could not be resolved).", log);
                    Assert.DoesNotContain("WackyDB", log);
                });
            }
            finally
            {
                BlightedConfigManager.AllowRefinementForgeUpgrades.Value = false;
                BlightedHeartPlugin.IsWackyDBInstalled = true;
            }
        }

        [Fact]
        public void WithWackyDbOnlyRecipesStillHoldingJustTheirTrophiesAreMerged()
        {
            // Shapes server-synced YAML may leave; only the biome's two trophies at 0 (+2), in any order, count as untouched.
            var shapes = new Dictionary<string, Piece.Requirement[]>
            {
                ["BlightedPlains_SwordBlackmetal_Serpent"] = new[] { Req("TrophyGoblin", 0, 2), Req("TrophyGoblin", 0, 2) },
                ["BlightedPlains_SwordBlackmetal_Wraith"] = new[] { Req("TrophyGoblin", 0, 2), Req("TrophyDeer", 0, 2) },
                ["BlightedPlains_SwordBlackmetal_Blight"] = new[] { Req("TrophyGoblin", 1, 2), Req("TrophyDeathsquito", 0, 2) },
                ["BlightedPlains_MaceNeedle_Serpent"] = new[] { Req("TrophyGoblin", 0, 3), Req("TrophyDeathsquito", 0, 2) },
                ["BlightedPlains_MaceNeedle_Wraith"] = new[] { Req("TrophyGoblin", 0, 2), Req("TrophyDeathsquito", 0, 2), Req("BlackMetal", 5, 2) },
            };
            Remerge(() =>
            {
                // Each shape breaks the untouched rule in one way: a repeated trophy, a wrong
                // trophy, a level-1 amount of 1, a per-level amount of 3, or an extra material.
                foreach (var shape in shapes) R(shape.Key).m_resources = shape.Value;
                // The two right trophies at 0 (+2) in swapped order still count as untouched, so
                // this recipe is merged.
                R("BlightedPlains_MaceNeedle_Blight").m_resources = new[] { Req("TrophyDeathsquito", 0, 2), Req("TrophyGoblin", 0, 2) };
            }, log =>
            {
                // Same proves the merge left these arrays alone.
                foreach (var shape in shapes) Assert.Same(shape.Value, R(shape.Key).m_resources);
                Assert.Equal(new[] { "TrophyDeathsquito:0:2", "TrophyGoblin:0:2", "BlackMetal:0:2", "LinenThread:0:1" },
                    Names(R("BlightedPlains_MaceNeedle_Blight")));
                // The five altered shapes are counted as left to server-synced YAML.
                Assert.Contains("1 left to WackyDB YAML on disk, 5 left to WackyDB server-synced YAML", log);
            });
        }

        [Fact]
        public void MergeRemovesBlightedRecipesWhoseItemHasNoSharedDataOrName()
        {
            var made = new List<GameObject>();
            Recipe Fake(string name, Action<ItemDrop> spoil)
            {
                var go = new GameObject(name);
                made.Add(go);
                var drop = go.AddComponent<ItemDrop>();
                spoil(drop);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = drop;
                ObjectDB.instance.m_recipes.Add(recipe);
                return recipe;
            }
            try
            {
                Recipe noShared = null, noName = null, noDlc = null, plain = null;
                Remerge(() =>
                {
                    // Three broken items carry the Blighted prefix. Recipes with no shared data or
                    // no name are removed. The one with no m_dlc is repaired and kept.
                    noShared = Fake("BlightedTest_NoShared", d => d.m_itemData.m_shared = null);
                    noName = Fake("BlightedTest_NoName", d => d.m_itemData.m_shared.m_name = null);
                    noDlc = Fake("BlightedTest_NoDlc", d => d.m_itemData.m_shared.m_dlc = null);
                    // Without the Blighted prefix, the recipe is kept even though its item has no
                    // shared data.
                    plain = Fake("Test_NoShared", d => d.m_itemData.m_shared = null);
                }, log =>
                {
                    Assert.DoesNotContain(noShared, ObjectDB.instance.m_recipes);
                    Assert.DoesNotContain(noName, ObjectDB.instance.m_recipes);
                    Assert.Contains(noDlc, ObjectDB.instance.m_recipes);
                    Assert.Equal("", noDlc.m_item.m_itemData.m_shared.m_dlc);
                    Assert.Contains(plain, ObjectDB.instance.m_recipes);
                    Assert.Contains("Removed 2 corrupted blighted recipe(s)", log);
                });
            }
            finally
            {
                // Only the fake GameObjects need destroying here; Remerge's cleanup already put
                // back the recipe list without the fakes.
                foreach (GameObject go in made) UnityEngine.Object.DestroyImmediate(go);
            }
        }

        [Fact]
        public void WackyDbNamesAreTopLevelNameLinesOrElseTheFileName()
        {
            // club.yml (quoted, inline comment), BlightedMeadows_Bow_Blight.yaml (no name), Sub/mace.yaml (BOM, first name wins).
            Assert.Equal(3, WackyDbCompat.RecipeYamlCount);
            // The all-lowercase form also matches, so the lookup ignores case.
            foreach (string name in new[] { "BlightedMeadows_Club_Serpent", "blightedmeadows_club_serpent", "BlightedMeadows_Bow_Blight", "Recipe_BlightedSwamp_MaceIron_Blight" })
                Assert.True(WackyDbCompat.HasRecipeYaml(name), name);
            // These show that names not on a top-level name line, or matching no file name, do not
            // count; empty and null names are rejected as well.
            foreach (string name in new[] { "BlightedMeadows_Club_Wraith", "indented", "x", "listed", "club", "other", "BlightedMeadows_Bow_Serpent", "", null })
                Assert.False(WackyDbCompat.HasRecipeYaml(name), name);
        }

        // ---- crafting rules ---------------------------------------------------------------------

        [Fact]
        public void CraftTabHidesBlightedRecipesFreeAtLevel1()
        {
            Player p = Player.m_localPlayer;
            Recipe serpent = R("BlightedMeadows_Club_Serpent"), wraith = R("BlightedMeadows_Club_Wraith"), blight = R("BlightedMeadows_Club_Blight"), club = R("Club");
            Piece.Requirement[] wraithRes = wraith.m_resources, blightRes = blight.m_resources;
            var known = new HashSet<string>(p.m_knownRecipes);
            List<Recipe> Available()
            {
                var list = new List<Recipe>();
                p.GetAvailableRecipes(ref list);
                return list;
            }
            try
            {
                // Adds a Wood cost at level 1, which gives the Wraith club something to craft.
                wraith.m_resources = wraithRes.Append(Req("Wood", 3, 0)).ToArray(); // costs at level 1
                // The added material costs only as an upgrader, so the Blight club stays free at
                // level 1.
                blight.m_resources = blightRes.Append(Req("RefinedEitr", 1, 1, upgrader: true)).ToArray(); // only an upgrader amount
                // Marks all four recipes known so that only the blighted rule decides what is
                // listed.
                foreach (Recipe r in new[] { serpent, wraith, blight, club }) p.m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);

                InventoryGui.instance.OnTabCraftPressed();
                List<Recipe> craft = Available();
                Assert.Contains(wraith, craft);
                Assert.Contains(club, craft);
                // The Serpent club costs nothing at level 1 and the Blight club only an upgrader
                // amount, so the craft tab hides both.
                Assert.DoesNotContain(serpent, craft);
                Assert.DoesNotContain(blight, craft);

                // The upgrade tab lists all four recipes, so the hiding applies only to crafting.
                InventoryGui.instance.OnTabUpgradePressed();
                Assert.All(new[] { serpent, wraith, blight, club }, r => Assert.Contains(r, Available()));
                InventoryGui.instance.OnTabCraftPressed();
                // With no placement cost, the craft tab lists the free blighted recipes again.
                p.m_noPlacementCost = true;
                Assert.All(new[] { serpent, wraith, blight, club }, r => Assert.Contains(r, Available()));
            }
            finally
            {
                p.m_noPlacementCost = false;
                InventoryGui.instance.OnTabCraftPressed();
                // Puts back the player's original set of known recipes.
                p.m_knownRecipes = known;
                wraith.m_resources = wraithRes;
                blight.m_resources = blightRes;
            }
        }

        [Fact]
        public void LearningBlightedRecipesAndItems()
        {
            Player p = Player.m_localPlayer;
            var recipes = new HashSet<string>(p.m_knownRecipes);
            var materials = new HashSet<string>(p.m_knownMaterial);
            List<string> unlocks = MessageHud.instance.m_unlocks;
            int shown = unlocks.Count;
            var items = new List<ItemDrop.ItemData>();
            try
            {
                Recipe serpent = R("BlightedMeadows_Club_Serpent");
                string name = serpent.m_item.m_itemData.m_shared.m_name;
                // Learning a blighted recipe records its name but queues no unlock message.
                p.AddKnownRecipe(serpent);
                Assert.Equal(new[] { name }, p.m_knownRecipes.Except(recipes));
                Assert.Equal(shown, unlocks.Count); // the name only, no vanilla unlock
                // A vanilla recipe still queues the usual new-recipe unlock.
                p.AddKnownRecipe(R("Club"));
                Assert.Equal(new[] { "$msg_newrecipe $item_club" }, unlocks.Skip(shown));

                items.Add(p.GetInventory().AddItem("BlightedMeadows_Club_Serpent", 1));
                p.AddKnownItem(items[0]);
                // Learning the blighted item also marks its merged materials as known, trophies
                // included.
                Assert.Subset(p.m_knownMaterial, new HashSet<string> { "$item_trophyboar", "$item_trophyneck", "$item_wood", "$item_leatherscraps", name });
                Assert.Equal("$msg_newitem " + name, unlocks.Last());

                // A character saved before localization knows the Wraith club by its plain name: no new-item unlock.
                items.Add(p.GetInventory().AddItem("BlightedMeadows_Club_Wraith", 1));
                Assert.Equal("Blighted $item_club of the Wraith", BlightedItemsManager.LegacyName("BlightedMeadows_Club_Wraith"));
                // Simulates a saved character that knows the item only by its legacy name.
                p.m_knownMaterial.Add("Blighted $item_club of the Wraith");
                int before = unlocks.Count;
                p.AddKnownItem(items[1]);
                // The current localized name is still added, but the legacy match suppresses the
                // new-item unlock.
                Assert.Contains(items[1].m_shared.m_name, p.m_knownMaterial);
                Assert.Equal(before, unlocks.Count);
            }
            finally
            {
                foreach (ItemDrop.ItemData item in items) p.GetInventory().RemoveItem(item, 1);
                // Removes only the unlocks this test added.
                unlocks.RemoveRange(shown, unlocks.Count - shown);
                p.m_knownRecipes = recipes;
                p.m_knownMaterial = materials;
            }
        }

        // ---- messages ---------------------------------------------------------------------------

        [Fact]
        public void WireSentencesReachEachPlayersHudInTheirLanguage()
        {
            Player p = Player.m_localPlayer;
            var jotunn = LocalizationManager.Instance.GetLocalization();
            string purified = BlightedText.Wire(BlightedText.MsgPurified), wave = BlightedText.Wire(BlightedText.MsgWave);
            int count = MessageHud.instance.m_shown.Count;
            string Shown(string text)
            {
                Player.MessageAllInRange(p.transform.position, 10f, MessageHud.MessageType.Center, text);
                return MessageHud.instance.GetLastMessage();
            }
            try
            {
                Localization.instance.SetLanguage("German");
                jotunn.AddTranslation("German", new Dictionary<string, string> { ["bwh_msg_wave"] = "Das Herz ruft nach den Gefallenen..." });
                // Each receiving HUD maps the wire sentence to its own language.
                Assert.Equal("Das Herz ist gereinigt!", Shown(purified));
                Assert.Equal("Das Herz ruft nach den Gefallenen...", Shown(wave));
                // A lowercased wire sentence is not matched and is shown as sent, so the matching
                // is case-sensitive.
                Assert.Equal(purified.ToLowerInvariant(), Shown(purified.ToLowerInvariant()));
                // Text that is not a wire sentence passes through unchanged.
                Assert.Equal("Die Herzen sind stark", Shown("Die Herzen sind stark"));
                Localization.instance.SetLanguage("English");
                Assert.Equal(purified, Shown(purified));
            }
            finally
            {
                // German falls back to English for the wave again.
                jotunn.AddTranslation("German", new Dictionary<string, string> { ["bwh_msg_wave"] = wave });
                // Restores English and trims the message list back to its starting length.
                Localization.instance.SetLanguage("English");
                MessageHud.instance.m_shown.RemoveRange(count, MessageHud.instance.m_shown.Count - count);
            }
        }
    }
}
