/*
 * Compares the context's rainfall to optional inclusive bounds and returns a ConditionResult with
 * a range summary and a failure reason. ReadValue reports the same reading under the "rainfall"
 * key.
 */
using Vintagestory.API.Common.Entities;
using RenteVo.Util;

namespace RenteVo.Totem
{
    /// <summary>
    /// Met when the player's local rainfall falls in [MinRainfall, MaxRainfall].
    /// Caller is responsible for hitting the column cache.
    /// </summary>
    public sealed class RainfallCondition : IJourneyCondition, ISurveyableCondition
    {
        public string SurveyDimension => "rainfall";
        public float? ReadValue(JourneyEvalContext ctx) => ctx.Rainfall;
        public float? MinRainfall { get; init; }
        public float? MaxRainfall { get; init; }

        public ConditionResult Evaluate(JourneyEvalContext ctx)
        {
            float r = ctx.Rainfall;
            string summary = $"Rainfall in [{MinRainfall?.ToString("F2") ?? "0"}, {MaxRainfall?.ToString("F2") ?? "1"}]";
            // With MinRainfall 0.40 and rainfall 0.35, this returns false with "rainfall is 0.35
            // (need >= 0.40)"; a value equal to either bound passes.
            if (MinRainfall.HasValue && r < MinRainfall.Value)
                return new ConditionResult(false, summary, $"rainfall is {r:F2} (need >= {MinRainfall.Value:F2})");
            if (MaxRainfall.HasValue && r > MaxRainfall.Value)
                return new ConditionResult(false, summary, $"rainfall is {r:F2} (need <= {MaxRainfall.Value:F2})");
            // A null failure reason marks success; this covers both bounds being null.
            return new ConditionResult(true, summary, null);
        }
    }
}
