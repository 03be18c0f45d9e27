/*
 * Harmony prefix that reroutes ground-storage interactions on mini-dimension ships to the block
 * entity held by the ship's own mini-dimension. Positions outside dimension 1 or below the
 * sub-dimension id threshold, and calls made before the server API is set, on the client or for an
 * unknown mini-dimension, all defer to vanilla. On the server, a claim check runs first, then the
 * interaction is forwarded and vanilla is skipped, whatever the outcome.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// BlockGroundStorage.OnBlockInteractStart dim-aware prefix.
    ///
    /// Ground storage on a mini-dim ship is looked up in the ship's own
    /// mini-dimension, and the interaction is forwarded to that block entity
    /// on the server. Addresses crashes such as:
    ///   [Shipwright] beg.OnPlayerInteractStart threw (BE=BlockEntityGroundStorage,
    ///   pos=(7_508_595,76,7_508_628), dim=1, subId=1302):
    ///     System.NullReferenceException ... at ContainerBase.ResolveItemstack
    /// </summary>
    internal static class BlockGroundStorageDimAwarePrefix
    {
        /// <summary>
        /// Must be assigned by server startup code; while it is null every call falls through to
        /// vanilla at the check below.
        /// </summary>
        internal static ICoreServerAPI? Sapi;

        /// <summary>
        /// Returning true runs vanilla OnBlockInteractStart; returning false skips it and makes
        /// __result the interaction's answer.
        /// </summary>
        internal static bool Prefix(
            BlockGroundStorage __instance,
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel,
            ref bool __result)
        {
            try
            {
                if (blockSel is null || blockSel.Position is null) return true;
                BlockPos pos = blockSel.Position;
                if (pos.dimension != 1) return true;
                int subId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
                if (subId < 1_000_000) return true;

                ICoreServerAPI? sapi = Sapi;
                if (sapi is null || sapi.Server is null) return true;
                IMiniDimension? miniDim = sapi.Server.GetMiniDimension(subId);
                if (miniDim is null) return true;

                // Only the server forwards; the client keeps vanilla handling.
                if (world.Side != EnumAppSide.Server) return true;

                // A denied claim marks the hotbar slot dirty and reports the interaction as not
                // handled.
                if (!world.Claims.TryAccess(byPlayer, pos, EnumBlockAccessFlags.Use))
                {
                    byPlayer.InventoryManager?.ActiveHotbarSlot?.MarkDirty();
                    __result = false;
                    return false;
                }

                // The lookup goes through the mini-dimension, not the world's default accessor.
                if ((miniDim.GetBlockEntity(pos) as BlockEntityGroundStorage) is BlockEntityGroundStorage beg)
                {
                    try
                    {
                        __result = beg.OnPlayerInteractStart(byPlayer, blockSel);
                    }
                    catch (Exception inner)
                    {
                        Sapi?.Logger?.Error(
                            "[Shipwright] beg.OnPlayerInteractStart threw (BE class={0}, pos=({1},{2},{3}), dim={4}, subId={5}, player={6}, hand={7}):\n{8}",
                            beg.GetType().Name,
                            pos.X, pos.Y, pos.Z,
                            pos.dimension, subId,
                            byPlayer?.PlayerName ?? "null",
                            byPlayer?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.ToString() ?? "empty",
                            inner.ToString());
                        // A throw is logged and reported as unhandled, and vanilla stays skipped.
                        __result = false;
                    }
                    return false;
                }

                // With no ground-storage block entity in the mini-dimension, vanilla is still
                // suppressed.
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                // Exceptions raised before forwarding land here and hand control back to vanilla.
                Sapi?.Logger?.Error("[Shipwright] BlockGroundStorageDimAwarePrefix threw: {0}\n{1}; letting vanilla run.", e.Message, e.StackTrace);
                return true;
            }
        }
    }
}
