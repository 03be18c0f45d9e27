namespace RenteVo.Shipwright.Fixtures;

using RenteVo.Systems;
using System;
using Vintagestory.API.MathTools;

/// <summary>
/// Where a rower sits on its hull: an offset INBOARD of the assigned
/// seat, found by <see cref="OarRowerSeatFrame.TryResolve"/>.
/// </summary>
public readonly struct OarRowerSeatSpot
{
    /// <summary>Block-aligned inboard offset along X from the assigned seat.</summary>
    public readonly int Dx;

    /// <summary>Cells above the assigned seat.</summary>
    public readonly int Dy;

    /// <summary>Block-aligned inboard offset along Z from the assigned seat.</summary>
    public readonly int Dz;

    /// <summary>Whether the spot came from the search rather than the fallback.</summary>
    public readonly bool Probed;

    /// <summary>Packs a seat spot.</summary>
    /// <param name="dx">Block-aligned inboard offset along X.</param>
    /// <param name="dy">Cells above the assigned seat.</param>
    /// <param name="dz">Block-aligned inboard offset along Z.</param>
    /// <param name="probed">Whether the spot came from the search.</param>
    public OarRowerSeatSpot(int dx, int dy, int dz, bool probed)
    {
        Dx = dx;
        Dy = dy;
        Dz = dz;
        Probed = probed;
    }

    /// <summary>The spot as a rider offset.</summary>
    public Vec3f AsRiderOffset() => new Vec3f(Dx, Dy, Dz);
}

/// <summary>
/// The yaw frame and inboard seat-spot search behind
/// <see cref="OarRowerSeatSpot"/>.
/// </summary>
public static class OarRowerSeatFrame
{
    /// <summary>Most cells along the inboard step searched before falling back.</summary>
    public const int MaxInboardCells = 4;

    /// <summary>Cells inboard of the seat in the canonical layout.</summary>
    public const int CanonicalInboardCells = 2;

    /// <summary>The canonical feet lift above the seat, in cells.</summary>
    public const int CanonicalFeetLift = 1;

    /// <summary>The open cells a rider needs above the floor.</summary>
    public const int RiderHeightCells = 2;

    /// <summary>Degrees added to the bow yaw to get the seated rider's
    /// facing yaw.</summary>
    public const float MountYawDegFacingForward = 180f;

    /// <summary>The order in which feet lifts are tried, best first:
    /// the canonical lift, then higher, then lower.</summary>
    public static readonly int[] FeetLiftPreference = { 1, 2, 0, 3 };

    /// <summary>
    /// The inboard step: the negated outboard offset from
    /// <see cref="OarWaterProbe.OutwardOffsets"/>, or (0, 0) when the
    /// index is out of range.
    /// </summary>
    /// <param name="outboardDirIndex">
    /// Index into <see cref="OarWaterProbe.OutwardOffsets"/>, or -1 unknown.
    /// </param>
    public static (int Dx, int Dz) InboardStep(int outboardDirIndex)
    {
        // Anything outside the offset table, including -1, means there is no inboard step.
        if (outboardDirIndex < 0 || outboardDirIndex >= OarWaterProbe.OutwardOffsets.Length)
        {
            return (0, 0);
        }
        var (dx, dz, _) = OarWaterProbe.OutwardOffsets[outboardDirIndex];
        return (-dx, -dz);
    }

    /// <summary>
    /// The seat yaw for a bow direction, in degrees wrapped to
    /// <c>(-180, 180]</c>: the bow's yaw plus
    /// <see cref="MountYawDegFacingForward"/>.
    /// </summary>
    /// <param name="bow">The vessel's bow direction.</param>
    public static float SeatYawDegForBow(BowDirection bow)
    {
        return Normalise180((float)(bow.ToYawRadians() * GameMath.RAD2DEG + MountYawDegFacingForward));
    }

    /// <summary>Wraps degrees to <c>(-180, 180]</c>.</summary>
    /// <param name="deg">The angle to wrap, in degrees (any magnitude).</param>
    private static float Normalise180(float deg)
    {
        float wrapped = deg % 360f;
        // After % 360, wrapped is in (-360, 360).
        if (wrapped > 180f) wrapped -= 360f;
        // Together these map exactly 180 to 180 and -180 to 180, keeping the range half-open.
        if (wrapped <= -180f) wrapped += 360f;
        return wrapped;
    }

    /// <summary>
    /// Bounded search along the inboard step: up to
    /// <see cref="MaxInboardCells"/> cells, and in each column the
    /// lifts in <see cref="FeetLiftPreference"/> order, for the first
    /// spot with a solid cell under the feet and
    /// <see cref="RiderHeightCells"/> open cells above. Returns false
    /// (with the fallback spot) as soon as a sampled cell is unknown;
    /// when nothing qualifies, returns true with the fallback spot.
    /// <paramref name="sample"/> takes offsets in the seat frame.
    /// </summary>
    public static bool TryResolve(int outboardDirIndex,
        Func<int, int, int, OarSeatCell> sample, out OarRowerSeatSpot spot)
    {
        var (stepX, stepZ) = InboardStep(outboardDirIndex);
        // With no inboard step the fallback is built with (1, 0), so the rider sits two cells
        // along +X.
        if (stepX == 0 && stepZ == 0) { spot = Fallback(1, 0); return true; }

        for (int cells = 1; cells <= MaxInboardCells; cells++)
        {
            int dx = stepX * cells, dz = stepZ * cells;
            for (int fi = 0; fi < FeetLiftPreference.Length; fi++)
            {
                var feetLift = FeetLiftPreference[fi];
                // The floor is the cell just under the feet, so a lift of 0 samples one below the
                // seat level.
                var floor = sample(dx, feetLift - 1, dz);
                // An unknown cell ends the search at once instead of skipping ahead, since a later
                // spot could be wrong in a partly loaded area.
                if (floor == OarSeatCell.Unreadable) { spot = Fallback(stepX, stepZ); return false; }
                // A floor that is not solid skips the lift; only Open counts as clear above it.
                if (floor != OarSeatCell.Solid) continue;

                bool clear = true;
                for (int h = 0; h < RiderHeightCells; h++)
                {
                    var cell = sample(dx, feetLift + h, dz);
                    if (cell == OarSeatCell.Unreadable) { spot = Fallback(stepX, stepZ); return false; }
                    if (cell != OarSeatCell.Open)
                    {
                        clear = false;
                        break;
                    }
                }
                if (clear)
                {
                    spot = new OarRowerSeatSpot(dx, feetLift, dz, probed: true);
                    return true;
                }
            }
        }

        // An exhausted search returns true, unlike an unknown cell; callers can tell a settled
        // fallback from one to retry.
        spot = Fallback(stepX, stepZ);
        return true;
    }

    /// <summary>
    /// The fallback uses the canonical two-cell inboard offset and one-cell feet lift.
    /// </summary>
    private static OarRowerSeatSpot Fallback(int stepX, int stepZ) =>
        new OarRowerSeatSpot(stepX * 2, CanonicalFeetLift, stepZ * 2, probed: false);
}
