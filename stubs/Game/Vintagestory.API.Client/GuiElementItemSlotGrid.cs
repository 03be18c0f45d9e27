// Plain stand-in for the game's item slot grid: its text lists the slots it shows.
using System;
using System.Linq;
using Vintagestory.Common;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiElementItemSlotGrid : GuiElement
    {
        public IInventory Inventory;
        public int[] Slots;
        public Action<object> SendPacket;
        /// <summary>A click on one of its slots: moves between the player's held slot and that slot (through the dialog's packet).</summary>
        public void Click(int slotId, int quantity, bool take) => SendPacket(new SlotClickPacket { InventoryId = Inventory.InventoryID, SlotId = slotId, Quantity = quantity, Take = take });
        public GuiElementItemSlotGrid(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public override string Text => string.Join(", ", Slots.Select(i => $"[{i}] {Inventory[i]}"));
    }
}
