using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BlightedHeart;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlightedHeart.Tests
{
    /// <summary>
    /// The host's part, once per test run (the plug-in keeps static state, as in the game): a
    /// fresh config folder with the files a user would have put there, the plug-in loaded through
    /// the chainloader beside a plug-in with WackyDB's GUID, then a player-hosted world.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "blightedheart-tests-" + Guid.NewGuid().ToString("N"));

        public GameFixture()
        {
            string translations = Path.Combine(ConfigDir, "BlightedHeart", "Translations");
            Directory.CreateDirectory(Path.Combine(translations, "German"));
            File.WriteAllText(Path.Combine(translations, "German", "x.json"),
                "{ \"bwh_msg_purified\": \"Das Herz ist gereinigt!\", \"$bwh_hud_blighted\": \"Verderbter $1\", \"bwh_not_a_token\": \"x\" }");
            Directory.CreateDirectory(Path.Combine(translations, "french"));
            File.WriteAllText(Path.Combine(translations, "french", "x.json"), "{ \"bwh_msg_wave\": \"ignored\" }");
            string recipes = Path.Combine(ConfigDir, "wackysDatabase", "Recipes");
            Directory.CreateDirectory(Path.Combine(recipes, "Sub"));
            File.WriteAllText(Path.Combine(recipes, "Sub", "club.yml"),
                "# name: BlightedMeadows_Club_Wraith\n  name: indented\nname: \"BlightedMeadows_Club_Serpent\" # mine\nnames: x\n");
            File.WriteAllText(Path.Combine(recipes, "BlightedMeadows_Bow_Blight.yaml"), "item: x\n- name: listed\n");
            File.WriteAllText(Path.Combine(recipes, "notes.yml.txt"), "name: BlightedMeadows_Bow_Serpent\n");
            File.WriteAllText(Path.Combine(recipes, "Sub", "mace.yaml"), "\uFEFFname: 'Recipe_BlightedSwamp_MaceIron_Blight'\nname: other\n");

            Paths.ConfigPath = ConfigDir;
            UnityEngine.Random.InitState(7);
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(FakeWackyDb).Assembly, typeof(BlightedHeartPlugin).Assembly);
            World.Start(WorldMode.PlayerHosted);
            UnityEngine.Frame.Step();
        }

        public void Dispose()
        {
            World.Stop();
            Directory.Delete(ConfigDir, true);
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>A plug-in under WackyDB's GUID, as the chainloader would find it installed.</summary>
    [BepInPlugin("WackyMole.WackysDatabase", "WackysDatabase", "2.0.0")]
    public sealed class FakeWackyDb : BaseUnityPlugin { }
}
