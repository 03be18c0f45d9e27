using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;

using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Handler for <c>/ra ship displacement &lt;shipid&gt;</c>. Reports the
    /// world-fluid displacement state of a single
    /// <see cref="EntityChunkyShip"/> by pulling off its
    /// <see cref="EntityBehaviorShipFluidDisplacement"/> and formatting the
    /// public diagnostic surface:
    /// <list type="bullet">
    ///   <item>Currently-applied cells (count + sampled coordinates).</item>
    ///   <item>World Y range occupied by the applied set.</item>
    ///   <item>Last tick's entrant/exit counts.</item>
    ///   <item>Tracker-warn counters (missing-exit, duplicate-entrant).</item>
    ///   <item>Ships-scan summary: count of cells around loaded ships that
    ///         appear carved but have no matching live-ship attribution.</item>
    /// </list>
    /// </summary>
    public static class ShipDisplacementCommand
    {
        /// <summary>
        /// Caps the applied cells listed in the reply; the count still covers them all.
        /// </summary>
        private const int SampleCellLimit = 5;
        /// <summary>
        /// Blocks added on each side of the hull box, and the lateral reach when no hull bounds
        /// exist.
        /// </summary>
        private const int StuckScanExpansion = 32;
        /// <summary>
        /// Caps stuck-cell coordinates kept for the reply; stuck cells are still counted past it.
        /// </summary>
        private const int StuckCellListLimit = 8;

        public static TextCommandResult HandleDisplacement(TextCommandCallingArgs args)
        {
            if (args.Caller.Player is not IServerPlayer player)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }
            if (player.Entity?.Api is not ICoreServerAPI sapi)
            {
                return TestOutput.Error("Could not resolve server API.");
            }
            if (args.ArgCount < 1 || args[0] is not string target)
            {
                return TestOutput.Error("Usage: /ra ship displacement <shipid>. Use /ra ship list to find loaded ship ids.");
            }

            if (!ShipIdResolver.TryResolve(target, out long entityId, out string resolverError))
            {
                return TestOutput.Error(resolverError);
            }

            Entity? entity = sapi.World.GetEntityById(entityId);
            if (entity is null)
            {
                return TestOutput.Error(
                    $"No entity found with id {entityId}. "
                    + "Use /ra ship list to see currently-loaded ships.");
            }
            if (entity is not EntityChunkyShip ship)
            {
                return TestOutput.Error(
                    $"Entity #{entityId} is not an EntityChunkyShip "
                    + $"(actual type: {entity.GetType().Name}). "
                    + "/ra ship displacement is shipwright-only.");
            }

            EntityBehaviorShipFluidDisplacement? displacement = ship.GetBehavior<EntityBehaviorShipFluidDisplacement>();
            if (displacement is null)
            {
                return TestOutput.Error(
                    $"Ship #{entityId} has no EntityBehaviorShipFluidDisplacement "
                    + "attached. Verify chunkyship.json's server.behaviors list "
                    + "includes 'shipfluiddisplacement' AFTER 'shipphysics'. "
                    + "Until that wires through, the world fluid layer at the "
                    + "ship's footprint goes unmodified.");
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Ship #{ship.EntityId} world-fluid displacement:");

            // The -1 default marks a ship with no stored sub-dim id.
            int dim = ship.WatchedAttributes.GetInt("dim", -1);
            sb.AppendLine(
                $"  Position: ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2}) "
                + $"yaw={ship.Pos.Yaw * (180f / MathF.PI):F1}deg sub-dim={dim}");

            // Snapshot the applied set first so every subsequent statement
            // reuses a stable view.
            List<(BlockPos pos, int fluid)> applied = displacement.AppliedSet
                .Select(kv => (pos: kv.Key, fluid: kv.Value)).ToList();
            int appliedCount = applied.Count;
            sb.AppendLine($"  Applied cells: {appliedCount:N0}");

            // minY and maxY start at the int extremes, so the range is printed only when at least
            // one cell exists.
            if (appliedCount > 0)
            {
                int minY = int.MaxValue;
                int maxY = int.MinValue;
                foreach (var (p, _) in applied)
                {
                    if (p.Y < minY) minY = p.Y;
                    if (p.Y > maxY) maxY = p.Y;
                }
                int seaLevel = sapi.World.SeaLevel;
                sb.AppendLine(
                    $"  World Y range: [{minY}..{maxY}] "
                    + $"(sea level {seaLevel}; below-water span = "
                    + $"{Math.Min(seaLevel, maxY) - minY + 1} rows)");
            }
            else
            {
                sb.AppendLine("  World Y range: n/a (applied set is empty -- ship has either not ticked yet or sits entirely above the waterline with no sealed cavities to carve)");
            }

            int entrants = displacement.LastEntrantCount;
            int exits = displacement.LastExitCount;
            // Format +0;-0;0 prints positive nets with a plus sign and zero without one.
            int net = entrants - exits;
            string netSummary = net > 0 ? "gaining footprint"
                : net < 0 ? "losing footprint"
                : "stable";
            sb.AppendLine(
                $"  Last tick: +{entrants} entrants, -{exits} exits "
                + $"(net {net:+0;-0;0} -- {netSummary})");

            if (displacement.ConsecutiveSteadyTicks > 0)
            {
                sb.AppendLine(
                    $"  Consecutive steady ticks: {displacement.ConsecutiveSteadyTicks:N0} "
                    + "(carve set unchanged across these ticks; ship is parked or sliding outside any new carve territory)");
            }

            sb.AppendLine(
                $"  Tracker warn counters: missing-exit={displacement.TrackerMissingExitWarnCount}, "
                + $"duplicate-entrant={displacement.TrackerDuplicateEntrantWarnCount}");

            // Sample the first few applied cells so the operator can spot-check
            // individual coords without dumping the whole dict.
            if (appliedCount > 0)
            {
                // Sorting by Y, then X, then Z makes the sample the same across runs regardless of
                // dictionary order.
                var samples = applied
                    .OrderBy(p => p.pos.Y)
                    .ThenBy(p => p.pos.X)
                    .ThenBy(p => p.pos.Z)
                    .Take(SampleCellLimit)
                    .ToList();
                string coords = string.Join(", ", samples.Select(
                    p => $"({p.pos.X},{p.pos.Y},{p.pos.Z})/fluid={p.fluid}"));
                string more = appliedCount > SampleCellLimit ? "..." : "";
                sb.AppendLine($"  Sample cells (first {samples.Count}): {coords}{more}");
            }

            // Ships-scan: count cells within an expansion box around each
            // currently-loaded ship that look carved but are not in any
            // ship's tracker.
            StuckScanReport scan = ScanForStuckCells(sapi);
            // The scan spans every loaded ship, not only the one named, so this count can include
            // cells near other ships.
            if (scan.StuckCellCount == 0)
            {
                sb.AppendLine("  Stuck-displaced check: 0 cells appear carved with no live ship.");
            }
            else
            {
                // The sample holds at most StuckCellListLimit entries, so taking more than the
                // count is never needed.
                int sampleSize = Math.Min(StuckCellListLimit, scan.StuckCellCount);
                var sampleCoords = scan.SampleStuckCells
                    .Take(sampleSize)
                    .Select(p => $"({p.X},{p.Y},{p.Z})");
                string coordList = string.Join(", ", sampleCoords);
                string tailMore = scan.StuckCellCount > sampleSize
                    ? $", ...and {scan.StuckCellCount - sampleSize} more"
                    : "";
                sb.AppendLine(
                    $"  Stuck-displaced check: {scan.StuckCellCount:N0} cells "
                    + $"appear carved with no live ship (scanned {scan.CellsSampled:N0} "
                    + $"cells across {scan.ShipsScanned} ship(s); first {sampleSize}: {coordList}{tailMore})");
                sb.AppendLine(
                    "  Hint: stuck cells are uncommon in normal play. Post-M5.4 persistence means ships do not despawn "
                    + "outside dev commands or mod uninstall, so the IShipFluidDisplacementSink despawn flush rarely fires. "
                    + "Most likely causes: (a) mid-tick server crash leaving the world fluid layer mutated but the saved "
                    + "tracker stale, (b) a dev command path (e.g. /ra ship delete) that bypasses OnEntityDespawn, "
                    + "(c) mod uninstall while ships had carve sets active. Re-sailing a ship through these coords "
                    + "carves+restores them naturally; or run /worldedit at the world-Y range listed above to manually re-flood.");
            }

            string response = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/displacement", response);
            return TestOutput.Success(response);
        }

        /// <summary>
        /// Snapshot of the stuck-displaced-cells scan, returned by
        /// <see cref="ScanForStuckCells"/>. Aggregates across every
        /// currently-loaded ship.
        /// </summary>
        private readonly struct StuckScanReport
        {
            public readonly int ShipsScanned;
            public readonly int CellsSampled;
            public readonly int StuckCellCount;
            public readonly IReadOnlyList<BlockPos> SampleStuckCells;

            public StuckScanReport(
                int ships, int sampled, int stuck, IReadOnlyList<BlockPos> sample)
            {
                ShipsScanned = ships;
                CellsSampled = sampled;
                StuckCellCount = stuck;
                SampleStuckCells = sample;
            }
        }

        /// <summary>
        /// Walk every <see cref="EntityChunkyShip"/> currently loaded,
        /// union the live carve sets across all ships, and then sample the
        /// bounding box of every ship plus expansion to count cells whose
        /// fluid layer is empty and that do NOT appear in any live ship's
        /// tracker.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <b>Box.</b> The per-ship box is the hull bounds widened by
        /// <see cref="StuckScanExpansion"/> on every side (or the ship
        /// position +/- 32 laterally and +/- 16 vertically when no hull
        /// bounds are known), with its top clamped to sea level + 1.
        /// </para>
        /// <para>
        /// <b>Sample.</b> We keep the first
        /// <see cref="StuckCellListLimit"/> stuck cells for the command
        /// reply rather than collecting every one.
        /// </para>
        /// </remarks>
        private static StuckScanReport ScanForStuckCells(ICoreServerAPI sapi)
        {
            var liveSet = new HashSet<BlockPos>();
            var ships = new List<(EntityChunkyShip ship, EntityBehaviorShipFluidDisplacement disp)>();
            // All carve sets are merged first so a cell carved by one ship is not reported as
            // stuck while scanning a neighbouring ship's box.
            foreach (Entity ent in sapi.World.LoadedEntities.Values)
            {
                if (ent is not EntityChunkyShip s) continue;
                EntityBehaviorShipFluidDisplacement? d = s.GetBehavior<EntityBehaviorShipFluidDisplacement>();
                if (d is null) continue;
                ships.Add((s, d));
                foreach (BlockPos p in d.AppliedSet.Keys)
                {
                    // Copy so the set holds a stable snapshot independent
                    // of the source key.
                    liveSet.Add((BlockPos)p.Copy());
                }
            }

            // With no ships there are no boxes, so the report is all zeros.
            if (ships.Count == 0)
            {
                // No live ships: skip the walk entirely.
                return new StuckScanReport(0, 0, 0, Array.Empty<BlockPos>());
            }

            int seaLevel = sapi.World.SeaLevel;
            var sample = new List<BlockPos>(StuckCellListLimit + 1);
            int stuck = 0;
            int sampled = 0;
            // One scratch position is reused for every cell to avoid allocating per cell; anything
            // kept must be copied.
            var scratch = new BlockPos(0);
            IBlockAccessor ba = sapi.World.BlockAccessor;

            foreach ((EntityChunkyShip ship, EntityBehaviorShipFluidDisplacement disp) in ships)
            {
                Entity shipEntity = ship;
                EntityBehaviorShipPhysics? phys = shipEntity.GetBehavior<EntityBehaviorShipPhysics>();

                // Floor rather than a cast keeps negative coordinates in the correct cell, e.g.
                // -0.5 becomes -1, not 0.
                int endx = (int)Math.Floor(shipEntity.Pos.X);
                int endy = (int)Math.Floor(shipEntity.Pos.Y);
                int endz = (int)Math.Floor(shipEntity.Pos.Z);

                int x1, y1, z1, x2, y2, z2;
                // Hull bounds are offsets from the ship's floored position; a hull spanning x
                // 0..10 at x 100 scans 68..142.
                if (phys?.HullBounds is { } hull)
                {
                    x1 = endx + hull.X1 - StuckScanExpansion;
                    y1 = endy + hull.Y1 - StuckScanExpansion;
                    z1 = endz + hull.Z1 - StuckScanExpansion;
                    x2 = endx + hull.X2 + StuckScanExpansion;
                    y2 = endy + hull.Y2 + StuckScanExpansion;
                    z2 = endz + hull.Z2 + StuckScanExpansion;
                }
                else
                {
                    // Hull bounds may not be initialized yet. Fall back to
                    // +/- 32 lateral and +/- 16 vertical around the ship.
                    x1 = endx - StuckScanExpansion;
                    y1 = endy - 16;
                    z1 = endz - StuckScanExpansion;
                    x2 = endx + StuckScanExpansion;
                    y2 = endy + 16;
                    z2 = endz + StuckScanExpansion;
                }
                // Clamp y2 to seaLevel + 1: nothing above the waterline
                // is scanned.
                y2 = Math.Min(y2, seaLevel + 1);
                // When the ship sits so high that the clamp falls below the box floor, the box is
                // empty and skipped.
                if (y2 < y1) continue;

                // Boxes of nearby ships can overlap, so a cell can be sampled and counted as stuck
                // more than once.
                for (int x = x1; x <= x2; x++)
                {
                    for (int y = y1; y <= y2; y++)
                    {
                        for (int z = z1; z <= z2; z++)
                        {
                            scratch.Set(x, y, z);
                            // Skip cells whose chunk is not loaded.
                            if (ba.GetChunkAtBlockPos(scratch) is null) continue;
                            // Only cells in loaded chunks count toward sampled, so the reply shows
                            // how much was actually checked.
                            sampled++;
                            int fluid = ba.GetBlock(scratch, BlockLayersAccess.Fluid).BlockId;
                            // Cells still holding any fluid are not carved; only empty fluid cells
                            // can be stuck.
                            if (fluid != 0) continue;
                            // Rows at or above sea level are naturally dry, and cells with a solid
                            // block never held sea water, so neither can be a carved cell.
                            if (y >= seaLevel || ba.GetBlock(scratch, BlockLayersAccess.Solid).BlockId != 0) continue;
                            if (liveSet.Contains(scratch)) continue;
                            stuck++;
                            if (sample.Count < StuckCellListLimit)
                            {
                                // Copied because scratch changes on the next cell.
                                sample.Add(scratch.Copy());
                            }
                        }
                    }
                }
            }

            return new StuckScanReport(ships.Count, sampled, stuck, sample);
        }
    }
}
