// Plain stand-in for the game's crucible full of molten metal: the metal stack and its units in the stack's attributes.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockSmeltedContainer : Block
    {
        public void SetContents(ItemStack containerStack, ItemStack textureSourceStack, int units)
        {
            containerStack.Attributes.SetItemstack("contents", textureSourceStack);
            containerStack.Attributes.SetInt("units", units);
        }
    }
}
