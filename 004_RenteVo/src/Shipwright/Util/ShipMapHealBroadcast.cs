using System.Collections.Generic;
using System.Linq;
using RenteVo.Systems;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Tells every client to refresh the map and lighting of the world chunk columns that hold the
    /// given cells (after fluid restored under a ship that moved away, or carves were purged).
    /// </summary>
    public static class ShipMapHealBroadcast
    {
        public static void ForCells(IReadOnlyList<BlockPos> cells)
        {
            if (cells == null || cells.Count == 0) return;
            var columns = cells.Where(c => c != null).Select(c => (X: c.X >> 5, Z: c.Z >> 5)).Distinct().ToArray();
            if (columns.Length == 0) return;
            RenteVoModSystem.RitualNet?.BroadcastShipMapHeal(new ShipMapHealPacket
            {
                CenterChunkX = columns[0].X,
                CenterChunkZ = columns[0].Z,
                RadiusChunks = 0,
                ChunkXs = columns.Select(c => c.X).ToArray(),
                ChunkZs = columns.Select(c => c.Z).ToArray(),
                FossilGateEnabled = true,
            });
        }
    }
}
