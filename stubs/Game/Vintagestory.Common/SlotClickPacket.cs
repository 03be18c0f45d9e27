// Plain stand-in for the game's inventory click packet: which slot of which inventory, how many,
// and whether the held stack goes in or the slot's stack comes out.
namespace Vintagestory.Common
{
    public class SlotClickPacket
    {
        public string InventoryId;
        public int SlotId;
        public int Quantity;
        public bool Take;
    }
}
