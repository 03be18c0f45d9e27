// Plain stand-in for the game's ground storage block entity.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockEntityGroundStorage : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(4, "groundstorage", null, null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "groundstorage";
        public float MeshAngle;
        public BlockFacing AttachFace;
        public bool clientsideFirstPlacement;
        /// <summary>Puts one of the held items into the first empty slot.</summary>
        public bool OnPlayerInteractStart(IPlayer player, BlockSelection bs)
        {
            var slot = System.Linq.Enumerable.FirstOrDefault(inventory, s => s.Empty);
            if (slot == null || Api.Side != EnumAppSide.Server || player.InventoryManager.ActiveHotbarSlot.TryPutInto(Api.World, slot, 1) == 0) return false;
            MarkDirty(true);
            return true;
        }
    }
}
