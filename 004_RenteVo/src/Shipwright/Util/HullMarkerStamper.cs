/*
 * Sets IsHull on the hull-marker behaviour of every block in a mini-dimension's bounding box that
 * is not air and has a block entity. Each local position is converted into the mini-dimension's
 * space, the block and its entity are looked up, and marked entities are flagged dirty. It returns
 * the number marked. When some block entities lacked the behaviour, it writes a debug line through
 * the API of the entity at the box origin.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using RenteVo.Shipwright.BlockEntities;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Post-spawn pass that walks the stamped mini-dim volume and flips
    /// <see cref="BEBehaviorHullMarker"/> to IsHull=true on every cell whose
    /// saved block survived the spawn (BlockId != 0).
    /// </summary>
    public static class HullMarkerStamper
    {
        /// <summary>
        /// Stamps <c>IsHull = true</c> on every marker BE inside
        /// <paramref name="dim"/> whose source block survived the spawn.
        /// </summary>
        public static int StampLiftedHull(IMiniDimension dim, Cuboidi localBoundingBox)
        {
            if (dim == null || localBoundingBox == null)
            {
                return 0;
            }

            int markedCount = 0;
            int skippedMissingBehavior = 0;
            BlockPos localPos = new BlockPos(0, 0, 0, 0);

            // Bounds are inclusive on both ends, so a box from 0 to 2 visits three positions per
            // axis.
            for (int x = localBoundingBox.X1; x <= localBoundingBox.X2; x++)
            {
                for (int y = localBoundingBox.Y1; y <= localBoundingBox.Y2; y++)
                {
                    for (int z = localBoundingBox.Z1; z <= localBoundingBox.Z2; z++)
                    {
                        localPos.Set(x, y, z);
                        dim.AdjustPosForSubDimension(localPos);
                        localPos.SetDimension(1);

                        Block block = dim.GetBlockOrNull(localPos.X, localPos.InternalY, localPos.Z, 1);
                        // Id 0 is treated as an empty cell and skipped.
                        if (block == null || block.BlockId == 0)
                        {
                            continue;
                        }

                        BlockEntity be = dim.GetBlockEntity(localPos);
                        if (be == null)
                        {
                            continue;
                        }

                        BEBehaviorHullMarker marker = be.GetBehavior<BEBehaviorHullMarker>();
                        if (marker == null)
                        {
                            skippedMissingBehavior++;
                            continue;
                        }

                        marker.IsHull = true;
                        // MarkDirty flags the entity so the changed marker is saved and synced.
                        be.MarkDirty();
                        markedCount++;
                    }
                }
            }

            if (skippedMissingBehavior > 0)
            {
                BlockPos originPos = new BlockPos(localBoundingBox.X1, localBoundingBox.Y1, localBoundingBox.Z1, 0);
                dim.AdjustPosForSubDimension(originPos);
                originPos.SetDimension(1);
                // Logging goes through the origin cell's entity; if that cell has none, the count
                // is not logged.
                dim.GetBlockEntity(originPos)?.Api?.Logger?.Debug(
                    "[Shipwright] HullMarkerStamper: stamped {0} markers, skipped {1} BE-bearing blocks that lacked the " +
                    "BEBehaviorHullMarker behavior. Check AssetsFinalize attach coverage if " +
                    "this number is non-zero.", markedCount, skippedMissingBehavior);
            }

            return markedCount;
        }
    }
}
