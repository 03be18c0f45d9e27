using System;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Systems.Probes.SpiritJourney;

// Assigned animal: Change (Fleet Deer). Journey: fletchwind — "Windswept Mountain".
// Behavior: swift, lithe form that moves effortlessly across shifting terrain,
//           with a connection to the full passage of seasons and climates.
// Engine capability: ClimateCondition sampling, WeatherDataSlowAccess wind speed,
//           broad projectile kill detection, weighted RNG gating.
// Reason: a probe set that rewards sweeping awareness of weather, wind, terrain
//           breadth and shifting conditions rather than any one strict location.

/// <summary>
/// Trigger A: piggybacks on a natural hostile kill while in
/// tropical open woodland with clear skies and a brisk wind — "terrain" stand-in.
/// </summary>
public class FletchwindTriggerA : IClueProbe, IEntityKillProbe
{
    /// <summary>
    /// All three Fletchwind triggers share this clue id and the "triggered" key, so any one of them
    /// firing satisfies the same journey start.
    /// </summary>
    public string ClueId => "fletchwind-journey";
    public string RitualId => "totem-journey-fletchwind";
    public bool IsInitialTrigger => true;
    public bool RequiresTick => false;

    private const string KEY_TRIGGERED = "triggered";
    /// <summary>
    /// A chance of 1 means every kill that passes the climate and wind checks triggers; the
    /// conditions alone are the gate.
    /// </summary>
    private const double DROP_CHANCE = 1;
    private readonly Random rng = new();

    // Tropical climate range.
    private const float MIN_TEMPERATURE = 22f;
    private const float MIN_WORLDGEN_RAINFALL = 0.60f;
    // Open woodland: moderate tree cover (not empty grassland, not dense forest).
    private const float MIN_FOREST_DENSITY = 0.08f;
    private const float MAX_FOREST_DENSITY = 0.24f;
    // Clear skies: negligible current precipitation.
    private const float MAX_PRECIPITATION = 0.05f;

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        // Player kills never count, so PvP cannot be used to farm the trigger.
        if (victim is EntityPlayer) return;

        // Climate is sampled at the killer's position, not the victim's, so a long-range kill is
        // judged by where the player stands.
        var block = player.Entity.Pos.AsBlockPos;
        var world = player.Entity.World;
        var climate = world.BlockAccessor.GetClimateAt(block, EnumGetClimateMode.NowValues);
        // A null climate, such as at an unloaded position, silently skips the kill and does not
        // trigger.
        if (climate == null) return;

        if (climate.Temperature < MIN_TEMPERATURE) return;
        if (climate.WorldgenRainfall < MIN_WORLDGEN_RAINFALL) return;
        // Density must lie inside both bounds: 0.05 fails as grassland and 0.30 fails as dense
        // forest.
        if (climate.ForestDensity < MIN_FOREST_DENSITY || climate.ForestDensity > MAX_FOREST_DENSITY) return;
        // Rainfall here is the current precipitation, while WorldgenRainfall above is the regional
        // climate, so a wet tropical region still passes on a dry moment.
        if (climate.Rainfall > MAX_PRECIPITATION) return;

        // Windy: require a brisk wind at the player, read from the weather sim.
        var weatherSys = world.Api?.ModLoader?.GetModSystem<WeatherSystemBase>(true);
        // When no weather system is found, the wind check is skipped rather than failing, so the
        // kill can still trigger.
        if (weatherSys != null)
        {
            double windSpeed = weatherSys.WeatherDataSlowAccess.GetWindSpeed(player.Entity.Pos.XYZ);
            if (windSpeed < 0.15) return;
        }

        // The roll comes last, after every condition, so randomness is only consumed by kills that
        // already qualify.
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
            : "awaiting kill in tropical open woodland (clear+windy)";
    }
}

/// <summary>
/// Trigger B (1% chance): broad, low-odds proof that a player has spent time
/// out in the world — a direct bow kill on any hostile.
/// </summary>
public class FletchwindTriggerB : IClueProbe, IEntityKillProbe
{
    public string ClueId => "fletchwind-journey";
    public string RitualId => "totem-journey-fletchwind";
    public bool IsInitialTrigger => true;
    public bool RequiresTick => false;

    private const string KEY_TRIGGERED = "triggered";
    private const double DROP_CHANCE = 0.01;
    private readonly Random rng = new();

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (victim is EntityPlayer) return;

        // A victim with no recorded death damage source cannot be attributed and is ignored.
        var damageSource = victim.DespawnReason?.DamageSourceForDeath;
        if (damageSource == null) return;
        // A player as the direct source means a melee hit; only an indirect source caused by a
        // player, such as a projectile, gets past both checks.
        if (damageSource.SourceEntity is EntityPlayer) return;
        if (damageSource.GetCauseEntity() is not EntityPlayer) return;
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
            : "awaiting bow kill (1% chance)";
    }
}

/// <summary>
/// Trigger C (25% chance): adds an iron+ ammo filter.
/// </summary>
public class FletchwindTriggerC : IClueProbe, IEntityKillProbe
{
    public string ClueId => "fletchwind-journey";
    public string RitualId => "totem-journey-fletchwind";
    public bool IsInitialTrigger => true;
    public bool RequiresTick => false;

    private const string KEY_TRIGGERED = "triggered";
    private const double DROP_CHANCE = 0.25;
    private const int MIN_AMMO_TIER = 3; // Iron = 3
    private readonly Random rng = new();

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (victim is EntityPlayer) return;

        var damageSource = victim.DespawnReason?.DamageSourceForDeath;
        if (damageSource == null) return;
        if (damageSource.SourceEntity is EntityPlayer) return;
        if (damageSource.GetCauseEntity() is not EntityPlayer) return;

        // Only a projectile source can carry an ammo tier; any other indirect source is rejected
        // in the else branch.
        if (damageSource.SourceEntity is EntityProjectile projectile)
        {
            var ammoStack = projectile.ProjectileStack;
            if (ammoStack?.Collectible == null) return;
            // Ammo whose ToolTier is below 3 is rejected, and missing stack data also rejects the
            // kill rather than passing it.
            if (ammoStack.Collectible.ToolTier < MIN_AMMO_TIER) return;
        }
        else
        {
            return;
        }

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
            : "awaiting bow kill with iron+ ammo (25% chance)";
    }
}
