using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems;

/// <summary>
/// Server-side helpers that determine whether a given gameplay context (a ward zone, a
/// leyline) overlaps land the receiving player may build on.
///
/// Uses <c>api.World.Claims.All</c> + <c>LandClaim.Intersects(Cuboidi)</c> +
/// <c>TestPlayerAccess(player, EnumBlockAccessFlags.BuildOrBreak)</c>, so every claim that
/// overlaps the box is considered, not only the one at a single position.
///
/// Return type is bool, NOT a claim — callers gate on yes/no only.
///
/// SAFE: query-only. No state mutation, no event subscription.
/// </summary>
public static class ZoneClaimCheck
{
    /// <summary>
    /// Did ANY qualifying claim overlap the ward? Builds the ward's AABB from
    /// centroid + half-extent values, walks all claims, returns true on the first
    /// intersecting claim the player has build access to.
    /// </summary>
    public static bool WardOverlapsPlayerClaim(ICoreServerAPI sapi, IPlayer player, ProtectedZone zone)
    {
        // Missing inputs answer no, which makes the caller use the wild reminder interval.
        if (sapi is null || player is null || zone is null) return false;

        int halfX = zone.HalfExtentXZ;
        int halfY = zone.HalfExtentY;
        // Z uses the effective extent while X uses HalfExtentXZ directly, so the box may be
        // non-square in XZ.
        int halfZ = zone.EffectiveHalfExtentZ;

        var box = new Cuboidi(
            zone.CentroidX - halfX,
            zone.CentroidY - halfY,
            zone.CentroidZ - halfZ,
            zone.CentroidX + halfX,
            zone.CentroidY + halfY,
            zone.CentroidZ + halfZ);

        return AnyBuildableClaimIntersects(sapi, player, box);
    }

    /// <summary>
    /// Does a qualifying player claim overlap the leyline falloff box? The box is the
    /// ±FalloffRadius halo around the nearest hotspot to (blockX, blockZ), with a deep
    /// Y slab [-30000, 30000].
    /// </summary>
    public static bool LeylineOverlapsPlayerClaim(
        ICoreServerAPI sapi,
        IPlayer player,
        double blockX,
        double blockZ)
    {
        if (sapi is null || player is null) return false;

        var cfg = RenteVoModSystem.Config;
        long seed = sapi.World.Seed;
        int tileSize = cfg.LeyLineTileSize;
        double jitterFrac = cfg.LeyLineJitter;

        // Centre the halo on the nearest hotspot, not the column the player stands in.
        (double hotX, double hotZ, _) = LeyLineSystem.FindNearestHotspot(seed, blockX, blockZ, tileSize, jitterFrac);
        // The nearest hotspot replaces the player's position entirely; blockX and blockZ only
        // select which hotspot.
        double hx = hotX;
        double hz = hotZ;
        int fr = cfg.LeyLineFalloffRadius;

        // Despite the names these hold the rounded hotspot centre, not half extents; e.g. hotspot
        // (100.6, -3.4) with radius 8 gives X 93..109 and Z -11..5.
        int halfX = (int)Math.Round(hx);
        int halfZ = (int)Math.Round(hz);

        // The slab spans every reachable height, so the test is effectively a 2D overlap in XZ.
        const int Vertical = 30000;
        var box = new Cuboidi(
            halfX - fr,
            -Vertical,
            halfZ - fr,
            halfX + fr,
            Vertical,
            halfZ + fr);

        return AnyBuildableClaimIntersects(sapi, player, box);
    }

    // ------------------------------------------------------------------
    // Shared claims-walk. Uses claims.All + Intersects rather than
    // claims.Get(BlockPos) so overlapping zones do not miss a claim.
    // ------------------------------------------------------------------

    private static bool AnyBuildableClaimIntersects(ICoreServerAPI sapi, IPlayer player, Cuboidi box)
    {
        var claims = sapi.World.Claims?.All;
        if (claims is null) return false;

        for (int i = 0; i < claims.Count; i++)
        {
            LandClaim claim = claims[i];
            if (claim is null) continue;
            if (!claim.Intersects(box)) continue;
            // Anything other than Denied counts as access, so every non-denied result qualifies.
            if (claim.TestPlayerAccess(player, EnumBlockAccessFlags.BuildOrBreak) == EnumPlayerAccessResult.Denied) continue;
            return true;
        }

        return false;
    }
}
