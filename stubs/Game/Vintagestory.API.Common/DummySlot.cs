// Plain stand-in for the game's slot outside any inventory (previews, tooltips).
namespace Vintagestory.API.Common
{
    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null, InventoryBase inv = null) : base(inv) { itemstack = stack; }
    }
}
