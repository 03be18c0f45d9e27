/*
 * Overrides Block.SuggestedHVOrientation for placements that target a mini-dimension cell,
 * returning a horizontal facing derived from the hit point plus a vertical facing. The installer
 * applies the same patch class under separate server and client Harmony IDs, so each side can be
 * installed and removed on its own.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// On mini-dim positions, picks the horizontal facing for Block.SuggestedHVOrientation from the
    /// hit position inside the targeted block instead of the vanilla computation. Positions outside
    /// mini-dims fall through to vanilla unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Block), "SuggestedHVOrientation")]
    public static class ShipSuggestedHVOrientationPatch
    {
        private const int MiniDimSubIdThreshold = 1000000;

        [HarmonyPrefix]
        public static bool Prefix(IPlayer byPlayer, BlockSelection blockSel, ref BlockFacing[] __result)
        {
            // Without a player, position, hit point or face there is nothing to compute, so
            // vanilla runs.
            if (byPlayer?.Entity == null || blockSel?.Position == null || blockSel.HitPosition == null || blockSel.Face == null)
                return true;
            try
            {
                // With DidOffset set, Position is the neighbouring cell the block goes into, so
                // stepping back along the opposite face recovers the clicked cell, and its X and Z
                // choose the sub-dimension.
                BlockPos aim = blockSel.DidOffset ? blockSel.Position.AddCopy(blockSel.Face.Opposite) : blockSel.Position;
                int subId = Dimensions.SubDimensionIdForPos(aim.X, aim.Z);
                // IDs below the threshold are left to the vanilla computation.
                if (subId < MiniDimSubIdThreshold) return true;

                // The hit point lies within 0..1 of the block, so these are negated offsets from
                // the block centre. For example, a hit at X=1.0, Z=0.5 gives -0.5 and 0, and Atan2
                // returns -π/2; the +π/2 below brings the angle to 0.
                double faceOffsetX = -(blockSel.HitPosition.X - 0.5);
                double faceOffsetZ = -(blockSel.HitPosition.Z - 0.5);
                double yaw = Math.Atan2(faceOffsetX, faceOffsetZ);

                BlockFacing b0 = BlockFacing.HorizontalFromAngle((float)yaw + (float)(Math.PI / 2));
                // The second entry is the vertical facing: the clicked face when it is vertical,
                // otherwise chosen from the hit height inside the block.
                BlockFacing b1 = blockSel.Face.IsVertical ? blockSel.Face : (blockSel.HitPosition.Y < 0.5 ? BlockFacing.DOWN : BlockFacing.UP);
                __result = new[] { b0, b1 };
                // Returning false skips the original method, so the array written to __result is
                // what callers get.
                return false;
            }
            catch (Exception)
            {
                // Any failure falls back to the vanilla orientation rather than breaking
                // placement.
                return true;
            }
        }
    }

    public static class ShipSuggestedHVOrientationPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.suggestedhvorientation";
        private static Harmony? serverHarmony;
        private static Harmony? clientHarmony;

        public static void InstallServer()
        {
            if (serverHarmony != null) return;
            serverHarmony = new Harmony(HarmonyId + ".server");
            serverHarmony.CreateClassProcessor(typeof(ShipSuggestedHVOrientationPatch)).Patch();
        }

        public static void InstallClient()
        {
            if (clientHarmony != null) return;
            clientHarmony = new Harmony(HarmonyId + ".client");
            clientHarmony.CreateClassProcessor(typeof(ShipSuggestedHVOrientationPatch)).Patch();
        }

        public static void UninstallServer()
        {
            serverHarmony?.UnpatchAll(HarmonyId + ".server");
            serverHarmony = null;
        }

        public static void UninstallClient()
        {
            clientHarmony?.UnpatchAll(HarmonyId + ".client");
            clientHarmony = null;
        }
    }
}
