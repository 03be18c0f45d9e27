// Plain stand-in for the game's throwaway inventory.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class DummyInventory : InventoryGeneric
    {
        public DummyInventory(ICoreAPI api, int quantitySlots = 1) : base(quantitySlots, "dummy-" + System.Guid.NewGuid(), api) { }
    }
}
