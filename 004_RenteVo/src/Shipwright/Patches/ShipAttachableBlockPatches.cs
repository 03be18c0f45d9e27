using System;
using System.Collections.Generic;
using HarmonyLib;
using RenteVo.Shipwright.Logging;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Harmony prefix on <c>BlockGroundAndSideAttachable.TryAttachTo</c> for
/// ship-hull block-mount placement, so the player can place attachables
/// like the pressure plate against the interior of a ship hull.
///
/// The bypass is narrow:
/// - Only fires when the attach target's sub-dim id
///   (SubDimensionIdForPos) is at or above MiniDimSubIdThreshold. All
///   other positions go through vanilla unchanged.
/// - Reads the target block via GetBlockOrNull, checks CanAttachBlockAt
///   with the face's attachment area, and sets the oriented block itself.
/// - Any exception falls back to the vanilla method.
/// </summary>
[HarmonyPatch(typeof(BlockGroundAndSideAttachable), nameof(BlockGroundAndSideAttachable.TryAttachTo))]
public static class ShipAttachableBlockPatches
{
    /// <summary>
    /// This holds the same value as ShipBedRespawnConstants.MiniDimSubIdThreshold. If the two
    /// differ, this patch and the anchor patches disagree on which coords belong to a ship.
    /// </summary>
    private const int MiniDimSubIdThreshold = 1000000;

    // Private field on BlockGroundAndSideAttachable; resolved once at
    // class-static context so the per-call Prefix doesn't pay the
    // AccessTools lookup cost.
    private static readonly System.Reflection.FieldInfo? AttachmentAreasField =
        AccessTools.Field(typeof(BlockGroundAndSideAttachable), "attachmentAreas");

    // Mini-dim dimension ids sit at or above the subdim threshold
    // (SubDimensionIdForPos returns values >= MiniDimSubIdThreshold).
    [HarmonyPrefix]
    public static bool Prefix_TryAttachTo(
        BlockGroundAndSideAttachable __instance,
        IWorldAccessor world,
        BlockPos blockpos,
        BlockFacing onBlockFace,
        ItemStack byItemstack,
        ref bool __result)
    {
        // Null arguments go straight to the vanilla method.
        if (__instance is null || world is null || blockpos is null || onBlockFace is null)
        {
            return true;
        }

        try
        {
            // The block being attached to is the neighbour behind the clicked face.
            var attachPos = blockpos.AddCopy(onBlockFace.Opposite);
            int attachSubId = Dimensions.SubDimensionIdForPos(attachPos.X, attachPos.Z);
            if (attachSubId < MiniDimSubIdThreshold)
            {
                return true; // not a ship coord; let VS handle it
            }

            // Read the target block by its raw coords (InternalY).
            var targetBlock = world.BlockAccessor.GetBlockOrNull(
                attachPos.X, attachPos.InternalY, attachPos.Z, BlockLayersAccess.Default);
            if (targetBlock is null)
            {
                // A missing target block fails the placement here rather than handing a ship coord
                // to vanilla.
                __result = false;
                return false;
            }

            Cuboidi? area = null;
            Dictionary<string, Cuboidi>? areas = AttachmentAreasField?.GetValue(__instance)
                as Dictionary<string, Cuboidi>;
            // The area is keyed by the opposite face's code; a missing key leaves area null.
            areas?.TryGetValue(onBlockFace.Opposite.Code, out area);

            if (targetBlock.CanAttachBlockAt(
                world.BlockAccessor,
                __instance,
                attachPos,
                onBlockFace,
                area))
            {
                // The placed block is the orientation variant matching the clicked face.
                int codedBlockId = world.BlockAccessor.GetBlock(
                    __instance.CodeWithVariant("orientation", onBlockFace.Code)).BlockId;
                world.BlockAccessor.SetBlock(codedBlockId, blockpos, byItemstack);
                __result = true;
            }
            else
            {
                __result = false;
            }

            return false; // skip original
        }
        catch (Exception)
        {
            // Fall back to the vanilla method on any failure.
            return true;
        }
    }
}
