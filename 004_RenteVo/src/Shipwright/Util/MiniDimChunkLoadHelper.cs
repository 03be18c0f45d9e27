using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Helpers for checking chunk load state before reading or writing blocks, for
/// main-world and mini-dim positions.
///
/// Use <see cref="IsLoadedNeighborhood"/> for a cheap read-only check: returns false
/// when any chunk in the radius is null. Callers can call this BEFORE writing blocks;
/// if false, skip the event and let a later tick retry once chunks have loaded.
///
/// Use <see cref="GetChunkForBe"/> to get the chunk for a block entity position,
/// dispatched by the position's sub-dimension id.
/// </summary>
public static class MiniDimChunkLoadHelper
{
    /// <summary>
    /// Cheap read-only check that every main-world chunk in a
    /// <c>(2 * radius + 1)^3</c> cube around <paramref name="pos"/> is loaded.
    /// For mini-dim positions, returns whether a ship exists for the position's
    /// sub-dimension id.
    /// </summary>
    public static bool IsLoadedNeighborhood(IWorldAccessor? world, BlockPos? pos, int radiusBlocks)
    {
        if (world is null || pos is null)
        {
            return false;
        }

        int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
        // Positions at or above this sub-dimension id are treated as ship space, and radiusBlocks
        // is ignored for them.
        if (subDimId >= 1_000_000)
        {
            // Mini-dim position: loaded when the owning ship can be resolved.
            return BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out var ship);
        }

        // Integer division gives the containing chunk only for non-negative coordinates.
        int chunkX = pos.X / GlobalConstants.ChunkSize;
        int chunkY = pos.Y / GlobalConstants.ChunkSize;
        int chunkZ = pos.Z / GlobalConstants.ChunkSize;
        // Rounds up, so radiusBlocks 1..32 checks one chunk out (with a ChunkSize of 32), 33
        // checks two, and 0 checks only the position's own chunk.
        int radiusChunks = (radiusBlocks + GlobalConstants.ChunkSize - 1) / GlobalConstants.ChunkSize;

        for (int dx = -radiusChunks; dx <= radiusChunks; dx++)
        {
            for (int dy = -radiusChunks; dy <= radiusChunks; dy++)
            {
                for (int dz = -radiusChunks; dz <= radiusChunks; dz++)
                {
                    // The first missing chunk returns false without checking the rest.
                    var c = world.BlockAccessor.GetChunk(chunkX + dx, chunkY + dy, chunkZ + dz);
                    if (c is null)
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the chunk for a block entity's position: subDimId &gt;= 1_000_000 routes
    /// through the ship's <see cref="IMiniDimension"/> wrapper; everything else routes through
    /// the world's block accessor. Null if the ship is gone or the chunk isn't
    /// currently loaded.
    /// </summary>
    public static IWorldChunk? GetChunkForBe(IWorldAccessor? world, BlockPos? pos)
    {
        if (world is null || pos is null)
        {
            return null;
        }

        int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
        if (subDimId < 1_000_000)
        {
            return world.BlockAccessor.GetChunkAtBlockPos(pos);
        }
        // Returns null both when no ship matches the id and when the ship has no dimension.
        if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out var ship)
            || ship?.Dimension is null)
        {
            return null;
        }
        // The ship's chunks are addressed with InternalY, not Y.
        return ship.Dimension.GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z);
    }
}
