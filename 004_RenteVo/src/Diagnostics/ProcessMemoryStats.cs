/*
 * Takes a single point-in-time reading of process memory by combining garbage-collector info with
 * the current OS process counters into an immutable Snapshot.
 */
using System;

namespace RenteVo.Diagnostics
{
    /// <summary>
    /// Point-in-time process memory statistics: managed heap, fragmentation, OS working
    /// set, private bytes, GC generation counters, thread count.
    /// </summary>
    public static class ProcessMemoryStats
    {
        /// <summary>Measures the process now: GC heap and counters, working set, private bytes, threads.</summary>
        public static Snapshot Capture()
        {
            // GetGCMemoryInfo describes the most recent collection, so fragmentation and
            // generation sizes reflect that GC rather than this exact instant.
            var gc = GC.GetGCMemoryInfo();
            // The Process object is disposed when Capture returns.
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            // GetTotalMemory(false) does not force a collection; the gen-2 size reads
            // GenerationInfo[2] and falls back to 0 when fewer than three generations are
            // reported.
            return new Snapshot(DateTime.UtcNow, GC.GetTotalMemory(false), gc.FragmentedBytes, p.WorkingSet64,
                p.PrivateMemorySize64, GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2),
                p.Threads.Count, gc.GenerationInfo.Length > 2 ? gc.GenerationInfo[2].SizeAfterBytes : 0);
        }

        /// <summary>Immutable memory snapshot.</summary>
        public readonly struct Snapshot
        {
            public Snapshot(
                DateTime utcAt,
                long managedHeapBytes,
                long fragmentedBytes,
                long workingSetBytes,
                long privateBytes,
                int gen0Collections,
                int gen1Collections,
                int gen2Collections,
                int threadCount,
                long gen2HeapBytes)
            {
                UtcAt = utcAt;
                ManagedHeapBytes = managedHeapBytes;
                FragmentedBytes = fragmentedBytes;
                WorkingSetBytes = workingSetBytes;
                PrivateBytes = privateBytes;
                Gen0Collections = gen0Collections;
                Gen1Collections = gen1Collections;
                Gen2Collections = gen2Collections;
                ThreadCount = threadCount;
                Gen2HeapBytes = gen2HeapBytes;
            }

            public DateTime UtcAt { get; }
            public long ManagedHeapBytes { get; }
            public long FragmentedBytes { get; }
            public long WorkingSetBytes { get; }
            public long PrivateBytes { get; }
            public int Gen0Collections { get; }
            public int Gen1Collections { get; }
            public int Gen2Collections { get; }
            public int ThreadCount { get; }
            public long Gen2HeapBytes { get; }
        }
    }
}
