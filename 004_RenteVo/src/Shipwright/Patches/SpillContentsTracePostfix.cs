using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches;

// Trace postfix for BlockLiquidContainerBase.SpillContents on ship decks.
//
// Server-side only, and only when the spill target lies on a mini-dim cell
// of a known ship. Emits one ShipEventLog.EmitSpillAttempt record with:
//   ship EntityId; source and destination (source + face) cell positions;
//   source dimension; face index + code;
//   withStillSources = the player's CtrlKey state;
//   container content code + litres;
//   source / destination block codes and whether the source displaces liquids;
//   the spill result;
//   player position; ship yaw; mini-dimension yaw.
internal static class SpillContentsTracePostfix
{
    private const int MiniDimSubIdThreshold = 1_000_000;

    /// <summary>
    /// The Harmony attributes are not on this class, so it runs only where it is registered by hand
    /// as a postfix.
    /// </summary>
    public static void Postfix(
        BlockLiquidContainerBase __instance,
        ItemSlot containerSlot,
        EntityAgent byEntity,
        BlockSelection blockSel,
        bool __result)
    {
        try
        {
            // Server-side callers with a known entity only.
            if (byEntity == null || byEntity.World?.Side != EnumAppSide.Server) return;

            // Guard against null/invalid block hit.
            if (blockSel?.Position == null || blockSel.Face == null) return;

            // Guard against null __instance (defensive, should
            // never happen under Harmony patching).
            if (__instance == null) return;

            BlockPos srcPos = blockSel.Position;
            int subDimId = Dimensions.SubDimensionIdForPos(srcPos.X, srcPos.Z);
            // Mini-dim ids start at 1,000,000; main-world spills are never logged.
            if (subDimId < MiniDimSubIdThreshold) return;

            IWorldAccessor world = byEntity.World;
            if (world == null) return;

            EntityChunkyShip ship = ShipwrightProximity.FindShipBySubDimensionId(world, subDimId);
            if (ship == null) return;

            // Destination cell: a copy so srcPos is not mutated.
            BlockPos dstPos = srcPos.AddCopy(blockSel.Face);

            // Source cell diagnostics.
            string srcBlockCode = "unknown";
            string dstBlockCode = "unknown";
            bool displaces = false;

            try
            {
                Block srcBlock = world.BlockAccessor.GetBlock(srcPos);
                // An unreadable chunk keeps "unknown"; a block with no code is logged as "air".
                // This keeps those two cases apart in the log.
                srcBlockCode = srcBlock?.Code?.ToShortString() ?? "air";
                displaces = srcBlock?.DisplacesLiquids(world.BlockAccessor, srcPos) ?? false;
            }
            catch
            {
                // Defensive for partial chunk states.
            }

            // Destination cell diagnostics.
            try
            {
                Block dstBlock = world.BlockAccessor.GetBlock(dstPos);
                dstBlockCode = dstBlock?.Code?.ToShortString() ?? "air";
            }
            catch
            {
                // Defensive for partial chunk states.
            }

            // Container state as seen after the spill.
            string containerType = "empty";
            float containerLitres = 0f;

            try
            {
                ItemStack contents = containerSlot?.Itemstack != null
                    ? __instance.GetContent(containerSlot.Itemstack)
                    : null;
                containerType = contents?.Collectible?.Code?.ToShortString() ?? "empty";

                if (containerSlot?.Itemstack != null)
                {
                    // Litres are read after the spill, so they show what remains in the container,
                    // not what was poured.
                    containerLitres = __instance.GetCurrentLitres(containerSlot.Itemstack);
                }
            }
            catch
            {
                // Fail-soft -- keep the defaults.
            }

            // Player, ship and mini-dimension pose state.
            bool withStillSources = byEntity.Controls?.CtrlKey == true;
            EntityPos playerPos = byEntity.Pos;
            // NaN marks a missing pose, which no real coordinate can take.
            double playerX = playerPos?.X ?? double.NaN;
            double playerY = playerPos?.Y ?? double.NaN;
            double playerZ = playerPos?.Z ?? double.NaN;
            float shipYaw = (float)(ship.Pos?.Yaw ?? double.NaN);
            float dimYaw = (float)(ship.Dimension?.CurrentPos?.Yaw ?? double.NaN);

            ShipEventLog.EmitSpillAttempt(
                ship.EntityId,
                srcPos.X, srcPos.Y, srcPos.Z, dstPos.X, dstPos.Y, dstPos.Z,
                (int)srcPos.dimension, (int)blockSel.Face.Index, blockSel.Face.Code,
                withStillSources, containerType, containerLitres,
                srcBlockCode, dstBlockCode, displaces, __result,
                playerX, playerY, playerZ,
                shipYaw, dimYaw);
        }
        catch
        {
            // The postfix runs after the game state has already changed;
            // rethrowing would break the vanilla spill path.
        }
    }
}
