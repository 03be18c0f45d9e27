// Plain stand-in for the game's item slot grid: its text lists the slots it shows.
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiElementItemSlotGrid : GuiElement
    {
        public IInventory Inventory;
        public int[] Slots;
        public override string Text { get => string.Join(", ", Slots.Select(i => $"[{i}] {Inventory[i]}")); set { } }
    }
}
