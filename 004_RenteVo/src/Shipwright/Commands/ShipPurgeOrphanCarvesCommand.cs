using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Sweep that refills ORPHAN carve-remains — cells with no fluid in the fluid
    /// layer, inside the sea-level neighbourhood around the caller, that belong to no
    /// loaded ship's <see cref="ShipFluidDisplacementPersistence"/> cells and whose
    /// horizontal neighbours confirm them as part of a connected liquid mass.
    ///
    /// Pass shape:
    ///   for each integer cell B in a [anchor.X ± R, seaLevel - 10 .. seaLevel + 1,
    ///                                 anchor.Z ± R] box:
    ///     - Skip cells whose fluid-layer block is not air (BlockId != 0).
    ///     - Skip cells owned by ANY loaded ship's displacement set.
    ///     - Skip cells whose count of liquid cells in the 4-neighbour horizontal
    ///       ring is below MinLiquidNeighbors — these are isolated pockets.
    ///
    /// apply mode: for each candidate, write the dominant neighbouring liquid into the
    /// fluid layer, then call <see cref="ShipMapHealBroadcast.ForCells"/> with the
    /// changed cells so clients refresh their map tiles over the footprint.
    ///
    /// Anchor: caller's player position (block-aligned). No coordinate argument — for
    /// a different area, /tp the player there first.
    ///
    /// Usage:
    ///   /ra ship purge-orphan-carves [radius] [apply]   default radius=24,
    ///                                                    no arg = dry-run, 'apply' commits.
    /// </summary>
    public static class ShipPurgeOrphanCarvesCommand
    {
        /// <summary>
        /// Radius is the horizontal half-width, so the default 24 scans a 49 x 49 column footprint.
        /// </summary>
        private const int DefaultRadius = 24;
        /// <summary>
        /// At the cap of 96 the box is 193 x 193 x 12, about 447,000 cells, all scanned
        /// synchronously inside the command call.
        /// </summary>
        private const int MaxRadius = 96;

        // Y-envelope around sea level (sea_level - 10 .. sea_level + 1).
        private const int YBelowSea = 10;
        /// <summary>
        /// With sea level 110 the Y band runs from 100 to 111 inclusive, which is 12 layers.
        /// </summary>
        private const int YAboveSea = 1;

        // Minimum count of liquid cells in the 4-neighbour horizontal ring for a cell
        // to count as part of a connected fluid mass.
        private const int MinLiquidNeighbors = 3;

        /// <summary>`/ra ship purge-orphan-carves [radius] [apply]` — see class docs.</summary>
        public static TextCommandResult HandlePurgeOrphanCarves(TextCommandCallingArgs args)
        {
            var caller = args.Caller.Player as IServerPlayer;
            if (caller is null) return TestOutput.Error("This command must be run by an in-game player.");
            var sapi = caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null) return TestOutput.Error("Could not resolve server API from caller.");

            int radius = DefaultRadius;
            bool apply = false;

            // Arguments are matched by runtime type, so an int sets the radius and the literal
            // "apply" sets apply mode in either order; a later int overrides an earlier one.
            for (int i = 0; i < args.ArgCount; i++)
            {
                switch (args[i])
                {
                    case int n:
                        radius = n;
                        break;
                    case string s:
                        // The check is case-sensitive, so "Apply" is rejected here even though
                        // purge-ghosts accepts it.
                        if (s == "apply") apply = true;
                        else
                            return TestOutput.Error(
                                $"Unrecognized arg '{s}'. Usage: /ra ship purge-orphan-carves [radius] [apply].");
                        break;
                }
            }

            if (radius < 1 || radius > MaxRadius)
                return TestOutput.Error(
                    $"Radius {radius} out of range. Allowed: [1, {MaxRadius}]. " +
                    $"For larger areas, run multiple scans from different anchors.");

            // The anchor's Y appears only in the report; the scan band is set by sea level, not by
            // the player's height.
            var anchor = caller.Entity.Pos.AsBlockPos;
            int seaLevel = sapi.World.SeaLevel;
            int yMin = seaLevel - YBelowSea;
            int yMax = seaLevel + YAboveSea;

            // Union of every loaded ship's displacement cells. Cells some ship still
            // owns must not be refilled.
            var ownedCells = new HashSet<BlockPos>();
            foreach (var entity in sapi.World.LoadedEntities.Values)
            {
                if (entity is not EntityChunkyShip cs) continue;
                // Ships whose displacement data fails to load contribute no owned cells, so their
                // carved cells can become refill candidates.
                if (ShipFluidDisplacementPersistence.TryLoad(
                    cs.WatchedAttributes, out var cells, out _))
                {
                    foreach (var c in cells) ownedCells.Add(c);
                }
            }

            var fluidLayer = sapi.World.BlockAccessor;

            var candidates = new List<(BlockPos pos, int fill)>();
            int scanned = 0, airCount = 0, ownedSkip = 0, isolatedSkip = 0;

            // A single mutable BlockPos is reused for every probe to avoid allocations, so its
            // coordinates must be reset before each use.
            var bpos = new BlockPos(0);

            for (int y = yMin; y <= yMax; y++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        scanned++;
                        int x = anchor.X + dx;
                        int z = anchor.Z + dz;
                        bpos.Set(x, y, z);

                        var blk = fluidLayer.GetBlock(bpos, BlockLayersAccess.Fluid);
                        // A null block is skipped along with fluid-filled cells, so only cells
                        // that hold the air block id 0 are counted.
                        if (blk is null || blk.BlockId != 0) continue;   // cells already holding fluid — skip
                        airCount++;

                        // Cells occupied by a solid block are not carve remains.
                        var solidBlk = fluidLayer.GetBlock(bpos, BlockLayersAccess.Solid);
                        if (solidBlk is null || solidBlk.BlockId != 0) continue;

                        // This lookup must run before the neighbour loop moves bpos;
                        // ownedCells.Contains relies on bpos still holding the candidate's
                        // coordinates.
                        if (ownedCells.Contains(bpos)) { ownedSkip++; continue; }

                        // Count liquid cells in the 4-neighbour horizontal ring. The
                        // neighbour set lets us pick the dominant fluid; if the carved
                        // cell is a member of connected fluid mass the filter passes,
                        // otherwise it's an isolated pocket and stays empty.
                        int liquidCount = 0;
                        int dominantFluidId = 0;
                        int dominantCount = 0;
                        int otherFluidCount = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            // k = 0, 1, 2, 3 maps to the +X, +Z, -X and -Z neighbours; no vertical
                            // neighbour is checked.
                            int nx = x + (k == 2 ? -1 : k == 0 ? 1 : 0);
                            int ny = y;
                            int nz = z + (k == 3 ? -1 : k == 1 ? 1 : 0);
                            bpos.Set(nx, ny, nz);
                            var neighbor = fluidLayer.GetBlock(bpos, BlockLayersAccess.Fluid);
                            if (neighbor is null || neighbor.BlockId == 0) continue;
                            // A non-air block in the fluid layer that is not a liquid does not
                            // count toward the neighbour threshold.
                            if (!neighbor.IsLiquid()) continue;
                            liquidCount++;
                            // The first liquid seen becomes the fill. Later different liquids are
                            // only counted, so with mixed fluids the fill follows neighbour order
                            // rather than a true majority.
                            if (dominantFluidId == 0)
                            {
                                dominantFluidId = neighbor.BlockId;
                                dominantCount = 1;
                            }
                            else if (neighbor.BlockId == dominantFluidId)
                            {
                                dominantCount++;
                            }
                            else
                            {
                                otherFluidCount++;
                            }
                        }
                        // Restore bpos to the candidate so the caller-appended tuple carries
                        // the candidate's pos (not the last-neighbor pos from the loop above).
                        bpos.Set(x, y, z);

                        // At least 3 of the 4 sides must hold liquid, so a cell along a straight
                        // shoreline with only 2 wet sides is left empty.
                        if (liquidCount < MinLiquidNeighbors)
                        {
                            isolatedSkip++;
                            continue;
                        }

                        // A fresh BlockPos is stored because bpos is overwritten on the next
                        // iteration.
                        candidates.Add((new BlockPos(x, y, z), dominantFluidId));
                    }
                }
            }

            int filled = 0;
            if (apply)
            {
                var changedPositions = new List<BlockPos>(candidates.Count);
                foreach (var (pos, fill) in candidates)
                {
                    // A zero fill cannot occur once the neighbour threshold is met, but this check
                    // still keeps block id 0 from ever being written.
                    if (fill == 0) continue;
                    fluidLayer.SetBlock(fill, pos, BlockLayersAccess.Fluid);
                    changedPositions.Add(pos);
                    filled++;
                }

                // The broadcast runs even when no cells changed; the report mentions it only when
                // at least one cell was filled.
                ShipMapHealBroadcast.ForCells(changedPositions);
            }

            var sb = new StringBuilder();
            sb.Append(apply ? "[APPLY] " : "[DRY-RUN] ");
            sb.Append("purge-orphan-carves scanned ");
            sb.Append(scanned);
            sb.Append(" cells in a ");
            sb.Append(radius * 2 + 1);
            sb.Append("x");
            sb.Append(yMax - yMin + 1);
            sb.Append("x");
            sb.Append(radius * 2 + 1);
            sb.Append(" box around (");
            sb.Append(anchor.X); sb.Append(", "); sb.Append(anchor.Y); sb.Append(", "); sb.Append(anchor.Z);
            sb.AppendLine(").");
            sb.Append("  Air-in-fluid-layer cells found: ");
            sb.AppendLine(airCount.ToString());
            sb.Append("  Excluded (owned by live ship): ");
            sb.AppendLine(ownedSkip.ToString());
            sb.Append("  Excluded (neighbor count < ");
            sb.Append(MinLiquidNeighbors);
            sb.Append("): ");
            sb.AppendLine(isolatedSkip.ToString());
            sb.Append("  Orphan-carve candidates: ");
            sb.AppendLine(candidates.Count.ToString());

            if (candidates.Count > 0)
            {
                sb.AppendLine("  Sample cells (first 5):");
                int sampleCount = candidates.Count < 5 ? candidates.Count : 5;
                for (int i = 0; i < sampleCount; i++)
                {
                    sb.Append("    (");
                    sb.Append(candidates[i].pos.X);
                    sb.Append(", ");
                    sb.Append(candidates[i].pos.Y);
                    sb.Append(", ");
                    sb.Append(candidates[i].pos.Z);
                    sb.Append(")  fill=");
                    sb.AppendLine(candidates[i].fill.ToString());
                }
            }

            if (apply)
            {
                sb.Append("Refilled ");
                sb.Append(filled);
                sb.AppendLine(" cell(s) in the fluid layer.");
                if (filled > 0)
                {
                    sb.AppendLine("  Map-heal broadcast sent: every client re-renders / forgets its cached map tiles over the refilled footprint.");
                }
            }
            else if (candidates.Count > 0)
            {
                // The radius is echoed into the suggested command so the apply run scans the same
                // box, as long as the player has not moved.
                sb.AppendLine("Dry-run: nothing written. Re-run with '/ra ship purge-orphan-carves " + radius + " apply' to commit.");
            }

            string report = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/purge-orphan-carves", report);
            return TestOutput.Success(report);
        }
    }
}
