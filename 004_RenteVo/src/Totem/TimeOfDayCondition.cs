using Vintagestory.API.Common;

namespace RenteVo.Totem;

/// <summary>
/// Checks time of day by hour (0-24 in VS).
/// Wraps around midnight: MinHour=22, MaxHour=4 means "10 PM to 4 AM".
///
/// Usage:
///   new TimeOfDayCondition { MinHour = 0, MaxHour = 6 }   // Midnight to 6 AM
///   new TimeOfDayCondition { MinHour = 18, MaxHour = 0 }  // 6 PM to Midnight (wraps)
/// </summary>
public sealed class TimeOfDayCondition : IJourneyCondition
{
    /// <summary>
    /// Start hour (0.0-24.0). VS day is 24 in-game hours long.
    /// </summary>
    public float MinHour { get; init; }

    /// <summary>
    /// End hour (0.0-24.0). If less than MinHour, the window wraps around midnight.
    /// </summary>
    public float MaxHour { get; init; }

    /// <summary>
    /// Both ends are inclusive, and MinHour greater than MaxHour means the window runs through
    /// midnight.
    /// </summary>
    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        float h = ctx.HourOfDay;
        string desc = $"TimeOfDay in [{MinHour:F1}, {MaxHour:F1}]";

        bool inRange;
        // Equal bounds fall here and match only that exact hour.
        if (MinHour <= MaxHour)
        {
            inRange = h >= MinHour && h <= MaxHour;
        }
        else
        {
            // Wraps around midnight (e.g. 22.0 to 4.0)
            inRange = h >= MinHour || h <= MaxHour;
        }

        if (!inRange)
        {
            return new(false, desc, $"hour is {h:F1}");
        }

        return new(true, desc);
    }
}
