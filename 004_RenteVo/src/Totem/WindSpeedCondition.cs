/*
 * Checks the context's wind speed against optional inclusive bounds held as doubles and returns
 * pass or fail with a summary and a reason. ReadValue gives the reading under the "windspeed" key.
 */
using Vintagestory.API.Common.Entities;
using RenteVo.Util;

namespace RenteVo.Totem
{
    /// <summary>
    /// Met when the player's local wind speed falls in
    /// [MinSpeed, MaxSpeed]. Caller is responsible for hitting the
    /// column cache.
    /// </summary>
    public sealed class WindSpeedCondition : IJourneyCondition, ISurveyableCondition
    {
        public string SurveyDimension => "windspeed";
        /// <summary>
        /// The double reading is narrowed to float here, while Evaluate compares the full double
        /// against the bounds.
        /// </summary>
        public float? ReadValue(JourneyEvalContext ctx) => (float)ctx.WindSpeed;
        public double? MinSpeed { get; init; }
        public double? MaxSpeed { get; init; }

        public ConditionResult Evaluate(JourneyEvalContext ctx)
        {
            double s = ctx.WindSpeed;
            // A null minimum prints as 0 and a null maximum as inf; neither one is checked.
            string summary = $"WindSpeed in [{MinSpeed?.ToString("F2") ?? "0"}, {MaxSpeed?.ToString("F2") ?? "inf"}]";
            if (MinSpeed.HasValue && s < MinSpeed.Value)
                return new ConditionResult(false, summary, $"wind is {s:F2} (need >= {MinSpeed.Value:F2})");
            if (MaxSpeed.HasValue && s > MaxSpeed.Value)
                return new ConditionResult(false, summary, $"wind is {s:F2} (need <= {MaxSpeed.Value:F2})");
            return new ConditionResult(true, summary, null);
        }
    }
}
