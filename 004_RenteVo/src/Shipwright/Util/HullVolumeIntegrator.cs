using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Buoyancy volume of a ship: walks the hull bounds (local array coordinates) of its mini-dimension
    /// and counts each solid block by the part of it that lies below the waterline.
    /// </summary>
    public static class HullVolumeIntegrator
    {
        /// <param name="depthBelowWater">Sea level minus the ship's Y: local cells below it are under water.</param>
        public static HullVolumeResult Integrate(IBlockAccessor blocks, Cuboidi bounds, double depthBelowWater)
        {
            if (blocks is not IMiniDimension dim || bounds == null) return new HullVolumeResult(0, 0);
            double displaced = 0;
            int solid = 0;
            var probe = new BlockPos(0, 0, 0, 0);
            for (int x = bounds.X1; x < bounds.X2; x++)
                for (int y = bounds.Y1; y < bounds.Y2; y++)
                    for (int z = bounds.Z1; z < bounds.Z2; z++)
                    {
                        probe.Set(x, y, z);
                        probe.SetDimension(0);
                        dim.AdjustPosForSubDimension(probe);
                        probe.SetDimension(1);
                        var block = dim.GetBlockOrNull(probe.X, probe.InternalY, probe.Z, BlockLayersAccess.Solid);
                        if (block == null || block.BlockId == 0 || block.IsLiquid()) continue;
                        solid++;
                        displaced += Math.Clamp(depthBelowWater - y, 0.0, 1.0);
                    }
            return new HullVolumeResult(displaced, solid);
        }
    }
}
