using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// What the world's surface says about ocean and land, as a coarse mask: one pixel per
    /// BlocksPerPixel square, valued 0 (land) to 255 (open ocean) from the share of sampled surface
    /// columns topped with salt water. Values below Threshold count as land.
    /// </summary>
    public sealed class OceanMaskOracle
    {
        private const int SamplesPerAxis = 4;
        private readonly IWorldAccessor _world;

        public int BlocksPerPixel { get; }
        public int Threshold { get; }

        private OceanMaskOracle(IWorldAccessor world, int blocksPerPixel, int threshold)
        {
            _world = world;
            BlocksPerPixel = blocksPerPixel;
            Threshold = threshold;
        }

        public static bool TryCreate(ICoreServerAPI sapi, out OceanMaskOracle oracle, out string reason, int threshold)
        {
            oracle = null;
            reason = "";
            if (sapi?.World?.BlockAccessor == null) { reason = "no server world"; return false; }
            if (threshold <= 0 || threshold > 255) { reason = $"threshold {threshold} is outside 1..255"; return false; }
            oracle = new OceanMaskOracle(sapi.World, 32, threshold);
            return true;
        }

        public int BlockToPixel(int block) => (int)System.Math.Floor(block / (double)BlocksPerPixel);

        public bool IsLand(int oceanicity) => oceanicity < Threshold;

        /// <summary>The (2r+1)² pixels around a block position, row by row (z), and the window's first pixel.</summary>
        public (int[] values, int pixelMinX, int pixelMinZ, int size) SampleAround(int blockX, int blockZ, int radiusPx)
        {
            int size = 2 * radiusPx + 1, minX = BlockToPixel(blockX) - radiusPx, minZ = BlockToPixel(blockZ) - radiusPx;
            var values = new int[size * size];
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                    values[row * size + col] = Oceanicity(minX + col, minZ + row);
            return (values, minX, minZ, size);
        }

        private int Oceanicity(int pixelX, int pixelZ)
        {
            var accessor = _world.BlockAccessor;
            int salt = 0, step = BlocksPerPixel / SamplesPerAxis;
            var pos = new BlockPos(0, 0, 0);
            for (int i = 0; i < SamplesPerAxis; i++)
                for (int j = 0; j < SamplesPerAxis; j++)
                {
                    int x = pixelX * BlocksPerPixel + i * step + step / 2, z = pixelZ * BlocksPerPixel + j * step + step / 2;
                    pos.Set(x, accessor.GetRainMapHeightAt(x, z), z);
                    var block = accessor.GetBlock(pos);
                    if (block?.LiquidCode == "saltwater" || block?.Code?.Path.StartsWith("saltwater") == true) salt++;
                }
            return salt * 255 / (SamplesPerAxis * SamplesPerAxis);
        }
    }
}
