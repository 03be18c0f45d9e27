using System;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// <c>/ra ship pose-dump-client [shipid]</c> — dumps the client-side cached pose for an
/// <see cref="EntityChunkyShip"/>: what the local VS client knows about this ship at
/// the moment the command runs.
///
/// PAIRS WITH server-side <c>/ra ship pose-dump</c>. Run both back-to-back against
/// the same ship to compare:
/// <list type="bullet">
///   <item>Server side: what the authoritative server thinks (no interpolator state)</item>
///   <item>Client side: what the local renderer has cached (entity position +
///     movable-dimension position + interpolation queue state)</item>
/// </list>
/// Useful for diagnosing visual desync between dimension and entity positions.
///
/// TARGET RESOLVER:
/// Explicit shipid, or else the nearest ship within 64 blocks of the local player.
///
/// THIS COMMAND NEEDS A CLIENT API (on a dedicated server it fails gracefully —
/// there's no client API to read interpolator state).
/// </summary>
public static class ShipPoseDumpClientCommand
{
    /// <summary>
    /// Compared against squared distances so the nearest-ship search never needs a square root; 64
    /// blocks gives 4096.
    /// </summary>
    private const double NearestShipRangeSquared = 64.0 * 64.0;

    /// <summary>Client API reference. Null on a dedicated server.</summary>
    public static ICoreClientAPI? Capi { get; set; }

    /// <summary>
    /// Handler for the <c>pose-dump-client</c> subcommand. Resolves target ship (explicit
    /// id or nearest from the local player), accesses the cached client-side entity
    /// behavior, builds a report, and dumps to chat + server log.
    /// </summary>
    public static TextCommandResult HandlePoseDumpClient(TextCommandCallingArgs args)
    {
        // Need a player to access the client API. Console callers / dedicated server
        // can't run client commands.
        if (args.Caller.Player is not IServerPlayer callerPlayer)
        {
            // A caller that is not a server player (for example the console) is turned away here,
            // before the client API is read.
            return TestOutput.Error("This command must be run by an in-game player.");
        }

        // The server API is taken from the caller's entity, because the report is written to the
        // server log as well as returned to chat.
        if (callerPlayer.Entity?.Api is not ICoreServerAPI sapi)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        // Grab the client API. If we don't have one, we're not running in a client
        // process and the command cannot proceed — report rather than crash.
        var capi = Capi;
        // Capi is a static property that stays null until something assigns it, so a process with
        // no client API ends here with an error instead of throwing later.
        if (capi is null)
        {
            return TestOutput.Error(
                "Client-side pose dump requires a client API reference, which is not " +
                "available on a dedicated server. Run /ra ship pose-dump for the server-side view, " +
                "or run this command from your own client process.");
        }

        EntityChunkyShip? ship = null;

        // The argument is matched as a long and looked up in the client's own world, so an id the
        // client has not replicated fails even if the server knows the ship.
        if (args.ArgCount >= 1 && args[0] is string w && long.TryParse(w, out long explicitId))
        {
            if (capi.World.GetEntityById(explicitId) is EntityChunkyShip explicitShip)
            {
                ship = explicitShip;
            }
            else
            {
                // An entity that is loaded but is not an EntityChunkyShip also lands here, under
                // the same "not loaded" message.
                return TestOutput.Error(
                    $"Client does not have entity #{explicitId} loaded. " +
                    "Replication issue, or ship is in unloaded chunks.");
            }
        }
        else
        {
            // Convenience: find nearest EntityChunkyShip to the local player's
            // current position via the client's loaded entity dict.
            ship = FindNearestShipClient(capi);
            // Null covers both a missing local player entity and no ship within range.
            if (ship is null)
            {
                return TestOutput.Error(
                    "No EntityChunkyShip found within 64 blocks of you (client-side check). " +
                    "Specify a shipid, or move closer.");
            }
        }

        // The report is built before logging so that chat and the server log carry identical text.
        string report = BuildClientPoseDump(ship);
        CommandLogHelper.DumpToServerLog(sapi, "ship/pose-dump-client", report);
        return TestOutput.Success(report);
    }

    /// <summary>
    /// Composes the client-side pose diagnostic. Reuses the server-side format
    /// conventions for easy diff comparison.
    /// </summary>
    public static string BuildClientPoseDump(EntityChunkyShip ship)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"Ship #{ship.EntityId} CLIENT-side pose:");

        var entityPos = ship.Pos;
        sb.AppendLine(
            $"  Pos:           " +
            $"X={entityPos.X:F4}  Y={entityPos.Y:F4}  Z={entityPos.Z:F4}  " +
            $"Yaw={entityPos.Yaw:F6}  Pitch={entityPos.Pitch:F6}  Roll={entityPos.Roll:F6}");

        // Without a bound dimension every dimension-derived line is skipped, and the report shows
        // a single placeholder line instead.
        var dim = ship.Dimension;
        if (dim is not null)
        {
            var dimPos = dim.CurrentPos;
            sb.AppendLine(
                $"  dim.CurrentPos:" +
                $" X={dimPos.X:F4}  Y={dimPos.Y:F4}  Z={dimPos.Z:F4}  " +
                $"Yaw={dimPos.Yaw:F6}");
            // The format keeps an explicit sign and prints exact zero as "0.0000", so drift
            // direction can be read at a glance; the line is printed even when the difference is
            // zero.
            sb.AppendLine(
                $"  Pos - CurrentPos:" +
                $" dX={(entityPos.X - dimPos.X):+0.0000;-0.0000;0.0000} " +
                $" dY={(entityPos.Y - dimPos.Y):+0.0000;-0.0000;0.0000} " +
                $" dZ={(entityPos.Z - dimPos.Z):+0.0000;-0.0000;0.0000} " +
                $" dYaw={(entityPos.Yaw - dimPos.Yaw):+0.000000;-0.000000;0.000000}");

            // The anchor is only read through BlockAccessorMovable; other dimension types, or a
            // null anchor, produce the "not available" line.
            if (dim is BlockAccessorMovable movable && movable.selectionTrackingOriginalPos is not null)
            {
                var anchor = movable.selectionTrackingOriginalPos;
                sb.AppendLine(
                    $"  Anchor:        " +
                    $"X={anchor.X}  Y={anchor.Y}  Z={anchor.Z}  " +
                    $"(BlockPos, integer-only)");
                // This is the entity position minus the integer anchor. For example, X=100.25 with
                // anchor X=100 gives dX=+0.2500; values outside 0..1 mean Pos has moved off the
                // anchor block.
                sb.AppendLine(
                    $"  Pos - Anchor:  " +
                    $"dX={(entityPos.X - anchor.X):+0.0000;-0.0000;0.0000} " +
                    $" dY={(entityPos.Y - anchor.Y):+0.0000;-0.0000;0.0000} " +
                    $" dZ={(entityPos.Z - anchor.Z):+0.0000;-0.0000;0.0000} " +
                    $" (sub-block fractional; 0..1 normal)");
            }
            else
            {
                sb.AppendLine("  Anchor:        (not available)");
            }

            // This is a separate type test, so the centre of mass can be reported even when the
            // anchor is null.
            if (dim is BlockAccessorMovable movable2 && movable2.CenterOfMass is not null)
            {
                var com = movable2.CenterOfMass;
                sb.AppendLine(
                    $"  CenterOfMass:  " +
                    $"X={com.X:F4}  Y={com.Y:F4}  Z={com.Z:F4}  " +
                    $"(local offset within ship frame)");
                // The pivot is a plain sum of Pos and CenterOfMass, with no rotation applied. For
                // example, Pos X=10.5 plus CoM X=2.0 gives a pivot X of 12.5000.
                sb.AppendLine(
                    $"  Pivot (Pos+CoM):" +
                    $" X={(entityPos.X + com.X):F4}  " +
                    $"Y={(entityPos.Y + com.Y):F4}  " +
                    $"Z={(entityPos.Z + com.Z):F4}  " +
                    $"(world coords; rotation rotates around this)");
            }
            else
            {
                sb.AppendLine("  CenterOfMass:  (not available)");
            }
        }
        else
        {
            sb.AppendLine("  dim.CurrentPos: (no dimension bound)");
        }

        // Client-side interpolator state — the lerp source/destination/timing data
        // that drives EntityPos between server packets.
        var interop = ship.GetBehavior<EntityBehaviorInterpolatePosition>();
        // The behaviour is looked up by type; when it is absent, the line says so instead of
        // dumping the interpolator fields.
        if (interop is not null)
        {
            sb.AppendLine("  Interpolator state (VS EntityBehaviorInterpolatePosition):");
            sb.AppendLine(
                $"    queueCount={interop.queueCount}  " +
                $"wait={interop.wait}  " +
                $"dtAccum={interop.dtAccum:F4}  " +
                $"targetSpeed={interop.targetSpeed:F4}");
            sb.AppendLine(
                $"    pL: X={interop.pL.x:F4} Y={interop.pL.y:F4} Z={interop.pL.z:F4}  " +
                $"interval={interop.pL.interval:F4}");
            sb.AppendLine(
                $"    pN: X={interop.pN.x:F4} Y={interop.pN.y:F4} Z={interop.pN.z:F4}  " +
                $"interval={interop.pN.interval:F4}");
            sb.AppendLine(
                $"    currentYaw={interop.currentYaw:F6}  targetYaw={interop.targetYaw:F6}  " +
                $"yawDelta={(interop.targetYaw - interop.currentYaw):+0.000000;-0.000000;0.000000}");
            // The division is guarded so a zero or negative interval gives 0 rather than infinity
            // or NaN, and the result is clamped to 0..1. For example, dtAccum 0.05 over an
            // interval of 0.2 gives 0.2500.
            float lerpProgress = interop.pN.interval > 0f
                ? System.Math.Clamp(interop.dtAccum / interop.pN.interval, 0f, 1f)
                : 0f;
            sb.AppendLine($"    lerp_progress={lerpProgress:F4}  (0=at pL, 1=at pN)");
        }
        else
        {
            sb.AppendLine("  Interpolator state: (no EntityBehaviorInterpolatePosition attached -- is this a server-side process? client-side trace expected.)");
        }

        sb.AppendLine("  Last-tick deltas:");
        sb.AppendLine(
            $"    HorizontalDelta:" +
            $" dX={ship.HorizontalDeltaX:+0.000000;-0.000000;0.000000} " +
            $" dZ={ship.HorizontalDeltaZ:+0.000000;-0.000000;0.000000} " +
            $" (linear carry source)");
        sb.AppendLine(
            $"    VerticalDeltaY: " +
            $"dY={ship.VerticalDeltaY:+0.000000;-0.000000;0.000000} " +
            $" (Y-snap source)");
        // The figure is in radians per tick; 1 degree is pi/180, or about 0.01745 rad.
        sb.AppendLine(
            $"    AngularVelocityY:" +
            $" {ship.AngularVelocityY:+0.000000;-0.000000;0.000000}" +
            $" rad (yaw delta this tick; ~0.017 = 1 deg/tick)");

        return sb.ToString();
    }

    /// <summary>
    /// Locates the closest <see cref="EntityChunkyShip"/> within
    /// <see cref="NearestShipRangeSquared"/> of the local player's body, via the
    /// client API's loaded-entity dict.
    /// </summary>
    private static EntityChunkyShip? FindNearestShipClient(ICoreClientAPI capi)
    {
        var player = capi.World.Player?.Entity;
        if (player is null) return null;

        // Distances are measured from the local player's entity position as read at the moment the
        // command runs.
        Vec3d playerPos = player.Pos.XYZ;
        EntityChunkyShip? nearest = null;
        double bestDist = double.MaxValue;

        foreach (var entity in capi.World.LoadedEntities.Values)
        {
            if (entity is not EntityChunkyShip candidate) continue;

            double dx = candidate.Pos.X - playerPos.X;
            double dy = candidate.Pos.Y - playerPos.Y;
            double dz = candidate.Pos.Z - playerPos.Z;
            double distSq = dx * dx + dy * dy + dz * dz;

            // A ship lying exactly on the 64-block boundary is still accepted, because only
            // distances strictly greater than the limit are skipped.
            if (distSq > NearestShipRangeSquared) continue;
            // Strict less-than means that when two ships are equally close, the one enumerated
            // first is kept.
            if (distSq < bestDist)
            {
                nearest = candidate;
                bestDist = distSq;
            }
        }

        return nearest;
    }
}
