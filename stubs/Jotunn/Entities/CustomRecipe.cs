// Stand-in for Jotunn's CustomRecipe: a RecipeConfig, and the game Recipe that ItemManager.AddRecipe resolves it into.
using Jotunn.Configs;

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public RecipeConfig RecipeConfig { get; }
        /// <summary>The game recipe; null until ItemManager.AddRecipe has resolved the config.</summary>
        public Recipe Recipe { get; internal set; }

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            RecipeConfig = recipeConfig;
        }

        public override string ToString() => RecipeConfig?.Name ?? "Recipe_" + RecipeConfig?.Item;
    }
}
