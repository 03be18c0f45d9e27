using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenteVo.Diagnostics
{
    /// <summary>
    /// Snapshot of a single registered in-process data structure for the
    /// periodic memory log. Produced by an <see cref="MemorySnapshotProvider"/>
    /// or by <see cref="MemorySnapshotRegistry.Capture"/> itself.
    /// <para>
    /// All byte counts are <b>estimates</b>. Most managed-heap accounting
    /// lumps dictionary capacity, list capacity, and <c>LinkedList</c> /
    /// <c>Dictionary</c> per-node overhead under one number — getting an
    /// exact heap dump requires out-of-process tools (perfview / dotnet-trace
    /// / dotnet-gcdump). The estimate is good enough to spot order-of-magnitude
    /// growth and to identify the structure responsible for a leak.
    /// </para>
    /// </summary>
    public readonly struct MemorySnapshotEntry
    {
        public string Name { get; }
        public string Category { get; }
        public long Count { get; }
        public long EstimatedBytes { get; }
        public string Note { get; }

        public MemorySnapshotEntry(string name, string category, long count, long estimatedBytes, string note = null)
        {
            Name = name;
            Category = category;
            Count = count;
            EstimatedBytes = estimatedBytes;
            Note = note;
        }
    }

    /// <summary>
    /// Formats a list of <see cref="MemorySnapshotEntry"/>s into the periodic-heap
    /// summary block written to the server log. Pure formatter — takes an in-memory
    /// list of samples (already populated from <see cref="MemorySnapshotRegistry.Capture"/>
    /// and <see cref="ProcessMemoryStats.Sample"/>) and produces log-line strings.
    /// </summary>
    public static class MemorySnapshotFormatter
    {
        /// <summary>
        /// Build the lines for one snapshot, scaling with the size of the registry.
        /// The fixed block (gc heap + fragmentation + process) is followed by a
        /// sorted per-entry block (entries[0..topN]).
        /// </summary>
        public static List<string> Format(
            string sideLabel,
            int snapshotIndex,
            TimeSpan uptime,
            ProcessMemoryStats.Snapshot current,
            ProcessMemoryStats.Snapshot? previous,
            List<MemorySnapshotEntry> entries,
            Dictionary<string, MemorySnapshotEntry> previousEntries,
            int topN)
        {
            // Capacity is sized for about 16 fixed and footer rows plus the entry lines that will
            // be kept.
            var lines = new List<string>(16 + Math.Min(entries.Count, topN));

            // Header.
            // Reason: one line that names the side, the timestamp, the process
            // uptime, and the snapshot index. Makes the log trivial to grep
            // by hour and lets you tell at-a-glance whether you're looking at
            // a fresh process.
            string isoStamp = current.UtcAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            lines.Add($"=== {sideLabel} snapshot @ {isoStamp} " +
                      $"(uptime {FormatUptime(uptime)}, #{snapshotIndex}) ===");

            // Fixed system rows. The delta suffix shows up only when we have
            // a previous snapshot to compare against, so the first rows
            // remain compact.
            string gcHeapStr = FormatBytes(current.ManagedHeapBytes);
            // The delta label assumes the previous snapshot is index - 1, so the caller has to
            // pass consecutive snapshots.
            string gcHeapDelta = previous.HasValue
                ? $"  ({FormatSignedBytes(current.ManagedHeapBytes - previous.Value.ManagedHeapBytes)} since #{snapshotIndex - 1})"
                : string.Empty;
            lines.Add($"gc/managed-heap:    {gcHeapStr,-12}{gcHeapDelta}");

            string gen2Str = FormatBytes(current.Gen2HeapBytes);
            string gen2Delta = previous.HasValue
                ? $"  ({FormatSignedBytes(current.Gen2HeapBytes - previous.Value.Gen2HeapBytes)})"
                : string.Empty;
            lines.Add($"gc/gen2-heap:       {gen2Str,-12}{gen2Delta}");

            lines.Add($"gc/fragmentation:   {FormatBytes(current.FragmentedBytes)}");

            // Collection counts only show a delta when both snapshots are available.
            if (previous.HasValue)
            {
                var prev = previous.Value;
                lines.Add(
                    $"gc/collections:     " +
                    $"gen0={current.Gen0Collections} " +
                    $"gen1={current.Gen1Collections} " +
                    $"gen2={current.Gen2Collections}  " +
                    $"(Δ +{current.Gen0Collections - prev.Gen0Collections}/" +
                    $"+{current.Gen1Collections - prev.Gen1Collections}/" +
                    $"+{current.Gen2Collections - prev.Gen2Collections})");
            }
            else
            {
                lines.Add(
                    $"gc/collections:     " +
                    $"gen0={current.Gen0Collections} gen1={current.Gen1Collections} gen2={current.Gen2Collections}");
            }

            lines.Add($"process/working-set: {FormatBytes(current.WorkingSetBytes)}");
            // A non-positive value is treated as "not available", and the row is left out.
            if (current.PrivateBytes > 0)
            {
                lines.Add($"process/private:     {FormatBytes(current.PrivateBytes)}");
            }
            lines.Add($"process/threads:     {current.ThreadCount}");

            // Sort registered entries by estimated bytes descending, then by
            // count as a secondary key.
            var sorted = new List<MemorySnapshotEntry>(entries);
            sorted.Sort((a, b) =>
            {
                int byBytes = b.EstimatedBytes.CompareTo(a.EstimatedBytes);
                return byBytes != 0 ? byBytes : b.Count.CompareTo(a.Count);
            });

            // A topN at or below zero prints no entries, and everything is folded into the
            // remaining summary.
            int take = Math.Min(topN, sorted.Count);
            lines.Add($"-- top RA inventory by est. bytes ({take} of {sorted.Count}) --");
            for (int k = 0; k < take; k++)
            {
                var e = sorted[k];
                lines.Add(FormatEntryLine(e, previousEntries));
            }

            // Anything past topN gets summarized so the operator can tell at a
            // glance that there's more behind the cap. Summing rather than
            // emitting the rest individually keeps log size bounded.
            if (sorted.Count > take)
            {
                long restBytes = 0;
                long restCount = 0;
                for (int k = take; k < sorted.Count; k++)
                {
                    restBytes += sorted[k].EstimatedBytes;
                    restCount += sorted[k].Count;
                }
                lines.Add($"-- remaining {sorted.Count - take} buckets: " +
                          $"{restCount} entries, ~{FormatBytes(restBytes)} (combined) --");
            }

            // Reason: end-of-block marker so grep tooling can detect a
            // complete snapshot.
            lines.Add("=== end snapshot ===");

            return lines;
        }

        private static string FormatEntryLine(MemorySnapshotEntry entry,
            Dictionary<string, MemorySnapshotEntry> previousEntries)
        {
            string bytesStr = entry.EstimatedBytes > 0
                ? "~" + FormatBytes(entry.EstimatedBytes)
                : "~0 B";

            string deltaSuffix = string.Empty;
            // Deltas are matched on Name alone, so entries that share a name in different
            // categories would be compared with each other.
            if (previousEntries != null
                && previousEntries.TryGetValue(entry.Name, out var prev))
            {
                long dCount = entry.Count - prev.Count;
                // "±" marks an unchanged count, so a row that was seen before can be told apart
                // from a first-time row that has no delta at all.
                string sign = dCount > 0 ? "+" : dCount < 0 ? "-" : "±";
                deltaSuffix = $"  (Δ {sign}{Math.Abs(dCount)})";
            }

            string portion = string.IsNullOrEmpty(entry.Note)
                ? string.Empty
                : string.IsNullOrEmpty(deltaSuffix)
                    ? "  [" + entry.Note + "]"
                    : ", " + entry.Note + ")";

            // Reason: when there's already a delta suffix `(Δ +N)`, extend it
            // rather than emit a second parenthesized group so the line still
            // reads cleanly: `(Δ +5, monotonic, ...)` rather than
            // `(Δ +5) (monotonic, ...)`.
            if (!string.IsNullOrEmpty(deltaSuffix) && !string.IsNullOrEmpty(entry.Note))
            {
                // This cuts the trailing ")" and appends the note inside the group: "  (Δ +5)"
                // becomes "  (Δ +5, inactive)".
                deltaSuffix = deltaSuffix.Substring(0, deltaSuffix.Length - 1) + ", " + entry.Note + ")";
                portion = string.Empty;
            }

            // One line per entry: category/name, count, estimated bytes, then delta and note.
            return $"{entry.Category}/{entry.Name,-40}  {entry.Count,8}    {bytesStr,-10}{deltaSuffix}{portion}";
        }

        /// <summary>
        /// Format a non-negative byte count with binary suffixes (KiB/MiB/GiB).
        /// Negative values are emitted via <see cref="FormatSignedBytes"/>.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            // Values under 1024 are printed exactly; 1536 gives "1.5 KiB" and 3221225472 gives
            // "3.00 GiB".
            if (bytes < 1024) return $"{bytes} B";
            var kib = bytes / 1024.0;
            if (kib < 1024) return string.Format(CultureInfo.InvariantCulture, "{0:F1} KiB", kib);
            var mib = kib / 1024.0;
            if (mib < 1024) return string.Format(CultureInfo.InvariantCulture, "{0:F1} MiB", mib);
            var gib = mib / 1024.0;
            return string.Format(CultureInfo.InvariantCulture, "{0:F2} GiB", gib);
        }

        public static string FormatSignedBytes(long bytes)
        {
            var prefix = bytes >= 0 ? "+" : "-";
            // Math.Abs would throw on long.MinValue, the only value that cannot be negated.
            return prefix + FormatBytes(Math.Abs(bytes));
        }

        public static string FormatUptime(TimeSpan uptime)
        {
            // Zero or negative uptime prints as "0m"; 90 minutes prints as "1h30m", with minutes
            // always two digits after the hours.
            if (uptime.TotalSeconds <= 0) return "0m";
            long totalHours = (long)Math.Floor(uptime.TotalHours);
            int minutes = uptime.Minutes;
            if (totalHours <= 0) return $"{minutes}m";
            return $"{totalHours}h{minutes:D2}m";
        }
    }
}
