/*
 * Six-slot canning pot inventory. It reuses the pressure cooker's fuel slot (0) and water slot
 * (1), and slots 2 to 5 hold sealed jars.
 */
using Vintagestory.API.Common;

namespace GardaRio.Inventory;

public class InventoryCanningPot : InventoryGardaRioBase
{
    public InventoryCanningPot(string inventoryId, ICoreAPI api) : base(6, inventoryId, api)
    {
        slots[0] = new ItemSlotPressureCookerFuel(this);
        slots[1] = new ItemSlotPressureCookerWater(this);
        for (int i = 2; i <= 5; i++)
        {
            slots[i] = new ItemSlotCanningPotJar(this);
        }
    }
}

public class ItemSlotCanningPotJar : ItemSlot
{
    public ItemSlotCanningPotJar(InventoryBase inventory) : base(inventory) { }

    public override bool CanHold(ItemSlot sourceSlot)
    {
        var code = sourceSlot?.Itemstack?.Collectible?.Code;
        if (code == null) return false;
        if (code.Domain != "gardario") return false;
        // EndsWith accepts only "-woodsealed" or "-metalsealed" paths, so "-preserved" jars cannot
        // be placed, though HeatJarsWhileCooking would heat them.
        return code.Path.EndsWith("-woodsealed") || code.Path.EndsWith("-metalsealed");
    }

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => base.CanTakeFrom(sourceSlot, priority) && CanHold(sourceSlot);
}
