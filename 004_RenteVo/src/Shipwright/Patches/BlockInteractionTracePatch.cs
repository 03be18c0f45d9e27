using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Harmony postfix on <c>Block.OnBlockInteractStart</c> — records interactions with blocks on a chunky ship (container opened, door toggled, lever switched) as a block_interaction event in ShipEventLog, together with the method's return value.
///
/// **Container detection is classname substring.**
/// Substring of the block entity's class name (Container, Chest, Barrel, Crate, Anvil, Forge, Trough).
/// Anything outside the known sets falls back to "unknown".
/// </summary>
[HarmonyPatch(typeof(Block), nameof(Block.OnBlockInteractStart))]
public static class BlockInteractionTracePatch
{
    /// <summary>
    /// Postfix on Block.OnBlockInteractStart.
    ///
    /// Emits a block_interaction event for interactions with blocks in a ship's sub-dimension while ShipEventLog is active.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(
        Block __instance,
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel,
        bool __result)
    {
        // Early-out: event log not active.
        if (!ShipEventLog.IsActive) return;

        // Early-out chain: server-side, position, dim and sub-dim checks.
        if (world is not IServerWorldAccessor) return;
        // Some interactions carry no block position; those are ignored.
        if (blockSel?.Position == null) return;

        // Any failure while tracing is swallowed, so logging can never break the player's
        // interaction.
        try
        {
            BlockPos shipPos = blockSel.Position;
            // Only dimension 1 holds ship sub-dimensions.
            if (shipPos.dimension != 1) return;

            int subDimId = Dimensions.SubDimensionIdForPos(shipPos.X, shipPos.Z);
            // Sub-dimension ids below 1,000,000 are not looked up as ships here.
            if (subDimId < 1_000_000) return;

            EntityChunkyShip ship = ShipwrightProximity.FindShipBySubDimensionId(world, subDimId);
            if (ship == null) return;

            // Emitter: sample block/ship state and emit event.
            string blockCode = __instance.Code?.ToShortString() ?? "unknown";
            string interactionType = ClassifyInteractionType(world, shipPos);
            // Both values are read from the ship's Pos, not from the player's.
            Vec3d shipLocalPlayerPos = new Vec3d(ship.Pos.X, ship.Pos.Y, ship.Pos.Z);
            float shipLocalPlayerYaw = ship.Pos.Yaw;
            // NaN marks "no live dimension position", so readers of the log can tell it apart from
            // a real zero.
            Vec3d liveShipPosVec = new Vec3d(Double.NaN, Double.NaN, Double.NaN);
            float liveShipYaw = float.NaN;
            var mini = ship.Dimension;
            if (mini?.CurrentPos != null)
            {
                liveShipPosVec = new Vec3d(mini.CurrentPos.X, mini.CurrentPos.Y, mini.CurrentPos.Z);
                liveShipYaw = mini.CurrentPos.Yaw;
            }

            ShipEventLog.EmitBlockInteraction(
                ship.EntityId,
                shipPos.X,
                shipPos.Y,
                shipPos.Z,
                blockCode,
                interactionType,
                __result,
                shipLocalPlayerPos,
                shipLocalPlayerYaw,
                liveShipPosVec,
                liveShipYaw);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Classify the interaction type based on block entity class name.
    /// containers → "container"; doors/gates/hatches → "door"; levers/switches → "lever"; signs → "sign"; else → "unknown".
    /// </summary>
    private static string ClassifyInteractionType(IWorldAccessor world, BlockPos pos)
    {
        try
        {
            var be = world.BlockAccessor?.GetBlockEntity(pos);
            if (be == null) return "unknown";

            // Matches on the runtime class name, so a subclass is classified by its own name, not
            // its base.
            string typeName = be.GetType().Name;

            // Container substring match.
            if (typeName.Contains("Container", StringComparison.Ordinal)) return "container";
            if (typeName.Contains("Chest", StringComparison.Ordinal)) return "container";
            if (typeName.Contains("Barrel", StringComparison.Ordinal)) return "container";
            if (typeName.Contains("Crate", StringComparison.Ordinal)) return "container";
            if (typeName.Contains("Anvil", StringComparison.Ordinal)) return "container";
            if (typeName.Contains("Forge", StringComparison.Ordinal)) return "container";
            if (typeName.Contains("Trough", StringComparison.Ordinal)) return "container";

            // Door/gate/hatch — checked before lever, so names containing both "Door" and "Switch" classify as door.
            if (typeName.Contains("Door", StringComparison.Ordinal)) return "door";
            if (typeName.Contains("Gate", StringComparison.Ordinal)) return "door";
            if (typeName.Contains("Hatch", StringComparison.Ordinal)) return "door";

            // Lever/switch.
            if (typeName.Contains("Lever", StringComparison.Ordinal)) return "lever";
            if (typeName.Contains("Switch", StringComparison.Ordinal)) return "lever";

            // Sign.
            if (typeName.Contains("Sign", StringComparison.Ordinal)) return "sign";

            return "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}

/// <summary>
/// Lifecycle installer for <see cref="BlockInteractionTracePatch"/> — targets Block.OnBlockInteractStart.
/// </summary>
public static class BlockInteractionTracePatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.blockinteractiontrace";
    private static Harmony harmony;

    /// <summary>
    /// Apply Harmony patches. Idempotent.
    /// </summary>
    public static void Install(ILogger logger = null)
    {
        if (harmony != null) return;

        // The field is set before patching, so if patching fails later calls still return early
        // and no retry happens.
        harmony = new Harmony(HarmonyId);
        try
        {
            harmony.CreateClassProcessor(typeof(BlockInteractionTracePatch)).Patch();
            logger?.Notification(
                "[Shipwright] BlockInteractionTracePatchInstaller: patched Block.OnBlockInteractStart (postfix). block_interaction events will emit when ShipEventLog is active.");
        }
        catch (System.Exception ex)
        {
            logger?.Error(
                $"[Shipwright] BlockInteractionTracePatchInstaller failed to apply patches: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Remove Harmony patches. Idempotent.
    /// </summary>
    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
