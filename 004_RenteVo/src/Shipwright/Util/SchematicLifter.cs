using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    // Lays out world blocks into a MiniDimension's local cell grid, preserving
    // block-entity state via a TreeAttribute round-trip.

    public readonly struct SchematicLiftResult
    {
        public readonly int BlocksCopied;
        public readonly int BlockEntitiesCopied;
        public readonly Cuboidi LocalBoundingBox;

        public SchematicLiftResult(int blocksCopied, int blockEntitiesCopied, Cuboidi localBoundingBox)
        {
            BlocksCopied = blocksCopied;
            BlockEntitiesCopied = blockEntitiesCopied;
            LocalBoundingBox = localBoundingBox;
        }
    }

    /// <summary>
    /// The source world is read only through the block accessor and only dimension 0. Destination
    /// cells come from the mini-dimension's current position plus each block's offset.
    /// </summary>
    public static class SchematicLifter
    {
        // Filter-code constant: the shipyard marker's block code with the
        // domain prefix, so the comparison matches against
        // Block.Code.ToShortString() output ("domain:path" format).
        internal const string ShipyardMarkerCode = "rentevo:shipyardmarker";

        // Copies blocks in the cuboid [sourceMin..sourceMax] (inclusive,
        // world coords) from the server's world into the local cell grid
        // of destMiniDim.
        //
        // The cell at sourceMin maps to the cell at MiniDim.CurrentPos.
        // Each lifted block occupies the destdim cell that corresponds to
        // its source world offset (sourceWorld - sourceMin); that is,
        // BP-shape is preserved 1:1.
        //
        // clearSource=true also nulls each lifted block out in the source
        // world after all blocks have been copied.
        public static SchematicLiftResult Lift(
            IServerWorldAccessor server,
            BlockPos sourceMin,
            BlockPos sourceMax,
            IMiniDimension destMiniDim,
            bool clearSource)
        {
            int blocksCopied = 0;
            int blockEntitiesCopied = 0;
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int minZ = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            int maxZ = int.MinValue;

            var sourcePos = new BlockPos(0, 0, 0, 0);
            // Sources are collected and cleared only after the whole copy, so no block is removed
            // while the region is still being read.
            List<BlockPos> sourcesToClear = clearSource ? new List<BlockPos>() : null;

            EntityPos dimOrigin = destMiniDim.CurrentPos;

            // Loop order is Y-then-X-then-Z.
            for (int y = sourceMin.Y; y <= sourceMax.Y; y++)
            {
                for (int x = sourceMin.X; x <= sourceMax.X; x++)
                {
                    for (int z = sourceMin.Z; z <= sourceMax.Z; z++)
                    {
                        sourcePos.X = x;
                        sourcePos.Y = y;
                        sourcePos.Z = z;
                        // The position is reused, so every field is reset each step; a copy is
                        // taken before it goes into the clear list.
                        sourcePos.dimension = 0;

                        Block block = server.BlockAccessor.GetBlock(sourcePos);
                        // Air and missing blocks are not counted and are not cleared, so they
                        // leave the bounding box untouched.
                        if (block == null || block.Id == 0)
                        {
                            continue;
                        }

                        // Silent skip: the shipyard-marker block is not
                        // copied into the lifted ship dimension.
                        if (IsShipyardMarker(block))
                        {
                            continue;
                        }

                        // Offsets are relative to sourceMin, so they are never negative when
                        // sourceMin is the lower corner on each axis.
                        int localX = x - sourceMin.X;
                        int localY = y - sourceMin.Y;
                        int localZ = z - sourceMin.Z;

                        var destPos2dv = MiniDimCoords.LocalToBlockPos(
                            new Vec3d(
                                dimOrigin.X + localX,
                                dimOrigin.Y + localY,
                                dimOrigin.Z + localZ),
                            destMiniDim);

                        // Only the block id is copied here; any other block state comes across
                        // only through the block-entity attributes below.
                        destMiniDim.SetBlock(block.Id, destPos2dv);
                        blocksCopied++;

                        if (localX < minX) minX = localX;
                        if (localY < minY) minY = localY;
                        if (localZ < minZ) minZ = localZ;
                        if (localX > maxX) maxX = localX;
                        if (localY > maxY) maxY = localY;
                        if (localZ > maxZ) maxZ = localZ;

                        if (block.EntityClass != null)
                        {
                            BlockEntity srcBe = server.BlockAccessor.GetBlockEntity(sourcePos);
                            if (srcBe != null)
                            {
                                var attrs = new TreeAttribute();
                                srcBe.ToTreeAttributes(attrs);

                                // Rewrite the saved position to the destination
                                // cell, spawn the block entity there, then load
                                // the saved state onto it.
                                attrs.SetInt("posx", destPos2dv.X);
                                attrs.SetInt("posy", destPos2dv.InternalY);
                                attrs.SetInt("posz", destPos2dv.Z);

                                destMiniDim.SpawnBlockEntity(
                                    block.EntityClass,
                                    destPos2dv,
                                    null);

                                // Counted only when a block entity exists at the destination after
                                // spawning; when spawning fails, the block is still copied and
                                // still cleared.
                                BlockEntity destBe = destMiniDim.GetBlockEntity(destPos2dv);
                                if (destBe != null)
                                {
                                    destBe.FromTreeAttributes(attrs, server);
                                    blockEntitiesCopied++;
                                }
                            }
                        }

                        sourcesToClear?.Add(sourcePos.Copy());
                    }
                }
            }

            if (clearSource && sourcesToClear != null)
            {
                for (int i = 0; i < sourcesToClear.Count; i++)
                {
                    server.BlockAccessor.SetBlock(0, sourcesToClear[i]);
                }
            }

            Cuboidi localBoundingBox;
            // When nothing was copied the min and max still hold their int.MaxValue and
            // int.MinValue starting values, so an all-zero box is returned instead.
            if (blocksCopied == 0)
            {
                localBoundingBox = new Cuboidi(0, 0, 0, 0, 0, 0);
            }
            else
            {
                localBoundingBox = new Cuboidi(minX, minY, minZ, maxX, maxY, maxZ);
            }

            return new SchematicLiftResult(blocksCopied, blockEntitiesCopied, localBoundingBox);
        }

        private static bool IsShipyardMarker(Block block)
        {
            if (block?.Code == null)
            {
                return false;
            }
            return block.Code.ToShortString() == ShipyardMarkerCode;
        }
    }
}
