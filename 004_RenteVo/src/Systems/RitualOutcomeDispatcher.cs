using System;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server-side outcome dispatcher for completed rituals.
    ///
    /// Returns the subset of the definition's OutcomeSpecs whose
    /// <see cref="OutcomeSpec.AppliesOn"/> tag matches the completion verdict.
    /// </summary>
    public static class RitualOutcomeDispatcher
    {
        /// <summary>
        /// Returns the subset of <paramref name="def"/>.Outcomes that match
        /// the completion verdict. Always preserves the original list order
        /// so multiple matching outcomes dispatch deterministically.
        /// </summary>
        public static IReadOnlyList<OutcomeSpec> Dispatch(RitualDefinition def, RitualCompletion completion)
        {
            // A null def.Outcomes is not checked and would throw when read.
            if (def == null) throw new ArgumentNullException(nameof(def));

            // Returns a new list, so callers cannot change the definition through the result.
            var matching = new List<OutcomeSpec>(def.Outcomes.Count);
            foreach (var o in def.Outcomes)
            {
                // An unknown trigger value throws instead of being skipped, so a bad definition
                // fails the whole dispatch.
                if (Matches(o.AppliesOn, completion))
                {
                    matching.Add(o);
                }
            }
            return matching;
        }

        private static bool Matches(OutcomeTrigger trigger, RitualCompletion completion)
        {
            switch (trigger)
            {
                // Always matches every completion verdict, including any other than Success or
                // Failure.
                case OutcomeTrigger.Always:
                    return true;
                case OutcomeTrigger.OnSuccess:
                    return completion == RitualCompletion.Success;
                case OutcomeTrigger.OnFailure:
                    return completion == RitualCompletion.Failure;
                default:
                    // Any new OutcomeTrigger value needs a case here; without one it fails at
                    // dispatch time.
                    throw new ArgumentOutOfRangeException(nameof(trigger), trigger, "unknown OutcomeTrigger");
            }
        }
    }
}
