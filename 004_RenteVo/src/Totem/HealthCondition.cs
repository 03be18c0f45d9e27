namespace RenteVo.Totem;

/// <summary>
/// Checks the player's health as a fraction of its maximum: a damage condition of a stage.
///
/// Usage:
///   new HealthCondition { MaxFraction = 0.99f }  // Wounded
///   new HealthCondition { MinFraction = 1f }     // Unhurt
/// </summary>
public sealed class HealthCondition : IJourneyCondition
{
    /// <summary>Lowest health fraction (inclusive). Null = no lower bound.</summary>
    public float? MinFraction { get; init; }

    /// <summary>Highest health fraction (inclusive). Null = no upper bound.</summary>
    public float? MaxFraction { get; init; }

    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        float f = ctx.HealthFraction;
        string desc = MinFraction is not null
            ? $"Health at least {MinFraction.Value * 100:F0}%"
            : $"Health at most {(MaxFraction ?? 1f) * 100:F0}%";
        if (MinFraction is not null && f < MinFraction.Value)
            return new(false, desc, $"health is {f * 100:F0}%");
        if (MaxFraction is not null && f > MaxFraction.Value)
            return new(false, desc, $"health is {f * 100:F0}%");
        return new(true, desc);
    }
}
