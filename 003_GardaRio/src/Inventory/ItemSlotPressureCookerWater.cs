/*
 * Watertight slot, four litres by default, that accepts liquid only when its code is exactly
 * game:waterportion.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GardaRio.Inventory;

public class ItemSlotPressureCookerWater : ItemSlotWatertight
{
    public ItemSlotPressureCookerWater(InventoryBase inventory, float capacityLitres = 4f)
        : base(inventory, capacityLitres) { }

    public override bool CanHold(ItemSlot sourceSlot)
    {
        var code = sourceSlot?.Itemstack?.Collectible?.Code;
        if (code == null) return false;
        // Both domain and path must match, so any other liquid is refused.
        return code.Domain == "game" && code.Path == "waterportion";
    }

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => base.CanTakeFrom(sourceSlot, priority) && CanHold(sourceSlot);
}
