using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Server;

namespace RenteVo.Diagnostics
{
    /// <summary>
    /// Server-side memory diagnostics.
    ///
    /// <para>
    /// The periodic <see cref="MemorySnapshotFormatter"/> block is
    /// intentionally cheap and truncated to the top-N inventory entries.
    /// That's enough to spot trends across hours; it's not enough to answer
    /// "where is the memory actually going?" in any single incident.
    /// </para>
    ///
    /// <para>
    /// This dump fills that gap. It writes a separate timestamped file under
    /// <c>ModData/rentevo/memdumps/</c> containing:
    ///
    /// <list type="bullet">
    /// <item>A GC detail block.</item>
    /// <item>Process-level: working set, peak working set, private bytes,
    /// virtual size, thread count, handle count, total processor time and
    /// uptime.</item>
    /// <item>Every registry inventory entry (no top-N truncation).</item>
    /// <item>A footer describing how to get a per-Type managed-heap breakdown
    /// from outside the process with dotnet-gcdump.</item>
    /// </list>
    /// </para>
    /// </summary>
    public static partial class GcDumpWriter
    {
        /// <summary>
        /// Capture a one-shot richer snapshot, write it to a timestamped file,
        /// and return the absolute path. Caller is responsible for surfacing
        /// the path back to whoever triggered it.
        /// </summary>
        public static string WriteDump(ICoreServerAPI sapi)
        {
            // The folder is created on every call, so a missing or deleted memdumps directory does
            // not make the write fail.
            string memdumpDir = Path.Combine(sapi.GetOrCreateDataPath("ModData"), "rentevo", "memdumps");
            Directory.CreateDirectory(memdumpDir);

            // The UTC stamp has one-second resolution; two dumps inside the same second get the
            // same path, and the second overwrites the first.
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(memdumpDir, "gc-dump-" + stamp + ".txt");

            // The section order here is the order of the file; the header text describes these
            // sections.
            var sb = new StringBuilder(8 * 1024);
            WriteHeader(sb);
            WriteGcDetail(sb);
            WriteProcessDetail(sb);
            WriteFullInventory(sb);
            WriteFooter(sb);

            // The file is written in one call at the end, so a failure while building sections
            // leaves no partial file. Any I/O exception reaches the caller.
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        private static void WriteHeader(StringBuilder sb)
        {
            sb.AppendLine("RA memory dump");
            sb.AppendLine("==============");
            // The round-trip "O" format keeps the full UTC offset and sub-second precision, unlike
            // the file name stamp.
            sb.AppendLine($"Captured at: {DateTime.UtcNow:O}");
            sb.AppendLine();
            sb.AppendLine("This file is a richer companion to the periodic [RA:mem] snapshot. Per-generation heap detail, GC pause metrics, the full registry inventory (no top-N truncation), and a follow-up workflow for full process top-N by Type.");
            sb.AppendLine();
        }

        /// <summary>
        /// Process-level snapshot. Captures the OS-visible memory surface —
        /// working set, peak working set, private bytes, virtual size, thread
        /// count, handle count, total processor time and uptime.
        /// </summary>
        private static void WriteProcessDetail(StringBuilder sb)
        {
            sb.AppendLine("Process");
            sb.AppendLine("-------");
            try
            {
                // The Process handle is disposed at the end of the block; any failure while
                // reading it is reduced to a single line by the outer catch.
                using var p = Process.GetCurrentProcess();
                sb.AppendLine($"PID:                        {p.Id,16:N0}");
                sb.AppendLine($"Working set (bytes):        {p.WorkingSet64,16:N0}  ({MemorySnapshotFormatter.FormatBytes(p.WorkingSet64)})");
                sb.AppendLine($"Peak working set (bytes):   {p.PeakWorkingSet64,16:N0}  ({MemorySnapshotFormatter.FormatBytes(p.PeakWorkingSet64)})");
                // Private bytes are not available on every platform; report
                // that rather than fail the whole block.
                try { sb.AppendLine($"Private bytes:              {p.PrivateMemorySize64,16:N0}  ({MemorySnapshotFormatter.FormatBytes(p.PrivateMemorySize64)})"); }
                catch { sb.AppendLine("Private bytes:              (unsupported on this platform)"); }
                sb.AppendLine($"Virtual size (bytes):       {p.VirtualMemorySize64,16:N0}");
                sb.AppendLine($"Threads:                    {p.Threads.Count,16:N0}");
                sb.AppendLine($"Handles:                    {p.HandleCount,16:N0}");
                sb.AppendLine($"Total proc time:            {p.TotalProcessorTime}");
                // StartTime is local time, so uptime is measured against DateTime.Now rather than
                // UtcNow.
                sb.AppendLine($"Process uptime:             {DateTime.Now - p.StartTime}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"(failed to read process info: {ex.GetType().Name}: {ex.Message})");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Bypass the formatter's top-N truncation entirely — every provider's
        /// snapshot lands in the file, sorted by estimated bytes descending,
        /// then by count.
        /// </summary>
        private static void WriteFullInventory(StringBuilder sb)
        {
            sb.AppendLine("RA registry inventory (every provider, full list)");
            sb.AppendLine("--------------------------------------------------");
            // Capture returns a fresh list, so sorting it in place does not affect the registry.
            var entries = MemorySnapshotRegistry.Capture();
            entries.Sort((a, b) =>
            {
                // Bytes are compared b-to-a for descending order; ties fall back to a larger count
                // first. This is the same ordering the periodic formatter uses.
                int byBytes = b.EstimatedBytes.CompareTo(a.EstimatedBytes);
                return byBytes != 0 ? byBytes : b.Count.CompareTo(a.Count);
            });

            sb.AppendLine($"{"category/name",-50} {"count",8}  {"~bytes",-12} note");
            foreach (var e in entries)
            {
                // Zero and negative estimates, including error rows from failed providers, are
                // printed as "0 B".
                string bytesStr = e.EstimatedBytes > 0 ? MemorySnapshotFormatter.FormatBytes(e.EstimatedBytes) : "0 B";
                sb.AppendLine($"{e.Category + "/" + e.Name,-50} {e.Count,8}  {bytesStr,-12} {e.Note ?? ""}");
            }
            sb.AppendLine();
            sb.AppendLine($"Total buckets: {entries.Count}");
            // Totals use long, so many large int-count buckets cannot overflow the sum.
            long totalBytes = 0; long totalCount = 0;
            foreach (var e in entries)
            {
                totalBytes += e.EstimatedBytes;
                totalCount += e.Count;
            }
            sb.AppendLine($"Aggregate count: {totalCount}");
            sb.AppendLine($"Aggregate est. bytes: {totalBytes:N0}  ({MemorySnapshotFormatter.FormatBytes(totalBytes)})");
            sb.AppendLine();
        }

        private static void WriteFooter(StringBuilder sb)
        {
            sb.AppendLine("-- For cross-process top-N by Type --");
            sb.AppendLine();
            sb.AppendLine("If the managed-heap row is growing across snapshots but no RA");
            sb.AppendLine("bucket is, the leak is outside RA's tracked registries (probably");
            sb.AppendLine("in VS itself or in a third-party mod). To investigate from");
            sb.AppendLine("outside the process:");
            sb.AppendLine();
            sb.AppendLine("  1. Find the VS server pid (in Task Manager or `ps`).");
            sb.AppendLine("  2. dotnet tool install -g dotnet-gcdump");
            sb.AppendLine("  3. dotnet-gcdump collect -p <pid>");
            sb.AppendLine("  4. Open the resulting *.gcdump file in PerfView or VS for");
            sb.AppendLine("     a per-Type heap breakdown.");
            sb.AppendLine();
            sb.AppendLine("For continuous monitoring (counter-style):");
            sb.AppendLine("  dotnet tool install -g dotnet-counters");
            sb.AppendLine("  dotnet-counters monitor -p <pid> System.Runtime");
        }
    }
}
