using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// Read-only water scan of a shipyard's build area: every column is measured
/// with <see cref="WaterColumnChecker.ScanColumn"/> without short-circuiting,
/// so each column carries its exact outcome.
/// </summary>
/// <remarks>
/// <para>
/// Selection: explicit <c>zoneid</c> wins; else a player issuer picks the
/// <see cref="ZoneKind.ShipyardBuild"/> zone whose centroid column is nearest
/// to the player in the horizontal plane. The footprint scanned is the zone's
/// box (<c>BuildMin..BuildMax</c>).
/// </para>
/// <para>
/// Unloaded chunks: the pre-scan counts the build-area chunk columns that are
/// not loaded; if any are missing it requests a priority load (KeepLoaded) and
/// asks the caller to re-run. Only when all are loaded does it scan and dump.
/// </para>
/// <para>
/// Output: (1) a chat summary naming the build footprint, the required depth,
/// the ok/failed column tally, and a (reason, blocking code) failure histogram;
/// (2) a best-effort CSV trace written to
/// <c>ModData/rentevo/traces/watercol-z{id}-{timestamp}.csv</c>, one
/// row per scanned column.
/// </para>
/// </remarks>
public static class ShipShipyardWaterScanCommand
{
    /// <summary>
    /// Maximum distinct (reason, blocking code) histogram groups named in the
    /// chat summary before the rest collapse into a CSV pointer.
    /// </summary>
    private const int MaxChatHistogramGroups = 8;

    /// <summary>
    /// Resolves the target build-area footprint, requests any missing chunk
    /// columns, and (when all are loaded) dumps the water-surface scan
    /// as a chat summary + best-effort CSV trace.
    /// </summary>
    public static TextCommandResult HandleWaterScan(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out var api, out var player))
        {
            return TestOutput.Error(
                "Could not resolve server API for this caller (player entity not " +
                "ready, or console support not initialized).");
        }

        var registry = api.ModLoader.GetModSystem<ProtectedZoneRegistry>(true);
        if (registry is null)
        {
            return TestOutput.Error("ProtectedZoneRegistry mod system not available.");
        }

        // Zero means no zone was requested; non-int, zero or negative arguments fall back to the
        // nearest-zone search.
        long requestedZoneId = 0;
        if (args.ArgCount >= 1 && args[0] is int rawZoneId && rawZoneId > 0)
        {
            requestedZoneId = rawZoneId;
        }

        ProtectedZone? zone = null;
        if (requestedZoneId != 0)
        {
            foreach (var candidate in registry.AllZones)
            {
                if (candidate.Id == requestedZoneId)
                {
                    zone = candidate;
                    break;
                }
            }

            if (zone is null)
            {
                return TestOutput.Error(
                    $"No zone with id {requestedZoneId}. {ZoneListing(registry)}");
            }

            if (zone.Kind != ZoneKind.ShipyardBuild)
            {
                return TestOutput.Error(
                    $"Zone #{zone.Id} is a {zone.Kind} zone, not a ShipyardBuild " +
                    $"zone. {ZoneListing(registry)}");
            }
        }
        else if (player is not null)
        {
            // "The yard near me" -- squared horizontal distance from the
            // PLAYER to each zone's centroid column.
            var playerPos = player.Entity.Pos;
            // Unlike the survey command, this search ignores whether the yard is active and has no
            // reach limit, so any ShipyardBuild zone in the world can be picked. Vertical distance
            // is ignored.
            double bestDistanceSq = double.MaxValue;
            foreach (var candidate in registry.AllZones)
            {
                if (candidate.Kind != ZoneKind.ShipyardBuild)
                {
                    continue;
                }

                double dx = candidate.CentroidX - playerPos.X;
                double dz = candidate.CentroidZ - playerPos.Z;
                double distanceSq = dx * dx + dz * dz;
                // Strict less-than keeps the first zone seen on a tie, so ties resolve in registry
                // order.
                if (distanceSq < bestDistanceSq)
                {
                    bestDistanceSq = distanceSq;
                    zone = candidate;
                }
            }

            // The only way to get here with no zone is a registry holding no ShipyardBuild zones
            // at all.
            if (zone is null)
            {
                return TestOutput.Error(
                    "No ShipyardBuild zones exist in this world. Form a 4-corner " +
                    "Shipwright's Totemic Ward shipyard first, or pass an explicit zoneid.");
            }
        }
        else
        {
            return TestOutput.Error(
                "Non-player callers (server console) must pass an explicit zoneid. " +
                ZoneListing(registry));
        }

        // Bounds are inclusive, so min 10 and max 12 give a width of 3.
        int dims = zone.BuildMaxX - zone.BuildMinX + 1;
        int dimZ = zone.BuildMaxZ - zone.BuildMinZ + 1;

        // A zone whose max lies below its min is reported rather than scanned; this also keeps the
        // chunk and scan loops from running empty.
        if (dims < 1 || dimZ < 1)
        {
            return TestOutput.Error(
                $"Zone #{zone.Id} has a degenerate build area ({dims}x{dimZ}); " +
                "nothing to scan.");
        }

        // The zone's own requirement -- the gate's size-scaled verdict depth.
        int requiredDepth = WaterColumnChecker.RequiredDepthForFootprint(dims, dimZ);

        // The scan anchor sits one block below the zone's vertical box; the summary calls this
        // idol level minus one.
        var topYLevel = zone.CentroidY - zone.HalfExtentY - 1;

        // --- Pre-scan: which of the zone's build-area chunk columns are not
        // loaded? The scan needs every column loaded.
        int chunkSize = api.WorldManager.ChunkSize;
        // Integer division truncates toward zero, so for negative coordinates this is not a floor,
        // and a chunk at the edge may be computed one column off.
        int minChunkX = zone.BuildMinX / chunkSize;
        int maxChunkX = zone.BuildMaxX / chunkSize;
        int minChunkZ = zone.BuildMinZ / chunkSize;
        int maxChunkZ = zone.BuildMaxZ / chunkSize;

        int unloadedChunks = 0;
        int totalChunks = 0;
        var probePos = new BlockPos(0, 0, 0);

        for (int cx = minChunkX; cx <= maxChunkX; cx++)
        {
            for (int cz = minChunkZ; cz <= maxChunkZ; cz++)
            {
                totalChunks++;
                // One probe per chunk column, taken at the scan anchor height, stands in for the
                // whole column.
                probePos.Set(cx * chunkSize, topYLevel, cz * chunkSize);
                if (api.World.BlockAccessor.GetChunkAtBlockPos(probePos) is null)
                {
                    unloadedChunks++;
                }
            }
        }

        // The scan never runs while any chunk is missing; it requests a load and returns, so a run
        // is either a full scan or only a load request.
        if (unloadedChunks > 0)
        {
            api.WorldManager.LoadChunkColumnPriority(
                minChunkX,
                minChunkZ,
                maxChunkX,
                maxChunkZ,
                new ChunkLoadOptions { KeepLoaded = true });

            // This is reported as success, because the request was issued; the scan itself still
            // needs a second run.
            return TestOutput.Success(
                $"{unloadedChunks} of {totalChunks} chunk column(s) covering shipyard zone " +
                $"#{zone.Id}'s build area are not loaded. Requested an async priority load " +
                $"(KeepLoaded) of chunk columns ({minChunkX},{minChunkZ})..({maxChunkX},{maxChunkZ}). Chunk loading " +
                "is asynchronous -- re-run this command in a few seconds for the actual scan.");
        }

        // --- The scan: every (x,z) in the zone's build-area box, at the
        // topY = centroidY - halfY - 1 level, full window, never short-circuited.
        var scanCursor = new BlockPos(0, 0, 0);
        int columnsChecked = 0;
        int columnsOk = 0;
        int columnsFailed = 0;
        int unloadedColumns = 0;
        var reasonHistogram = new Dictionary<string, int>();
        WaterColumnChecker.ColumnScanDetail? worstFailure = null;
        WaterColumnChecker.ColumnScanDetail? leastMarginOk = null;

        var csv = new StringBuilder();
        csv.AppendLine("x,z,topY,surfaceY,depth,requiredDepth,ok,stopY,stopReason,stopSolidCode,stopFluidCode");

        for (int x = zone.BuildMinX; x <= zone.BuildMaxX; x++)
        {
            for (int z = zone.BuildMinZ; z <= zone.BuildMaxZ; z++)
            {
                columnsChecked++;
                // Every column is scanned over its full window with no early exit, so failures
                // elsewhere never hide this column's depth.
                var detail = WaterColumnChecker.ScanColumn(api.World, x, topYLevel, z, 0, scanCursor);
                bool ok = detail.Depth >= requiredDepth;

                if (ok)
                {
                    columnsOk++;
                    // Strict less-than keeps the first column seen at the smallest depth, scanning
                    // x-major then z.
                    if (leastMarginOk is null || detail.Depth < leastMarginOk.Value.Depth)
                    {
                        leastMarginOk = detail;
                    }
                }
                else
                {
                    columnsFailed++;
                    // Columns can still report ChunkNotLoaded if a chunk unloads between the
                    // pre-scan and this loop; they are counted both as failures and in a separate
                    // warning.
                    if (detail.Reason == WaterColumnChecker.ColumnStopReason.ChunkNotLoaded)
                    {
                        unloadedColumns++;
                    }

                    // Histogram label priority: solid code, then fluid code, then "(air)" when
                    // both are empty.
                    string solidLabel = detail.StopSolidCode.Length > 0
                        ? detail.StopSolidCode
                        : detail.StopFluidCode.Length > 0
                            ? detail.StopFluidCode
                            : "(air)";
                    // The pipe joins reason and label into one key; chat output later widens it to
                    // " | " for display.
                    string histogramKey = $"{detail.Reason}|{solidLabel}";
                    reasonHistogram.TryGetValue(histogramKey, out int histogramCount);
                    reasonHistogram[histogramKey] = histogramCount + 1;

                    if (worstFailure is null || detail.Depth < worstFailure.Value.Depth)
                    {
                        worstFailure = detail;
                    }
                }

                // CSV row (small -- one per scanned column; surfaceY is
                // blank for a column that never reached the surface).
                csv.Append(x).Append(',')
                    .Append(z).Append(',')
                    .Append(topYLevel).Append(',')
                    .Append(detail.SurfaceY == int.MinValue ? "" : detail.SurfaceY.ToString()).Append(',')
                    .Append(detail.Depth).Append(',')
                    .Append(requiredDepth).Append(',')
                    .Append(ok ? 1 : 0).Append(',')
                    .Append(detail.StopY).Append(',')
                    .Append(detail.Reason).Append(',')
                    .Append(EscapeCsv(detail.StopSolidCode)).Append(',')
                    .Append(EscapeCsv(detail.StopFluidCode))
                    .AppendLine();
            }
        }

        // --- Write the CSV trace (best-effort; never gates the command).
        string pathLine;
        // Any I/O failure is caught and turned into a line of the summary, so a failed write never
        // fails the command.
        try
        {
            string tracesDir = api.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "traces"));
            // Local time at second resolution; two runs on the same zone within the same second
            // overwrite one file.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string path = Path.Combine(tracesDir, $"watercol-z{zone.Id}-{stamp}.csv");
            File.WriteAllText(path, csv.ToString());
            pathLine = "CSV: " + path;
        }
        catch (Exception ex)
        {
            pathLine = "CSV write FAILED: " + ex.Message + " (chat summary above is still complete)";
        }

        // --- Chat summary (deterministic; built from the run above).
        var msg = new StringBuilder();
        msg.AppendLine($"Water-scan of shipyard zone #{zone.Id}: build area {dims}x{dimZ} " +
                       $"({zone.BuildMinX},{zone.BuildMinZ})..({zone.BuildMaxX},{zone.BuildMaxZ}), " +
                       $"scan anchor topY={topYLevel} (idol level - 1).");
        msg.AppendLine($"Required depth: {requiredDepth} " +
                       $"(size-scaled: clamp(ceil(sqrt({dims}*{dimZ})/4), {3}, {8})).");
        msg.AppendLine($"Columns: {columnsChecked} checked -- {columnsOk} OK, {columnsFailed} FAILED.");

        if (unloadedColumns > 0)
        {
            msg.AppendLine($"WARNING: {unloadedColumns} column(s) sit in UNLOADED chunks -- their " +
                           $"depth-0 rows are unknowns, not verdicts. Load the area (stand nearby, or force-load the chunks) and re-run.");
        }

        if (columnsFailed > 0)
        {
            msg.AppendLine("Failure breakdown (reason | blocking code x count):");
            var sortedGroups = new List<KeyValuePair<string, int>>(reasonHistogram);
            // Groups are sorted by count, descending; List.Sort is not stable, so groups with
            // equal counts may come out in any order.
            sortedGroups.Sort((a, b) => b.Value.CompareTo(a.Value));
            int groupsShown = 0;
            foreach (var group in sortedGroups)
            {
                // At most MaxChatHistogramGroups groups are shown; the rest are counted in one
                // overflow line pointing to the CSV.
                if (groupsShown >= MaxChatHistogramGroups)
                {
                    msg.AppendLine($"  ... +{sortedGroups.Count - groupsShown} more group(s) -- see CSV.");
                    break;
                }

                msg.AppendLine($"  {group.Key.Replace("|", " | ")} x{group.Value}");
                groupsShown++;
            }

            // On a failure run worstFailure is always set, since every failed column assigns it;
            // the pattern also unwraps the nullable.
            if (worstFailure is { } worst)
            {
                msg.AppendLine($"Worst column ({worst.X},{worst.Z}): depth {worst.Depth} vs required {requiredDepth}; " +
                               $"stopped at Y={worst.StopY} ({DescribeStop(worst)}).");
            }
        }
        else
        {
            // Only skipped when no columns passed, which cannot happen here because the build area
            // is at least 1x1.
            if (leastMarginOk is { } tight)
            {
                msg.AppendLine($"All columns pass. Tightest margin: depth {tight.Depth} vs required {requiredDepth} at ({tight.X},{tight.Z}).");
            }

            msg.AppendLine("The launch gate's water check would PASS right now.");
        }

        msg.Append(pathLine);

        var text = msg.ToString();
        // The same text goes to the server log, so console runs and long summaries can still be
        // read in full.
        CommandLogHelper.DumpToServerLog(api, "ship/shipyard/water-scan", text);

        return TestOutput.Success(text);
    }

    /// <summary>
    /// Like the survey listing, but it also shows build dimensions and uses "; " as a separator.
    /// </summary>
    private static string ZoneListing(ProtectedZoneRegistry registry)
    {
        var sb = new StringBuilder("ShipyardBuild zones: ");
        var any = false;
        foreach (var zone in registry.AllZones)
        {
            if (zone.Kind != ZoneKind.ShipyardBuild)
            {
                continue;
            }

            if (any)
            {
                sb.Append("; ");
            }

            sb.Append($"#{zone.Id} centered ({zone.CentroidX},{zone.CentroidY},{zone.CentroidZ}) " +
                      $"build {zone.BuildMaxX - zone.BuildMinX + 1}x{zone.BuildMaxZ - zone.BuildMinZ + 1}");
            any = true;
        }

        if (!any)
        {
            sb.Append("(none exist in this world)");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Human-readable "why did this column stop" clause for the chat summary --
    /// names the blocking block's <c>Code</c> for solids.
    /// </summary>
    private static string DescribeStop(in WaterColumnChecker.ColumnScanDetail d) =>
        d.Reason switch
        {
            WaterColumnChecker.ColumnStopReason.ChunkNotLoaded =>
                "chunk not loaded",
            WaterColumnChecker.ColumnStopReason.ObstructedBeforeWater =>
                d.StopSolidCode.Length > 0
                    ? $"obstructed by {d.StopSolidCode} before any water"
                    : "obstructed before any water",
            WaterColumnChecker.ColumnStopReason.NoWaterInWindow =>
                "no water found in the 64-block window",
            WaterColumnChecker.ColumnStopReason.EndedAtNonWater =>
                d.StopSolidCode.Length > 0
                    ? $"water ended at {d.StopSolidCode}"
                    : "water ended at an underwater air pocket",
            WaterColumnChecker.ColumnStopReason.WindowExhaustedInWater =>
                "still in water at the 64-block window edge",
            _ => d.Reason.ToString()
        };

    /// <summary>
    /// CSV-escapes a free-text code (commas / quotes) for the trace
    /// file; plain codes pass through unchanged.
    /// </summary>
    private static string EscapeCsv(string s) =>
        s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
}
