/*
 * Gates the madness-stage2 clue in two phases, using the clue progression tracker and the scroll
 * clue registry. At action stage 0 the step completes once enough sibling clues in the same ritual
 * have reached stage 2 or more. At later stages it requires the player to know the ward-idol
 * pattern. ForceAdvanceIfPatternKnown can push a player from action stage 1 onward as soon as the
 * pattern is known. OnTick does no work. Progress comes from IsThresholdMet and the forced
 * advance.
 */
using RenteVo.Config;
using RenteVo.Idol;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes;

public class KnowledgeGateProbe : IClueProbe
{
    private readonly ICoreServerAPI sapi;
    private readonly RitualConfig config;
    private readonly ClueProgressionTracker progression;
    private readonly ScrollClueRegistry clueRegistry;

    /// <summary>
    /// Template id checked through IdolPatternRewardOutcome.PlayerKnowsPattern, both for the
    /// threshold and for the forced advance.
    /// </summary>
    public const string STAGE2_TEMPLATE_ID = "madness-ward-idol";

    public KnowledgeGateProbe(ICoreServerAPI sapi, RitualConfig config,
        ClueProgressionTracker progression, ScrollClueRegistry clueRegistry)
    {
        this.sapi = sapi;
        this.config = config;
        this.progression = progression;
        this.clueRegistry = clueRegistry;
    }

    public string ClueId => "madness-stage2";
    public string RitualId => "madness-consecration";
    public bool IsInitialTrigger => false;
    public bool RequiresTick => true;

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
    {
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
    {
        // Stage 0 is the sibling-count gate. Every later stage is checked against the idol pattern
        // instead.
        if (currentActionStages == 0)
        {
            return IsSiblingGateMet(player);
        }

        return IdolPatternRewardOutcome.PlayerKnowsPattern(player, STAGE2_TEMPLATE_ID);
    }

    private bool IsSiblingGateMet(IServerPlayer player)
    {
        string uid = player.PlayerUID;
        int requiredStage = 2;

        var ritualClues = clueRegistry.GetByRitual(RitualId);
        int qualifyingCount = 0;
        foreach (var def in ritualClues)
        {
            // Skips this clue itself, along with clues the player has no progress on.
            if (def.ClueId == ClueId) continue;
            if (!progression.TryGetProgress(uid, def.ClueId, out var progress)) continue;

            // The first stage is not an action stage. For example, a clue with 3 stages has 2
            // action stages, and one with 0 or 1 stages is skipped.
            int maxActionStages = def.Stages.Count - 1;
            if (maxActionStages <= 0) continue;

            double currentHours = player.Entity.World.Calendar.TotalHours;
            // The stage here comes from ComputeCurrentStage with the current calendar hours and
            // the passive decode hours, not just the recorded action stages.
            int currentStage = progression.ComputeCurrentStage(
                uid, def.ClueId, currentHours, config.PassiveDecodeHours, maxActionStages);
            if (currentStage >= requiredStage) qualifyingCount++;
        }

        // For example, with 2 clues required, two siblings at stage 2 or higher pass, and one does
        // not.
        return qualifyingCount >= config.KnowledgeGateRequiredClues;
    }

    public void ForceAdvanceIfPatternKnown(IServerPlayer player, ClueProbeState state)
    {
        string uid = player.PlayerUID;
        if (!progression.TryGetProgress(uid, ClueId, out var progress)) return;
        // Acts only when the player is exactly at action stage 1, so it cannot skip the sibling
        // gate or advance twice.
        if (progress.ActionStages != 1) return;
        if (!IdolPatternRewardOutcome.PlayerKnowsPattern(player, STAGE2_TEMPLATE_ID)) return;

        int newStage = progression.IncrementActionStage(uid, ClueId);
        ModLog.Debug(sapi.Logger,
            $"[KnowledgeGate] Force-advanced " +
            $"'{ClueId}' for {player.PlayerName} to action stage {newStage} (idol pattern bypass).");

        player.SendMessage(GlobalConstants.GeneralChatGroup,
            Lang.Get("rentevo:clue-advance"),
            EnumChatType.Notification);
    }

    public void ResetProgress(string playerUid, ClueProbeState state)
    {
        state.ResetPlayer(playerUid);
    }

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        int selfStage = 0;
        if (progression.TryGetProgress(playerUid, ClueId, out var selfProgress)) selfStage = selfProgress.ActionStages;

        // From stage 1 on, the only remaining requirement is the ward-idol pattern.
        if (selfStage >= 1)
        {
            return "awaiting ward-idol pattern";
        }

        int requiredStage = 2;
        var ritualClues = clueRegistry.GetByRitual(RitualId);
        int qualifyingCount = 0;
        foreach (var def in ritualClues)
        {
            if (def.ClueId == ClueId) continue;
            if (!progression.TryGetProgress(playerUid, def.ClueId, out var progress)) continue;
            // Unlike IsSiblingGateMet, this counts recorded ActionStages directly and does not
            // call ComputeCurrentStage.
            if (progress.ActionStages >= requiredStage) qualifyingCount++;
        }

        return $"{qualifyingCount}/{config.KnowledgeGateRequiredClues} clues at stage {requiredStage}+";
    }
}
