// Plain stand-in for the game's bucket block entity: the angle its mesh is turned by and the one slot
// its liquid stands in.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityBucket : BlockEntityContainer
    {
        public float MeshAngle;
        readonly InventoryGeneric inventory = new InventoryGeneric(1, null, null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "bucket";
    }
}
