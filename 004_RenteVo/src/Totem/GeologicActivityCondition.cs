/*
 * Checks the context's geologic activity against optional inclusive minimum and maximum bounds and
 * reports pass or fail with a summary. ReadValue exposes the same reading under the
 * "geologicactivity" key.
 */
using Vintagestory.API.Common.Entities;
using RenteVo.Util;

namespace RenteVo.Totem
{
    /// <summary>
    /// Met when the player's local geologic-activity read falls in
    /// [MinActivity, MaxActivity]. Caller is responsible for hitting
    /// the column cache.
    /// </summary>
    public sealed class GeologicActivityCondition : IJourneyCondition, ISurveyableCondition
    {
        public string SurveyDimension => "geologicactivity";
        public float? ReadValue(JourneyEvalContext ctx) => ctx.GeologicActivity;
        public float? MinActivity { get; init; }
        public float? MaxActivity { get; init; }

        public ConditionResult Evaluate(JourneyEvalContext ctx)
        {
            float a = ctx.GeologicActivity;
            // The summary is built before any check so that passing and failing results carry the
            // same range text, with 0 or 1 printed for a null bound.
            string summary = $"GeologicActivity in [{MinActivity?.ToString("F2") ?? "0"}, {MaxActivity?.ToString("F2") ?? "1"}]";
            if (MinActivity.HasValue && a < MinActivity.Value)
                return new ConditionResult(false, summary, $"activity is {a:F2} (need >= {MinActivity.Value:F2})");
            // This is reached only when the minimum passed or is null, so when both bounds fail at
            // once, the minimum's message is the one reported.
            if (MaxActivity.HasValue && a > MaxActivity.Value)
                return new ConditionResult(false, summary, $"activity is {a:F2} (need <= {MaxActivity.Value:F2})");
            return new ConditionResult(true, summary, null);
        }
    }
}
