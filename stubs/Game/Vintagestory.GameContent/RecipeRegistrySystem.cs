// Plain stand-in for the game's recipe registry: its cooking recipes are the side's list read from
// the assets' recipes/cooking folders (see ApiAdditions).
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class RecipeRegistrySystem : ModSystem
    {
        public List<CookingRecipe> CookingRecipes;
        public override void AssetsLoaded(ICoreAPI api) => CookingRecipes = api.GetCookingRecipes();
    }
}
