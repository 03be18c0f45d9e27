using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Util;

using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Handler for <c>/ra ship dump-be-transitions &lt;shipid&gt; [be-class-substring]</c>.
    /// Walks the ship's mini-dim block grid, finds container BEs whose class name
    /// contains the filter substring (default: all containers with a non-null Inventory), and
    /// dumps the per-slot transition state for them. Lets the operator inspect
    /// stored creation hours vs <c>Calendar.TotalHours</c> mid-transit.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Mini-dim coord adjust.</b> Uses <c>EntityChunkyShip.Dimension</c>
    /// (the <see cref="IMiniDimension"/> viewer) +
    /// <c>IMiniDimension.AdjustPosForSubDimension</c> to translate each
    /// hull-relative cell into its sub-dim position before asking the viewer for
    /// the BE.
    /// </para>
    /// <para>
    /// <b>Diagnostic, not player-facing.</b> Output is the full per-slot dump for every
    /// matching container on the ship, without truncation.
    /// </para>
    /// <para>
    /// The room-registry counter snapshot at the start ties the dump to a moment,
    /// making before/after comparison possible.
    /// </para>
    /// </remarks>
    public static partial class ShipDumpBeTransitionsCommand
    {
        /// <summary>
        /// Threshold in in-game hours.
        /// </summary>
        private const double HoursPassedSuspiciousThreshold = 1.0;

        public static TextCommandResult HandleDumpBeTransitions(TextCommandCallingArgs args)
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
                return TestOutput.Error(
                    "Usage: /ra ship dump-be-transitions <shipid> [be-class-substring]. "
                    + "Example: /ra ship dump-be-transitions 175 Firepit. Use /ra ship list to find ship ids.");
            }
            // An empty filter lets every container through, since the substring check runs only
            // when a filter is set.
            string filter = "";
            if (args.ArgCount >= 2 && args[1] is string f) filter = f;

            if (!ShipIdResolver.TryResolve(target, out long entityId, out string resolverError))
            {
                return TestOutput.Error(resolverError);
            }
            EntityChunkyShip? ship = sapi.World.GetEntityById(entityId) as EntityChunkyShip;
            if (ship is null)
            {
                return TestOutput.Error(
                    $"Entity #{entityId} is not an EntityChunkyShip or not loaded. "
                    + "Use /ra ship list to find ship ids.");
            }

            IMiniDimension? dim = ship.Dimension;
            if (dim is null)
            {
                return TestOutput.Error($"Ship #{entityId} has no associated mini-dimension.");
            }

            var sb = new StringBuilder();
            double now = sapi.World.Calendar.TotalHours;
            sb.AppendLine($"BE-transitions dump for ship #{entityId}:");
            sb.AppendLine($"  Calendar.TotalHours = {now:F4}");
            sb.AppendLine($"  Filter: \"{filter}\" (empty = all containers)");
            sb.AppendLine(
                $"  M5.9-F prefix counters (server-wide since start): "
                + $"cache={ShipRoomRegistryMiniDimPatch.CachedHitCount}  "
                + $"walkroom={ShipRoomRegistryMiniDimPatch.WalkRoomCount}  "
                + $"synthetic-cellar={ShipRoomRegistryMiniDimPatch.SyntheticCellarCount}  "
                + $"walkroom-threw={ShipRoomRegistryMiniDimPatch.WalkRoomThrewCount}");
            sb.AppendLine();

            // Bounding box from the per-ship hull bounds when available, falling
            // back to 32x16x32.
            Cuboidi? hull = ship.GetBehavior<EntityBehaviorShipPhysics>()?.HullBounds;
            // Without hull bounds the walk covers 0..31 on X and Z and 0..15 on Y; upper bounds
            // are exclusive here, unlike the inclusive scan in the displacement command.
            int x1 = hull?.MinX ?? 0;
            int y1 = hull?.MinY ?? 0;
            int z1 = hull?.MinZ ?? 0;
            int x2 = hull?.MaxX ?? 32;
            int y2 = hull?.MaxY ?? 16;
            int z2 = hull?.MaxZ ?? 32;

            int matched = 0;
            int totalSlots = 0;
            var scratch = new BlockPos(0, 0, 0, 0);
            var seen = new HashSet<long>();

            for (int hx = x1; hx < x2; hx++)
            {
                for (int hy = y1; hy < y2; hy++)
                {
                    for (int hz = z1; hz < z2; hz++)
                    {
                        // Build the sub-dim position via the mini-dim adjust.
                        scratch.Set(hx, hy, hz);
                        // The adjust converts the hull-relative cell into the ship's sub-dimension
                        // coordinates, and the dimension is then set to 1 so the viewer's lookup
                        // uses mini-dimension space.
                        dim.AdjustPosForSubDimension(scratch);
                        scratch.SetDimension(1);

                        BlockEntity? be = dim.GetBlockEntity(scratch);
                        if (be is null) continue;

                        // Dedup by position hash.
                        long beHash = (be.Pos.X * 73856093L) ^ (be.Pos.Y * 19349663L) ^ (be.Pos.Z * 83492791L);
                        // Keys can collide, so two distinct containers could in principle share a
                        // key and the second would be skipped.
                        if (!seen.Add(beHash)) continue;

                        string beClass = be.GetType().Name;
                        // Matching ignores case and runs on the class name before the container
                        // check, so a filter can narrow to one container type.
                        if (filter.Length > 0 && beClass.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        // Only container BEs carry per-slot transition state.
                        if (be is not BlockEntityContainer container) continue;
                        InventoryBase? inv = container.Inventory;
                        if (inv is null) continue;

                        matched++;
                        // The returned count covers only slots that had transition state, which is
                        // what the summary reports.
                        totalSlots += AppendBeBlock(sb, be, container, inv, now);
                    }
                }
            }

            if (matched == 0)
            {
                sb.AppendLine($"  (No container BEs matched filter \"{filter}\" on this ship.)");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine($"-- Summary: {matched} container BE(s) matched, {totalSlots} slot(s) had transitionstate. --");
            }

            // The trailing newline is trimmed so the chat reply and log entry end on text.
            string response = sb.ToString().TrimEnd();
            CommandLogHelper.DumpToServerLog(sapi, "ship/dump-be-transitions", response);
            return TestOutput.Success(response);
        }
    }
}
