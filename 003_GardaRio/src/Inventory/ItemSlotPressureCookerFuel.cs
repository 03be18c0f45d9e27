/*
 * Fuel slot that accepts only items with combustible properties whose burn duration and burn
 * temperature are both positive.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GardaRio.Inventory;

public class ItemSlotPressureCookerFuel : ItemSlot
{
    public ItemSlotPressureCookerFuel(InventoryBase inventory) : base(inventory) { }

    public override bool CanHold(ItemSlot sourceSlot)
    {
        var stack = sourceSlot?.Itemstack;
        if (stack?.Collectible == null) return false;
        CombustibleProperties fuel = stack.Collectible.CombustibleProps;
        if (fuel == null) return false;
        if (fuel.BurnDuration <= 0f) return false;
        // A burn temperature of zero or below rejects the item even when it has a burn duration.
        if (fuel.BurnTemperature <= 0) return false;
        return true;
    }

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => base.CanTakeFrom(sourceSlot, priority) && CanHold(sourceSlot);
}
