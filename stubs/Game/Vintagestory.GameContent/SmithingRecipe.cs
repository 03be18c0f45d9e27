// Plain stand-in for the game's smithing recipe: what the anvil work turns into.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class SmithingRecipe
    {
        public int RecipeId;
        public JsonItemStack Output;
    }
}
