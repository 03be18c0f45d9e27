using RenteVo.Celestial;
using Vintagestory.API.Common;

namespace RenteVo.Totem;

/// <summary>
/// Checks the current moon phase.
///
/// Supports a HALO tolerance taken from the evaluation context: phases within
/// that many ring steps of the target also qualify (0 halo = strict).
///
/// Usage:
///   new MoonPhaseCondition { RequiredPhase = EnumMoonPhase.Full }
/// </summary>
public sealed class MoonPhaseCondition : IJourneyCondition
{
    /// <summary>
    /// The target phase. The moon must be within the context's halo steps of this phase.
    /// </summary>
    public EnumMoonPhase RequiredPhase { get; init; }

    /// <summary>
    /// The halo comes from the evaluation context, not the condition, so one condition can be
    /// strict or lenient depending on who evaluates it.
    /// </summary>
    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        int halo = ctx.MoonPhaseHalo;
        // A halo of zero or less is labelled as an exact match; whether the check itself behaves
        // that way depends on IsWithinHalo.
        string desc = halo <= 0
            ? $"MoonPhase == {RequiredPhase}"
            : $"MoonPhase within {halo} of {RequiredPhase}";

        if (!MoonClock.IsWithinHalo(ctx.MoonPhase, RequiredPhase, halo))
        {
            // The ring distance is worked out only for the failure message, to show how far off
            // the moon was.
            return new(false, desc,
                $"moon is {ctx.MoonPhase} (ring distance {MoonClock.RingDistance(ctx.MoonPhase, RequiredPhase)})");
        }

        return new(true, desc);
    }
}
