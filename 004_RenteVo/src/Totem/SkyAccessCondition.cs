namespace RenteVo.Totem;

/// <summary>
/// Checks the sunlight level at the player's position.
/// VS sunlight ranges 0-31, drops sharply once you're enclosed.
///
/// Usage:
///   new SkyAccessCondition()                    // Fully enclosed (SunLight must be 0)
///   new SkyAccessCondition { MaxSunLight = 31 } // Effectively disabled
/// </summary>
public sealed class SkyAccessCondition : IJourneyCondition, ISurveyableCondition
{
    // ── ISurveyableCondition ──────────────────────────────────────────

    public string SurveyDimension => "skylight";

    public float? ReadValue(JourneyEvalContext ctx) => ctx.SunLightLevel;

    /// <summary>
    /// Maximum allowed SunLight level (0-31). Use 0 for strict "fully enclosed" checks.
    /// Use 31 to effectively disable the condition.
    /// </summary>
    public int MaxSunLight { get; init; }

    /// <summary>
    /// There is only an upper bound. The default MaxSunLight of 0 requires complete enclosure, and
    /// 31 lets every reading pass.
    /// </summary>
    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        int level = ctx.SunLightLevel;
        // A limit of 0 gets the enclosed wording; any other limit is shown as the plain number.
        string desc = MaxSunLight == 0 ? "Enclosed (no sky access)" : $"SunLight <= {MaxSunLight}";

        if (level > MaxSunLight)
        {
            return new(false, desc, $"sun light is {level} (need <= {MaxSunLight}) -- the sky still reaches here");
        }

        return new(true, desc);
    }
}
