/*
 * Loads blast furnace recipes from the recipe files under the given asset path and looks them up
 * by code or by an ore stack. LoadRecipes must run before any lookup; until then the list is empty
 * and both lookups return null. Each load clears the list first, so reloading replaces the recipes
 * rather than adding duplicates.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace IndustrialStory
{
    /// <summary>Ores (codes, wildcards allowed) that the blast furnace smelts into OutputMetal above MeltingPoint.</summary>
    public class BlastFurnaceRecipe
    {
        public string Code;
        public bool Enabled = true;
        /// <summary>
        /// Defaults to an empty array, so a recipe that lists no ores never matches in
        /// GetRecipeForItem.
        /// </summary>
        public AssetLocation[] Ores = new AssetLocation[0];
        public string OutputMetal;
        public float MeltingPoint = 1100f;
    }

    public class BlastFurnaceRecipeRegistry
    {
        private readonly ICoreAPI api;
        private readonly string path;

        public List<BlastFurnaceRecipe> Recipes { get; } = new();

        public BlastFurnaceRecipeRegistry(ICoreAPI api, string path)
        {
            this.api = api;
            this.path = path;
        }

        public void LoadRecipes()
        {
            Recipes.Clear();
            foreach (var asset in RecipeAssets.Files(api, path))
            {
                foreach (var recipe in RecipeAssets.Parse<BlastFurnaceRecipe>(asset.ToText()))
                {
                    // A recipe without a Code is dropped, since GetRecipeByCode could never return
                    // it.
                    if (recipe.Enabled && recipe.Code != null) Recipes.Add(recipe);
                }
            }
            api.Logger.Notification("[IndustrialStory] Loaded {0} blast furnace recipes", Recipes.Count);
        }

        public BlastFurnaceRecipe GetRecipeByCode(string code)
        {
            if (code == null) return null;
            // When two recipes share a code, the first one loaded wins.
            foreach (var recipe in Recipes) if (recipe.Code == code) return recipe;
            return null;
        }

        public BlastFurnaceRecipe GetRecipeForItem(ItemStack stack)
        {
            var code = stack?.Collectible?.Code;
            if (code == null) return null;
            foreach (var recipe in Recipes)
            {
                // Ore patterns may overlap, so the earliest loaded recipe with a matching pattern
                // wins.
                foreach (var ore in recipe.Ores) if (ore.WildCardMatch(code)) return recipe;
            }
            return null;
        }
    }
}
