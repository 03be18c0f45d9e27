// Plain stand-in for the game's knapping recipe: what the knapped stone turns into.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class KnappingRecipe
    {
        public int RecipeId;
        public JsonItemStack Output;
    }
}
