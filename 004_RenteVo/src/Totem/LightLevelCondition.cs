namespace RenteVo.Totem;

/// <summary>
/// Checks the block light level at the player's position.
/// VS block light ranges 0-31.
///
/// Usage:
///   new LightLevelCondition { MaxLevel = 4 }   // Very dark
///   new LightLevelCondition { MinLevel = 20 }  // Very bright
/// </summary>
public sealed class LightLevelCondition : IJourneyCondition, ISurveyableCondition
{
    // ── ISurveyableCondition ──────────────────────────────────────────

    public string SurveyDimension => "lightlevel";

    public float? ReadValue(JourneyEvalContext ctx) => ctx.BlockLightLevel;

    /// <summary>
    /// Minimum light level (0-31, inclusive). Null = no lower bound.
    /// </summary>
    public int? MinLevel { get; init; }

    /// <summary>
    /// Maximum light level (0-31, inclusive). Null = no upper bound.
    /// </summary>
    public int? MaxLevel { get; init; }

    /// <summary>
    /// Both bounds are optional and inclusive, and an unset bound places no limit on that side.
    /// </summary>
    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        int level = ctx.BlockLightLevel;
        // The 0 and 31 shown for unset bounds appear in the label only; they are never enforced.
        string desc = $"BlockLight in [{MinLevel?.ToString() ?? "0"}, {MaxLevel?.ToString() ?? "31"}]";

        // The minimum is tested first, so inverted bounds report only the below-minimum failure.
        if (MinLevel is not null && level < MinLevel.Value)
        {
            return new(false, desc, $"block light is {level} (need >= {MinLevel.Value})");
        }

        if (MaxLevel is not null && level > MaxLevel.Value)
        {
            return new(false, desc, $"block light is {level} (need <= {MaxLevel.Value})");
        }

        return new(true, desc);
    }
}
