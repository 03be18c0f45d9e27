// Plain stand-in for the game's recipe registry: reads the cooking recipes from the assets
// recipes/cooking/*.json of every domain.
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class RecipeRegistrySystem : ModSystem
    {
        public List<CookingRecipe> CookingRecipes = new List<CookingRecipe>();
        public override void AssetsLoaded(ICoreAPI api)
        {
            foreach (var asset in api.Assets.GetMany("recipes/cooking/"))
                CookingRecipes.Add(JsonConvert.DeserializeObject<CookingRecipe>(asset.ToText()));
        }
    }
}
