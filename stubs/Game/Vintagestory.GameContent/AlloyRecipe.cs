// Plain stand-in for the game's metal alloy recipes (recipes/alloy).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class AlloyRecipe
    {
        public JsonItemStack Output;
    }
}
