namespace RenteVo.Shipwright.Fixtures;

using RenteVo.Shipwright.Behaviors;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

/// <summary>
/// The outboard direction of a cell on a launched vessel — pure
/// arithmetic over the hull bounds: the direction whose boundary the
/// cell is closest to.
/// </summary>
public static class OarOutboardResolver
{
    /// <summary>The local cell + hull of <paramref name="pos"/> on the
    /// ship that owns its subdimension, or false when the ship, the
    /// position or the hull bounds are missing.</summary>
    public static bool TryGetLocal(EntityChunkyShip ship, BlockPos pos,
        out int localX, out int localZ, out Cuboidi hull)
    {
        localX = 0;
        localZ = 0;
        hull = null;
        if (ship == null || pos == null) return false;
        hull = ship.GetBehavior<EntityBehaviorShipPhysics>()?.HullBounds;
        if (hull == null) return false;
        int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
        // Each subdimension has a 16384-block slot, 4096 per row, and local 0 sits 8192 into the
        // slot; example: id 4097 puts local X 0 at 24576 and local Z 0 at 24576.
        localX = pos.X - (8192 + subDimId % 4096 * 16384);
        localZ = pos.Z - (8192 + subDimId / 4096 * 16384);
        return true;
    }

    /// <summary>Pure geometry: the index of the boundary the cell is
    /// CLOSEST to, in the order X2, X1, Z2, Z1. Ties go to the shorter
    /// span, then to the earlier index.</summary>
    public static int ResolveFromBounds(int localX, int localZ, Cuboidi hull)
    {
        if (hull == null) return -1;
        // Distance to each of the four boundaries: X2, X1, Z2, Z1.
        int toStarboard = hull.X2 - 1 - localX;
        int toPort = localX - hull.X1;
        int toBow = hull.Z2 - 1 - localZ;
        int toStern = localZ - hull.Z1;
        int[] near = { toStarboard, toPort, toBow, toStern };
        // On a tie the side whose hull span is shorter wins, so a cell equally near a long side
        // and a short end picks the short one.
        int[] span = { hull.X2 - hull.X1, hull.X2 - hull.X1, hull.Z2 - hull.Z1, hull.Z2 - hull.Z1 };
        int best = 0;
        for (int i = 1; i < near.Length; i++)
        {
            // The strict comparison keeps the earlier index on a full tie.
            if (near[i] < near[best] || (near[i] == near[best] && span[i] < span[best])) best = i;
        }
        return best;
    }

    public static int Resolve(EntityChunkyShip ship, BlockPos pos)
    {
        if (!TryGetLocal(ship, pos, out int localX, out int localZ, out var hull) || hull == null)
        {
            return -1;
        }
        return ResolveFromBounds(localX, localZ, hull);
    }

    /// <summary>The yaw direction a probe may use for the loom: only
    /// the outboard direction itself, otherwise -1. When the outboard
    /// direction is unknown (negative), the probe's direction is
    /// returned unchanged.</summary>
    public static int LoomDirection(int outboard, int probeDirIndex)
    {
        if (outboard < 0) return probeDirIndex;
        // A probe pointing anywhere but outboard yields -1, and the loom is then not drawn.
        return probeDirIndex == outboard ? outboard : -1;
    }
}
