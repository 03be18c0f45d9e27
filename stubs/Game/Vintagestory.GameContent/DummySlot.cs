// Plain stand-in for the game's throwaway slot.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null, InventoryBase inv = null) : base(inv) { itemstack = stack; }
    }
}
