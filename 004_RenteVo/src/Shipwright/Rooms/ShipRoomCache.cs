using System.Collections.Generic;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Rooms;

/// <summary>
/// Server-side registry of mini-dimension room indices. Keyed by ship subDimensionId. Each entry is a ShipRooms snapshot built from the ship's hull surface result; the entry is replaced whenever the surface result is rebuilt.
/// </summary>
public class ShipRoomCache : ModSystem
{
    /// <summary>
    /// Caps how many rows of each builder description list are printed per dump; any overflow is
    /// reported as a single "+N more" line.
    /// </summary>
    private const int MaxDumpedDescriptions = 8;

    private readonly Dictionary<int, ShipRooms> _shipRoomsBySubId = new Dictionary<int, ShipRooms>();

    /// <summary>
    /// Shared by every ship, so the 40-line allowance per 5 s window is a server-wide total, not a
    /// per-ship one.
    /// </summary>
    private static readonly LogBudget _roomSummaryBudget = new LogBudget(40, 5000L);

    /// <summary>
    /// Five detail dumps in all, with no time window, so once spent the dumps stay off until
    /// restart.
    /// </summary>
    private static readonly LogBudget _roomDetailBudget = new LogBudget(5, 0L);

    public static ShipRoomCache Instance { get; private set; }

    /// <summary>
    /// Server-side only.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        Instance = this;
    }

    public override void Dispose()
    {
        _shipRoomsBySubId.Clear();
        // Cleared only when this instance is still the published one, so disposing a stale system
        // leaves a newer Instance in place.
        if (ReferenceEquals(Instance, this)) Instance = null;

        base.Dispose();
    }

    /// <summary>
    /// Replace the cache entry for the given ship subdim with a fresh snapshot built from the new surface result. Caller passes the ship so we can key by SubDimensionId.
    /// </summary>
    public void OnHullSurfaceRebuilt(EntityChunkyShip ship, HullSurfaceResult surface, Cuboidi bounds)
    {
        if (ship?.Dimension == null) return;
        int subDimId = ship.Dimension.subDimensionId;

        // The whole entry is rebuilt and replaced, never merged, so rooms from an older hull shape
        // cannot linger.
        ShipRooms result = ShipRoomBuilder.BuildAll(surface, bounds, subDimId, ship.Dimension);
        _shipRoomsBySubId[subDimId] = result;

        // The per-ship summary and per-decision detail dumps are gated by VerboseLogging; the summary runs on a 40-line / 5-s budget pooled across every ship.
        ILogger logger = ship.World?.Logger;
        // The budget is consumed only when logging is possible and verbose, so quiet servers never
        // use it up.
        var shipRoomsVerdict = logger != null
            && (RenteVoModSystem.Config?.VerboseLogging ?? false)
                ? _roomSummaryBudget.Next()
                : LogVerdict.Suppress;
        // Announce comes once, when the budget runs out, and is reported instead of a summary row.
        if (shipRoomsVerdict == LogVerdict.Announce && logger != null)
        {
            logger.Notification(
                "[RA:ship/rooms] room-builder summary budget of {0} lines spent; room classification is no longer traced here. It is recomputed every HULL_BOUNDS_REFRESH_TICKS (100 ticks = ~3.3 s) per ship whether or not anything changed, so this was a standing ~27 lines/second per ship. Use /ra ship rooms or /ra ship room-at for an on-demand read.",
                _roomSummaryBudget.Budget);
        }
        if (shipRoomsVerdict == LogVerdict.Emit && logger != null)
        {
            int indoorCount = result.Rooms?.Count ?? 0;
            bool hasOutdoor = result.OutdoorRoom != null;
            // Gate-3 diagnostics: pushes evaluated, gate-1 (cell-type) failures, gate-2 and gate-3 firings, gate-3-not-fired count, and the three gate-3 reject reasons (hole-hit cap, bbox too big, no extension candidate).
            logger.Notification(
                "[RA:ship/rooms] room-builder for ship #{0} subId={1}: indoor={2} outdoor={3} | gate3 pushes={4} g1fail={5} g2fired={6} g3fired={7} g3-not-fired={8} (of which: hole-hitcap={9} bbox-too-big={10} no-extension={11})",
                ship.EntityId, subDimId, indoorCount, hasOutdoor ? "yes" : "no",
                ShipRoomBuilder.DiagPushesEvaluated, ShipRoomBuilder.DiagGate1FailedCount,
                ShipRoomBuilder.DiagGate2FiredCount, ShipRoomBuilder.DiagGate3FiredCount,
                ShipRoomBuilder.DiagGate3NotFiredCount,
                ShipRoomBuilder.DiagGate3RejectedHoleHitCap, ShipRoomBuilder.DiagGate3RejectedBboxTooBig,
                ShipRoomBuilder.DiagGate3RejectedNoExtension);
            // The detail budget is drawn only on ticks that already emitted a summary, so a dump
            // is always paired with its summary line.
            var detailVerdict = _roomDetailBudget.Next();
            if (detailVerdict == LogVerdict.Emit)
            {
                DumpDescriptions(logger, "gate3-fire", ShipRoomBuilder.DiagFireDescriptions);
                DumpDescriptions(logger, "highY-reject", ShipRoomBuilder.DiagHighYRejectDescriptions);
                DumpDescriptions(logger, "bbox-reject", ShipRoomBuilder.DiagBboxRejectDescriptions);
            }
            else if (detailVerdict == LogVerdict.Announce)
            {
                logger.Notification(
                    "[RA:ship/rooms] per-decision description dump budget of {0} dumps spent; the summary line above continues while its own budget lasts. Room classification is deterministic in the hull geometry, so re-dumping the same ship repeats the same rows -- use /ra ship rooms or /ra ship room-at for an on-demand read.",
                    _roomDetailBudget.Budget);
            }
        }
    }

    private static void DumpDescriptions(ILogger logger, string label, List<string> descriptions)
    {
        if (descriptions == null || descriptions.Count == 0) return;
        // Shows at most MaxDumpedDescriptions rows; with 12 descriptions, 8 are printed and then
        // "+4 more".
        int showCap = descriptions.Count < MaxDumpedDescriptions ? descriptions.Count : MaxDumpedDescriptions;
        for (int i = 0; i < showCap; i++)
            logger.Notification("[RA:ship/rooms]   {0}: {1}", label, descriptions[i]);
        if (descriptions.Count > showCap)
            logger.Notification("[RA:ship/rooms]   {0}: +{1} more (list capped at {2} by ShipRoomBuilder)",
                label, descriptions.Count - showCap, 30);
    }

    /// <summary>
    /// Discard the cache entry for a ship (called on ship removal). Safe to call on missing keys.
    /// </summary>
    public void Forget(int subDimensionId)
    {
        // Removing an absent key just returns false, so repeated removals are harmless.
        _shipRoomsBySubId.Remove(subDimensionId);
    }

    /// <summary>
    /// Look up which room contains the given interior pos. Returns null if the pos isn't in any indexed room (e.g. outside the hull, or the cache hasn't been built yet).
    /// </summary>
    public Room GetRoomForShip(int subDimensionId, BlockPos pos)
    {
        if (pos == null) return null;
        if (!_shipRoomsBySubId.TryGetValue(subDimensionId, out var shipRooms)) return null;

        // Ship-local conversion: subdimensions tile a 4096-wide grid of 16384-block squares offset by 8192 for X / Z, then a plain shift for Y.
        int gridX = subDimensionId % 4096;
        // Example: subId 4097 gives gridX 1 and gridZ 1, so world X 24580 becomes localX 24580 -
        // (8192 + 16384) = 4.
        int gridZ = subDimensionId / 4096;
        int localX = pos.X - (8192 + gridX * 16384);
        int localY = pos.Y - 8192;
        int localZ = pos.Z - (8192 + gridZ * 16384);
        // Must use the same packing as the builder's CellToRoom keys, or every lookup misses.
        long cellKey = HullSurfaceIntegrator.PackKey(localX, localY, localZ);
        return shipRooms.TryGetRoomByCellKey(cellKey);
    }

    /// <summary>
    /// Read-only snapshot accessor for debug commands. Returns a copy of the active per-ship indices. Callers must NOT mutate the returned ShipRooms themselves; treat as a read-only snapshot.
    /// </summary>
    public Dictionary<int, ShipRooms> SnapshotForDiagnostics()
        => new(_shipRoomsBySubId);
}

/// <summary>
/// Per-ship room index: the interior Rooms, the outdoor extension Room, and a cell-key lookup from ship-local cell to Room.
/// </summary>
public class ShipRooms
{
    /// <summary>
    /// Shared sentinel with no rooms and SubDimensionId -1; it is never mutated, because every
    /// caller sees the same instance.
    /// </summary>
    public static readonly ShipRooms Empty = new()
    {
        Rooms = new List<Room>(),
        OutdoorRoom = null,
        CellToRoom = new Dictionary<long, Room>(),
        // Diag fields default to placeholders for the empty instance.
        SubDimensionId = -1,
        Bounds = null,
    };

    /// <summary>Interior Rooms. Read by GetRoomForShip.</summary>
    public List<Room> Rooms { get; init; } = new();

    /// <summary>Outdoor extension Room; null if there were no outdoor cells this build.</summary>
    public Room OutdoorRoom { get; init; }

    /// <summary>Packed cell keys (localX/localY/localZ in ship-local space) → Room containing that key. Used to map a position → room.</summary>
    public Dictionary<long, Room> CellToRoom { get; init; } = new();

    public Room TryGetRoomByCellKey(long cellKey)
        => CellToRoom.TryGetValue(cellKey, out var r) ? r : null;

    // ===== Diag fields. =====

    /// <summary>Ship subDimensionId this index belongs to. Empty sentinel uses -1.</summary>
    public int SubDimensionId { get; init; }

    /// <summary>Per-ship mini-dimension Cuboidi. Null when ShipRooms.Empty is used.</summary>
    public Cuboidi Bounds { get; init; }
}
