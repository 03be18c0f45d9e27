/*
 * Fixed layout and sizing rules for a sail mast: a four-cell vertical column anchored at its foot,
 * cloth extension of 0 to 3 steps, and the vertical band of the mast that is stretched as the
 * cloth extends.
 */
using RenteVo.Util;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures;

public static class SailMastGeometry
{
    public const int AnchorCellIndex = 0;

    public static readonly Vec3i[] CanonicalCellOffsets =
    {
        new(0, 0, 0),
        new(0, 1, 0),
        new(0, 2, 0),
        new(0, 3, 0),
    };

    public const int MaxClothSteps = 3;
    public const float BlocksPerClothStep = 1f;

    public const float ClothWidthPerStep = 0.5f;

    /// <summary>
    /// Keeps a step count within 0..MaxClothSteps, so negative counts give 0 and counts above 3
    /// give 3.
    /// </summary>
    public static int ClampSteps(int steps)
    {
        if (steps < 0) return 0;
        if (steps > MaxClothSteps) return MaxClothSteps;
        return steps;
    }

    public static float ExtensionBlocks(int steps) => ClampSteps(steps) * BlocksPerClothStep;

    /// <summary>
    /// For example, a base width of 2 with 3 steps gives 2 + 3 × 0.5 = 3.5 blocks.
    /// </summary>
    public static float ClothWidthBlocks(float baseWidth, int steps) => baseWidth + ClampSteps(steps) * ClothWidthPerStep;

    public const float CentredMinusOrigin = -0.5f;

    public const float FootZoneTopOriginY = 1f;

    public const float FallbackHeadZoneBlocks = 1f;

    public const float MinStretchBandBlocks = 0.5f;

    /// <summary>
    /// The band starts just above the foot cell and ends at the head's bottom, but always at least
    /// 0.5 above its start. For example, a head bottom of 1.2 gives (1, 1.5).
    /// </summary>
    public static (float Origin, float EndOrigin) StretchBandOrigin(float headBottomOriginY)
    {
        float min = FootZoneTopOriginY;
        float max = System.Math.Max(headBottomOriginY, min + MinStretchBandBlocks);
        return (min, max);
    }

    public static float Stretch(float s, float a, float b, float extension) => OarCarveGeometry.StretchProjection(s, a, b, extension);

    public static readonly Vec3d StretchAxis = new(0.0, 1.0, 0.0);
}
