/*
 * Counts scroll reads that happen while the player's stability is low and the player is deep, for
 * the madness-actions clue. On each read it asks the stability gate for a reading and compares the
 * effective stability against the configured threshold plus the gate's relax bonus. When the
 * reading uses the ambient value, a rejection can send a stable-world hint. A qualifying read also
 * requires the player to be at or below the configured Y. One counted read meets the threshold.
 */
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes;

public class ReadWhileEndangeredProbe : IClueProbe, IScrollReadProbe
{
    private readonly RitualConfig config;
    private readonly StabilityClueGate stabilityGate;
    private const string KEY_READS = "reads";
    private const int WORLD_BOTTOM_Y = 0;

    public ReadWhileEndangeredProbe(RitualConfig config, StabilityClueGate stabilityGate)
    {
        this.config = config;
        this.stabilityGate = stabilityGate;
    }

    public string ClueId => "madness-actions";
    public string RitualId => "madness-consecration";
    public bool IsInitialTrigger => false;
    public bool RequiresTick => false;

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
    {
        // Event-driven via OnScrollRead.
    }

    public void OnScrollRead(IServerPlayer player, ClueProbeState state)
    {
        var reading = stabilityGate.GetReading(player);
        // With neither the player's own stability nor an ambient value available, there is nothing
        // to judge, so the read is ignored.
        if (!reading.HasOwn && !reading.UseAmbient) return;

        // For example, a configured 0.3 plus a relax bonus of 0.1 gives 0.4. An effective
        // stability of 0.35 then passes, and 0.45 is rejected.
        float threshold = config.ReadEndangeredStabilityThreshold
                          + stabilityGate.ThresholdRelaxBonus;
        if (reading.Effective > threshold)
        {
            stabilityGate.Debug(
                $"[ReadEndangeredProbe] {player.PlayerName}: REJECT " +
                $"stab {reading.Effective:F3} > threshold {threshold:F3} " +
                $"[{reading.Describe()}]");
            // The hint is sent only when the reading used ambient stability.
            if (reading.UseAmbient)
            {
                stabilityGate.TrySendStableWorldHint(player, ClueId,
                    "rentevo:cluehint-worldholdsfirm-read");
            }
            return;
        }

        double playerY = player.Entity.Pos.Y;
        int thresholdY = config.ReadEndangeredBedrockOffset;
        // A read with low enough stability still counts only at or below the threshold Y.
        if (playerY > thresholdY) return;

        state.Add(player.PlayerUID, KEY_READS, 1);
        stabilityGate.Debug(
            $"[ReadEndangeredProbe] {player.PlayerName}: QUALIFYING READ " +
            $"(stab {reading.Effective:F3} <= {threshold:F3}, src={reading.Source}, y={playerY:F0})");
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
    {
        double reads = state.Get(player.PlayerUID, KEY_READS, 0);
        // A single qualifying read completes the step.
        return reads >= 1.0;
    }

    public void ResetProgress(string playerUid, ClueProbeState state)
    {
        state.ResetPlayer(playerUid);
    }

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        double reads = state.Get(playerUid, KEY_READS, 0);
        return $"{reads:F0}/1 reads";
    }
}
