/*
 * Keeps plate glass recipes as raw JsonObjects read from every domain's recipes/plateglass/ JSON
 * files. LoadRecipes empties the list first, so calling it again reloads the recipes instead of
 * duplicating them.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace IndustrialStory
{
    /// <summary>Plate glass table recipes from recipes/plateglass/, loaded on both sides.</summary>
    public class PlateGlassRecipeRegistry
    {
        private readonly ICoreAPI api;

        public List<JsonObject> Recipes { get; } = new();

        public PlateGlassRecipeRegistry(ICoreAPI api)
        {
            this.api = api;
        }

        public void LoadRecipes()
        {
            Recipes.Clear();
            foreach (var asset in RecipeAssets.Files(api, "recipes/plateglass/"))
            {
                // A file holding an array adds each element, and a single object adds one. No
                // domain is passed, so codes stay as written.
                foreach (var token in RecipeAssets.Parse<Newtonsoft.Json.Linq.JToken>(asset.ToText())) Recipes.Add(new JsonObject(token));
            }
            api.Logger.Notification("[IndustrialStory] Loaded {0} plate glass recipes", Recipes.Count);
        }
    }
}
