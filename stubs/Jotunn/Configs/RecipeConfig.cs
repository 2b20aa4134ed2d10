// Stand-in for Jotunn's RecipeConfig and RequirementConfig: a recipe described by prefab names, which
// ItemManager.AddRecipe resolves into the game's Recipe.
namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        /// <summary>Recipe name; null means "Recipe_" + Item.</summary>
        public string Name { get; set; }
        /// <summary>Prefab name of the item made.</summary>
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        /// <summary>Prefab name of the station; null or empty to craft by hand.</summary>
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        /// <summary>Prefab name of the material.</summary>
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; } = true;
    }
}
