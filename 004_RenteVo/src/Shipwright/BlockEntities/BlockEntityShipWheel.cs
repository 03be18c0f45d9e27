using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace RenteVo.Shipwright.BlockEntities
{
    /// <summary>
    /// Ship's wheel block aboard a ship: holds the rudder setting (−1..1) the ship controller sums
    /// into steering, registered under its ship's sub-dimension while it sits in one.
    /// </summary>
    public class BlockEntityShipWheel : BlockEntity
    {
        private int registeredSubDimId = -1;

        public float WheelTurn { get; set; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (Pos.dimension != Dimensions.MiniDimensions) return;
            registeredSubDimId = Dimensions.SubDimensionIdForPos(Pos.X, Pos.Z);
            ShipControlRegistry.RegisterWheel(registeredSubDimId, this);
        }

        /// <summary>Turns the wheel one step (a quarter) to either side, up to hard over.</summary>
        public void Turn(int direction)
        {
            WheelTurn = System.Math.Clamp(WheelTurn + 0.25f * direction, -1f, 1f);
            MarkDirty(true);
        }

        public override void OnBlockRemoved() { Unregister(); base.OnBlockRemoved(); }
        public override void OnBlockUnloaded() { Unregister(); base.OnBlockUnloaded(); }

        private void Unregister()
        {
            if (registeredSubDimId >= 0) ShipControlRegistry.UnregisterWheel(registeredSubDimId, this);
            registeredSubDimId = -1;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("wheelTurn", WheelTurn);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            WheelTurn = tree.GetFloat("wheelTurn");
        }
    }
}
