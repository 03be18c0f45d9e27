using Vintagestory.API.Common;

namespace RenteVo.Totem;

/// <summary>
/// One flag covers both directions: require sitting, or require not sitting.
/// </summary>
public sealed class SittingCondition : IJourneyCondition
{
    /// <summary>
    /// If true, the player must be sitting. If false, the player must NOT be sitting.
    /// </summary>
    public bool RequireSitting { get; init; } = true;

    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        string desc = RequireSitting ? "Player is sitting" : "Player is not sitting";

        // Comparing the two bools handles both modes in one test; the failure text then names the
        // state that was actually found.
        if (ctx.IsSitting != RequireSitting)
        {
            return new(false, desc, RequireSitting ? "player is not sitting" : "player is sitting");
        }

        return new(true, desc);
    }
}
