using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

// BlockSign placement on mini-dim cells.
//
// Vanilla BlockSign.TryPlaceBlock reads the wall-attach neighbour and writes
// the sign through the outer world accessor. On a chunky-ship deck cell that
// misses the host ship's IMiniDimension. This prefix takes over placement on
// mini-dim cells and routes the reads/writes through the ship's
// IMiniDimension at Dim == 1 positions:
//   - Path 1 (horizontal face, attachable neighbour): place the "wall"
//     variant facing away from the neighbour.
//   - Path 2 (otherwise): place the freestanding variant using
//     SuggestedHVOrientation and set the sign's MeshAngleRad from the hit
//     position, snapped to 45 degree steps.
// Any failure falls through to vanilla.
[HarmonyPatch]
public static class ShipSignPlacementPatches
{
    /// <summary>
    /// Sub-dimension ids from here up mark a ship deck column.
    /// </summary>
    private const int MiniDimSubIdThreshold = 1_000_000;

    private static bool IsMiniDimCell(BlockPos pos)
    {
        if (pos == null) return false;
        return Dimensions.SubDimensionIdForPos(pos.X, pos.Z) >= MiniDimSubIdThreshold;
    }

    // IMiniDimension reads/writes require a Dim-1 coord; copy so the
    // caller's BlockPos is left untouched.
    private static BlockPos AsDim1Copy(BlockPos src)
    {
        BlockPos copy = src.Copy();
        copy.SetDimension(1);
        return copy;
    }

    [HarmonyPatch(typeof(BlockSign), nameof(BlockSign.TryPlaceBlock))]
    [HarmonyPrefix]
    public static bool Prefix_TryPlaceBlock(
        BlockSign __instance,
        IWorldAccessor world,
        IPlayer byPlayer,
        ItemStack itemstack,
        BlockSelection bs,
        ref string failureCode,
        ref bool __result)
    {
        // Any missing input leaves placement to vanilla rather than failing it.
        if (__instance == null || world == null || bs == null || bs.Position == null || bs.Face == null) return true;
        if (!IsMiniDimCell(bs.Position)) return true;

        try
        {
            // Find the chunky ship owning this cell from the hit BlockPos
            // (the sub-dim ID is encoded in X/Z).
            if (!BlockPosShipResolver.TryGetShipForOffsetPos(world, bs.Position, out EntityChunkyShip ship) || ship == null)
            {
                return true;
            }

            IMiniDimension dim = ship.Dimension;
            if (dim == null)
            {
                return true;
            }

            // The block the sign would attach to, read from the mini-dim.
            BlockPos adj = bs.Position.AddCopy(bs.Face.Opposite);
            BlockPos adjDim1 = AsDim1Copy(adj);
            // Out-of-range reads give null, which is replaced by block id 0 so the attach checks
            // below always have a block.
            Block adjBlock = dim.GetBlockOrNull(adjDim1.X, adjDim1.InternalY, adjDim1.Z, 0) ?? world.GetBlock(0);

            // ---- Path 1: wall-attach via mini-dim GetBlock + SetBlock ----
            if (bs.Face.IsHorizontal)
            {
                // Attach rules are queried through the outer accessor with the original non-Dim-1
                // position adj; only the block itself came from the mini-dimension.
                bool canAttach = adjBlock.CanAttachBlockAt(world.BlockAccessor, __instance, adj, bs.Face, null);
                bool partialAttachable = false;
                if (!canAttach)
                {
                    JsonObject attrs = adjBlock.GetAttributes(world.BlockAccessor, adj);
                    partialAttachable = attrs != null && attrs.IsTrue("partialAttachable");
                }

                if (canAttach || partialAttachable)
                {
                    // The wall variant's code takes the side facing away from the neighbour, the
                    // opposite of the hit face.
                    Block wallBlock = world.BlockAccessor.GetBlock(__instance.CodeWithParts("wall", bs.Face.Opposite.Code));
                    // A failed wall check returns false outright; the freestanding path is not
                    // tried as a fallback.
                    if (!wallBlock.CanPlaceBlock(world, byPlayer, bs, ref failureCode))
                    {
                        // Return false from the prefix so vanilla doesn't also
                        // run; failureCode carries the reason.
                        __result = false;
                        // Setting __result and returning false makes the whole placement fail with
                        // failureCode, without a vanilla retry.
                        return false;
                    }

                    // Set the block into the mini-dim at the Dim == 1 copy.
                    BlockPos setPos = AsDim1Copy(bs.Position);
                    // Writes only into the mini-dimension at the Dim-1 copy; the outer world at
                    // the offset coordinate is never written.
                    dim.SetBlock(wallBlock.BlockId, setPos);
                    __result = true;
                    return false;  // skip vanilla
                }
            }

            // ---- Path 2: freestanding via mini-dim SetBlock at Dim == 1 ----
            bool canPlace = __instance.CanPlaceBlock(world, byPlayer, bs, ref failureCode);
            if (!canPlace)
            {
                // failureCode carries the reason.
                __result = false;
                return false;
            }
            // The first suggested horizontal facing chooses the variant; the finer angle is set
            // afterwards on the block entity.
            BlockFacing[] faces = Block.SuggestedHVOrientation(byPlayer, bs);
            AssetLocation blockInCode = __instance.CodeWithParts(faces[0].Code);
            Block blockInMiniDim = world.BlockAccessor.GetBlock(blockInCode);
            BlockPos signSetPos = AsDim1Copy(bs.Position);
            dim.SetBlock(blockInMiniDim.BlockId, signSetPos);
            // The angle is set only when a player placed the sign and the mini-dimension created a
            // BlockEntitySign.
            if (dim.GetBlockEntity(signSetPos) is BlockEntitySign blockEntity && byPlayer != null)
            {
                double dx = -(bs.HitPosition.X - 0.5);
                double dz = -(bs.HitPosition.Z - 0.5);
                // The hit point is taken relative to the cell centre and negated, so the sign
                // faces back toward where it was clicked.
                float angle = (float)Math.Atan2(dx, dz);
                // 45 deg step (8-way).
                float step = 0.7853982f;
                float meshAngleRad = (int)Math.Round(angle / step) * step;
                blockEntity.MeshAngleRad = meshAngleRad;
            }

            __result = true;
            return false;  // skip vanilla
        }
        catch (Exception)
        {
            // Any SetBlock / lookup failure -> fall through to vanilla.
        }

        // Exceptions lead here, so vanilla runs even if SetBlock had already written the
        // mini-dimension.
        return true;
    }
}
