using System;
using System.Collections.Generic;
using RenteVo.Util;

namespace RenteVo.Idol
{
    /// <summary>
    /// The shipyard corner totem has no mastery ladder: its tiers unlock with the
    /// shipwright-sanctification clue (stage 1 novice, 2 practiced, 3 skilled, fully decoded master),
    /// and it advances in place, popping off only at master.
    /// </summary>
    public static class ShipyardCornerTotemPolicy
    {
        public const string TEMPLATE_ID = "shipyard-corner-totem";
        private const string CLUE_ID = "shipwright-sanctification";

        public static readonly IReadOnlyList<string> TiersHighestFirst = IdolTiers.IDOL_ORDER;

        public static bool IsCornerTotem(string templateId)
            => string.Equals(templateId, TEMPLATE_ID, StringComparison.OrdinalIgnoreCase);

        /// <summary>novice 0, practiced 1, skilled 2, master 3; -1 for anything else.</summary>
        public static int TierIndex(string tier)
        {
            int i = Array.FindIndex(IdolTiers.IDOL_ORDER, t => string.Equals(t, tier, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? -1 : IdolTiers.IDOL_ORDER.Length - 1 - i;
        }

        public static bool TierIsUnlocked(IPatternKnowledgeSource knowledge, string tier)
        {
            if (knowledge == null) return false;
            int index = TierIndex(tier);
            if (index < 0) return false;
            if (index == 3) return knowledge.IsClueFullyDecoded(CLUE_ID);
            return knowledge.IsClueFullyDecoded(CLUE_ID) || knowledge.GetClueStage(CLUE_ID) >= index + 1;
        }

        /// <summary>The highest tier the knowledge unlocks, or null when none is.</summary>
        public static string HighestUnlockedTier(IPatternKnowledgeSource knowledge)
        {
            foreach (string tier in TiersHighestFirst)
                if (TierIsUnlocked(knowledge, tier)) return tier;
            return null;
        }
    }
}
