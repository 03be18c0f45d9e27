using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// <c>/ra ship relight [shipid]</c>
///
/// <para>
/// Assembles the sky-light columns covering the ship's hull
/// footprint in the mini-dim's world-frame chunk grid.
/// </para>
///
/// <para>
/// The walk:
/// </para>
/// <list type="number">
///   <item><description>Resolve the ship via the argument (or the nearest loaded ship
///   within 64 blocks as a fallback).</description></item>
///   <item><description>Look up the mini-dim via
///   <see cref="EntityChunkyShip.Dimension"/>. If unbound, surface a clear error
///   pointing the admin at <c>/ra ship verify-persistence</c>.</description></item>
///   <item><description>Compute the world-frame chunk-X / chunk-Z range covering the
///   ship's hull bounds, shifted by the sub-dim's visible-region origin.</description></item>
///   <item><description>For each unique <c>(chunkX, chunkZ)</c> pair call
///   <see cref="ShipMiniDimSunlightHelper.AssembleColumnFromProvider"/>.</description></item>
///   <item><description>Surface progress: count of columns walked + elapsed wall time
///   so a tester can eyeball whether the walk did anything at all.</description></item>
/// </list>
/// </summary>
public static class ShipRelightCommand
{
    private const double NearestShipRangeSquared = 64.0 * 64.0;

    /// <summary>
    /// Highest local chunk-Y the relight walk targets; also the value used when the
    /// ship's hull bounds can't be resolved.
    /// </summary>
    private const int DefaultTopLocalChunkY = 16;

    /// <summary>
    /// Local-array Y used as the hull top when the ship's hull bounds can't be resolved.
    /// </summary>
    private const int MiniDimChunkStripe = 512;

    /// <summary>
    /// Mini-dim visible-region origin offset on the X and Z axes.
    /// </summary>
    private const int MiniDimBlockOffset = 512 * 16;

    public static TextCommandResult HandleRelight(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer splayer)
            return TestOutput.Error("This command must be run by an in-game player.");

        var sapi = splayer.Entity?.Api as ICoreServerAPI;
        if (sapi is null)
            return TestOutput.Error("Could not resolve server API.");

        // Resolve target ship: explicit arg, or nearest within 64 blocks.
        EntityChunkyShip? ship = null;
        if (args.ArgCount >= 1 && args[0] is string w && long.TryParse(w, out long id))
        {
            var entity = sapi.World.GetEntityById(id);
            if (entity is null)
                return TestOutput.Error($"No entity found with id {id}.");
            if (entity is not EntityChunkyShip chunkyShip)
                return TestOutput.Error(
                    $"Entity #{id} is not an EntityChunkyShip " +
                    $"(actual type: {entity.GetType().Name}).");
            ship = chunkyShip;
        }
        else
        {
            ship = FindNearestShip(sapi, splayer.Entity.Pos.XYZ);
            if (ship is null)
                return TestOutput.Error(
                    "No EntityChunkyShip found within 64 blocks of you. " +
                    "Specify a shipid or move closer.");
        }

        // Mini-dim binding. The relight walk depends on a known
        // subDimensionId because we hardcode the visible-region origin offset
        // (MiniDimBlockOffset) AND the per-subDimensionId stripe offset
        // (16384 per step): subDimensionId % 4096 gives the X offset,
        // subDimensionId / 4096 gives the Z offset.
        var mini = ship.Dimension;
        if (mini is null)
            return TestOutput.Error(
                $"Ship #{ship.EntityId} has no associated mini-dimension. Run " +
                $"/ra ship verify-persistence first to re-bind it.");

        // The column helper takes the concrete ServerMain, so any other world type stops the
        // command before any walk.
        if (sapi.World is not ServerMain serverMainLocal)
            return TestOutput.Error(
                $"sapi.World is not a ServerMain instance " +
                $"(actual type: {sapi.World?.GetType().Name ?? "(null)"}). " +
                $"Cannot reach chunkIlluminatorMainThread.");

        var hullBounds = ship.GetBehavior<EntityBehaviorShipPhysics>()?.HullBounds;
        int subDimensionId = mini.subDimensionId;

        // Tight mini-dim footprint: the hull's local-array bounds shifted by the
        // sub-dim's visible-region origin, divided into 32-block chunk columns.
        int originX = MiniDimBlockOffset + (subDimensionId % 4096) * 16384;
        int originZ = MiniDimBlockOffset + (subDimensionId / 4096) * 16384;
        int localMinX = hullBounds?.MinX ?? 0;
        int localMinZ = hullBounds?.MinZ ?? 0;
        int localMaxX = hullBounds?.MaxX ?? 32;
        int localMaxZ = hullBounds?.MaxZ ?? 32;
        int localMaxY = hullBounds?.MaxY ?? MiniDimChunkStripe;
        // Integer division truncates toward zero; these coordinates are non-negative because of
        // the 8192 offset, so the result is the true chunk index. With the fallback bounds 0..32
        // and origin X 8192, chunks 256..257 are walked.
        int worldChunkMinX = (localMinX + originX) / 32;
        int worldChunkMaxX = (localMaxX + originX) / 32;
        int worldChunkMinZ = (localMinZ + originZ) / 32;
        int worldChunkMaxZ = (localMaxZ + originZ) / 32;
        // Unknown bounds fall back to chunk Y 16 directly; known bounds divide the top Y by 32,
        // capped at 16 below, e.g. MaxY 100 gives 3.
        int topLocalChunkY = hullBounds is not null
            ? localMaxY / 32
            : DefaultTopLocalChunkY;
        if (topLocalChunkY > DefaultTopLocalChunkY) topLocalChunkY = DefaultTopLocalChunkY;

        // Walk every unique (chunkX, chunkZ) intersecting the hull's XZ range.
        var walkedKeys = new HashSet<long>();
        int totalColumns = 0;
        int okColumns = 0;
        int failedColumns = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        for (int wx = worldChunkMinX; wx <= worldChunkMaxX; wx++)
        {
            for (int wz = worldChunkMinZ; wz <= worldChunkMaxZ; wz++)
            {
                // X goes in the high 32 bits and Z, cast to uint, in the low 32, so a negative Z
                // does not sign-extend over the X half.
                long pairKey = ((long)wx << 32) | (uint)wz;
                // The nested ranges already yield unique pairs; the set only guards the count if
                // the ranges change.
                if (!walkedKeys.Add(pairKey)) continue;

                totalColumns++;
                if (ShipMiniDimSunlightHelper.AssembleColumnFromProvider(
                        serverMainLocal, wx, wz, topLocalChunkY)) okColumns++;
                else failedColumns++;
            }
        }

        sw.Stop();

        var sb = new StringBuilder();
        sb.AppendLine(
            $"Ship-relight pass complete for ship #{ship.EntityId} " +
            $"sub_dim_id={subDimensionId}:");
        sb.AppendLine(
            $"  Hull bounds (local-array): " +
            $"({hullBounds?.MinX ?? 0},{hullBounds?.MinY ?? 0},{hullBounds?.MinZ ?? 0})" +
            $"..({hullBounds?.MaxX ?? 32},{hullBounds?.MaxY ?? MiniDimChunkStripe},{hullBounds?.MaxZ ?? 32})");
        sb.AppendLine(
            $"  World-frame chunk range: " +
            $"({worldChunkMinX}..{worldChunkMaxX}, {worldChunkMinZ}..{worldChunkMaxZ})  " +
            $"topLocalChunkY={topLocalChunkY}");
        sb.AppendLine(
            $"  Columns walked: {okColumns} ok, {failedColumns} failed ({totalColumns} total)");
        sb.AppendLine(
            $"  Elapsed: {sw.ElapsedMilliseconds} ms " +
            $"(~{(totalColumns > 0 ? (double)sw.ElapsedMilliseconds / totalColumns : 0):F2} ms / column)");
        sb.AppendLine();
        sb.AppendLine(
            "Verify the fix worked: run /ra ship room-at inside a sealed cabin on " +
            "this ship. With M5.17-D enabled and the walk applied, an IsSmallRoom=True " +
            "Room should report skylight=0/N (down from skylight=N/N pre-fix).");
        var output = sb.ToString().TrimEnd();

        CommandLogHelper.DumpToServerLog(sapi, "ship/relight", output);
        return TestOutput.Success(output);
    }

    /// <summary>
    /// Nearest loaded ship within 64 blocks of <paramref name="worldPos"/>, or null.
    /// </summary>
    private static EntityChunkyShip? FindNearestShip(ICoreServerAPI sapi, Vec3d worldPos)
    {
        EntityChunkyShip? nearest = null;
        double nearestDistSq = double.MaxValue;

        foreach (var entity in sapi.World.LoadedEntities.Values)
        {
            if (entity is not EntityChunkyShip chunkyShip) continue;
            double dx = chunkyShip.Pos.X - worldPos.X;
            double dy = chunkyShip.Pos.Y - worldPos.Y;
            double dz = chunkyShip.Pos.Z - worldPos.Z;
            double dsq = dx * dx + dy * dy + dz * dz;
            // Ships beyond 64 blocks, measured in 3D including height, are skipped, so a ship far
            // above or below the player is not found.
            if (dsq > NearestShipRangeSquared) continue;
            if (dsq < nearestDistSq)
            {
                nearest = chunkyShip;
                nearestDistSq = dsq;
            }
        }

        return nearest;
    }
}
