using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Re-runs the sunlight pass over a ship's chunk columns in the mini-dimension layer so the hull's
    /// absorption is baked in (ship interiors stay dark rather than tracking outdoor light).
    /// </summary>
    public static class ShipMiniDimSunlightHelper
    {
        private const int MiniDimBlockOffset = 512 * 16;
        private const int DefaultTopLocalChunkY = 3;

        /// <summary>Relights every world chunk column the hull bounds cover; false when any column failed.</summary>
        public static bool RelightShip(ICoreServerAPI sapi, IMiniDimension dim, int subDimId, Cuboidi hullBounds,
            out int columnsOk, out int columnsFailed)
        {
            columnsOk = columnsFailed = 0;
            if (sapi?.World is not ServerMain server || dim == null || hullBounds == null) return false;
            int originX = MiniDimBlockOffset + (subDimId % 4096) * 16384;
            int originZ = MiniDimBlockOffset + (subDimId / 4096) * 16384;
            int topLocalChunkY = System.Math.Min(hullBounds.MaxY / 32, DefaultTopLocalChunkY);
            for (int wx = (hullBounds.MinX + originX) / 32; wx <= (hullBounds.MaxX + originX) / 32; wx++)
                for (int wz = (hullBounds.MinZ + originZ) / 32; wz <= (hullBounds.MaxZ + originZ) / 32; wz++)
                {
                    if (AssembleColumnFromProvider(server, wx, wz, topLocalChunkY)) columnsOk++;
                    else columnsFailed++;
                }
            return columnsFailed == 0;
        }

        /// <summary>Sunlight pass over a freshly loaded column of the mini-dimension layer.</summary>
        public static bool WalkColumnAtDim1(ServerMain server, IWorldChunk[] chunks, int chunkX, int chunkZ)
            => chunks != null && AssembleColumnFromProvider(server, chunkX, chunkZ, chunks.Length - 1);

        /// <summary>Assembles one column of the mini-dimension layer (chunk Y 0..topLocalChunkY) and relights it;
        /// false for a column outside that layer's slots.</summary>
        public static bool AssembleColumnFromProvider(ServerMain server, int chunkX, int chunkZ, int topLocalChunkY)
        {
            if (server == null || topLocalChunkY < 0) return false;
            if (chunkX * 32 < MiniDimBlockOffset || chunkZ * 32 < MiniDimBlockOffset) return false;
            for (int cy = 0; cy <= topLocalChunkY; cy++)
                server.WorldMap.UpdateLighting(0, 0, new BlockPos(chunkX * 32, cy * 32, chunkZ * 32, 1));
            return true;
        }
    }
}
