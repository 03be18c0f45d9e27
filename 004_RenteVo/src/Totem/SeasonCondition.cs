using Vintagestory.API.Common;

namespace RenteVo.Totem;

/// <summary>
/// Checks the current season.
///
/// Usage:
///   new SeasonCondition { RequiredSeason = EnumSeason.Winter }
///   new SeasonCondition { RequiredSeason = EnumSeason.Summer }
/// </summary>
public sealed class SeasonCondition : IJourneyCondition
{
    /// <summary>
    /// The required season.
    /// </summary>
    public EnumSeason RequiredSeason { get; init; }

    /// <summary>
    /// Passes only when the current season equals RequiredSeason exactly; there is no tolerance for
    /// neighbouring seasons.
    /// </summary>
    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        string desc = $"Season == {RequiredSeason}";

        if (ctx.Season != RequiredSeason)
        {
            return new(false, desc, $"season is {ctx.Season}");
        }

        return new(true, desc);
    }
}
