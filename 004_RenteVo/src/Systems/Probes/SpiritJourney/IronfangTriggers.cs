using System;
using RenteVo.Compat;
using RenteVo.Config;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney;

// Assigned animal: Spirhound (Ironfang). Journey: ironfang — "Hunter of the Hinterlands".
// Behavior: relentless, cunning pack hunter — ambush from shadows, sustain a
//           prolonged pursuit across the long hours of the night, regroup and
//           recover at a point of reflection, then press the hunt through a
//           frenzied turning of the world.
// Engine capability: stage condition stack (ruin adjacency, time of day,
//           moon phase, deep-underground elevation, temporal storms), accumulator
//           probes for kill-window counting, kill-to-sit transition tracking
//           for the kill-then-sit clause, melee-kill probe with direct-attacker gate.
// Reason: a stage ladder that climbs from a low-stakes warmup kill at any time,
//           through a cold-night melee kill, into the prolonged-chase mini-game
//           (4 melee kills within 60 real seconds), reaching
//           the capstone — a melee kill followed by a 20s sit during a temporal storm.
// Key design decisions:
//   - Stage 0: any melee kill credited to the player as direct attacker.
//   - Stage 1: a melee kill while the stage conditions are met.
//   - Stage 2: 4 qualifying melee kills within 60 real-time seconds.
//   - Stage 3: kill-then-sit transition with 10s arming deadline and 15s continuous seat.
//   - Stage 4: kill-then-sit transition with 120s arming deadline and 20s continuous seat.

/// <summary>
/// Stage 0 trigger A (30%): a direct player kill in sparse, freezing terrain
/// during precipitation surfaces the iron hound.
/// </summary>
public class IronfangTriggerA : IClueProbe, IEntityKillProbe
{
    /// <summary>
    /// All three Ironfang triggers share this clue id and the "triggered" key, so whichever fires
    /// first starts the journey.
    /// </summary>
    public string ClueId => "ironfang-journey";
    public string RitualId => "totem-journey-ironfang";
    public bool IsInitialTrigger => true;
    public bool RequiresTick => false;

    private const string KEY_TRIGGERED = "triggered";
    private const double DROP_CHANCE = 0.30;
    private readonly Random rng = new();

    private const float MAX_FOREST_DENSITY = 0.3f;
    private const float MAX_TEMPERATURE = 0f;

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (victim is EntityPlayer) return;
        if (victim.Properties == null) return;
        // Only kills credited to a player as direct attacker count; the victim argument is passed
        // so attribution can inspect it.
        if (DamageAttribution.GetDirectPlayerAttacker(victim.DespawnReason?.DamageSourceForDeath, victim) == null)
            return;

        // Conditions are sampled at the killer's block, not the victim's.
        var block = player.Entity.Pos.AsBlockPos;
        var world = player.Entity.World;
        var climate = world.BlockAccessor.GetClimateAt(block, EnumGetClimateMode.NowValues);
        if (climate == null) return;

        if (climate.ForestDensity >= MAX_FOREST_DENSITY) return;
        // The bounds are strict, so exactly 0 degrees or exactly 0.3 forest density fails.
        if (climate.Temperature >= MAX_TEMPERATURE) return;
        // Any current precipitation above zero qualifies; a dry moment fails even in a cold
        // region.
        if (climate.Rainfall <= 0f) return;
        if (!SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;

        state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages) =>
        state.Get(player.PlayerUID, KEY_TRIGGERED) >= 1.0;

    public void ResetProgress(string playerUid, ClueProbeState state) =>
        state.ResetPlayer(playerUid);

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        bool triggered = state.Get(playerUid, KEY_TRIGGERED) >= 1.0;
        return triggered
            ? "triggered (pending advancement)"
            : "awaiting qualifying kill";
    }
}

/// <summary>
/// Stage 0 trigger B (10%): knapping a weapon in autumn or winter surfaces the iron hound.
/// </summary>
public class IronfangTriggerB : IClueProbe, ICraftingCompleteProbe
{
    public string ClueId => "ironfang-journey";
    public string RitualId => "totem-journey-ironfang";
    public bool IsInitialTrigger => true;
    public bool RequiresTick => false;

    private const string KEY_TRIGGERED = "triggered";
    private const double DROP_CHANCE = 0.10;
    private readonly Random rng = new();

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

    public void OnCraftingComplete(IServerPlayer player, ItemStack outputStack, string craftType, ClueProbeState state)
    {
        // Only knapping counts; other craft types producing the same weapon codes are ignored.
        if (craftType != "knapping") return;

        // A null stack, collectible or code path ends the check without triggering.
        string? code = outputStack?.Collectible?.Code?.Path;
        if (code == null) return;
        if (!IsWeaponCode(code)) return;

        var block = player.Entity.Pos.AsBlockPos;
        var world = player.Entity.World;
        // The season is taken at the player's block, so it can differ by hemisphere. A null
        // calendar gives a null season, which fails both comparisons.
        var season = world.Calendar?.GetSeason(block);
        if (season != EnumSeason.Fall && season != EnumSeason.Winter) return;

        if (!SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;

        state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages) =>
        state.Get(player.PlayerUID, KEY_TRIGGERED) >= 1.0;

    public void ResetProgress(string playerUid, ClueProbeState state) =>
        state.ResetPlayer(playerUid);

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        bool triggered = state.Get(playerUid, KEY_TRIGGERED) >= 1.0;
        return triggered
            ? "triggered (pending advancement)"
            : "awaiting weapon knap in autumn/winter";
    }

    /// <summary>Weapon code filter: vanilla weapon path suffixes.</summary>
    private static bool IsWeaponCode(string code)
    {
        // Plain substring matching: any path containing these fragments passes, including
        // non-weapon codes that happen to contain "axe" or "blade".
        return code.Contains("axe", StringComparison.OrdinalIgnoreCase)
            || code.Contains("knife", StringComparison.OrdinalIgnoreCase)
            || code.Contains("spear", StringComparison.OrdinalIgnoreCase)
            || code.Contains("sword", StringComparison.OrdinalIgnoreCase)
            || code.Contains("arrowhead", StringComparison.OrdinalIgnoreCase)
            || code.Contains("blade", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Stage 0 trigger C (5%): a player melee-hit PvP sequence surfaces the iron hound.
/// </summary>
public class IronfangTriggerC : IClueProbe, IDamageTakenProbe
{
    public string ClueId => "ironfang-journey";
    public string RitualId => "totem-journey-ironfang";
    public bool IsInitialTrigger => true;
    public bool RequiresTick => false;

    private const string KEY_TRIGGERED = "triggered";
    private const double DROP_CHANCE = 0.05;
    private readonly Random rng = new();

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

    public void OnDamageTaken(IServerPlayer player, float damage, DamageSource damageSource,
        float healthAfter, float maxHealth, ClueProbeState state)
    {
        // Attacker must be a player, but not the player themselves.
        var attackerPlayer = DamageAttribution.GetDirectPlayerAttacker(damageSource, player.Entity);
        if (attackerPlayer == null) return;
        // Self-inflicted damage is excluded so a player cannot trigger this on their own.
        if (attackerPlayer.PlayerUID == player.PlayerUID) return;
        // The roll happens on every qualifying hit, so repeated PvP hits each get a separate 5%
        // chance.
        if (!SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;

        state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages) =>
        state.Get(player.PlayerUID, KEY_TRIGGERED) >= 1.0;

    public void ResetProgress(string playerUid, ClueProbeState state) =>
        state.ResetPlayer(playerUid);

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        bool triggered = state.Get(playerUid, KEY_TRIGGERED) >= 1.0;
        return triggered
            ? "triggered (pending advancement)"
            : "awaiting PvP melee hit";
    }
}
