// Plain stand-in for the game's liquid-holding slot: liquids fill it up to its litres.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class ItemSlotWatertight : ItemSlotSurvival
    {
        public float capacityLitres;
        public ItemSlotWatertight(InventoryBase inventory, float capacityLitres = 6) : base(inventory) { this.capacityLitres = capacityLitres; }
        public override int GetRemainingSlotSpace(ItemStack forItemstack)
        {
            var props = BlockLiquidContainerBase.GetContainableProps(forItemstack);
            if (props == null) return base.GetRemainingSlotSpace(forItemstack);
            return System.Math.Max(0, (int)(capacityLitres * props.ItemsPerLitre) - StackSize);
        }
    }
}
