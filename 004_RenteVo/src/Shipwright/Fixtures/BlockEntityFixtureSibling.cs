using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Sibling BE for multiblock fixtures.
    ///
    /// Every block in a fixture's footprint other than the anchor's own position carries one
    /// of these. The BE only stores a back-pointer to the anchor's absolute world position;
    /// the anchor BE owns the seat registration and the per-tick logic. The sibling BE's only
    /// live job is to forward <c>OnBlockRemoved</c> to the placement engine, which then tears
    /// the rest of the multiblock down.
    /// </summary>
    public class BlockEntityFixtureSibling : BlockEntity
    {
        private const string KEY_ANCHOR_X = "ra:fix:anchor.x";
        private const string KEY_ANCHOR_Y = "ra:fix:anchor.y";
        private const string KEY_ANCHOR_Z = "ra:fix:anchor.z";
        private const string KEY_ANCHOR_DIM = "ra:fix:anchor.dim";

        /// <summary>
        /// Stored as a copy so later mutation of the caller's BlockPos cannot move the
        /// back-pointer.
        /// </summary>
        private BlockPos _anchorPos;
        /// <summary>
        /// Set before TearDown because tearing down breaks every sibling, including possibly this
        /// block again; the flag stops this entity from starting a second, recursive teardown.
        /// </summary>
        private bool _tearingDown;

        public void SetAnchorPos(BlockPos anchorPos)
        {
            _anchorPos = anchorPos != null ? anchorPos.Copy() : null;
            MarkDirty();
        }

        public BlockPos GetAnchorPos() => _anchorPos != null ? _anchorPos.Copy() : null;

        public override void OnBlockRemoved()
        {
            // Only the server collapses the multiblock; a sibling with no anchor link removes just
            // itself.
            if (Api?.Side == EnumAppSide.Server && !_tearingDown)
            {
                BlockPos anchor = GetAnchorPos();
                if (anchor != null)
                {
                    _tearingDown = true;
                    // Both the anchor and this sibling's own position are passed so the helper can
                    // locate the assembly from either end.
                    MultiblockFixturePlacementHelper.TearDown(Api.World, anchor, Pos);
                }
            }
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            // Chunk unload leaves the multiblock untouched; only an actual removal
            // (OnBlockRemoved above) collapses the assembly.
            base.OnBlockUnloaded();
        }

        // -------------------------------------------------------------------
        // Tree-attribute persistence — the anchor link survives chunk unload/load.
        // -------------------------------------------------------------------

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // With no anchor link nothing is written, so on load HasAttribute fails and the link
            // reads back as null.
            if (_anchorPos != null)
            {
                tree.SetInt(KEY_ANCHOR_X, _anchorPos.X);
                tree.SetInt(KEY_ANCHOR_Y, _anchorPos.Y);
                tree.SetInt(KEY_ANCHOR_Z, _anchorPos.Z);
                tree.SetInt(KEY_ANCHOR_DIM, _anchorPos.dimension);
            }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Presence of the X key stands for the whole link; the dimension key defaults to 0
            // when absent.
            if (tree.HasAttribute(KEY_ANCHOR_X))
            {
                _anchorPos = new BlockPos(
                    tree.GetInt(KEY_ANCHOR_X),
                    tree.GetInt(KEY_ANCHOR_Y),
                    tree.GetInt(KEY_ANCHOR_Z),
                    tree.GetInt(KEY_ANCHOR_DIM, 0));
            }
            else
            {
                _anchorPos = null;
            }
        }
    }
}
