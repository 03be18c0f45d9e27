/*
 * Counts qualifying item pickups that follow soon after the player kills a drifter-like entity,
 * for the madness-items clue. A kill stores the current tick count as a timestamp. A pickup counts
 * only if its item code matches and the time since that kill is within the configured window. The
 * threshold is met once the pickup count reaches the configured number per step.
 */
using System;
using RenteVo.Compat;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes;

public class DrifterLootProbe : IClueProbe, IEntityKillProbe, IItemPickupProbe
{
    private readonly RitualConfig config;
    private const string KEY_LAST_KILL_MS = "lastKillMs";
    private const string KEY_PICKUPS = "pickups";

    public DrifterLootProbe(RitualConfig config)
    {
        this.config = config;
    }

    public string ClueId => "madness-items";
    public string RitualId => "madness-consecration";
    public bool IsInitialTrigger => false;
    public bool RequiresTick => false;

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
    {
        // Event-driven via OnEntityKilled and OnItemPickup.
    }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (!IsDrifter(victim)) return;

        // TickCount64 is milliseconds of system uptime and is stored as a double. Each new kill
        // overwrites the timestamp and restarts the window.
        long now = Environment.TickCount64;
        state.Set(player.PlayerUID, KEY_LAST_KILL_MS, now);
    }

    public void OnItemPickup(IServerPlayer player, ItemStack stack, ClueProbeState state)
    {
        if (!IsQualifyingDrop(stack)) return;

        string uid = player.PlayerUID;
        double lastKillMs = state.Get(uid, KEY_LAST_KILL_MS, 0);
        // A value of zero or less means no kill has been recorded, so the pickup is ignored.
        if (lastKillMs <= 0) return;

        long nowMs = Environment.TickCount64;
        // For example, a kill at 100000 ms and a pickup at 112500 ms give 12.5 seconds. That
        // counts if the window is 30 seconds.
        double elapsedSeconds = (nowMs - lastKillMs) / 1000.0;

        if (elapsedSeconds > config.DrifterLootKillWindowSeconds)
        {
            return;
        }

        // The timestamp is not cleared here, so several pickups inside one window each add 1.
        state.Add(uid, KEY_PICKUPS, 1);
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
    {
        double count = state.Get(player.PlayerUID, KEY_PICKUPS, 0);
        return count >= config.DrifterLootPickupsPerStep;
    }

    public void ResetProgress(string playerUid, ClueProbeState state)
    {
        state.ResetPlayer(playerUid);
    }

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        double count = state.Get(playerUid, KEY_PICKUPS, 0);
        return $"{count:F0}/{config.DrifterLootPickupsPerStep} pickups";
    }

    private static bool IsDrifter(Entity entity) => DrifterDetection.IsDrifterLike(entity);

    private bool IsQualifyingDrop(ItemStack? stack)
    {
        // Any null along the chain ends up as a null code and rejects the stack.
        string? code = stack?.Collectible?.Code?.Path;
        if (code == null) return false;

        // Matches are case-insensitive substrings of the code path. For example, "gear-rusty"
        // would match on either test.
        if (code.Contains("gear-", StringComparison.OrdinalIgnoreCase)) return true;
        if (code.Contains("rusty", StringComparison.OrdinalIgnoreCase)) return true;

        // Configured extra codes extend the built-in "gear-" and "rusty" matches using the same
        // substring rule.
        foreach (var extra in config.DrifterLootExtraQualifyingDropCodes)
        {
            if (code.Contains(extra, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }
}
