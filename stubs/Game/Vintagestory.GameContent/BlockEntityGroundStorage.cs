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
        public bool OnPlayerInteractStart(IPlayer player, BlockSelection bs)
        {
            var world = Api.World;
            var be = this;
            // Only slot 0 is used here; the game picks a slot from the storage layout and the spot
            // aimed at.
            var slot = be.Inventory[0];
            if (slot.Empty)
            {
                if (world.Side == EnumAppSide.Server && player.InventoryManager.ActiveHotbarSlot.TryPutInto(world, slot, 1) > 0) be.MarkDirty(true);
                return true;
            }
            if (slot.Itemstack.Collectible is IContainedInteractable ci && ci.OnContainedInteractStart(be, slot, player, bs)) return true;
            if (world.Side == EnumAppSide.Server && player.InventoryManager.ActiveHotbarSlot.Empty && slot.TryPutInto(world, player.InventoryManager.ActiveHotbarSlot, 1) > 0) be.MarkDirty(true);
            return true;
        }
        public float MeshAngle;
        public BlockFacing AttachFace;
        public bool clientsideFirstPlacement;
    }
}
