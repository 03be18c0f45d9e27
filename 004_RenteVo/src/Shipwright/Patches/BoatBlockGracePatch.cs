using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Chisel hook for the boat-block grace window: every server-side `BlockEntityChisel.UpdateVoxel` on a ship (dimension 1) notifies `BoatBlockGraceTracker`. Fires are counted in <see cref="Diag_ChiselHookFires"/>; the verbose trace runs on a 20-line / 1-s budget.
/// </summary>
[HarmonyPatch(typeof(BlockEntityChisel), "UpdateVoxel")]
public static class BlockEntityChiselUpdateVoxelGracePatch
{
    public static long Diag_ChiselHookFires;

    private static readonly LogBudget ChiselHookBudget = new LogBudget(20, 1000L);

    [HarmonyPostfix]
    public static void Postfix(BlockEntityChisel __instance, IPlayer byPlayer)
    {
        try
        {
            if (__instance?.Api is not ICoreServerAPI sapi) return;

            // Counted before the dimension check, so this counter includes chisel edits that are
            // not on ships.
            Diag_ChiselHookFires++;
            // Config is dereferenced without a null check; the surrounding catch absorbs the
            // failure, and the grace notification is skipped along with it.
            if (RenteVoModSystem.Config.VerboseLogging && sapi.Logger != null)
            {
                var verdict = ChiselHookBudget.Next();
                if (verdict == LogVerdict.Emit)
                {
                    int dim = __instance.Pos?.dimension ?? -1;
                    int x = __instance.Pos?.X ?? 0;
                    int z = __instance.Pos?.Z ?? 0;
                    string who = byPlayer?.PlayerName ?? byPlayer?.Entity?.EntityId.ToString() ?? "null";
                    ModLog.Debug(sapi.Logger, $"[RA:ship/grace] chisel-hook FIRED: pos.dim={dim} pos=({x},{z}) player={who}");
                }
                else if (verdict == LogVerdict.Announce)
                {
                    ModLog.Debug(sapi.Logger,
                        $"[RA:ship/grace] chisel-hook trace budget of {ChiselHookBudget.Budget} lines spent; further chisel edits " +
                        "are counted only in Diag_ChiselHookFires. UpdateVoxel fires per voxel rather than per click, so this is a high-rate path even for one player.");
                }
            }

            // Only chisel edits on ships, which live in dimension 1, start a grace window.
            if (__instance.Pos == null || __instance.Pos.dimension != 1) return;

            BoatBlockGraceTracker.OnShipBlockChanged(sapi, new BlockSelection { Position = __instance.Pos }, byPlayer?.PlayerName);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Gravity clamp during grace: after `PModuleGravity.DoApply`, any downward Motion.Y of a player in grace is zeroed.
/// </summary>
[HarmonyPatch(typeof(PModuleGravity), "DoApply")]
public static class PModuleGravityBoatBlockGracePatch
{
    [HarmonyPostfix]
    public static void Postfix(Entity entity, EntityPos pos)
    {
        try
        {
            if (entity is not EntityPlayer player) return;
            if (pos == null) return;

            long now = entity.World?.ElapsedMilliseconds ?? 0L;
            if (!BoatBlockGraceTracker.IsInGrace(player, now)) return;

            // Only downward motion is cleared, so jumping and upward movement still work during
            // grace.
            if (pos.Motion.Y < 0) pos.Motion.Y = 0;
        }
        catch
        {
        }
    }
}

/// <summary>
/// Floor pin during grace: after `EntityBehaviorPlayerPhysics.SimPhysics`, a player in grace is held at the tracker's recorded floor Y with no vertical motion.
/// </summary>
[HarmonyPatch(typeof(EntityBehaviorPlayerPhysics), "SimPhysics")]
public static class PlayerSimPhysicsGraceFloorPatch
{
    [HarmonyPostfix]
    public static void Postfix(EntityBehaviorPlayerPhysics __instance, EntityPos pos)
    {
        try
        {
            if (__instance?.entity is not EntityPlayer player) return;
            if (pos == null) return;

            long now = player.World?.ElapsedMilliseconds ?? 0L;
            if (!BoatBlockGraceTracker.IsInGrace(player, now)) return;

            double floorY = BoatBlockGraceTracker.GetFloorY(player);
            // A NaN floor means the tracker recorded no floor, so the player is not pinned.
            if (double.IsNaN(floorY)) return;

            // Runs after physics, so this overrides whatever vertical movement the simulation
            // produced this tick.
            pos.Y = floorY;
            pos.Motion.Y = 0;
        }
        catch
        {
        }
    }
}

/// <summary>
/// Lifecycle installer for the boat-block grace patches: chisel hook, gravity clamp and player-physics floor pin.
/// </summary>
public static class BoatBlockGracePatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.boatblockgrace";

    private static Harmony harmony;

    /// <summary>
    /// Apply the three Harmony patches. Idempotent.
    /// </summary>
    public static void Install(ILogger logger = null)
    {
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        try
        {
            // All three patches share one try; if one throws, the later ones are not applied, and
            // harmony stays set, so Install will not retry.
            harmony.CreateClassProcessor(typeof(BlockEntityChiselUpdateVoxelGracePatch)).Patch();
            harmony.CreateClassProcessor(typeof(PModuleGravityBoatBlockGracePatch)).Patch();
            harmony.CreateClassProcessor(typeof(PlayerSimPhysicsGraceFloorPatch)).Patch();

            logger?.Notification(
                "[Shipwright] BoatBlockGracePatchInstaller: patched BlockEntityChisel.UpdateVoxel (postfix) + PModuleGravity.DoApply (postfix clamp) + EntityBehaviorPlayerPhysics.SimPhysics (postfix floor pin). Players over a ship hull get 20 s gravity suppression + Pos.Y floor pin after any chisel/place/break edit on that ship. WalkIntent suppression of the wide sticky override is also bypassed during grace (see ControlledPhysicsPatches.cs).");
        }
        catch (Exception ex)
        {
            // Patch-application failure is logged but does not abort server start.
            logger?.Error($"[Shipwright] BoatBlockGracePatchInstaller failed to apply patches: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Remove the Harmony patches. Idempotent.
    /// </summary>
    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
