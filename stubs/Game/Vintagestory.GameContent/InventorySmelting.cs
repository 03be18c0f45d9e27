// Plain stand-in for the game's firepit inventory: fuel, input, output and cooking slots at the firepit's position.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class InventorySmelting : InventoryGeneric
    {
        public InventorySmelting(string inventoryID, ICoreAPI api) : base(7, inventoryID, api) { }
        public BlockPos pos => Pos;
        public override void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null) => base.DidModifyItemSlot(slot, extractedStack);
    }
}
