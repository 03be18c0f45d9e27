/*
 * Records per player that they have been seen wading waist-deep. Each tick checks the depth and
 * sets a flag in the shared probe state, and the threshold check and the summary both read that
 * flag.
 */
using RenteVo.Config;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Discovery probe for a shipwright action-stage ritual totem clue.
    ///
    /// Fires once the player is wading waist-deep in water.
    /// </summary>
    public class ShipwrightDiscoveryProbe : IClueProbe, IDirectDiscoveryProbe
    {
        private const string KEY_WADED = "waded";

        public string ClueId { get; }
        public string RitualId { get; }
        public bool IsInitialTrigger => true;
        public bool RequiresTick => true;
        public string DirectDiscoveryToastLangKey => "rentevo:shipwright-discovery-toast";

        public ShipwrightDiscoveryProbe(string clueId, string ritualId)
        {
            ClueId = clueId;
            RitualId = ritualId;
        }

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            if (!WaistDeepWadeChecker.IsWaistDeep(player)) return;
            // The flag is stored as 1.0 and is never cleared here. Only ResetProgress removes it,
            // so a single waist-deep tick counts even if the player leaves the water before the
            // threshold is checked.
            state.Set(player.PlayerUID, KEY_WADED, 1.0);
        }

        /// <summary>
        /// Comparing against 0.5 makes the stored 1.0 read as set and the 0.0 default for an unseen
        /// player read as unset.
        /// </summary>
        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
            => state.Get(player.PlayerUID, KEY_WADED, 0.0) > 0.5;

        /// <summary>
        /// Delegates to the state's per-player reset; the wade flag is the only key this probe
        /// writes.
        /// </summary>
        public void ResetProgress(string playerUid, ClueProbeState state)
            => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
            => state.Get(playerUid, KEY_WADED, 0.0) > 0.5
                ? "wade detected"
                : "awaiting wade";
    }
}
