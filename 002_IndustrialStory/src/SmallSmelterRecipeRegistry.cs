using System.Collections.Generic;
using Vintagestory.API.Common;

namespace IndustrialStory
{
    /// <summary>
    /// One ore or item that melts into a metal: each input item yields MetalUnits units of
    /// OutputMetal.
    /// </summary>
    public class SmallSmelterRecipe
    {
        public string Code;
        public bool Enabled = true;
        /// <summary>Input code, wildcards allowed ("game:nugget-malachite", "game:crushed-*").</summary>
        public AssetLocation Input;
        public string OutputMetal;
        public int MetalUnits = 5;
        /// <summary>Whether the reverberatory furnace's hearth takes this input.</summary>
        public bool Reverb = true;

        public bool Matches(ItemStack stack) => stack?.Collectible?.Code != null && Input != null && Input.WildCardMatch(stack.Collectible.Code);

        public string GetOutputMetal(ItemStack stack, ICoreAPI api) => OutputMetal;

        public int GetMetalUnits(ItemStack stack, ICoreAPI api) => MetalUnits * (stack?.StackSize ?? 0);
    }

    /// <summary>Smelting recipes of one device, read from the recipe folder the path names.</summary>
    public class SmallSmelterRecipeRegistry
    {
        private readonly ICoreAPI api;
        private readonly string pathPrefix;

        public List<SmallSmelterRecipe> Recipes { get; } = new();

        public SmallSmelterRecipeRegistry(ICoreAPI api, string pathPrefix)
        {
            this.api = api;
            this.pathPrefix = pathPrefix;
        }

        public void LoadRecipes()
        {
            Recipes.Clear();
            foreach (var asset in RecipeAssets.Files(api, pathPrefix))
            {
                foreach (var recipe in RecipeAssets.Parse<SmallSmelterRecipe>(asset.ToText()))
                {
                    if (!recipe.Enabled) continue;
                    Recipes.Add(recipe);
                }
            }
            api.Logger.Notification("[IndustrialStory] Loaded {0} recipes from {1}", Recipes.Count, pathPrefix);
        }

        public SmallSmelterRecipe GetReverbRecipe(ItemStack stack)
        {
            foreach (var recipe in Recipes)
            {
                if (recipe.Reverb && recipe.Matches(stack)) return recipe;
            }
            return null;
        }
    }
}
