/*
 * An immutable set of beam geometry and lighting values (length, near and far radius, scales, band
 * count, core and halo), all fixed at construction. Zero gives a beam with zero length and zero
 * intensities, with scales, softness and fade exponent at 1 and two radial bands.
 */
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon;

public readonly struct BeamShape
{
    public required float LengthBlocks { get; init; }
    public required float NearRadiusBlocks { get; init; }
    public required float FarRadiusBlocks { get; init; }
    public required float HorizontalScale { get; init; }
    public required float VerticalScale { get; init; }
    public required float RadialBands { get; init; }

    public required float CoreRadiusFraction { get; init; }
    public required float RadialSoftness { get; init; }
    public required float LengthFadePow { get; init; }
    public required float HaloIntensity { get; init; }
    public required float CoreIntensity { get; init; }

    public static readonly BeamShape Zero = new()
    {
        LengthBlocks = 0, NearRadiusBlocks = 0, FarRadiusBlocks = 0,
        HorizontalScale = 1f, VerticalScale = 1f, RadialBands = 2,
        CoreRadiusFraction = 0, RadialSoftness = 1f, LengthFadePow = 1f,
        HaloIntensity = 0f, CoreIntensity = 0f,
    };
}
