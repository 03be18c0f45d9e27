using System;
namespace RenteVo.Totem;

/// <summary>
/// Checks if the player is within a certain distance of any structure.
///
/// Usage:
///   new StructureProximityCondition { MaxDistance = 10.0 }  // 10 blocks of any structure
///   new StructureProximityCondition { MaxDistance = 20.0, RequiredStructureCodeContains = "trader" }
/// </summary>
public sealed class StructureProximityCondition : IJourneyCondition, ISurveyableCondition
{
    // ── ISurveyableCondition ──────────────────────────────────────────

    public string SurveyDimension => "structuredistance";

    /// <summary>
    /// double.MaxValue means no structure was found, so no survey value is reported instead of a
    /// huge number.
    /// </summary>
    public float? ReadValue(JourneyEvalContext ctx)
        => ctx.NearestStructureDistance < double.MaxValue ? (float)ctx.NearestStructureDistance : null;

    /// <summary>
    /// Maximum allowed distance in blocks.
    /// </summary>
    public double MaxDistance { get; init; }

    /// <summary>
    /// Optional code substring that the nearest structure must contain (case-insensitive).
    /// Null = any structure qualifies.
    /// </summary>
    public string? RequiredStructureCodeContains { get; init; }

    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        string desc = RequiredStructureCodeContains is not null
            ? $"Within {MaxDistance:F0} blocks of structure containing '{RequiredStructureCodeContains}'"
            : $"Within {MaxDistance:F0} blocks of any structure";

        // Distance is checked first, and the bound is inclusive. With no structure the distance is
        // double.MaxValue, which fails unless MaxDistance is also double.MaxValue.
        if (ctx.NearestStructureDistance > MaxDistance)
        {
            // The double.MaxValue sentinel gets its own message rather than a meaningless number
            // of blocks.
            return new(false, desc,
                ctx.NearestStructureDistance < double.MaxValue
                    ? $"nearest structure is {ctx.NearestStructureDistance:F0} blocks away"
                    : "no structures found in map region");
        }

        // Only the nearest structure's code is tested. A matching structure further away does not
        // count if a different one is closer.
        if (RequiredStructureCodeContains is not null)
        {
            // A missing code fails whenever a code filter is set.
            if (ctx.NearestStructureCode is null ||
                !ctx.NearestStructureCode.Contains(RequiredStructureCodeContains, StringComparison.OrdinalIgnoreCase))
            {
                return new(false, desc,
                    $"nearest structure is '{ctx.NearestStructureCode}' (need '{RequiredStructureCodeContains}')");
            }
        }

        return new(true, desc);
    }
}
