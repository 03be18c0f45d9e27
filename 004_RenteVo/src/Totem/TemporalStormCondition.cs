namespace RenteVo.Totem;

/// <summary>
/// Checks temporal storm state.
/// Two modes: require storm active, or require NO storm.
/// </summary>
public sealed class TemporalStormCondition : IJourneyCondition
{
    /// <summary>
    /// If true, require a temporal storm to be active. If false, require NO storm.
    /// </summary>
    public bool RequireActive { get; init; } = true;

    /// <summary>
    /// Minimum storm strength (0.0-1.0) when RequireActive is true.
    /// Null = any active storm qualifies.
    /// </summary>
    public float? MinStrength { get; init; }

    /// <summary>
    /// Storm strength is only looked at in the active mode; when no storm is required, MinStrength
    /// is ignored.
    /// </summary>
    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        string desc = RequireActive
            ? $"Temporal storm active{(MinStrength is not null ? $" (strength >= {MinStrength.Value:F2})" : "")}"
            : "No temporal storm";

        if (RequireActive)
        {
            if (!ctx.IsTemporalStormActive)
            {
                return new(false, desc, "no storm active");
            }

            // The bound is inclusive: a strength of exactly MinStrength passes.
            if (MinStrength is not null && ctx.TemporalStormStrength < MinStrength.Value)
            {
                return new(false, desc, $"storm strength is {ctx.TemporalStormStrength:F2} (need >= {MinStrength.Value:F2})");
            }
        }
        else
        {
            // Any active storm fails this mode, whatever its strength.
            if (ctx.IsTemporalStormActive)
            {
                return new(false, desc, "storm is active");
            }
        }

        return new(true, desc);
    }
}
