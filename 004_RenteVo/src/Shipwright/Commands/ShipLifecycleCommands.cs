using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Commands;
using RenteVo.Shipwright.BlockEntities;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// Launcher commands &#8212; the path by which a
/// <see cref="BlockEntityShipyardMarker"/>'s volume becomes a
/// playable ship.
///
/// <para>Surface:
/// <list type="bullet">
/// <item><description><c>/ra ship launch</c> — spawns a fresh
///   <see cref="EntityChunkyShip"/> in a newly-allocated mini-dim and
///   lifts the volume's blocks into it.</description></item>
/// <item><description><c>/ra ship list</c> — lists currently-loaded
///   ships with their position, dimension binding, and oscillator status.</description></item>
/// </list>
/// </para>
/// </summary>
public static class ShipLaunchCommand
{
    private const int ProximityRadius = 64;
    private const int ExplicitPosScanHalfExtent = 3;

    /// <summary>
    /// Wrapper around the standard HandleLaunch path that arms the
    /// freeze-after-launch flag for the duration of the call. The flag is
    /// [ThreadStatic], so only this synchronous invocation inherits
    /// freeze=true.
    /// </summary>
    public static TextCommandResult HandleLaunchFrozen(TextCommandCallingArgs args)
    {
        // Cleared in finally so an exception inside HandleLaunch cannot leave later launches on
        // this thread frozen.
        s_spawnFrozen = true;
        try
        {
            return HandleLaunch(args);
        }
        finally
        {
            s_spawnFrozen = false;
        }
    }

    /// <summary>
    /// Wrapper around HandleLaunch that starts the unified trace pipeline
    /// (<see cref="TraceUnifier"/>) against the spawned ship after
    /// the launch completes.
    ///
    /// <para>Signature: <c>/ra ship launch-traced [seconds] [bracket-name]</c>.
    /// <list type="bullet">
    /// <item><description><c>seconds</c> -- how long to trace. If not positive,
    /// no trace is started.</description></item>
    /// <item><description><c>bracket-name</c> -- optional friendly name. If
    /// supplied, a <c>/ra ship snapshot-diff &lt;name&gt;-before
    /// &lt;name&gt;-after</c> hint is appended to the output.</description></item>
    /// </list>
    /// </para>
    ///
    /// <para>A failed launch result is returned unchanged; a failure to
    /// start the trace is reported without affecting the launch.</para>
    /// </summary>
    public static TextCommandResult HandleLaunchTraced(TextCommandCallingArgs args)
    {
        IServerPlayer? serverPlayer = args.Caller.Player as IServerPlayer;
        if (serverPlayer is null)
        {
            return TestOutput.Error("This command must be run by an in-game player.");
        }
        ICoreServerAPI? sapi = serverPlayer.Entity?.Api as ICoreServerAPI;
        if (sapi is null)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        double parsedSeconds = 0.0;
        // The duration is read only when it arrives as a float; any other type leaves 0, which
        // skips tracing below.
        if (args.ArgCount >= 2 && args[1] is float parsedF)
        {
            parsedSeconds = parsedF;
        }
        string parsedBracket = "";
        if (args.ArgCount >= 3 && args[2] is string s && !string.IsNullOrWhiteSpace(s))
        {
            parsedBracket = s.Trim();
        }

        // These thread-static values are set only for the duration of the inner launch and reset
        // in finally; the ship id is zeroed first so a launch that fails before spawning cannot
        // hand back the id from an earlier launch.
        s_traceSeconds = parsedSeconds;
        s_traceBracketName = parsedBracket;
        s_lastLaunchedShipId = 0L;
        TextCommandResult launchResult;
        try
        {
            launchResult = HandleLaunch(args);
        }
        finally
        {
            s_traceSeconds = 0.0;
            s_traceBracketName = null;
        }

        // Read and cleared right away so the id does not carry over to the next traced launch on
        // this thread.
        long launchedShipId = s_lastLaunchedShipId;
        s_lastLaunchedShipId = 0L;

        if (launchResult.Status != EnumCommandStatus.Success)
        {
            return launchResult;
        }

        if (parsedSeconds <= 0.0)
        {
            return TestOutput.Success(launchResult.StatusMessage + "\n  (Tip: pass a positive seconds arg to actually trace, e.g. /ra ship launch-traced ~ ~ ~ 30 mylaunch.)");
        }

        // A Success result with no captured id is reported rather than tracing entity 0.
        if (launchedShipId <= 0L)
        {
            return TestOutput.Success(launchResult.StatusMessage + "\n  [trace] start SKIPPED: ship id not captured (launch reported Success but s_lastLaunchedShipId stayed 0). Run /ra ship list to find the new ship and start trace-all manually.");
        }

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(launchResult.StatusMessage);
        sb.AppendLine();
        // The launch has already happened at this point, so a trace failure is caught and appended
        // and the overall result stays Success.
        try
        {
            long callerEntityId = serverPlayer.Entity.EntityId;
            string traceReport = RenteVo.Shipwright.Util.TraceUnifier.StartAll(
                sapi,
                callerEntityId,
                launchedShipId,
                parsedSeconds,
                parsedBracket);
            sb.Append(traceReport);
            if (!string.IsNullOrEmpty(parsedBracket))
            {
                sb.AppendLine();
                sb.AppendLine($"After stopping: /ra ship snapshot-diff {parsedBracket}-before {parsedBracket}-after");
            }
        }
        catch (Exception traceEx)
        {
            sb.AppendLine($"  [trace] start FAILED: {traceEx.GetType().Name}: {traceEx.Message} " +
                          $"(launch itself succeeded; ship #{launchedShipId} is live)");
        }

        string chatBody = sb.ToString().TrimEnd();
        CommandLogHelper.DumpToServerLog(sapi, "ship/launch-traced", chatBody);
        return TestOutput.Success(chatBody);
    }

    private static SubDimensionIdAllocator? _allocator;
    private static readonly object AllocatorInitLock = new();

    /// <summary>
    /// When true, <see cref="HandleLaunch"/> asks <see cref="InternalLaunch"/>
    /// to flip the newly-spawned ship's IsFrozen flag immediately after
    /// <see cref="MiniDimensionFactory.SpawnShipForDimension"/> returns.
    /// Thread-static so concurrent invocations don't cross-contaminate.
    /// </summary>
    [ThreadStatic]
    private static bool s_spawnFrozen;

    /// <summary>
    /// Trace duration set around the <see cref="HandleLaunch"/> call inside
    /// <see cref="HandleLaunchTraced"/>.
    /// </summary>
    [ThreadStatic]
    private static double s_traceSeconds;

    /// <summary>
    /// Bracket name companion of <see cref="s_traceSeconds"/>. Null when
    /// no traced launch is in progress.
    /// </summary>
    [ThreadStatic]
    private static string? s_traceBracketName;

    /// <summary>
    /// Last ship ID produced by <see cref="InternalLaunch"/>. Set by
    /// every launch that reaches the spawn step so the trace wrapper can
    /// pick it up after the launch returns.
    /// </summary>
    [ThreadStatic]
    internal static long s_lastLaunchedShipId;

    /// <summary>
    /// Find the nearest valid shipyard marker and launch the volume into a
    /// new playable ship.
    ///
    /// <para>Pre-conditions (each fails with a readable error):
    /// <list type="bullet">
    /// <item><description>A shipyard marker BE is near the explicit
    ///   <c>~ ~ ~</c> argument (if supplied) or within a proximity radius
    ///   of the command caller.</description></item>
    /// <item><description>The shipyard volume contains at least one non-air,
    ///   non-marker block.</description></item>
    /// <item><description>The volume doesn't currently overlap any ship.</description></item>
    /// </list></para>
    /// </summary>
    public static TextCommandResult HandleLaunch(TextCommandCallingArgs args)
    {
        IServerPlayer? serverPlayer = args.Caller.Player as IServerPlayer;
        if (serverPlayer is null)
        {
            return TestOutput.Error("This command must be run by an in-game player.");
        }
        ICoreServerAPI? sapi = serverPlayer.Entity?.Api as ICoreServerAPI;
        if (sapi is null)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        BlockEntityShipyardMarker? marker = null;
        BlockPos markerPos = new BlockPos(0, 0, 0, 0);
        Vec3d? overrideCoord = args.ArgCount >= 1 ? args[0] as Vec3d : null;
        // Two-step search:
        //   1. Explicit-position scan (ExplicitPosScanHalfExtent) around the
        //      supplied coord, if any.
        //   2. Player-position scan (ProximityRadius) as fallback.
        if (overrideCoord is not null)
        {
            BlockPos explicitPos = new BlockPos(
                (int)overrideCoord.X, (int)overrideCoord.Y, (int)overrideCoord.Z, 0);
            marker = FindShipyardNearPos(sapi, explicitPos, ExplicitPosScanHalfExtent, out markerPos);
        }

        // Also reached when the explicit scan found nothing, so a bad coordinate falls back to the
        // player scan instead of failing.
        if (marker is null)
        {
            BlockPos playerPos = serverPlayer.Entity.Pos.AsBlockPos;
            marker = FindShipyardNearPos(sapi, playerPos, ProximityRadius, out markerPos);
            if (marker is null)
            {
                string failMsg =
                    $"No shipyard marker found within {ProximityRadius} blocks of you. " +
                    $"Player pos: ({playerPos.X}, {playerPos.Y}, {playerPos.Z}). ";
                if (overrideCoord is not null)
                {
                    failMsg +=
                        $"Also scanned within {ExplicitPosScanHalfExtent} blocks of " +
                        $"the supplied coord ({(int)overrideCoord.X}, {(int)overrideCoord.Y}, {(int)overrideCoord.Z}). ";
                }
                failMsg +=
                    "Place a marker (block rentevo:shipyardmarker), or stand closer to an existing one. " +
                    "Tip: the marker's HUD shows its 'Anchor' position; pass that exact coord if the proximity scan is failing.";
                CommandLogHelper.DumpToServerLog(sapi, "ship/launch", failMsg);
                return TestOutput.Error(failMsg);
            }
        }

        if (!marker.IsBuildable())
        {
            string emptyMsg = "Shipyard volume is empty. Place at least one non-air, non-marker block inside the launch volume before launching.";
            CommandLogHelper.DumpToServerLog(sapi, "ship/launch", emptyMsg);
            return TestOutput.Error(emptyMsg);
        }

        BlockEntityShipyardMarker resolvedMarker = marker;
        Cuboidi launchVolume = resolvedMarker.GetLaunchVolume();
        // GetLaunchVolume's max corner is exclusive; sourceMax is the inclusive last block, one
        // less on each axis.
        BlockPos sourceMin = new BlockPos(launchVolume.X1, launchVolume.Y1, launchVolume.Z1, 0);
        BlockPos sourceMax = new BlockPos(launchVolume.X2 - 1, launchVolume.Y2 - 1, launchVolume.Z2 - 1, 0);

        // Data-driven spawn Y: probe the volume for the hull's actual bottom
        // local-Y. The ship is placed so the hull bottom lands at sea level + 1.
        int localHullOffset = ComputeHullBottomLocalY(sapi, resolvedMarker.Block?.Id ?? -1, launchVolume);
        int seaLevel = sapi.World.SeaLevel;
        // Subtracting the hull offset puts the lowest solid block, not the volume floor, at sea
        // level + 1. Example: sea level 110, hull bottom 3 rows above Y1 gives spawn Y 108, so the
        // hull bottom sits at 111.
        double naturalSpawnY = seaLevel + 1 - localHullOffset;

        // Clamp so the hull bottom never sits below the volume floor and the
        // anchor never rises above the volume top.
        double floorClampUpY = launchVolume.Y1 - localHullOffset;
        double topCeilingY = launchVolume.Y2;
        // Clamp order puts the floor last, so the floor wins if the two bounds cross: when Y1 -
        // localHullOffset exceeds Y2, the result is floorClampUpY. Example: volume Y1=60, Y2=70,
        // hull offset 2, sea level 110 gives natural 109, capped to 70; sea level 40 gives natural
        // 39, raised to 58.
        double safeSpawnY = Math.Max(floorClampUpY, Math.Min(topCeilingY, naturalSpawnY));
        Vec3d shipSpawnPos = new Vec3d(sourceMin.X, safeSpawnY, sourceMin.Z);

        // Compares exact doubles; the natural target is tested first, so a clamp that lands on the
        // same value as the natural target is reported as the target.
        string spawnYReason = safeSpawnY == naturalSpawnY
            ? $"target (sea level {seaLevel} + 1, hull-bottom-local-Y {localHullOffset})"
            : safeSpawnY == floorClampUpY
                ? $"clamped UP to shipyard floor (sea level too low for gentle placement -- hull-bottom would have been below volume.Y1={launchVolume.Y1})"
                : $"clamped DOWN to shipyard top + 1 (sea level too high; preserved original safe ceiling Y2={launchVolume.Y2})";

        // Equilibrium target: the analyzed waterline local-Y is subtracted from
        // the water surface found near the shipyard to get the settle target Y.
        double equilibriumY = double.NaN;
        RenteVo.Shipwright.Util.HullBuoyancyAnalysis analysis =
            RenteVo.Shipwright.Util.HullBuoyancyAnalyzer.Analyze(
                sapi, launchVolume, resolvedMarker.Block?.Id ?? -1);
        if (analysis.Floats)
        {
            double bestWaterLocalY = RenteVo.Shipwright.Util.HullBuoyancyAnalyzer
                .SolveEquilibriumWaterlineLocalY(analysis);
            // A NaN waterline leaves equilibriumY as NaN, which InternalLaunch reads as "no smooth
            // settle".
            if (!double.IsNaN(bestWaterLocalY))
            {
                // The water surface is probed at the volume's min corner starting from the top row
                // of the volume; the solved waterline local Y is subtracted so that this local row
                // sits at the surface.
                equilibriumY = RenteVo.Shipwright.Util.HullBuoyancyAnalyzer.FindWaterSurfaceY(
                    sapi, sourceMin.X, sourceMin.Z, launchVolume.Y2 - 1, ProximityRadius, out _) - bestWaterLocalY;
                spawnYReason += $" + smooth-settle to equilibrium Y={equilibriumY:F2}";
            }
        }

        return InternalLaunch(
            sapi,
            resolvedMarker,
            markerPos,
            launchVolume,
            sourceMin,
            sourceMax,
            shipSpawnPos,
            spawnYReason,
            false,
            "ship/launch",
            s_spawnFrozen,
            equilibriumY);
    }

    /// <summary>
    /// Shared launch path for handlers that already have a resolved marker BE
    /// + volume. Skips nearest-marker scan; uses the supplied volume directly.
    /// The caller is responsible for ensuring the marker BE belongs to
    /// <paramref name="sapi"/> and that <paramref name="volume"/> was derived
    /// from that marker's IsBuildable/GetLaunchVolume.
    /// </summary>
    internal static TextCommandResult InternalLaunch(
        ICoreServerAPI sapi,
        BlockEntityShipyardMarker marker,
        BlockPos markerPos,
        Cuboidi volume,
        BlockPos sourceMin,
        BlockPos sourceMax,
        Vec3d shipSpawnPos,
        string spawnYReason,
        bool zeroVerticalMotion,
        string sourceTag,
        bool freezeAfterSpawn,
        double smoothSettleTargetY = double.NaN)
    {
        const double SettleHoldSeconds = 8.0;

        // Reject overlap with an existing ship before touching the yard.
        EntityChunkyShip? overlapping = FindOverlappingShip(sapi, volume);
        if (overlapping is not null)
        {
            string overlapMsg =
                $"Shipyard volume already overlaps EntityChunkyShip #{overlapping.EntityId} " +
                $"at ({overlapping.Pos.X:F1}, {overlapping.Pos.Y:F1}, {overlapping.Pos.Z:F1}). " +
                $"Dock or move that ship before launching another.";
            CommandLogHelper.DumpToServerLog(sapi, sourceTag, overlapMsg);
            return TestOutput.Error(overlapMsg);
        }

        // Every launch that passes the overlap check takes a new id; nothing here returns an id if
        // a later step throws.
        int miniDimId = GetOrCreateAllocator(sapi).Next();
        IMiniDimension miniDim = MiniDimensionFactory.CreateMiniDimensionWithId(sapi, shipSpawnPos, miniDimId);

        // The lift carries block-entity state into the mini-dimension along with the blocks;
        // clearSource=true then removes the lifted blocks from the yard.
        RenteVo.Shipwright.Util.SchematicLiftResult lift = RenteVo.Shipwright.Util.SchematicLifter.Lift(
            sapi.World,
            sourceMin,
            sourceMax,
            miniDim,
            clearSource: true);

        EntityChunkyShip ship = MiniDimensionFactory.SpawnShipForDimension(sapi, miniDim);
        ship.RecordLaunch();
        // Expose ship ID to the trace wrapper without changing the return type.
        s_lastLaunchedShipId = ship.EntityId;
        // Freeze takes precedence: a frozen ship gets neither the settle state nor zeroed motion,
        // and the report lines below are suppressed to match.
        if (freezeAfterSpawn)
        {
            ship.IsFrozen = true;
        }
        else if (!double.IsNaN(smoothSettleTargetY))
        {
            // Smooth settle: hold at spawn-Y for a while, then drift toward
            // the equilibrium target.
            ship.Pos.Motion.Y = 0.0;
            ship.IsSettling = true;
            ship.SettlingTargetY = smoothSettleTargetY;
            ship.SettlingHoldSecondsRemaining = SettleHoldSeconds;
        }
        else if (zeroVerticalMotion)
        {
            ship.Pos.Motion.Y = 0.0;
        }

        // Stamp hull markers in the lifted miniDim at the bottom face of the
        // ship's local bounding box.
        int hullMarkersStamped = HullMarkerStamper.StampLiftedHull(miniDim, lift.LocalBoundingBox);

        StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"Shipwright: launched ship #{ship.EntityId} from shipyard at {markerPos}.");
        sb.AppendLine($"  Spawn pos: ({shipSpawnPos.X:F1}, {shipSpawnPos.Y:F1}, {shipSpawnPos.Z:F1}) " +
                      $"sub-dim id: {miniDimId}.");
        sb.AppendLine($"  Spawn-Y reason: {spawnYReason}.");
        sb.AppendLine($"  Source volume: ({volume.X1},{volume.Y1},{volume.Z1}) -> " +
                      $"({volume.X2},{volume.Y2},{volume.Z2}) " +
                      $"(size {volume.SizeX}x{volume.SizeY}x{volume.SizeZ}).");
        sb.AppendLine($"  Lifted: {lift.BlocksCopied} blocks, {lift.BlockEntitiesCopied} block-entities.");
        sb.AppendLine($"  Hull markers stamped: {hullMarkersStamped} (M5.5 Shard C).");
        if (zeroVerticalMotion && !freezeAfterSpawn)
        {
            sb.AppendLine("  Vertical motion zeroed at spawn (no settling bob).");
        }
        if (!double.IsNaN(smoothSettleTargetY) && !freezeAfterSpawn)
        {
            sb.AppendLine($"  Smooth-settle engaged: holding at spawn-Y for {SettleHoldSeconds:F1}s, " +
                          $"then drifting toward equilibrium-Y {smoothSettleTargetY:F2} " +
                          $"from spawn-Y {shipSpawnPos.Y:F2} " +
                          $"(delta {smoothSettleTargetY - shipSpawnPos.Y:F2}).");
        }
        sb.Append($"  Use /ra ship info {ship.EntityId} to inspect physics state, " +
                  $"or /ra ship verify-chisel-integrity {ship.EntityId} to check chisel BE survival.");

        string chatBody = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, sourceTag, chatBody);
        return TestOutput.Success(chatBody);
    }

    /// <summary>
    /// Double-checked lazy init: the unlocked read serves the common case, and the re-check under
    /// the lock keeps two racing callers from creating two allocators. The sapi passed by the first
    /// caller is the one kept.
    /// </summary>
    internal static SubDimensionIdAllocator GetOrCreateAllocator(ICoreServerAPI sapi)
    {
        SubDimensionIdAllocator? existing = _allocator;
        if (existing is not null)
        {
            return existing;
        }
        lock (AllocatorInitLock)
        {
            if (_allocator is null)
            {
                _allocator = new SubDimensionIdAllocator(sapi);
            }
            return _allocator;
        }
    }

    /// <summary>
    /// Test-surface accessor for the current allocator count. Returns 0
    /// when no allocator has been created yet.
    /// </summary>
    internal static int GetCurrentAllocatedSubdimCount()
    {
        return _allocator?.AllocatedCount ?? 0;
    }

    private static BlockEntityShipyardMarker? FindNearestShipyard(
        ICoreServerAPI sapi,
        BlockPos origin,
        out BlockPos markerPos)
    {
        return FindShipyardNearPos(sapi, origin, ProximityRadius, out markerPos);
    }

    /// <summary>
    /// Searches a cuboid of half-size <paramref name="halfExtent"/> around
    /// <paramref name="origin"/> for a <see cref="BlockEntityShipyardMarker"/>,
    /// returning the one with the smallest Manhattan distance.
    /// </summary>
    private static BlockEntityShipyardMarker? FindShipyardNearPos(
        ICoreServerAPI sapi,
        BlockPos origin,
        int halfExtent,
        out BlockPos markerPos)
    {
        BlockEntityShipyardMarker? best = null;
        int bestDistance = int.MaxValue;
        BlockPos bestPos = new BlockPos(0, 0, 0, 0);
        BlockPos cursor = new BlockPos(0, 0, 0, 0);
        // Cost grows with the cube of the extent: ProximityRadius 64 probes 129^3, about 2.1
        // million positions. On equal Manhattan distance the first one found wins, in dx, then dz,
        // then dy order.
        for (int dx = -halfExtent; dx <= halfExtent; dx++)
        {
            for (int dz = -halfExtent; dz <= halfExtent; dz++)
            {
                for (int dy = -halfExtent; dy <= halfExtent; dy++)
                {
                    cursor.Set(origin.X + dx, origin.Y + dy, origin.Z + dz);
                    if (sapi.World.BlockAccessor.GetBlockEntity(cursor) is not BlockEntityShipyardMarker candidate)
                    {
                        continue;
                    }
                    int distance = Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz);
                    if (distance < bestDistance)
                    {
                        best = candidate;
                        bestDistance = distance;
                        bestPos.Set(cursor.X, cursor.Y, cursor.Z);
                    }
                }
            }
        }
        // When nothing is found, markerPos is (0,0,0) and the return is null; callers must check
        // the return, not the position.
        markerPos = bestPos;
        return best;
    }

    /// <summary>
    /// Scans the launch volume for the lowest-Y non-air, non-marker block,
    /// returning its Y-offset relative to <c>volume.Y1</c>. That offset is the
    /// "hull bottom" used by the data-driven spawn Y calculation to place the
    /// ship at "sea level + 1". Returns 0 when no such block exists.
    /// </summary>
    internal static int ComputeHullBottomLocalY(ICoreServerAPI sapi, int markerBlockId, Cuboidi volume)
    {
        IBlockAccessor acc = sapi.World.BlockAccessor;
        BlockPos cursor = new BlockPos(0, 0, 0, 0);
        // Y is the outer loop so the first hit is a block on the lowest occupied row; the X/Z
        // order only picks which block on that row is found first.
        for (int y = volume.Y1; y < volume.Y2; y++)
        {
            for (int x = volume.X1; x < volume.X2; x++)
            {
                for (int z = volume.Z1; z < volume.Z2; z++)
                {
                    cursor.Set(x, y, z);
                    int blockId = acc.GetBlockId(cursor);
                    // Id 0 is treated as air. When the marker has no block, -1 is passed so no
                    // block id matches it.
                    if (blockId == 0 || blockId == markerBlockId)
                    {
                        continue;
                    }
                    return y - volume.Y1;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Linear scan over <c>EntityChunkyShip</c> instances whose position lies
    /// within the volume's overworld coordinates.
    /// </summary>
    internal static EntityChunkyShip? FindOverlappingShip(ICoreServerAPI sapi, Cuboidi volume)
    {
        foreach (Entity entity in sapi.World.LoadedEntities.Values)
        {
            if (entity is not EntityChunkyShip chunky)
            {
                continue;
            }
            // Only the ship's anchor position is tested, truncated to a block cell, so a ship
            // whose hull crosses the volume but whose anchor lies outside it is not detected.
            int entityX = (int)chunky.Pos.X;
            int entityY = (int)chunky.Pos.Y;
            int entityZ = (int)chunky.Pos.Z;
            if (entityX >= volume.X1 && entityX < volume.X2 &&
                entityY >= volume.Y1 && entityY <= volume.Y2 &&
                entityZ >= volume.Z1 && entityZ < volume.Z2)
            {
                return chunky;
            }
        }
        return null;
    }
}

/// <summary>
/// Lists currently-loaded <see cref="EntityChunkyShip"/> instances with
/// basic state — position, dimension, oscillator running flag.
/// </summary>
public static class ShipListCommand
{
    public static TextCommandResult HandleList(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI? sapi, out IServerPlayer? serverPlayer))
        {
            return TestOutput.Error("Could not resolve server API for this caller (player entity not ready, or console support not initialized).");
        }

        List<EntityChunkyShip> ships = new List<EntityChunkyShip>();
        foreach (Entity entity in sapi.World.LoadedEntities.Values)
        {
            if (entity is EntityChunkyShip chunky)
            {
                ships.Add(chunky);
            }
        }

        if (ships.Count == 0)
        {
            string empty = "No EntityChunkyShip instances loaded.";
            CommandLogHelper.DumpToServerLog(sapi, "ship/list", empty);
            return TestOutput.Success(empty);
        }

        // Sorted by entity id so the listing order is stable between calls.
        ships.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));

        StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"Loaded ships ({ships.Count}):");
        foreach (EntityChunkyShip ship in ships)
        {
            // -1 means the ship has no "dim" attribute recorded.
            int subDim = ship.WatchedAttributes.GetInt("dim", -1);
            bool bound = ship.Dimension is not null;
            string hullBlocks;
            Cuboidi? bound_ = ship.GetBehavior<Behaviors.EntityBehaviorShipPhysics>()?.HullBounds;
            if (bound_ is not null)
            {
                // Widened to long before multiplying so very large bounds cannot overflow int;
                // this is the bounding-box volume, not a count of solid blocks.
                hullBlocks = ((long)bound_.SizeX * bound_.SizeY * bound_.SizeZ).ToString("N0");
            }
            else
            {
                hullBlocks = "?";
            }

            Behaviors.EntityBehaviorShipYawOscillator? osc = ship.GetBehavior<Behaviors.EntityBehaviorShipYawOscillator>();
            string oscStatus = osc is null
                ? "no oscillator"
                : (osc.IsRunning ? $"yaw amp={osc.Amplitude * 57.29578f:F1}deg hz={osc.Frequency:F2}" : "yaw idle");

            RenteVo.Shipwright.Util.ShipPositionRecord? posRec =
                RenteVo.Shipwright.Util.ShipPositionIndex.Get(ship.EntityId);
            // A missing record or a sequence number of 0 or less prints "#?".
            string shipNumber = posRec is { SequenceNumber: > 0 }
                ? $"#{posRec.SequenceNumber}"
                : "#?";

            sb.AppendLine(
                $"  Ship {shipNumber} (entity-id {ship.EntityId}) subdim={subDim} " +
                $"pos=({ship.Pos.X:F1},{ship.Pos.Y:F1},{ship.Pos.Z:F1}) " +
                $"bound={(bound ? "true" : "false")} " +
                $"hull_cells={hullBlocks} " +
                $"yaw={ship.Pos.Yaw * 57.29578f:F1}deg " +
                $"omega={ship.AngularVelocityY * 60f * 57.29578f:F1}deg/s " +
                $"[{oscStatus}]");
        }
        string chatBody = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, "ship/list", chatBody);
        return TestOutput.Success(chatBody);
    }
}
