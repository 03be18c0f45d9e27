// Plain stand-in for the game's mini-dimension accessor: its blocks live in the shared block grid in
// dimension 1 at the slot of its sub-dimension id; block entities share the side's accessor.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class BlockAccessorMovable : BlockAccessorBase, IMiniDimension
    {
        public EntityPos CurrentPos { get; set; }
        public int subDimensionId { get; set; }
        public Vec3d CenterOfMass;
        public BlockPos selectionTrackingOriginalPos { get; set; }
        private double totalMass;
        private Dictionary<long, object> chunks = new Dictionary<long, object>();
        public BlockAccessorMovable(BlockAccessorBase parent, Vec3d pos) : base(parent.world, parent.BlockEntities)
        {
            CurrentPos = new EntityPos(pos.X, pos.Y, pos.Z);
        }
        public void SetSubDimensionId(int id) => subDimensionId = id;
        public void AdjustPosForSubDimension(BlockPos pos)
        {
            pos.X += 8192 + (subDimensionId % 4096) * 16384;
            pos.Z += 8192 + (subDimensionId / 4096) * 16384;
        }
        public void MarkChunkDirty(int x, int y, int z) { }
    }
}
