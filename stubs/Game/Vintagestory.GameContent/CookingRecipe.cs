// Plain stand-in for the game's cooking pot recipes (recipes/cooking).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class CookingRecipe
    {
        public JsonItemStack CooksInto;
    }
}
