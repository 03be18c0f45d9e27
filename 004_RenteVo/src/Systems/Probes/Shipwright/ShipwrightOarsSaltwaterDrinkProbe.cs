/*
 * Records that a player finished drinking a saltwater liquid, and reports the step as done only at
 * action stage 2, one below this probe's stage 3. The drink hook sets a 1.0 flag per player. The
 * threshold check and the progress text compare it against 0.5, so the 0.0 default means "not
 * yet".
 */
using System;
using RenteVo.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Stage 2 → Stage 3 (Clue "drink of the sea"): the player finishes drinking a liquid whose
    /// code contains "saltwater".
    /// </summary>
    public class ShipwrightOarsSaltwaterDrinkProbe : IClueProbe, ILiquidDrinkProbe, IAdvancementCooldownOverride
    {
        private const int INTENDED_ACTION_STAGE = 3;
        private const string KEY_DRANK_SALT = "drankSalt";

        public string ClueId => "shipwright-oars";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnLiquidDrinkComplete(IServerPlayer player, string liquidCode, ClueProbeState state)
        {
            // Null or empty liquid codes are ignored. The combined condition is true whenever
            // "saltwater" appears anywhere in the code, in any letter case, so both
            // "SaltWater-normal" and "fresh-saltwater" would set the flag.
            if (string.IsNullOrEmpty(liquidCode)) return;
            // Match "saltwater" or any liquid code that starts with it (e.g. "saltwater", "saltwater-normal")
            if (liquidCode.StartsWith("saltwater", StringComparison.OrdinalIgnoreCase)
                || liquidCode.IndexOf("saltwater", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                state.Set(player.PlayerUID, KEY_DRANK_SALT, 1.0);
            }
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            return currentActionStages == INTENDED_ACTION_STAGE - 1
                && state.Get(player.PlayerUID, KEY_DRANK_SALT, 0.0) > 0.5;
        }

        /// <summary>
        /// Hands the reset to the state's per-player reset; no other data is held by this probe.
        /// </summary>
        public void ResetProgress(string playerUid, ClueProbeState state) { state.ResetPlayer(playerUid); }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_DRANK_SALT, 0.0) > 0.5
                ? "drank salt water"
                : "awaiting salt-water drink";
        }
    }
}
