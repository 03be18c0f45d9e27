using System;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright;

/// <summary>
/// Requires the player to stay on the seabed in saltwater for WheelSeabedDwellSeconds in
/// one continuous stretch. The player's cell (x, y, z) and the cell above it (x, y+1, z)
/// must hold saltwater, and the cell below (x, y-1, z) must be solid, non-liquid ground.
/// </summary>
public class ShipwrightWheelSeabedDwellProbe : IClueProbe, IAdvancementCooldownOverride
{
    private const int INTENDED_ACTION_STAGE = 3;
    private const string KEY_SECONDS = "seabedSeconds";

    private readonly RitualConfig config;

    public string ClueId => "shipwright-wheel";
    public string RitualId => "shipwright-ritual";
    public bool IsInitialTrigger => false;
    public bool RequiresTick => true;
    public float CooldownHoursOverride => 0f;

    public ShipwrightWheelSeabedDwellProbe(RitualConfig config) { this.config = config; }

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
    {
        // The dwell must be continuous: any tick off the seabed sets the counter back to zero
        // instead of pausing it.
        if (IsCurrentlyOnSaltSeabed(player))
        {
            // Adds real seconds, not game hours, so the configured dwell is measured in wall-clock
            // time.
            state.Add(player.PlayerUID, KEY_SECONDS, deltaSeconds);
        }
        else
        {
            state.Set(player.PlayerUID, KEY_SECONDS, 0.0);
        }
    }

    /// <summary>
    /// True when the player's block cell and the cell above it both hold saltwater and
    /// the cell beneath is solid ground.
    ///
    /// <para>
    /// If any check fails, the player is NOT on the seabed and the dwell accumulator is
    /// reset on this tick, so re-entry restarts cleanly.
    /// </para>
    /// </summary>
    private static bool IsCurrentlyOnSaltSeabed(IServerPlayer player)
    {
        var entity = player?.Entity;
        var world = entity?.World;
        if (entity == null || world == null) return false;

        // Floor rather than a cast, so negative coordinates round down to the correct cell; for
        // example, -0.3 gives -1, not 0.
        int px = (int)Math.Floor(entity.Pos.X);
        int py = (int)Math.Floor(entity.Pos.Y);
        int pz = (int)Math.Floor(entity.Pos.Z);

        var accessor = world.BlockAccessor;
        // Reuse a single mutable BlockPos across the cells to avoid per-call allocations.
        var probe = new BlockPos(px, py, pz, entity.Pos.Dimension);

        // y (the player's own cell).
        if (!SaltwaterPredicate.IsSaltWater(accessor.GetBlock(probe, BlockLayersAccess.Fluid))) return false;

        // y+1 (water cell above the player's cell).
        probe.Y = py + 1;
        // Both the player's cell and the cell above must be saltwater, so standing in water only
        // one block deep does not count.
        if (!SaltwaterPredicate.IsSaltWater(accessor.GetBlock(probe, BlockLayersAccess.Fluid))) return false;

        // y-1 (one block below the player): must be solid ground, not liquid or air.
        probe.Y = py - 1;
        // FluidOrSolid is used here, unlike the fluid-only reads above, so that solid ground under
        // water is seen.
        var cellBelow = accessor.GetBlock(probe, BlockLayersAccess.FluidOrSolid);
        // Block id 0 is treated as empty, so air below the player fails the check just as liquid
        // does.
        if (cellBelow == null || cellBelow.IsLiquid() || cellBelow.Id == 0)
        {
            return false;
        }

        return true;
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
    {
        // Counts only while the ritual is at stage 2, that is, after both spins have completed.
        if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
        double seconds = state.Get(player.PlayerUID, KEY_SECONDS, 0.0);
        return seconds >= config.WheelSeabedDwellSeconds;
    }

    public void ResetProgress(string playerUid, ClueProbeState state)
    {
        state.ResetPlayer(playerUid);
    }

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        double seconds = state.Get(playerUid, KEY_SECONDS, 0.0);
        return $"{seconds:F1}/{config.WheelSeabedDwellSeconds:F0}s seabed";
    }
}
