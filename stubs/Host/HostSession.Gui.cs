// The host's `gui put <slot> [n]` and
// `gui take <slot>` click a slot of the last opened dialog's slot grid with the held stack; `offhand <code>`
// fills the left hand.
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace ModsHost
{
    public partial class HostSession
    {
        void GuiSlot(string[] a)
        {
            var open = Capi.Gui.OpenedGuis;
            int slot = I(a[1]);
            var grid = Enumerable.Reverse(open).SelectMany(d => d.SingleComposer?.Elements ?? Enumerable.Empty<GuiElement>())
                .OfType<GuiElementItemSlotGrid>().FirstOrDefault(g => g.Slots.Contains(slot));
            if (grid == null) { Out("No open slot " + slot); return; }
            grid.Click(slot, a.Length > 2 ? I(a[2]) : a[0] == "take" ? 999 : PlayerState.Inventory.ActiveHotbarSlot.StackSize, a[0] == "take");
        }

        /// <summary>`offhand <code> [n]` (or `offhand nothing`): the stack in the left hand.</summary>
        void Offhand(string code, int count)
        {
            var c = Fill(PlayerState.Inventory.OffhandHotbarSlot, code, count);
            Out(c == null ? "Offhand empty" : $"Offhand {count}x {c.Code}");
        }

        /// <summary>The server side of a dialog's slot click: only into inventories the player has open.</summary>
        void OnSlotClick(object packet)
        {
            if (packet is not SlotClickPacket p) return;
            ((PlayerInventoryManager)ServerPlayer.InventoryManager).OpenedInventories.TryGetValue(p.InventoryId, out var inv);
            if (inv == null) { Out("Inventory not open: " + p.InventoryId); return; }
            var held = ServerPlayer.InventoryManager.ActiveHotbarSlot;
            ItemSlot from = p.Take ? inv[p.SlotId] : held, to = p.Take ? held : inv[p.SlotId];
            var op = new ItemStackMoveOperation(Sapi.server, EnumMouseButton.Left, 0, EnumMergePriority.DirectMerge, p.Quantity);
            from.TryPutInto(to, ref op);
            Out($"Moved {op.MovedQuantity} into {(p.Take ? "hand" : "slot " + p.SlotId)}");
        }
    }
}
