/*
 * Declares the outcome data as init-only types: a base type carries the verdict trigger, and four
 * subtypes cover items, debuffs, block transforms and lore unlocks.
 */
namespace RenteVo.Systems
{
    /// <summary>One outcome of a ritual and the verdict it applies on; RitualOutcomeApplier acts by subtype.</summary>
    public abstract class OutcomeSpec
    {
        public OutcomeTrigger AppliesOn { get; init; }
    }

    /// <summary>
    /// Unset numbers stay 0 and unset codes stay null, since no property here has an initialiser.
    /// </summary>
    public sealed class GrantItemOutcome : OutcomeSpec
    {
        public string ItemCode { get; init; }
        public int Quantity { get; init; }
    }

    public sealed class ApplyDebuffOutcome : OutcomeSpec
    {
        public string DebuffId { get; init; }
        public float DurationHours { get; init; }
    }

    public sealed class TransformBlocksOutcome : OutcomeSpec
    {
        public string FromBlockCode { get; init; }
        public string ToBlockCode { get; init; }
        public int Radius { get; init; }
    }

    public sealed class UnlockLoreOutcome : OutcomeSpec
    {
        public string LoreKey { get; init; }
    }
}
