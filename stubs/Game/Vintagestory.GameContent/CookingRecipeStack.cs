// Plain stand-in for the game's cooking recipe stack.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class CookingRecipeStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public JsonItemStack CookedStack;
    }
}
