// Plain stand-in for the game's ground storage block entity.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityGroundStorage : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(4, "groundstorage", null, null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "groundstorage";
    }
}
