/*
 * Checks the context's precipitation intensity against optional inclusive lower and upper bounds,
 * and exposes the same reading for surveys under the "precipitation" dimension. Evaluate tests the
 * lower bound before the upper, so when MinIntensity exceeds MaxIntensity a reading failing both
 * reports only the lower one.
 */
namespace RenteVo.Totem;

public sealed class PrecipitationCondition : IJourneyCondition, ISurveyableCondition
{
    /// <summary>
    /// Lower bound (0.0-1.0). Null = any amount.
    /// </summary>
    public float? MinIntensity { get; init; }

    /// <summary>
    /// Upper bound (0.0-1.0). Null = any amount.
    /// </summary>
    public float? MaxIntensity { get; init; }

    // ── ISurveyableCondition ──────────────────────────────────────────

    public string SurveyDimension => "precipitation";

    public float? ReadValue(JourneyEvalContext ctx) => ctx.PrecipitationIntensity;

    // ── Evaluate ──────────────────────────────────────────────────────

    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        float intensity = ctx.PrecipitationIntensity;
        // Unset bounds print as 0 and 1; for example MinIntensity 0.5 alone gives "Precipitation
        // in [0.50, 1]".
        string desc = $"Precipitation in [{MinIntensity?.ToString("F2") ?? "0"}, {MaxIntensity?.ToString("F2") ?? "1"}]";

        if (MinIntensity is not null && intensity < MinIntensity.Value)
        {
            return new(false, desc, $"precipitation is {intensity:F2} (need >= {MinIntensity.Value:F2})");
        }

        if (MaxIntensity is not null && intensity > MaxIntensity.Value)
        {
            return new(false, desc, $"precipitation is {intensity:F2} (need <= {MaxIntensity.Value:F2})");
        }

        return new(true, desc);
    }
}
