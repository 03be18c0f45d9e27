// Plain stand-in for the game's crafting grid recipes, as read from recipes/grid/*.json.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public class GridRecipe : IRecipeBase
    {
        public AssetLocation Name { get; set; }
        public string IngredientPattern;
        public int Width, Height;
        public Dictionary<string, CraftingRecipeIngredient> Ingredients = new Dictionary<string, CraftingRecipeIngredient>();
        public CraftingRecipeIngredient Output;
        /// <summary>The ingredient key whose stack attributes the output takes over.</summary>
        public string CopyAttributesFrom;
    }
}
