/*
 * Counts blocks a player mines at or below a configured Y level for the madness-chamber clue.
 * Block events, not ticks, drive the counter. The threshold needs enough counted blocks and also
 * needs the player to be at depth when checked.
 */
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes;

public class DeepMiningProbe : IClueProbe, IBlockEventProbe
{
    private readonly RitualConfig config;
    private const string KEY_BLOCKS = "blocks";
    private const int WORLD_BOTTOM_Y = 0;

    public DeepMiningProbe(RitualConfig config)
    {
        this.config = config;
    }

    public string ClueId => "madness-chamber";
    public string RitualId => "madness-consecration";
    public bool IsInitialTrigger => false;
    public bool RequiresTick => false;

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
    {
        // Event-driven; nothing to do per-tick.
    }

    public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block brokenBlock, ClueProbeState state)
    {
        // Only mining events count. Other block events are ignored.
        if (!isMining) return;

        int thresholdY = config.DeepMiningBedrockOffset;
        // The check uses the mined block's Y, not the player's. A block exactly at the threshold
        // still counts.
        if (pos.Y > thresholdY) return;

        state.Add(player.PlayerUID, KEY_BLOCKS, 1);
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
    {
        double count = state.Get(player.PlayerUID, KEY_BLOCKS, 0);
        // For example, with 10 blocks per step and 9 counted, this returns false wherever the
        // player stands.
        if (count < config.DeepMiningBlocksPerStep) return false;

        double playerY = player.Entity.Pos.Y;
        int thresholdY = config.DeepMiningBedrockOffset;
        // The player must also be at or below the threshold Y at check time.
        return playerY <= thresholdY;
    }

    public void ResetProgress(string playerUid, ClueProbeState state)
    {
        state.ResetPlayer(playerUid);
    }

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        double count = state.Get(playerUid, KEY_BLOCKS, 0);
        return $"{count:F0}/{config.DeepMiningBlocksPerStep} blocks";
    }
}
