/*
 * Counts in-game hours a player spends at or below a configured Y level for the
 * madness-environment clue. On each tick it adds the elapsed game hours to the "hours" counter
 * while the player is deep enough. The threshold needs enough accumulated hours and also needs the
 * player to still be at depth when checked. It also reports the player's current Y as a survey
 * reading for every stage.
 */
using RenteVo.Compat;
using RenteVo.Config;
using RenteVo.Util;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes;

public class DeepDwellProbe : IClueProbe, ISurveyableProbe
{
    private readonly RitualConfig config;
    private const string KEY_HOURS = "hours";
    private const int WORLD_BOTTOM_Y = 0;

    public DeepDwellProbe(RitualConfig config)
    {
        this.config = config;
    }

    public string ClueId => "madness-environment";
    public string RitualId => "madness-consecration";
    public bool IsInitialTrigger => false;
    public bool RequiresTick => true;

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
    {
        // Skips ticks where no game time passed, so a zero or negative delta cannot change the
        // total.
        if (deltaGameHours <= 0) return;

        double playerY = player.Entity.Pos.Y;
        int thresholdY = config.DeepDwellBedrockOffset;
        // Time spent above the threshold is not added, and hours already counted are kept.
        if (playerY <= thresholdY)
        {
            state.Add(player.PlayerUID, KEY_HOURS, deltaGameHours);
        }
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
    {
        double hours = state.Get(player.PlayerUID, KEY_HOURS, 0);
        // For example, with 2 hours per step and 1.5 hours banked, this returns false regardless
        // of position.
        if (hours < config.DeepDwellHoursPerStep) return false;

        double playerY = player.Entity.Pos.Y;
        int thresholdY = config.DeepDwellBedrockOffset;
        // Even with enough hours, the step completes only while the player is still at or below
        // the threshold Y.
        return playerY <= thresholdY;
    }

    public void ResetProgress(string playerUid, ClueProbeState state)
    {
        state.ResetPlayer(playerUid);
    }

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        double hours = state.Get(playerUid, KEY_HOURS, 0);
        return $"{hours:F1}/{config.DeepDwellHoursPerStep:F1}h";
    }

    /// <summary>
    /// Returns true for any stage, so depth readings are offered throughout the clue.
    /// </summary>
    public bool SurveysStage(int currentActionStage) => true;

    public IReadOnlyList<SurveyReading> GetSurveyReadings(IServerPlayer player, IWorldAccessor world)
    {
        return new[]
        {
            new SurveyReading("rentevo:survey-madness-environment-depth",
                (float)player.Entity.Pos.Y)
        };
    }
}
