/*
 * Tests the context's forest density against two optional, inclusive bounds and returns a
 * ConditionResult with a range summary and, on failure, a reason. ReadValue gives the same reading
 * under the "forestdensity" key.
 */
using Vintagestory.API.Common.Entities;
using RenteVo.Util;

namespace RenteVo.Totem
{
    /// <summary>
    /// Met when the player's local forest density falls in
    /// [MinDensity, MaxDensity]. Caller is responsible for hitting
    /// the column cache.
    /// </summary>
    public sealed class ForestDensityCondition : IJourneyCondition, ISurveyableCondition
    {
        public string SurveyDimension => "forestdensity";
        public float? ReadValue(JourneyEvalContext ctx) => ctx.ForestDensity;
        public float? MinDensity { get; init; }
        public float? MaxDensity { get; init; }

        public ConditionResult Evaluate(JourneyEvalContext ctx)
        {
            float d = ctx.ForestDensity;
            // A null bound is never checked; the summary prints 0 for a missing minimum and 1 for
            // a missing maximum.
            string summary = $"ForestDensity in [{MinDensity?.ToString("F2") ?? "0"}, {MaxDensity?.ToString("F2") ?? "1"}]";
            // The lower bound is checked first: with MinDensity 0.30, a density of 0.25 fails as
            // "density is 0.25 (need >= 0.30)", while exactly 0.30 passes.
            if (MinDensity.HasValue && d < MinDensity.Value)
                return new ConditionResult(false, summary, $"density is {d:F2} (need >= {MinDensity.Value:F2})");
            if (MaxDensity.HasValue && d > MaxDensity.Value)
                return new ConditionResult(false, summary, $"density is {d:F2} (need <= {MaxDensity.Value:F2})");
            return new ConditionResult(true, summary, null);
        }
    }
}
