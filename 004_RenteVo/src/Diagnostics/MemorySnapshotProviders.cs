using RenteVo.Shipwright.Util;

namespace RenteVo.Diagnostics
{
    /// <summary>
    /// Provider registrations for RA's memory log. Split out from
    /// <c>RenteVoModSystem</c> so the system can register/unregister
    /// providers in two one-line calls, and so the per-trace-class closures
    /// don't crowd the lifecycle file. Each provider returns aggregate row
    /// counts only — never the underlying entries.
    ///
    /// <para>
    /// All estimates are <b>rough order-of-magnitude figures</b>:
    ///
    /// <list type="bullet">
    /// <item>Ship position index records are estimated at ~100 bytes each.</item>
    /// <item>JSONL rows average ~250 bytes. The value is purely a growth-rate
    /// indicator, not exact accounting.</item>
    /// <item>CSV rows are tighter — ~120B per row.</item>
    /// </list>
    /// </para>
    /// </summary>
    public static class MemorySnapshotProviders
    {
        /// <summary>
        /// Not referenced by any provider in this file.
        /// </summary>
        private const int DictLongBucketBytes = 40;
        private const int AvgJsonlRowBytes = 250;
        private const int AvgCsvRowBytes = 120;

        public static void RegisterServerSide()
        {
            // ShipPositionIndex: monotonic, never shrinks. Long-running ships
            // accumulate forever — this is the leak candidate.
            MemorySnapshotRegistry.Register(
                name: "ShipPositionIndex.records",
                category: "shipwright",
                provider: () =>
                {
                    int count = ShipPositionIndex.Count;
                    // Multiplying by 100L widens to long before the product, so large counts
                    // cannot overflow int.
                    long est = count * 100L;
                    return new MemorySnapshotEntry(
                        "ShipPositionIndex.records",
                        "shipwright",
                        count,
                        est,
                        note: "monotonic, never shrinks (use /ra ship purge-ghosts)");
                });

            // JSONL traces. When a trace isn't active, its entry's Note is
            // set to "inactive" so the formatter can render it.
            RegisterTraceBuffer("ShipEventLog.rows", "shipwright", () => ShipEventLog.RowCount,
                () => ShipEventLog.IsActive, AvgJsonlRowBytes);
            RegisterTraceBuffer("ShipLifecycleLog.rowCount", "shipwright", () => ShipLifecycleLog.RowCount,
                () => ShipLifecycleLog.IsActive, AvgJsonlRowBytes);

            // CSV traces.
            RegisterTraceBuffer("DeckRiderTrace.rows", "shipwright", () => DeckRiderTrace.RowCount,
                () => DeckRiderTrace.IsActive, AvgCsvRowBytes);
            RegisterTraceBuffer("BeTickDiagnosticTrace.rows", "shipwright", () => BeTickDiagnosticTrace.RowCount,
                () => BeTickDiagnosticTrace.IsActive, AvgCsvRowBytes);
            RegisterTraceBuffer("ItemRideTrace.rows", "shipwright", () => ItemRideTrace.RowCount,
                () => ItemRideTrace.IsActive, AvgCsvRowBytes);
            RegisterTraceBuffer("PrefixCarryTrace.rows", "shipwright", () => PrefixCarryTrace.RowCount,
                () => PrefixCarryTrace.IsActive, AvgCsvRowBytes);
            RegisterTraceBuffer("RendererFrameAnchorTrace.rows", "shipwright", () => RendererFrameAnchorTrace.RowCount,
                () => RendererFrameAnchorTrace.IsActive, AvgCsvRowBytes);
            RegisterTraceBuffer("ServerRotationTrace.rows", "shipwright", () => ServerRotationTrace.RowCount,
                () => ServerRotationTrace.IsActive, AvgCsvRowBytes);
            RegisterTraceBuffer("ShipRenderFrameTrace.rows", "shipwright", () => ShipRenderFrameTrace.RowCount,
                () => ShipRenderFrameTrace.IsActive, AvgCsvRowBytes);
            RegisterTraceBuffer("YawCarryTrace.rows", "shipwright", () => YawCarryTrace.RowCount,
                () => YawCarryTrace.IsActive, AvgCsvRowBytes);
        }

        /// <summary>
        /// Client-side providers: the renderer smoothing states and the
        /// client's ship render-frame trace.
        /// </summary>
        public static void RegisterClientSide()
        {
            MemorySnapshotRegistry.Register(
                name: "ShipRenderSmoothing.states",
                category: "shipwright",
                provider: () =>
                {
                    int count = ShipRenderSmoothing.TrackedCount;
                    long est = (long)count * 80; // ~80 bytes per per-ship state struct
                    return new MemorySnapshotEntry(
                        "ShipRenderSmoothing.states",
                        "shipwright",
                        count,
                        est);
                });

            // The ".client" suffix keeps this name apart from the server registration of the same
            // trace, since the registry is keyed by name and a second registration replaces the
            // first.
            RegisterTraceBuffer("ShipRenderFrameTrace.rows.client", "shipwright",
                () => ShipRenderFrameTrace.RowCount,
                () => ShipRenderFrameTrace.IsActive, AvgCsvRowBytes);
        }

        public static void UnregisterServerSide()
        {
            // This removes every "shipwright" provider, including any registered elsewhere under
            // that category.
            MemorySnapshotRegistry.UnregisterCategory("shipwright");
        }

        public static void UnregisterClientSide()
        {
            // Both sides use the same category, so a side that shares this registry with the other
            // would also lose the other side's providers.
            MemorySnapshotRegistry.UnregisterCategory("shipwright");
        }

        private static void RegisterTraceBuffer(string name, string category,
            System.Func<int> countFn, System.Func<bool> activeFn, int avgRowBytes)
        {
            MemorySnapshotRegistry.Register(
                name,
                category,
                () =>
                {
                    int count = countFn();
                    bool active = activeFn();
                    return new MemorySnapshotEntry(
                        name,
                        category,
                        count,
                        (long)count * avgRowBytes,
                        active ? null : "inactive");
                });
        }
    }
}
