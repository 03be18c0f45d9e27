/*
 * Builds the GC section of a text dump in one pass over a StringBuilder: a heading and underline,
 * then one aligned figure per line, with a blank line closing the section. All figures come from
 * the runtime's GC APIs at call time.
 */
using System;
using System.Text;

namespace RenteVo.Diagnostics
{
    public static partial class GcDumpWriter
    {
        /// <summary>
        /// The GC detail block: heap size, fragmentation, per-generation sizes, collection counts
        /// and pause figures from the last collection.
        /// </summary>
        private static void WriteGcDetail(StringBuilder sb)
        {
            sb.AppendLine("GC");
            sb.AppendLine("--");
            // One snapshot of the last collection's memory info feeds every heap, fragmentation,
            // generation-size and pause-percentage line below.
            var info = GC.GetGCMemoryInfo();
            sb.AppendLine($"Managed heap (bytes):       {GC.GetTotalMemory(false),16:N0}  ({MemorySnapshotFormatter.FormatBytes(GC.GetTotalMemory(false))})");
            sb.AppendLine($"Heap size (bytes):          {info.HeapSizeBytes,16:N0}");
            sb.AppendLine($"Fragmented (bytes):         {info.FragmentedBytes,16:N0}");
            // GenerationInfo can hold more entries than MaxGeneration + 1, since it also lists the
            // large- and pinned-object heaps, so this loop may print Gen3 and Gen4 lines that the
            // collection-count loop below does not.
            for (int g = 0; g < info.GenerationInfo.Length; g++)
                sb.AppendLine($"Gen{g} size after (bytes):   {info.GenerationInfo[g].SizeAfterBytes,16:N0}");
            for (int g = 0; g <= GC.MaxGeneration; g++)
                sb.AppendLine($"Gen{g} collections:          {GC.CollectionCount(g),16:N0}");
            sb.AppendLine($"Pause time in GC (%):       {info.PauseTimePercentage,16:0.00}");
            sb.AppendLine($"Total pause duration:       {GC.GetTotalPauseDuration()}");
            sb.AppendLine();
        }
    }
}
