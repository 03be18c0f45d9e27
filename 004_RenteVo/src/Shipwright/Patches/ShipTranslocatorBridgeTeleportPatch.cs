using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Prefix on Entity.TeleportToDouble: when the destination lies in a mini-dim sub-dimension that
    /// belongs to a ship, the destination coordinates are translated into the ship's world frame via
    /// MiniDimCoords.OffsetToWorld before the teleport runs.
    /// </summary>
    [HarmonyPatch(typeof(Entity), "TeleportToDouble")]
    public static class ShipTranslocatorBridgeTeleportPatch
    {
        /// <summary>
        /// This must stay equal to the mini-dim threshold used by the other patches, or teleports
        /// and placements would disagree on what counts as a ship.
        /// </summary>
        private const int MiniDimSubIdThreshold = 1000000;

        [HarmonyPrefix]
        public static bool Prefix(Entity __instance, ref double x, ref double y, ref double z)
        {
            if (__instance?.World == null) return true;
            // The destination coordinates are truncated to ints only to find the sub-dimension;
            // the double values themselves stay intact until the translation below.
            int destSubId = Dimensions.SubDimensionIdForPos((int)x, (int)z);
            if (destSubId < MiniDimSubIdThreshold) return true;

            try
            {
                // If no ship owns the sub-dimension, the teleport goes to the raw coordinates
                // unchanged.
                if (!BlockPosShipResolver.TryGetShipBySubDimId(__instance.World, destSubId, out var destShip) || destShip == null) return true;
                IMiniDimension? destDim = destShip.Dimension;
                if (destDim == null) return true;

                // The ref parameters are rewritten, so vanilla TeleportToDouble then runs with the
                // world-frame position; the prefix always returns true.
                Vec3d world = MiniDimCoords.OffsetToWorld(x, y, z, destDim, destShip.Pos);
                x = world.X;
                y = world.Y;
                z = world.Z;
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
