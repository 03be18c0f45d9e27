// Plain stand-in for the game's API extension methods for cooking recipes.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public static class ApiAdditions
    {
        public static List<CookingRecipe> GetCookingRecipes(this ICoreAPI api) => api.ModLoader.GetModSystem<RecipeRegistrySystem>().CookingRecipes;
        public static CookingRecipe GetCookingRecipe(this ICoreAPI api, string recipecode) =>
            api.GetCookingRecipes().FirstOrDefault(r => r.Code?.ToString() == recipecode || r.Code?.Path == recipecode);
    }
}
