using System;
using Vintagestory.API.Common;

namespace RenteVo.Totem;

/// <summary>
/// Checks if the player is facing a cardinal direction within a tolerance zone.
/// VS yaw: 0 = East (+X), Pi/2 = North (-Z), Pi = West (-X), 3Pi/2 = South (+Z).
///
/// Usage:
///   new FacingDirectionCondition { TargetYaw = FacingDirectionCondition.YAW_WEST, DirectionName = "west" }
///
/// Supports an optional tolerance cone. Default is +-30 degrees (0.5236 rad).
/// </summary>
public sealed class FacingDirectionCondition : IJourneyCondition
{
    public const float YAW_EAST = 0f;
    public const float YAW_NORTH = MathF.PI / 2f;
    public const float YAW_WEST = MathF.PI;
    public const float YAW_SOUTH = 3f * MathF.PI / 2f;

    /// <summary>
    /// The target yaw in radians. Use YAW_EAST, YAW_NORTH, YAW_WEST, YAW_SOUTH constants.
    /// </summary>
    public float TargetYaw { get; init; }

    /// <summary>
    /// Angular tolerance in radians. Default 0.5236 (≈30 degrees).
    /// </summary>
    public float ToleranceRadians { get; init; } = 30f * (MathF.PI / 180f); // 30 degrees

    /// <summary>
    /// Human-readable direction name, used in the survey. Optional.
    /// </summary>
    public string DirectionName { get; init; } = "target";

    /// <summary>
    /// Passes when the angle between player yaw and TargetYaw, folded onto 0..Pi, is at most the
    /// tolerance.
    /// </summary>
    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        string desc = $"Facing {DirectionName} (within {ToleranceRadians * (180f / MathF.PI):F0} deg)";
        // The absolute difference plus folding makes the test symmetric, so yaw 6.2 against East
        // (0) gives a diff of 6.2, folded to about 0.08 rad, which passes.
        float diff = MathF.Abs(ctx.PlayerYaw - TargetYaw);
        // Normalize to 0..Pi range
        float normalized = diff % (2f * MathF.PI);
        // A remainder above Pi is measured the short way round, keeping every distance within
        // 0..Pi.
        if (normalized > MathF.PI)
        {
            normalized = 2f * MathF.PI - normalized;
        }

        // Written as a negated less-or-equal so that a NaN distance fails rather than passes.
        if (!(normalized <= ToleranceRadians))
        {
            return new(false, desc,
                $"facing yaw {ctx.PlayerYaw:F2} rad ({ctx.PlayerYaw * (180f / MathF.PI):F0} deg), " +
                $"need within {ToleranceRadians * (180f / MathF.PI):F0} deg of {DirectionName}");
        }

        return new(true, desc);
    }
}
