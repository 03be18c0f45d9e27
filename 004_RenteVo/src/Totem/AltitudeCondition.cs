namespace RenteVo.Totem
{
    /// <summary>
    /// Met when the player stands within [MinAboveSeaLevel, MaxAboveSeaLevel] blocks of sea level
    /// (negative = below). Either bound may be null to leave that side unbounded.
    /// </summary>
    public sealed class AltitudeCondition : IJourneyCondition, ISurveyableCondition
    {
        public string SurveyDimension => "altitude";
        public float? ReadValue(JourneyEvalContext ctx) => (float)ctx.AltitudeAboveSeaLevel;
        public double? MinAboveSeaLevel { get; init; }
        public double? MaxAboveSeaLevel { get; init; }

        public ConditionResult Evaluate(JourneyEvalContext ctx)
        {
            double a = ctx.AltitudeAboveSeaLevel;
            string summary = $"Altitude above sea in [{MinAboveSeaLevel?.ToString("F0") ?? "-inf"}, {MaxAboveSeaLevel?.ToString("F0") ?? "+inf"}]";
            if (MinAboveSeaLevel.HasValue && a < MinAboveSeaLevel.Value)
                return new ConditionResult(false, summary, $"altitude is {a:F0} (need >= {MinAboveSeaLevel.Value:F0})");
            if (MaxAboveSeaLevel.HasValue && a > MaxAboveSeaLevel.Value)
                return new ConditionResult(false, summary, $"altitude is {a:F0} (need <= {MaxAboveSeaLevel.Value:F0})");
            return new ConditionResult(true, summary, null);
        }
    }
}
