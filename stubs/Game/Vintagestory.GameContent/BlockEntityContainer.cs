// Plain stand-in for the game's container block entity: an inventory saved with the block entity,
// initialised with it and dropped when the block breaks.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // No transition ticking is set up here, unlike the game's container, which ticks its
            // contents' perishing on the server.
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            Inventory.Pos = Pos;
        }
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api.World.Side == EnumAppSide.Server) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            base.OnBlockBroken(byPlayer);
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            var t = tree.GetTreeAttribute("inventory");
            if (t != null) Inventory.FromTreeAttributes(t);
        }
    }
}
