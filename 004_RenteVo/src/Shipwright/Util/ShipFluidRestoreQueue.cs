using System;
using System.Collections.Generic;
using ProtoBuf;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

/// <summary>One deferred fluid-block restore (onto unloaded terrain).</summary>
[ProtoContract]
public class PendingFluidRestore
{
    [ProtoMember(1)] public int X { get; set; }
    [ProtoMember(2)] public int Y { get; set; }
    [ProtoMember(3)] public int Z { get; set; }
    [ProtoMember(4)] public int FluidId { get; set; }
}

/// <summary>
/// Process-wide queue for displaced-fluid restores that target unloaded
/// terrain. <c>IBlockAccessor.SetBlock</c> onto an unloaded chunk does
/// nothing, so instead the restore is queued here: applied immediately when
/// the chunk is resident, otherwise when its chunk column loads.
/// Per-chunk-COLUMN buckets keep the flush O(cells-in-column), not O(total queue).
///
/// <para><i>Snapshot:</i> <see cref="ToSnapshot"/> / <see cref="LoadSnapshot"/>
/// let the queue be persisted across restart.</para>
/// </summary>
public static class ShipFluidRestoreQueue
{
    /// <summary>
    /// Reassigned wholesale by LoadSnapshot, so it is not readonly; not synchronized.
    /// </summary>
    private static System.Collections.Generic.Dictionary<long, List<PendingFluidRestore>> pending = new System.Collections.Generic.Dictionary<long, List<PendingFluidRestore>>();

    private static ICoreServerAPI? sapi;

    /// <summary>Columns with queued restores (test / status hook).</summary>
    public static int PendingColumnCount => pending.Count;

    /// <summary>Total queued cells across all columns.</summary>
    public static int PendingCellCount
    {
        get
        {
            int n = 0;
            foreach (var kv in pending)
            {
                n += kv.Value.Count;
            }
            return n;
        }
    }

    private static long ColumnKey(int chunkX, int chunkZ)
    {
        // Z is shifted 27 bits and X is cast to uint so a negative chunk X fills only the low 32
        // bits. Example: chunkX = 1, chunkZ = 2 gives (2 << 27) | 1.
        return (((long)chunkZ) << 27) | (uint)chunkX;
    }

    /// <summary>Install the chunk-column-load flush handler. Idempotent + re-install-safe.</summary>
    public static void Install(ICoreServerAPI api)
    {
        if (api == null) throw new ArgumentNullException(nameof(api));
        // Detaching first keeps repeated Install calls from subscribing the handler twice.
        Uninstall();
        sapi = api;
        api.Event.ChunkColumnLoaded += OnChunkColumnLoaded;
        api.Logger.Notification("[RenteVo] ShipFluidRestoreQueue installed (deferred fluid restores flush on chunk-column load).");
    }

    /// <summary>Detach the handler.</summary>
    public static void Uninstall()
    {
        if (sapi != null)
        {
            sapi.Event.ChunkColumnLoaded -= OnChunkColumnLoaded;
            sapi = null;
        }
    }

    /// <summary>
    /// Restore a fluid block now when its chunk is resident; otherwise queue it
    /// for the next chunk-column load of that column. <paramref name="fluidId"/>
    /// 0 is a no-op. Server-only.
    /// </summary>
    /// <returns><c>true</c> if the block was restored now; <c>false</c> when
    /// queued for deferred restore or skipped because the id was 0.</returns>
    public static bool RestoreOrEnqueue(IBlockAccessor world, BlockPos pos, int fluidId)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));
        if (pos == null) throw new ArgumentNullException(nameof(pos));
        // A 0 id has nothing to restore, so it is never queued.
        if (fluidId == 0) return false;
        if (world.GetChunkAtBlockPos(pos) != null)
        {
            world.SetBlock(fluidId, pos, BlockLayersAccess.Fluid);
            return true;
        }
        // Integer division truncates toward zero, so negative X or Z maps to the same column as
        // small positive values (pos.X = -5 gives 0). LoadSnapshot and the load handler rely on
        // this same key formula.
        long key = ColumnKey(pos.X / 32, pos.Z / 32);
        if (!pending.TryGetValue(key, out List<PendingFluidRestore>? bucket))
        {
            bucket = new List<PendingFluidRestore>(8);
            pending[key] = bucket;
        }
        // InternalY is stored so the flush probe rebuilds the same cell with Set(x, y, z).
        bucket.Add(new PendingFluidRestore { X = pos.X, Y = pos.InternalY, Z = pos.Z, FluidId = fluidId });
        return false;
    }

    private static void OnChunkColumnLoaded(Vintagestory.API.MathTools.Vec2i chunkCoord, IWorldChunk[] chunks)
    {
        // Before Install or after Uninstall nothing is applied, and the bucket stays queued.
        if (sapi == null) return;
        long key = ColumnKey(chunkCoord.X, chunkCoord.Y);
        if (!pending.TryGetValue(key, out List<PendingFluidRestore>? bucket)) return;
        // Removed before applying so the bucket is consumed once; skipped cells are not re-queued.
        pending.Remove(key);
        var accessor = sapi.World.BlockAccessor;
        // One probe is reused for every entry to avoid allocating a BlockPos per cell.
        var probe = new BlockPos(0, 0, 0, 0);
        int n = 0;
        foreach (var e in bucket)
        {
            probe.Set(e.X, e.Y, e.Z);
            // Re-check emptiness: the fluid layer may have been filled while
            // the chunk was unloaded.
            if (accessor.GetBlock(probe, BlockLayersAccess.Fluid).BlockId == 0)
            {
                accessor.SetBlock(e.FluidId, probe, BlockLayersAccess.Fluid);
                n++;
            }
        }
        // n counts only applied cells; bucket.Count includes those skipped because fluid was
        // already present.
        if (n > 0)
            sapi!.Logger.Debug("[Shipwright] Flushed {0}/{1} deferred fluid restores in column {2}/{3}.",
                n, bucket.Count, chunkCoord.X, chunkCoord.Y);
    }

    /// <summary>Snapshot of all queued restores for persistence.</summary>
    public static List<PendingFluidRestore> ToSnapshot()
    {
        // PendingCellCount pre-sizes the list so AddRange does not regrow it.
        var all = new List<PendingFluidRestore>(PendingCellCount);
        foreach (var bucket in pending.Values)
        {
            all.AddRange(bucket);
        }
        return all;
    }

    /// <summary>Replace the queue with a persisted snapshot (null leaves it empty).</summary>
    public static void LoadSnapshot(List<PendingFluidRestore>? snapshot)
    {
        // A fresh dictionary replaces the queue, so restores queued before loading are dropped,
        // even when the snapshot is null.
        pending = new System.Collections.Generic.Dictionary<long, List<PendingFluidRestore>>();
        if (snapshot == null) return;
        foreach (var q in snapshot)
        {
            // Uses the same column key as RestoreOrEnqueue so loaded entries flush on the same
            // column load.
            long key = ColumnKey(q.X / 32, q.Z / 32);
            if (!pending.TryGetValue(key, out List<PendingFluidRestore>? bucket))
            {
                bucket = new List<PendingFluidRestore>(8);
                pending[key] = bucket;
            }
            bucket.Add(q);
        }
    }
}
