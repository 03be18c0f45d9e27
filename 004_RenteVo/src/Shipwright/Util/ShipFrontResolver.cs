using Vintagestory.API.MathTools;
using RenteVo.Systems;
using RenteVo.Idol;
using RenteVo.Shipwright.Fixtures;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Resolves the FRONT-FACING axis of a ship — the compass bow direction —
/// from the placement rotation of its fixtures: the wheel helm first, the
/// sail as fallback, else a caller-supplied corner bow.
/// </summary>
public static class ShipFrontResolver
{
    /// <summary>
    /// Bow-axis for a placed fixture's rotation, from its PLACEMENT
    /// quarter-turn count. Maps
    /// <see cref="MultiblockFacing.FrontFacingForPlacementRotation"/> through
    /// <see cref="BowFromFacing"/>.
    /// </summary>
    public static BowDirection FrontFromFixtureRotation(int placementQuarterTurns)
    {
        return BowFromFacing(MultiblockFacing.FrontFacingForPlacementRotation(placementQuarterTurns));
    }

    /// <summary>
    /// Map a compass facing to its bow axis. Non-compass facings return
    /// <see cref="BowDirection.None"/>, which callers treat as "defer to the
    /// next authority".
    /// </summary>
    public static BowDirection BowFromFacing(BlockFacing facing)
    {
        // Only the four horizontal facings map to a bow; UP, DOWN or null fall through to None.
        if (facing == BlockFacing.NORTH) return BowDirection.North;
        if (facing == BlockFacing.EAST)  return BowDirection.East;
        if (facing == BlockFacing.SOUTH) return BowDirection.South;
        if (facing == BlockFacing.WEST)  return BowDirection.West;
        return BowDirection.None;
    }

    /// <summary>
    /// The detected bow of a ship: the wheel helm's facing (primary) or the
    /// sail's (fallback), else the caller's footprint-derived corner bow.
    /// Each fixture rotation resolves through
    /// <see cref="FrontFromFixtureRotation"/>.
    /// </summary>
    public static BowDirection Resolve(
        int? wheelQ, int? sailQ, BowDirection cornerBow)
    {
        // The wheel wins whenever its rotation gives a compass facing; the sail is used only when
        // the wheel is absent or gives None.
        if (wheelQ is int wq)
        {
            var fromWheel = FrontFromFixtureRotation(wq);
            if (fromWheel != BowDirection.None) return fromWheel;
        }
        if (sailQ is int sq)
        {
            var fromSail = FrontFromFixtureRotation(sq);
            if (fromSail != BowDirection.None) return fromSail;
        }
        // cornerBow is returned as given, even if it is None.
        return cornerBow;
    }
}
