/*
 * Sets a per-player caught flag in ClueProbeState when the fishing event reports a real catch.
 * Junk catches are ignored and nothing in this class clears the flag except ResetProgress. Ticks
 * do no work. IsThresholdMet counts the flag only when the player has completed exactly two
 * stages, so a catch made earlier still counts at stage 3.
 */
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Sanctification step 3 — observes the player catching a real fish
    /// (junk catches are ignored).
    /// </summary>
    public class ShipwrightSanctificationCatchFishProbe : IClueProbe, IFishCaughtProbe, IAdvancementCooldownOverride
    {
        private const int INTENDED_ACTION_STAGE = 3;
        private const string KEY_CAUGHT = "caught";
        private const bool JunkCounts = false;

        public string ClueId => "shipwright-sanctification";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;

        // No cooldown override.
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            // No per-tick work; observation is event-driven.
        }

        public void OnFishCaught(IServerPlayer player, Entity caughtFish, bool isRealFish, ClueProbeState state)
        {
            // A catch marked as not a real fish returns before touching state, so repeated junk
            // catches never set the flag.
            if (!isRealFish) return; // skip junk catches
            state.Set(player.PlayerUID, KEY_CAUGHT, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            // With currentActionStages = 2, this guard passes and the stored 1.0 flag decides the
            // result. With any other stage count, the result is false.
            if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
            return state.Get(player.PlayerUID, KEY_CAUGHT, 0.0) > 0.5;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            state.ResetPlayer(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_CAUGHT, 0.0) > 0.5
                ? "fish reeled in"
                : "awaiting fishing-rod catch";
        }
    }
}
