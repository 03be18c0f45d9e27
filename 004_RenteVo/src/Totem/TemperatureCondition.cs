/*
 * Checks the context's perceived temperature against optional inclusive Celsius bounds and returns
 * a ConditionResult with a range summary and, on failure, a reason. ReadValue exposes the same
 * value under the "temperature" key.
 */
using Vintagestory.API.Common.Entities;
using RenteVo.Util;

namespace RenteVo.Totem
{
    /// <summary>
    /// Met when the player's perceived temperature falls within
    /// [MinTemperature, MaxTemperature] (degrees Celsius). Either bound
    /// may be null to leave that side unbounded.
    /// </summary>
    public sealed class TemperatureCondition : IJourneyCondition, ISurveyableCondition
    {
        public string SurveyDimension => "temperature";
        public float? ReadValue(JourneyEvalContext ctx) => ctx.Temperature;
        public float? MinTemperature { get; init; }
        public float? MaxTemperature { get; init; }

        public ConditionResult Evaluate(JourneyEvalContext ctx)
        {
            float t = ctx.Temperature;
            // Values are formatted to one decimal, and a missing bound appears as -inf or +inf, so
            // it reads as unbounded on that side.
            string summary = $"Temperature in [{MinTemperature?.ToString("F1") ?? "-inf"}, {MaxTemperature?.ToString("F1") ?? "+inf"}]";
            // With MinTemperature 5.0 and a reading of 3.2, this fails with "temp is 3.2C (need >=
            // 5.0C)"; a reading of exactly 5.0 passes.
            if (MinTemperature.HasValue && t < MinTemperature.Value)
                return new ConditionResult(false, summary, $"temp is {t:F1}C (need >= {MinTemperature.Value:F1}C)");
            if (MaxTemperature.HasValue && t > MaxTemperature.Value)
                return new ConditionResult(false, summary, $"temp is {t:F1}C (need <= {MaxTemperature.Value:F1}C)");
            return new ConditionResult(true, summary, null);
        }
    }
}
