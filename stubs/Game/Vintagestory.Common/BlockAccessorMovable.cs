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
        public bool TrackSelection;
        /// <summary>Where the mini-dimension's blocks are drawn: its slot moved onto its current position.</summary>
        public FastVec3d GetRenderOffset(float dt) => new FastVec3d(CurrentPos.X - (subDimensionId % 4096) * 16384.0 - 8192.0, CurrentPos.Y - 8192.0, CurrentPos.Z - (subDimensionId / 4096) * 16384.0 - 8192.0);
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
            pos.Y += 8192;
            pos.Z += 8192 + (subDimensionId / 4096) * 16384;
        }
        public void MarkChunkDirty(int x, int y, int z) { }
        /// <summary>Centre of mass and total mass (tonnes: a block weighs its material density in kg per m3 / 1000)
        /// from the blocks in this slot; the block accessors call it on each block write in the slot.</summary>
        public void RecalculateCenterOfMass(IWorldAccessor world)
        {
            int ox = 8192 + (subDimensionId % 4096) * 16384, oz = 8192 + (subDimensionId / 4096) * 16384;
            double sx = 0, sy = 0, sz = 0, n = 0;
            foreach (var kv in world is GameWorldBase gw ? gw.Universe.Blocks : new Dictionary<BlockPos, int>())
            {
                var p = kv.Key;
                if (kv.Value == 0 || p.dimension != 1 || Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(p.X, p.Z) != subDimensionId) continue;
                double m = (world.GetBlock(kv.Value)?.MaterialDensity ?? 0) / 1000.0;
                sx += (p.X - ox + 0.5) * m; sy += (p.Y - 8192 + 0.5) * m; sz += (p.Z - oz + 0.5) * m; n += m;
            }
            totalMass = n;
            CenterOfMass = n <= 0 ? null : new Vec3d(sx / n, sy / n, sz / n);
        }
    }
}
