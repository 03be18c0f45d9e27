using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace RenteVo.Shipwright.BlockEntities
{
    /// <summary>
    /// Marks a block entity inside a ship's mini-dimension as part of the launched hull (stamped at
    /// launch by HullMarkerStamper); connectivity checks seed from marked cells. Saved with the block entity.
    /// </summary>
    public class BEBehaviorHullMarker : BlockEntityBehavior
    {
        public bool IsHull;

        public BEBehaviorHullMarker(BlockEntity blockentity) : base(blockentity) { }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("shipwrightIsHull", IsHull);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            IsHull = tree.GetBool("shipwrightIsHull");
        }
    }
}
