// Plain stand-in for the game's recipe list accessors: each side's lists are read once from the
// recipe folders of the assets (every domain) on first use.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public static class ApiAdditions
    {
        static readonly ConditionalWeakTable<ICoreAPI, Dictionary<string, object>> lists = new();

        /// <summary>
        /// Reads the recipe files straight from the assets on first use and caches them per API
        /// object, whereas the game's lists come from its recipe registries.
        /// </summary>
        static List<T> Get<T>(ICoreAPI api, string folder)
        {
            var byFolder = lists.GetOrCreateValue(api);
            if (byFolder.TryGetValue(folder, out var list)) return (List<T>)list;
            var loaded = new List<T>();
            foreach (var recipes in api.Assets.GetMany<T[]>(api.Logger, "recipes/" + folder + "/").Values) loaded.AddRange(recipes);
            byFolder[folder] = loaded;
            return loaded;
        }

        public static List<ClayFormingRecipe> GetClayformingRecipes(this ICoreAPI api) => Get<ClayFormingRecipe>(api, "clayforming");
        public static List<CookingRecipe> GetCookingRecipes(this ICoreAPI api) => Get<CookingRecipe>(api, "cooking");
        public static CookingRecipe GetCookingRecipe(this ICoreAPI api, string recipecode) =>
            api.GetCookingRecipes().FirstOrDefault(r => r.Code?.ToString() == recipecode || r.Code?.Path == recipecode);
        public static List<AlloyRecipe> GetMetalAlloys(this ICoreAPI api) => Get<AlloyRecipe>(api, "alloy");
    }
}
