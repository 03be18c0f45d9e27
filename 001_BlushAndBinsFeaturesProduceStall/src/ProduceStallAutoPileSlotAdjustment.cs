namespace BlushAndBins.Features.ProduceStalls;

/// <summary>
/// Authored per-item transform delta in the configured stall template's ESLOT_* unit space.
/// Applied on top of the generated slot workspace; storage item size is never mutated here.
/// </summary>
internal readonly struct ProduceStallAutoPileSlotAdjustment
{
    /// <summary>
    /// Multipliers of 1 and all-zero offsets and rotations, so applying this value leaves the
    /// generated pile exactly as the template places it.
    /// </summary>
    public static readonly ProduceStallAutoPileSlotAdjustment Neutral = new(
        fillWidthMultiplier: 1f,
        fillDepthMultiplier: 1f,
        xOffset: 0f,
        yOffset: 0f,
        zOffset: 0f,
        rotX: 0f,
        rotY: 0f,
        rotZ: 0f);

    /// <summary>
    /// Every parameter defaults to its neutral value, so callers name only the components an item
    /// changes; new() with no arguments equals Neutral.
    /// </summary>
    public ProduceStallAutoPileSlotAdjustment(
        float fillWidthMultiplier = 1f,
        float fillDepthMultiplier = 1f,
        float xOffset = 0f,
        float yOffset = 0f,
        float zOffset = 0f,
        float rotX = 0f,
        float rotY = 0f,
        float rotZ = 0f)
    {
        FillWidthMultiplier = fillWidthMultiplier;
        FillDepthMultiplier = fillDepthMultiplier;
        XOffset = xOffset;
        YOffset = yOffset;
        ZOffset = zOffset;
        RotX = rotX;
        RotY = rotY;
        RotZ = rotZ;
    }

    /// <summary>Multiplier on WorldWidth in ESLOT_TARGET_* (fill area width).</summary>
    public float FillWidthMultiplier { get; }

    /// <summary>Multiplier on WorldDepth in ESLOT_TARGET_* (fill area depth).</summary>
    public float FillDepthMultiplier { get; }

    /// <summary>
    /// Offsets are in the template's ESLOT_* unit space, not blocks.
    /// </summary>
    public float XOffset { get; }
    public float YOffset { get; }
    public float ZOffset { get; }

    /// <summary>Degrees; applied after width/depth fill scaling; pivot is workspace native bottom center.</summary>
    public float RotX { get; }
    /// <summary>
    /// Also degrees, with the same order and pivot as RotX.
    /// </summary>
    public float RotY { get; }
    public float RotZ { get; }
}
