/*
 * Stage 0 of the timbersaw journey. A mined block marks this stage's threshold only when it is a
 * log and the conditions stored by the base class are met. The summary reports three states, and
 * the log test is shared with Stage 1.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Timbersaw Journey Stage 0 - Enter the Forest.
    /// Conditions (hard gate): ForestDensity > 0.7 at player POS.
    /// Trigger: break a log block.
    /// </summary>
    public class TimbersawJourneyStage0Probe : SpiritJourneyStateProbe, IBlockEventProbe
    {
        public TimbersawJourneyStage0Probe()
            : base("timbersaw", 0, isInitialTrigger: true) { }

        public void OnBlockEvent(IServerPlayer player, Vintagestory.API.MathTools.BlockPos pos, bool isMining, Block brokenBlock, ClueProbeState state)
        {
            if (!isMining) return;
            // Passes only the uid and the state, so this checks a stored conditions result rather
            // than the player's current surroundings.
            if (!AreConditionsMet(player.PlayerUID, state)) return;

            if (!IsLogBlock(brokenBlock)) return;

            SetThresholdMet(player.PlayerUID, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0) >= 1)
                return "threshold met (pending advancement)";
            if (AreConditionsMet(playerUid, state))
                return "conditions met, awaiting log chop";
            return "conditions not met (need dense forest, density > 0.7)";
        }

        public override string GetTestRecipe() => "Chop any log block while conditions are met.";

        internal static bool IsLogBlock(Block brokenBlock)
        {
            if (brokenBlock?.Code == null) return false;
            // Compares only the first dash-separated part of the code, case-insensitively. A code
            // whose first part is "log" passes, while one that merely contains "log" further along
            // does not.
            return string.Equals(brokenBlock.Code.FirstCodePart(), "log", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
