/*
 * Builds a plain-text report of what changed between two ship snapshots, reading "a" as the
 * earlier capture and "b" as the later one. FormatDiff first refuses to compare snapshots with
 * different format versions. It then writes fixed sections in a set order: identity, position,
 * walk, physics_diagnostic, hull_surface, cavity and hashes. Each section compares field pairs and
 * prints "old -> new" lines. Floating-point fields go through IsEqualWithTolerance with a
 * per-field absolute tolerance, whole counts get signed deltas from FormatDelta, and block-entity
 * type counts are merged by FormatBeTypesDiff; the helpers are pure and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RenteVo.Shipwright.Util
{
    public static class ShipSnapshotDiff
    {
        /// <summary>
        /// Every delta is computed as b minus a, and every line reads a -&gt; b, so the argument
        /// order decides the sign of each change. Both snapshots are dereferenced directly, so
        /// neither may be null.
        /// </summary>
        public static string FormatDiff(ShipSnapshot a, ShipSnapshot b, bool verbose)
        {
            // A version mismatch short-circuits with a one-line message instead of a report, so
            // the method returns a string in both cases.
            if (a.SnapshotFormatVersion != b.SnapshotFormatVersion)
            {
                return $"Snapshot a has format_version={a.SnapshotFormatVersion} " +
                       $"but b has format_version={b.SnapshotFormatVersion}; " +
                       $"cannot diff.";
            }

            var sb = new StringBuilder();

            // Header
            sb.AppendLine($"ship_id: {a.ShipId} (matches)");
            TimeSpan? elapsed = null;
            // The elapsed line is written only when both timestamps parse; otherwise the header
            // holds just the ship_id line. If b was captured before a, the span is negative and
            // FormatTimeSpan prints it in the milliseconds form.
            if (DateTime.TryParse(a.CapturedAtUtc, out var aTime) && DateTime.TryParse(b.CapturedAtUtc, out var bTime))
            {
                elapsed = bTime - aTime;
                string elapsedStr = FormatTimeSpan(elapsed.Value);
                sb.AppendLine($"captured_at_utc: {a.CapturedAtUtc} -> {b.CapturedAtUtc} ({elapsedStr} elapsed)");
            }
            sb.AppendLine();

            // Identity section
            var identityChanges = new List<string>();
            // Identity fields are compared for exact equality, with no tolerance.
            if (a.RaModVersion != b.RaModVersion)
                identityChanges.Add($"  ra_mod_version: {a.RaModVersion} -> {b.RaModVersion}");
            if (a.VsVersion != b.VsVersion)
                identityChanges.Add($"  vs_version: {a.VsVersion} -> {b.VsVersion}");
            if (a.SubDimId != b.SubDimId)
                identityChanges.Add($"  sub_dim_id: {a.SubDimId} -> {b.SubDimId}");

            // Each section follows the same shape: a header, then either the collected change
            // lines or a single "unchanged" line.
            if (identityChanges.Count > 0)
            {
                sb.AppendLine("[identity]");
                foreach (var change in identityChanges)
                    sb.AppendLine(change);
            }
            else
            {
                sb.AppendLine("[identity]");
                if (verbose)
                    sb.AppendLine("  unchanged");
                else
                    sb.AppendLine("  unchanged");
            }
            sb.AppendLine();

            // Position section
            var positionChanges = new List<string>();
            // A missing WorldPos or WorldMotion counts as 0 on every axis, so a null vector
            // compared against (0, 0, 0) reports no change. Differences up to 1e-6 are ignored,
            // and values are printed to six decimals.
            if (!IsEqualWithTolerance(a.WorldPos?.X ?? 0, b.WorldPos?.X ?? 0, 1e-6))
                positionChanges.Add($"  world_pos.x: {a.WorldPos?.X ?? 0:F6} -> {b.WorldPos?.X ?? 0:F6}");
            if (!IsEqualWithTolerance(a.WorldPos?.Y ?? 0, b.WorldPos?.Y ?? 0, 1e-6))
                positionChanges.Add($"  world_pos.y: {a.WorldPos?.Y ?? 0:F6} -> {b.WorldPos?.Y ?? 0:F6}");
            if (!IsEqualWithTolerance(a.WorldPos?.Z ?? 0, b.WorldPos?.Z ?? 0, 1e-6))
                positionChanges.Add($"  world_pos.z: {a.WorldPos?.Z ?? 0:F6} -> {b.WorldPos?.Z ?? 0:F6}");
            if (!IsEqualWithTolerance(a.WorldMotion?.X ?? 0, b.WorldMotion?.X ?? 0, 1e-6))
                positionChanges.Add($"  world_motion.x: {a.WorldMotion?.X ?? 0:F6} -> {b.WorldMotion?.X ?? 0:F6}");
            if (!IsEqualWithTolerance(a.WorldMotion?.Y ?? 0, b.WorldMotion?.Y ?? 0, 1e-6))
                positionChanges.Add($"  world_motion.y: {a.WorldMotion?.Y ?? 0:F6} -> {b.WorldMotion?.Y ?? 0:F6}");
            if (!IsEqualWithTolerance(a.WorldMotion?.Z ?? 0, b.WorldMotion?.Z ?? 0, 1e-6))
                positionChanges.Add($"  world_motion.z: {a.WorldMotion?.Z ?? 0:F6} -> {b.WorldMotion?.Z ?? 0:F6}");

            if (positionChanges.Count > 0)
            {
                sb.AppendLine("[position]");
                foreach (var change in positionChanges)
                    sb.AppendLine(change);
            }
            else
            {
                sb.AppendLine("[position]");
                if (verbose)
                    sb.AppendLine("  unchanged");
                else
                    sb.AppendLine("  unchanged");
            }
            sb.AppendLine();

            // Walk section
            var walkChanges = new List<string>();
            // Cell and entity counts are compared exactly; for example, 120 -> 118 gets the suffix
            // "(-2)" from FormatDelta.
            if (a.SolidCells != b.SolidCells)
                walkChanges.Add($"  solid_cells: {a.SolidCells} -> {b.SolidCells} ({FormatDelta(b.SolidCells - a.SolidCells)})");
            if (a.BlockEntities != b.BlockEntities)
                walkChanges.Add($"  block_entities: {a.BlockEntities} -> {b.BlockEntities} ({FormatDelta(b.BlockEntities - a.BlockEntities)})");
            // Mass differences up to 0.5 kg count as noise: 1000.3 against 1000.7 is reported as
            // unchanged, while 1000.00 -> 1001.20 prints with "(+1.20)".
            if (!IsEqualWithTolerance(a.WalkMassKg, b.WalkMassKg, 0.5))
                walkChanges.Add($"  walk_mass_kg: {a.WalkMassKg:F2} -> {b.WalkMassKg:F2} ({FormatDoubleDelta(b.WalkMassKg - a.WalkMassKg)})");

            // Be types diff
            string beTypesDiff = FormatBeTypesDiff(a.BeTypes, b.BeTypes);
            // FormatBeTypesDiff returns lines that are already indented, and the embedded newline
            // places them under the "be_types:" label.
            if (!string.IsNullOrEmpty(beTypesDiff))
                walkChanges.Add($"  be_types:\n{beTypesDiff}");

            if (walkChanges.Count > 0)
            {
                sb.AppendLine("[walk]");
                foreach (var change in walkChanges)
                    sb.AppendLine(change);
            }
            else
            {
                sb.AppendLine("[walk]");
                if (verbose)
                    sb.AppendLine("  unchanged");
                else
                    sb.AppendLine("  unchanged");
            }
            sb.AppendLine();

            // Physics diagnostic section
            var physicsChanges = new List<string>();
            // Physics values are compared only when both snapshots carry a diagnostic; if either
            // lacks one, the section prints "unchanged".
            if (a.PhysicsDiagnostic != null && b.PhysicsDiagnostic != null)
            {
                if (!IsEqualWithTolerance(a.PhysicsDiagnostic.VerticalVelocity, b.PhysicsDiagnostic.VerticalVelocity, 1e-6))
                    physicsChanges.Add($"  vertical_velocity: {a.PhysicsDiagnostic.VerticalVelocity:F6} -> {b.PhysicsDiagnostic.VerticalVelocity:F6}");
                if (!IsEqualWithTolerance(a.PhysicsDiagnostic.LastTotalMassKg, b.PhysicsDiagnostic.LastTotalMassKg, 0.5))
                    physicsChanges.Add($"  last_total_mass_kg: {a.PhysicsDiagnostic.LastTotalMassKg:F2} -> {b.PhysicsDiagnostic.LastTotalMassKg:F2}");
                if (!IsEqualWithTolerance(a.PhysicsDiagnostic.LastCorrectedMassKg, b.PhysicsDiagnostic.LastCorrectedMassKg, 0.5))
                    physicsChanges.Add($"  last_corrected_mass_kg: {a.PhysicsDiagnostic.LastCorrectedMassKg:F2} -> {b.PhysicsDiagnostic.LastCorrectedMassKg:F2}");
            }

            if (physicsChanges.Count > 0)
            {
                sb.AppendLine("[physics_diagnostic]");
                foreach (var change in physicsChanges)
                    sb.AppendLine(change);
            }
            else
            {
                sb.AppendLine("[physics_diagnostic]");
                if (verbose)
                    sb.AppendLine("  unchanged");
                else
                    sb.AppendLine("  unchanged");
            }
            sb.AppendLine();

            // Hull surface section
            var hullChanges = new List<string>();
            // Once both hull snapshots exist, a MATCH or MISMATCH line is always added, so
            // "unchanged" appears here only when one side has no hull snapshot. The hashes are
            // compared as exact, case-sensitive strings.
            if (a.HullSurfaceSnapshot != null && b.HullSurfaceSnapshot != null)
            {
                if (a.HullSurfaceSnapshot.SurfaceContentHashSha256 != b.HullSurfaceSnapshot.SurfaceContentHashSha256)
                {
                    hullChanges.Add($"  surface_content_hash_sha256: MISMATCH");
                    hullChanges.Add($"    before: {a.HullSurfaceSnapshot.SurfaceContentHashSha256}");
                    hullChanges.Add($"    after:  {b.HullSurfaceSnapshot.SurfaceContentHashSha256}");
                }
                else
                {
                    hullChanges.Add($"  surface_content_hash_sha256: MATCH");
                }
            }

            if (hullChanges.Count > 0)
            {
                sb.AppendLine("[hull_surface]");
                foreach (var change in hullChanges)
                    sb.AppendLine(change);
            }
            else
            {
                sb.AppendLine("[hull_surface]");
                if (verbose)
                    sb.AppendLine("  unchanged");
                else
                    sb.AppendLine("  unchanged");
            }
            sb.AppendLine();

            // Cavity section
            var cavityChanges = new List<string>();
            // Cavity data is compared only when both sides have it; volume differences up to 1e-3
            // m³ are ignored, which matches the three decimals that are printed.
            if (a.CavitySnapshot != null && b.CavitySnapshot != null)
            {
                if (a.CavitySnapshot.SealedCellCount != b.CavitySnapshot.SealedCellCount)
                    cavityChanges.Add($"  sealed_cell_count: {a.CavitySnapshot.SealedCellCount} -> {b.CavitySnapshot.SealedCellCount} ({FormatDelta(b.CavitySnapshot.SealedCellCount - a.CavitySnapshot.SealedCellCount)})");
                if (!IsEqualWithTolerance(a.CavitySnapshot.DisplacedVolumeM3, b.CavitySnapshot.DisplacedVolumeM3, 1e-3))
                    cavityChanges.Add($"  displaced_volume_m3: {a.CavitySnapshot.DisplacedVolumeM3:F3} -> {b.CavitySnapshot.DisplacedVolumeM3:F3}");
            }

            if (cavityChanges.Count > 0)
            {
                sb.AppendLine("[cavity]");
                foreach (var change in cavityChanges)
                    sb.AppendLine(change);
            }
            else
            {
                sb.AppendLine("[cavity]");
                if (verbose)
                    sb.AppendLine("  unchanged");
                else
                    sb.AppendLine("  unchanged");
            }
            sb.AppendLine();

            // Hashes section
            var hashChanges = new List<string>();
            // Unlike the other sections, the hashes section has no "unchanged" branch: it always
            // prints MATCH or MISMATCH and ends the report without a trailing blank line.
            if (a.BlockCellContentHashSha256 != b.BlockCellContentHashSha256)
            {
                hashChanges.Add($"  block_cell_content_hash_sha256: MISMATCH");
                hashChanges.Add($"    before: {a.BlockCellContentHashSha256}");
                hashChanges.Add($"    after:  {b.BlockCellContentHashSha256}");
            }
            else
            {
                hashChanges.Add($"  block_cell_content_hash_sha256: MATCH");
            }

            sb.AppendLine("[hashes]");
            foreach (var change in hashChanges)
                sb.AppendLine(change);

            return sb.ToString();
        }

        /// <summary>
        /// Two NaNs count as equal, so a reading that is missing in both snapshots is not flagged,
        /// while NaN against any number is a change. Otherwise the test is inclusive: 1.0 and 1.5
        /// with a tolerance of 0.5 are equal.
        /// </summary>
        private static bool IsEqualWithTolerance(double a, double b, double absTol)
        {
            if (double.IsNaN(a) && double.IsNaN(b)) return true;
            if (double.IsNaN(a) || double.IsNaN(b)) return false;
            return Math.Abs(a - b) <= absTol;
        }

        /// <summary>
        /// Positive values get an explicit "+" because default formatting only adds a minus sign;
        /// zero prints as "+0".
        /// </summary>
        private static string FormatDelta(long delta)
        {
            return delta >= 0 ? $"+{delta}" : $"{delta}";
        }

        /// <summary>
        /// Same signing rule, rounded to two decimals; for example, -1.2 prints as "-1.20".
        /// </summary>
        private static string FormatDoubleDelta(double delta)
        {
            return delta >= 0 ? $"+{delta:F2}" : $"{delta:F2}";
        }

        /// <summary>
        /// Keys are taken from both dictionaries, and a key missing on one side counts as 0, so a
        /// missing key and an explicit 0 are not reported. A type that appears prints as "+key=n",
        /// one that disappears prints as "-key=n", and one whose count changes prints as "key: 3
        /// -&gt; 5". Keys are sorted so that the output order is stable.
        /// </summary>
        private static string FormatBeTypesDiff(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            var allKeys = new HashSet<string>(a.Keys);
            allKeys.UnionWith(b.Keys);

            if (allKeys.Count == 0)
                return "";

            var lines = new List<string>();
            foreach (var key in allKeys.OrderBy(x => x))
            {
                int aVal = a.ContainsKey(key) ? a[key] : 0;
                int bVal = b.ContainsKey(key) ? b[key] : 0;
                if (aVal != bVal)
                {
                    if (aVal == 0)
                        lines.Add($"    +{key}={bVal}");
                    else if (bVal == 0)
                        lines.Add($"    -{key}={aVal}");
                    else
                        lines.Add($"    {key}: {aVal} -> {bVal}");
                }
            }

            // Only the first line gets the leading prefix, and the join adds a newline plus four
            // spaces before each later line. Since every line already starts with four spaces,
            // each ends up indented eight. An empty result means no type count differs, and
            // FormatDiff then omits be_types.
            return lines.Count > 0 ? "    " + string.Join("\n    ", lines) : "";
        }

        /// <summary>
        /// Spans under a second print as whole milliseconds (0.25 s gives "250ms"), and spans under
        /// a minute print as seconds (42.36 s gives "42.4s").
        /// </summary>
        private static string FormatTimeSpan(TimeSpan ts)
        {
            // Under a minute, seconds are shown to one decimal. From a minute up, whole minutes
            // are truncated, so 90.6 s prints as "1m 30s".
            if (ts.TotalSeconds < 1)
                return $"{ts.TotalMilliseconds:F0}ms";
            else if (ts.TotalMinutes < 1)
                return $"{ts.TotalSeconds:F1}s";
            else
                return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
        }
    }
}
