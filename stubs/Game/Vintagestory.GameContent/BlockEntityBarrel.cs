// Plain stand-in for the game's barrel block entity: a two-slot container that can be sealed.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityBarrel : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(2, "barrel", null, null);
        public bool Sealed;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "barrel";
    }
}
