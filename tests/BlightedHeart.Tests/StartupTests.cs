/*
 * Checks, against one shared game fixture, the state the plugin sets up at startup. That state
 * covers the cloned sub-boss prefabs in the scene, sub-boss choice by biome, the translation
 * template and loaded language files, and plugin lookup by GUID. All tests in the "game"
 * collection observe what startup built once rather than arranging their own. The localization
 * test changes the global language and restores English afterwards, so later tests still see
 * English text.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BlightedHeart;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace BlightedHeart.Tests
{
    /// <summary>The parts Awake and the vanilla-prefab moment start.</summary>
    [Collection("game")]
    public class StartupTests
    {
        /// <summary>
        /// Supplies the config directory where the translation template is written.
        /// </summary>
        private readonly GameFixture _game;
        public StartupTests(GameFixture game) { _game = game; }

        [Fact]
        public void SubBossPrefabsAreStrippedClonesWithTheirLook()
        {
            foreach (BlightedSubBosses.Def def in BlightedSubBosses.All)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(def.Id);
                Assert.NotNull(prefab);
                Character c = prefab.GetComponent<Character>();
                Assert.Equal(def.NameToken, c.m_name);
                Assert.False(c.m_boss);
                // Passing true also searches inactive children, so a disabled component left on
                // the clone would still fail.
                Assert.Empty(prefab.GetComponentsInChildren<Tameable>(true));
                Assert.Empty(prefab.GetComponentsInChildren<Procreation>(true));
                Assert.Empty(prefab.GetComponentsInChildren<Growup>(true));
                Assert.Empty(prefab.GetComponentsInChildren<CharacterDrop>(true));
                Assert.Equal(def.Id, prefab.GetComponent<BlightedSubBossLook>().DefId);
            }
            Assert.Equal("$bwh_subboss_rootstalker", BlightedSubBosses.Rootstalker.NameToken);
        }

        [Fact]
        public void PickForAnswersRegisteredIdsOfTheBiomePool()
        {
            // Several draws give a multi-entry pool repeated chances to yield a stray id, while a
            // single-entry pool must always give the same one.
            for (int i = 0; i < 20; i++)
            {
                Assert.Equal("BlightedSB_Rootstalker", BlightedSubBosses.PickFor(Heightmap.Biome.Meadows));
                Assert.Contains(BlightedSubBosses.PickFor(Heightmap.Biome.BlackForest), new[] { "BlightedSB_EyeblightSeer", "BlightedSB_HiveBrute" });
            }
            // A biome with no pool yields null rather than an id.
            Assert.Null(BlightedSubBosses.PickFor(Heightmap.Biome.Ocean));
        }

        [Fact]
        public void TemplateOverridesAndLocalizedText()
        {
            string template = Path.Combine(_game.ConfigDir, "BlightedHeart", "Translations", "TEMPLATE-English.json");
            JObject json = JObject.Parse(File.ReadAllText(template));
            // Keys are sorted on both sides, so order is ignored but any key missing from either
            // the template or the English table fails.
            Assert.Equal(BlightedText.English.Keys.OrderBy(k => k), json.Properties().Select(p => p.Name).OrderBy(k => k));
            Assert.Equal("Need $1 $2", (string)json["bwh_msg_need_offering"]);

            // German/x.json: two known keys merged, the unknown one ignored; the "french" folder is skipped.
            Assert.Equal(BlightedText.English.Count, BlightedLocalization.Loaded["English"]);
            Assert.Equal(2, BlightedLocalization.Loaded["German"]);
            Assert.DoesNotContain("french", BlightedLocalization.Loaded.Keys);

            try
            {
                // SetLanguage changes global state, so the finally block restores English even
                // when an assertion throws.
                Localization.instance.SetLanguage("German");
                Assert.Equal("Verderbter Rootstalker", BlightedText.L("$bwh_hud_blighted", "Rootstalker"));
                // German merged only two keys, so this line is expected to use the English text
                // with $1 and $2 filled in order.
                Assert.Equal("Need 2 Hard Antler", BlightedText.L("$bwh_msg_need_offering", "2", "Hard Antler"));
            }
            finally
            {
                Localization.instance.SetLanguage("English");
            }
            Assert.Equal("Blighted Rootstalker", BlightedText.L("$bwh_hud_blighted", "Rootstalker"));
        }

        [Fact]
        public void PluginLookupFindsByGuidAndDrivesWackyDbMode()
        {
            // The query is in a different case from the stored GUID, so matching must ignore case.
            Assert.True(PluginLookup.TryFind("COM.JOTUNN.Jotunn", out BepInEx.PluginInfo info));
            Assert.Equal("com.jotunn.jotunn", info.Metadata.GUID);
            Assert.True(PluginLookup.IsLoaded(BlightedHeartPlugin.PluginGUID));
            // Empty and null GUIDs report not loaded instead of throwing.
            Assert.False(PluginLookup.IsLoaded(""));
            Assert.False(PluginLookup.IsLoaded(null));
            Assert.False(PluginLookup.IsLoaded("no.such.plugin"));
            Assert.True(BlightedHeartPlugin.IsWackyDBInstalled);
        }
    }
}
