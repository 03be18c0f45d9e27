/*
 * Six-slot pressure cooker inventory: slot 0 fuel, slot 1 water, and slots 2 to 5 for sealed cans.
 */
using Vintagestory.API.Common;

namespace GardaRio.Inventory;

public class InventoryPressureCooker : InventoryGardaRioBase
{
    public InventoryPressureCooker(string inventoryId, ICoreAPI api) : base(6, inventoryId, api)
    {
        slots[0] = new ItemSlotPressureCookerFuel(this);
        slots[1] = new ItemSlotPressureCookerWater(this);
        for (int i = 2; i <= 5; i++)
        {
            slots[i] = new ItemSlotPressureCookerCan(this);
        }
    }
}

/// <summary>Accepts sealed cans</summary>
public class ItemSlotPressureCookerCan : ItemSlot
{
    public ItemSlotPressureCookerCan(InventoryBase inventory) : base(inventory) { }

    public override bool CanHold(ItemSlot sourceSlot)
    {
        var stack = sourceSlot?.Itemstack;
        if (stack?.Collectible?.Code == null) return false;
        // Only paths starting with "can-sealed" are accepted. HeatCansWhileCooking also heats
        // "can-preserved" cans, but these cannot be placed here.
        return stack.Collectible.Code.Domain == "gardario" && stack.Collectible.Code.Path.StartsWith("can-sealed");
    }

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => base.CanTakeFrom(sourceSlot, priority) && CanHold(sourceSlot);
}
