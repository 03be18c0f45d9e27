/*
 * Turns the blocks of a ship's mini-dimension by quarter turns in place and reports the result.
 * RotateInPlace reads every non-air solid cell in the box into a snapshot, serialising any block
 * entity, and clears each cell. Only after that does it write each snapshot to its rotated cell,
 * using a rotated block code where one loads. It then restores the block entity with its new
 * position and rotated microblock cuboids. BowFacingToLiftRotation gives the quarter-turn count
 * for a bow direction, and MiniDimRotationReport collects the counters.
 */
using System;
using System.Collections.Generic;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Counters filled by RotateInPlace. BeCellsPassedThrough and SkippedBeBlockCodes rise together
    /// when block entity data fails to load or TryRotateMicroblockCuboids returns false.
    /// </summary>
    public sealed class MiniDimRotationReport
    {
        public int Rotations;
        public int CellsRotated;
        public int BlockCodesRemapped;
        public int MicroblockCellsRotated;
        public int BeCellsPassedThrough;

        public Cuboidi RotatedBoundingBox;

        public HashSet<string> SkippedBeBlockCodes { get; } = new HashSet<string>();

        /// <summary>
        /// One line for logging; it leaves out the skipped codes and the rotated box.
        /// </summary>
        public string ToLogLine()
        {
            return $"rotations={Rotations} cells={CellsRotated} " +
                   $"suffixRemapped={BlockCodesRemapped} " +
                   $"microblocks={MicroblockCellsRotated} " +
                   $"passthroughBE={BeCellsPassedThrough}";
        }
    }

    public static class MiniDimRotator
    {
        /// <summary>
        /// Any value not listed falls back to 0, which RotateInPlace treats as no rotation.
        /// </summary>
        public static int BowFacingToLiftRotation(BowDirection bow)
        {
            return bow switch
            {
                BowDirection.South => 0,
                BowDirection.East => 1,
                BowDirection.North => 2,
                BowDirection.West => 3,
                _ => 0
            };
        }

        public static MiniDimRotationReport RotateInPlace(
            ICoreServerAPI sapi,
            IMiniDimension dim,
            Cuboidi localBoundingBox,
            int rotations)
        {
            var report = new MiniDimRotationReport { Rotations = rotations };
            // Only 1 to 3 quarter turns do anything. Zero, negative values and 4 or more return
            // the box unchanged, with all counters at zero.
            if (rotations <= 0 || rotations > 3)
            {
                report.RotatedBoundingBox = localBoundingBox;
                return report;
            }
            // Null inputs return before RotatedBoundingBox is set, so it stays at its default.
            if (sapi == null || dim == null || localBoundingBox == null) return report;

            int Lx = localBoundingBox.X2 - localBoundingBox.X1 + 1;
            int Lz = localBoundingBox.Z2 - localBoundingBox.Z1 + 1;
            // Odd turns swap the X and Z extents, and the new box stays anchored at the old
            // minimum corner. X 0..4, Z 0..2 turned once becomes X 0..2, Z 0..4; Y is untouched.
            int newLx = (rotations == 1 || rotations == 3) ? Lz : Lx;
            int newLz = (rotations == 1 || rotations == 3) ? Lx : Lz;

            var rotatedBox = new Cuboidi(
                localBoundingBox.X1, localBoundingBox.Y1, localBoundingBox.Z1,
                localBoundingBox.X1 + newLx - 1,
                localBoundingBox.Y2,
                localBoundingBox.Z1 + newLz - 1);
            report.RotatedBoundingBox = rotatedBox;
            

            // All cells are read and cleared before any is written. Writing during the scan would
            // let a rotated cell be read back and moved a second time, or cleared later.
            var snapshot = new List<CellSnapshot>(Lx * Lz);
            var probe = new BlockPos(0, 0, 0, 0);
            for (int lx = localBoundingBox.X1; lx <= localBoundingBox.X2; lx++)
            {
                for (int ly = localBoundingBox.Y1; ly <= localBoundingBox.Y2; ly++)
                {
                    for (int lz = localBoundingBox.Z1; lz <= localBoundingBox.Z2; lz++)
                    {
                        probe.Set(lx, ly, lz);
                        dim.AdjustPosForSubDimension(probe);
                        probe.SetDimension(1);
                        var block = dim.GetBlockOrNull(probe.X, probe.InternalY, probe.Z, BlockLayersAccess.Solid);
                        // Air and unreadable cells are skipped, so they are neither moved nor
                        // cleared.
                        if (block == null || block.BlockId == 0) continue;

                        byte[] beBytes = null;
                        var be = sapi.World.BlockAccessor.GetBlockEntity(probe);
                        if (be != null)
                        {
                            var tree = new TreeAttribute();
                            be.ToTreeAttributes(tree);
                            beBytes = tree.ToBytes();
                        }
                        snapshot.Add(new CellSnapshot
                        {
                            Lx = lx, Ly = ly, Lz = lz,
                            BlockId = block.BlockId,
                            BlockCode = block.Code?.ToString() ?? "",
                            BeTreeBytes = beBytes
                        });

                        sapi.World.BlockAccessor.SetBlock(0, probe);
                    }
                }
            }

            foreach (var cell in snapshot)
            {
                // RotateXZ works on coordinates relative to the box corner, together with the
                // original Lx and Lz.
                int cx = cell.Lx - localBoundingBox.X1;
                int cz = cell.Lz - localBoundingBox.Z1;


                ShipTemplateRotator.RotateXZ(cx, cz, Lx, Lz, rotations, out int newCx, out int newCz);


                int newLocalX = localBoundingBox.X1 + newCx;
                int newLocalZ = localBoundingBox.Z1 + newCz;

                string rotatedCode = ShipTemplateRotator.RotateBlockCodeSuffix(cell.BlockCode, rotations);
                int newBlockId = cell.BlockId;
                // Only a result that is not the very same string instance counts as a rotated
                // code. Even then the id changes only if that code resolves to a loaded block;
                // otherwise the original id is kept.
                if (!ReferenceEquals(rotatedCode, cell.BlockCode))
                {
                    var rotatedLoaded = sapi.World.GetBlock(new AssetLocation(rotatedCode));
                    if (rotatedLoaded != null)
                    {
                        newBlockId = rotatedLoaded.BlockId;
                        report.BlockCodesRemapped++;
                    }
                    
                }

                var targetPos = new BlockPos(newLocalX, cell.Ly, newLocalZ, 0);
                dim.AdjustPosForSubDimension(targetPos);
                targetPos.SetDimension(1);
                sapi.World.BlockAccessor.SetBlock(newBlockId, targetPos);
                report.CellsRotated++;

                if (cell.BeTreeBytes == null) continue;

                TreeAttribute tree;
                // Unreadable data is counted as skipped, and the cell is left without its block
                // entity.
                try { tree = TreeAttribute.CreateFromBytes(cell.BeTreeBytes); }
                catch (Exception) { report.BeCellsPassedThrough++; report.SkippedBeBlockCodes.Add(cell.BlockCode); continue; }

                // Rewriting the stored position makes the restored entity's saved coordinates the
                // new cell rather than the old one.
                tree.SetInt("posx", targetPos.X);
                tree.SetInt("posy", targetPos.InternalY);
                tree.SetInt("posz", targetPos.Z);

                if (ShipTemplateRotator.TryRotateMicroblockCuboids(tree, rotations))
                {
                    report.MicroblockCellsRotated++;
                }
                else
                {
                    report.BeCellsPassedThrough++;
                    report.SkippedBeBlockCodes.Add(cell.BlockCode);
                }

                // A block entity is restored only when the block placed at the target declares an
                // entity class; otherwise the snapshot's entity data is dropped.
                var blockAtTarget = sapi.World.GetBlock(newBlockId);
                if (blockAtTarget != null && blockAtTarget.EntityClass != null)
                {

                    sapi.World.BlockAccessor.SpawnBlockEntity(blockAtTarget.EntityClass, targetPos, null);
                    var beVoid = sapi.World.BlockAccessor.GetBlockEntity(targetPos);
                    if (beVoid != null)
                    {
                        beVoid.FromTreeAttributes(tree, sapi.World);
                        beVoid.MarkDirty();
                    }
                }
            }

            return report;
        }


        /// <summary>
        /// Holds the original box-local coordinates, the block id and code (empty when the block
        /// has no code), and the block entity tree as bytes, or null.
        /// </summary>
        private struct CellSnapshot
        {
            public int Lx, Ly, Lz;
            public int BlockId;
            public string BlockCode;
            public byte[] BeTreeBytes;
        }
    }
}
