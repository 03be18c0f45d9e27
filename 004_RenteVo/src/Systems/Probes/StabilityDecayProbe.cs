using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using RenteVo.Config;
using RenteVo.Util;

namespace RenteVo.Systems.Probes
{
    /// <summary>
    /// Continuous tick probe: accumulates game hours where stability is below threshold and falling.
    /// The stability source is the same reading as the rift probe (StabilityClueGate).
    /// When own stability is effective, descent is judged against the last own sample; when ambient is
    /// effective, against the last ambient sample.
    /// </summary>
    public class StabilityDecayProbe : IClueProbe, ISurveyableProbe
    {
        private readonly RitualConfig config;
        private readonly StabilityClueGate stabilityGate;
        private const string KEY_HOURS = "hours";
        private const string KEY_LAST_STAB = "lastStab";
        // Ambient descent is judged between consecutive ambient readings.
        private const string KEY_LAST_AMB = "lastAmb";

        public StabilityDecayProbe(RitualConfig config, StabilityClueGate stabilityGate)
        {
            this.config = config;
            this.stabilityGate = stabilityGate;
        }

        public string ClueId => "madness-purpose";
        public string RitualId => "madness-consecration";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => true;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            var uid = player.PlayerUID;
            var reading = stabilityGate.GetReading(player);

            // Every available ambient sample is stored, whichever source is effective.
            double lastAmb = state.Get(uid, KEY_LAST_AMB, 0.0);
            // Storing ambient on own-branch ticks too means a switch to ambient compares with a
            // fresh sample, not one left from before the switch.
            if (reading.HasAmbient) state.Set(uid, KEY_LAST_AMB, reading.Ambient);
            double thr = config.StabilityDecayThreshold + stabilityGate.ThresholdRelaxBonus;
            if (!reading.UseAmbient)
            {
                // Own branch: descent against the player's last own sample.
                if (!reading.HasOwn) return;
                double own = reading.Own;
                // Default 1.0 lets the first sample below 1.0 count as descending.
                double priorStab = state.Get(uid, KEY_LAST_STAB, 1.0);
                state.Set(uid, KEY_LAST_STAB, own);
                bool isBelowThreshold = own < thr;
                bool isDescending = own < priorStab;
                // Hours only grow, never reset here: a rise or a stretch above threshold pauses
                // the total but keeps it.
                if (isBelowThreshold && isDescending && deltaGameHours > 0)
                {
                    state.Add(uid, KEY_HOURS, deltaGameHours);
                }
                return;
            }

            // Ambient branch: "descending" means the server's ambient reading fell since the last
            // observed reading.
            if (reading.HasOwn) state.Set(uid, KEY_LAST_STAB, reading.Own);
            bool belowAmbient = reading.Ambient < thr;
            // With no stored ambient, lastAmb is 0, so the first ambient tick cannot count as
            // descending unless ambient is negative.
            bool descendingAmbient = reading.Ambient < lastAmb;
            if (belowAmbient && descendingAmbient && deltaGameHours > 0)
            {
                double total = state.Add(uid, KEY_HOURS, deltaGameHours);
                stabilityGate.Debug($"[StabilityDecayProbe] {player.PlayerName}: AMBIENT-DESCENT " +
                    $"+{deltaGameHours:F3}h -> {total:F2}h " +
                    $"(amb {lastAmb:F3} -> {reading.Ambient:F3}, threshold {thr:F3})");
            }
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            double hours = state.Get(player.PlayerUID, KEY_HOURS, 0.0);
            return hours >= config.StabilityDecayHoursPerStep;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            state.ResetPlayer(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            double hours = state.Get(playerUid, KEY_HOURS, 0.0);
            return $"{hours:F1}/{config.StabilityDecayHoursPerStep:F1}h";
        }

        public bool SurveysStage(int currentActionStage) => true;

        /// <summary>
        /// Survey is display only. Shows the effective stability reading; nothing when neither own nor
        /// ambient stability is usable.
        /// </summary>
        public IReadOnlyList<SurveyReading> GetSurveyReadings(IServerPlayer player, IWorldAccessor world)
        {
            var reading = stabilityGate.GetReading(player);
            if (!reading.HasOwn && !reading.UseAmbient) return Array.Empty<SurveyReading>();
            return new[]
            {
                new SurveyReading("rentevo:survey-madness-purpose-stability", (float)reading.Effective)
            };
        }
    }
}
