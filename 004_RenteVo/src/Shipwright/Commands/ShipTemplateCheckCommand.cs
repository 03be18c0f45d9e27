using System;
using System.Linq;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.BlockEntities;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// `/ra ship template check` -- analyzes the nearest shipyard
    /// volume as a buoyancy hull without needing a live ship
    /// entity. Used for pre-launch buoyancy checks on pasted or player-
    /// built hulls.
    ///
    /// In-game only (uses ICoreServerAPI). Reads the shipyard marker
    /// within 64 blocks of the caller.
    /// </summary>
    public static class ShipTemplateCheckCommand
    {
        /// <summary>Number of top materials reported in the breakdown.</summary>
        private const int MaterialBreakdownTopN = 5;

        public static TextCommandResult HandleCheck(TextCommandCallingArgs args)
        {
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }
            var sapi = args.Caller.Player?.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TestOutput.Error("Could not resolve server API from caller.");
            }

            // The search starts from the caller's block position, so which shipyard counts as
            // nearest depends on where the caller stands.
            var callerPos = player.Entity.Pos.AsBlockPos;
            var marker = ShipTemplateCommand.FindNearestShipyard(
                sapi, callerPos, requireBuildable: true,
                out BlockPos markerPos);
            if (marker == null)
            {
                return TestOutput.Error(
                    "No buildable shipyard found within 64 blocks of you. " +
                    "Paste a template (or build a hull) into a shipyard, stand near it, and re-run.");
            }

            // Id of the shipyard block itself, passed to the analyzer.
            var selfBlockId = marker.Block?.Id ?? -1;
            // The launch volume is passed to the analyzer as the set to skip, together with the
            // marker's own block id; -1 is used when the marker has no block.
            var alwaysSkip = marker.GetLaunchVolume();

            var analysis = HullBuoyancyAnalyzer.Analyze(sapi, alwaysSkip, selfBlockId);
            // A volume with no solid cells is rejected before the report is built, which also
            // keeps the ratio and percentage lines from being made from an empty hull.
            if (analysis.SolidCellCount == 0)
            {
                return TestOutput.Error(
                    "Shipyard volume is empty (no non-skipped blocks). " +
                    "Place some hull material first.");
            }

            var report = FormatReport(marker, markerPos, analysis);

            CommandLogHelper.DumpToServerLog(sapi, "ship/template/check", report);
            return TestOutput.Success(report);
        }

        private static string FormatReport(
            BlockEntityShipyardMarker marker,
            BlockPos markerPos,
            HullBuoyancyAnalysis a)
        {
            var sb = new StringBuilder();

            // Verdict line first -- the number you actually care about.
            var verdict = a.Floats ? "FLOATS" : "SINKS";
            // A ratio of 1.000 is the point where lift equals weight; the verdict word comes from
            // the analysis flag and not from this formatted number.
            sb.AppendLine($"Buoyancy check: {verdict}  (lift / weight ratio = {a.Ratio:0.000})");

            // Mass breakdown.
            sb.AppendLine(
                $"  Mass: {a.CorrectedMassKg:N0} kg  " +
                $"(engine {a.EngineMassKg:N0} + chisel correction {a.ChiselMassCorrectionKg:N0})");

            // Displacement breakdown.
            var cavityTail =
                $"cavity {a.SealedCavityCellCount} cells " +
                $"x {3.0:0.0} " +
                $"= {a.BoostedCavityDisplacementM3:N1} m^3";
            // The chisel term uses an explicit sign format, so a negative correction shows as -1.5
            // and a zero shows as 0.0 with no sign.
            sb.AppendLine(
                $"  Max displacement: {a.MaxDisplacementM3:N1} m^3  " +
                $"(envelope {a.SolidEnvelopeM3:N0} + chisel {a.ChiselDispCorrectionM3:+0.0;-0.0;0.0} + {cavityTail})");
            sb.AppendLine($"  Max lift: {a.MaxLiftKg:N0} kg");

            // Cell counts.
            sb.AppendLine(
                $"  Cells: {a.SolidCellCount} solid, {a.ChiselBeCount} chiseled, " +
                $"{a.SealedCavityCellCount} sealed-cavity air " +
                $"({3.0:0.0}x buoyancy boost)");

            // Top material breakdown, mass-sorted (denser materials
            // matter more for buoyancy). Top N rather than exhaustive
            // because a real hull can have 50+ distinct materials.
            if (a.MassByMaterialKg.Count > 0)
            {
                // The order and the cut-off work on mass values only; materials with equal mass
                // keep whatever order the dictionary gives them.
                var top = a.MassByMaterialKg
                    .OrderByDescending(kv => kv.Value)
                    .Take(MaterialBreakdownTopN)
                    .ToList();
                sb.AppendLine($"  Top materials by mass:");
                foreach (var kv in top)
                {
                    // The divisor is clamped to at least 1 kg so a zero corrected mass cannot
                    // divide by zero; because of that, shares may not add up to 100% for very
                    // light hulls.
                    var pct = kv.Value / Math.Max(a.CorrectedMassKg, 1.0) * 100.0;
                    sb.AppendLine($"    {kv.Key}: {kv.Value:N0} kg ({pct:0.0}%)");
                }
            }

            // Source line.
            sb.Append(
                $"  Source: shipyard at ({markerPos.X},{markerPos.Y},{markerPos.Z}), " +
                $"volume {marker.VolumeSize.X}x{marker.VolumeSize.Y}x{marker.VolumeSize.Z}.");

            return sb.ToString();
        }
    }
}
