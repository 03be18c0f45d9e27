/*
 * Three-slot inventory for a can press, built from slot classes that filter on item codes. Slot 0
 * takes a lid, slot 1 takes a filled can, and slot 2 is output only.
 */
using Vintagestory.API.Common;

namespace GardaRio.Inventory;

// Input: Slot 0 = Can Lid, Slot 1 = Filled Can (unsealed)
// Output: Slot 2 = Sealed Can (ItemSlotOutputOnly)
public class InventoryCanPress : InventoryGardaRioBase
{
    /// <summary>
    /// The base is created with exactly three slots, which the constructor then fills in.
    /// </summary>
    public InventoryCanPress(string inventoryId, ICoreAPI api) : base(3, inventoryId, api)
    {
        slots[0] = new ItemSlotCanPressLid(this);
        slots[1] = new ItemSlotCanPressFilledCan(this);
        slots[2] = new ItemSlotOutputOnly(this);
    }
}

/// <summary>Accepts filled cans (unsealed)</summary>
public class ItemSlotCanPressFilledCan : ItemSlot
{
    public ItemSlotCanPressFilledCan(InventoryBase inventory) : base(inventory) { }

    public override bool CanHold(ItemSlot sourceSlot)
    {
        var stack = sourceSlot?.Itemstack;
        if (stack?.Collectible?.Code == null) return false;
        // Only codes in the "gardario" domain whose path starts with "can-filled" are accepted.
        return stack.Collectible.Code.Domain == "gardario" && stack.Collectible.Code.Path.StartsWith("can-filled");
    }

    /// <summary>
    /// Joining the base check with CanHold makes merges and shift-clicks follow the same filter as
    /// direct placement.
    /// </summary>
    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => base.CanTakeFrom(sourceSlot, priority) && CanHold(sourceSlot);
}

/// <summary>Accepts only canlid</summary>
public class ItemSlotCanPressLid : ItemSlot
{
    public ItemSlotCanPressLid(InventoryBase inventory) : base(inventory) { }

    public override bool CanHold(ItemSlot sourceSlot)
    {
        var stack = sourceSlot?.Itemstack;
        if (stack?.Collectible?.Code == null) return false;
        // The path must equal "canlid" exactly, so variants with suffixes are rejected.
        return stack.Collectible.Code.Domain == "gardario" && stack.Collectible.Code.Path == "canlid";
    }

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => base.CanTakeFrom(sourceSlot, priority) && CanHold(sourceSlot);
}
