using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace IndustrialStory
{
    /// <summary>
    /// The apparatus (chemistry glassware) reactions from recipes/apparatus/. The server loads the
    /// files and keeps each one's domain and text, which a joining client gets to load the same
    /// recipes; registering resolves their stacks in a world and records the collectibles involved.
    /// </summary>
    public static class ApparatusRecipeSystem
    {
        public static List<string> SyncDomains { get; } = new();
        public static List<string> SyncJsons { get; } = new();
        public static List<ApparatusRecipe> Recipes { get; } = new();
        /// <summary>Full codes (domain included) of every stack the registered recipes use or make.</summary>
        public static HashSet<string> InvolvedCollectibleCodes { get; } = new();

        public static void LoadRecipes(ICoreAPI api)
        {
            SyncDomains.Clear();
            SyncJsons.Clear();
            foreach (var asset in RecipeAssets.Files(api, "recipes/apparatus/"))
            {
                SyncDomains.Add(asset.Location.Domain);
                SyncJsons.Add(asset.ToText());
            }
            LoadFromSync(SyncDomains.ToArray(), SyncJsons.ToArray());
            api.Logger.Notification("[IndustrialStory] Loaded {0} apparatus recipes", Recipes.Count);
        }

        public static void LoadFromSync(string[] domains, string[] jsons)
        {
            domains ??= Array.Empty<string>();
            jsons ??= Array.Empty<string>();
            Recipes.Clear();
            for (int i = 0; i < jsons.Length; i++)
            {
                // Codes without a domain belong to the file's domain.
                foreach (var recipe in RecipeAssets.Parse<ApparatusRecipe>(jsons[i], i < domains.Length ? domains[i] : null))
                {
                    if (recipe.Enabled) Recipes.Add(recipe);
                }
            }
        }

        private static IEnumerable<JsonItemStack> Stacks(ApparatusRecipe recipe)
        {
            foreach (var s in recipe.AllInputs()) if (s != null) yield return s;
            foreach (var s in new[] { recipe.endInput, recipe.product, recipe.solidByproduct, recipe.liquidByproduct }) if (s != null) yield return s;
        }

        public static void RegisterRecipes(IWorldAccessor world)
        {
            InvolvedCollectibleCodes.Clear();
            foreach (var recipe in Recipes)
            {
                foreach (var s in Stacks(recipe))
                {
                    if (s.Resolve(world, "apparatus recipe " + recipe.code)) InvolvedCollectibleCodes.Add(s.ResolvedItemstack.Collectible.Code.ToString());
                }
            }
        }
    }
}
