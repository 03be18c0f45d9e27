using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace RenteVo.Shipwright.BlockEntities
{
    /// <summary>
    /// Sail block aboard a ship: how far it is set (0 furled .. 1 full), which the ship controller
    /// sums into thrust; registered under its ship's sub-dimension while it sits in one.
    /// </summary>
    public class BlockEntityShipSail : BlockEntity
    {
        private int registeredSubDimId = -1;

        public float SailPosition { get; set; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (Pos.dimension != Dimensions.MiniDimensions) return;
            registeredSubDimId = Dimensions.SubDimensionIdForPos(Pos.X, Pos.Z);
            ShipControlRegistry.RegisterSail(registeredSubDimId, this);
        }

        /// <summary>Sets the sail a half step further, wrapping from full back to furled.</summary>
        public void Cycle()
        {
            SailPosition = SailPosition >= 1f ? 0f : System.Math.Min(1f, SailPosition + 0.5f);
            MarkDirty(true);
        }

        public override void OnBlockRemoved() { Unregister(); base.OnBlockRemoved(); }
        public override void OnBlockUnloaded() { Unregister(); base.OnBlockUnloaded(); }

        private void Unregister()
        {
            if (registeredSubDimId >= 0) ShipControlRegistry.UnregisterSail(registeredSubDimId, this);
            registeredSubDimId = -1;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("sailPosition", SailPosition);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            SailPosition = tree.GetFloat("sailPosition");
        }
    }
}
