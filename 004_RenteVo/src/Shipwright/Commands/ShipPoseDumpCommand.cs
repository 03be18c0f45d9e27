using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Datastructures;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// <c>/ra ship pose-dump [shipid]</c> — diagnostic dump of an <see cref="EntityChunkyShip"/>'s
/// pose from the SERVER side: both the EntityPos (what the entity reports to other systems)
/// and the dimension's CurrentPos (the BlockAccessorMovable's internal tracking).
///
/// PURPOSE:
/// Captures both positions 1:1, for a single EntityChunkyShip, in one chat dump, so
/// sub-block fractional differences between the two can be inspected.
///
/// TARGET RESOLVER:
/// Explicit shipid, or else the nearest ship within 64 blocks of the calling player.
/// Non-player callers must pass an explicit shipid.
///
/// THIS COMMAND IS READ-ONLY:
/// Composes a chat message from existing public/accessible state. No mutations.
/// </summary>
public static class ShipPoseDumpCommand
{
    /// <summary>
    /// Search radius (blocks squared) for the nearest-ship fallback when explicit shipid
    /// is not given: 64 blocks → 4096 squared.
    /// </summary>
    private const double NearestShipRangeSquared = 64.0 * 64.0;

    /// <summary>
    /// Handler for the <c>pose-dump</c> subcommand. Resolves target ship (explicit id
    /// or nearest from the player entity), calls the dump builder, returns the result.
    /// </summary>
    public static TextCommandResult HandlePoseDump(TextCommandCallingArgs args)
    {
        // A console caller resolves with callerPlayer null, so the fallback branch below depends
        // on that null to reject the command.
        if (!ShipCommandCaller.TryResolve(args, out var sapi, out var callerPlayer))
        {
            return TestOutput.Error(
                "Could not resolve server API for this caller " +
                "(player entity not ready, or console support not initialized).");
        }

        EntityChunkyShip? ship = null;

        // An empty token is treated as no argument, which drops the command into the nearest-ship
        // fallback rather than an id parse error.
        if (args.ArgCount >= 1 && args[0] is string shipidToken && shipidToken.Length > 0)
        {
            // The token is parsed by ShipIdResolver, which supplies the user-facing error text for
            // ids that cannot be parsed.
            if (!ShipIdResolver.TryResolve(shipidToken, out long resolvedId, out var error))
            {
                return TestOutput.Error(error);
            }

            var entity = sapi.World.GetEntityById(resolvedId);
            // Lookup goes through the server world, so this reflects authoritative state rather
            // than what any client has replicated.
            if (entity is null)
            {
                return TestOutput.Error($"No entity found with id {resolvedId}.");
            }

            // The entity's actual type name is reported so a wrong id can be told apart from an
            // entity that is missing.
            if (entity is not EntityChunkyShip explicitShip)
            {
                return TestOutput.Error(
                    $"Entity #{resolvedId} is not an EntityChunkyShip " +
                    $"(actual type: {entity.GetType().Name}).");
            }

            ship = explicitShip;
        }
        else if (callerPlayer is not null)
        {
            // Distance is measured from the caller's entity position; this assumes the player
            // entity exists whenever callerPlayer is non-null.
            var playerPos = callerPlayer.Entity.Pos.XYZ;
            ship = FindNearestShip(sapi, playerPos);
            if (ship is null)
            {
                return TestOutput.Error(
                    "No EntityChunkyShip found within 64 blocks of you. " +
                    "Specify a shipid or move closer.");
            }
        }
        else
        {
            // The console has no position to search from, so an explicit id is the only way to
            // pick a ship.
            return TestOutput.Error(
                "Non-player callers (server console) must pass an explicit <shipid>. " +
                "Find ids via /ra ship list.");
        }

        string report = BuildPoseDump(ship);
        // The log tag differs from the client command's "ship/pose-dump-client", so the two dumps
        // can be told apart in the log.
        CommandLogHelper.DumpToServerLog(sapi, "ship/pose-dump", report);
        return TestOutput.Success(report);
    }

    /// <summary>
    /// Composes the pose diagnostic report for a single ship. Multi-line string suitable
    /// for both <c>TestOutput.Success</c> chat output and the server log dump.
    /// Line layout is intentionally vertically scannable (each value on its own section
    /// row).
    /// </summary>
    public static string BuildPoseDump(EntityChunkyShip ship)
    {
        var sb = new StringBuilder();

        // The header says "server-side" where the client dump says "CLIENT-side", so pasted
        // reports from the two commands can be told apart.
        sb.AppendLine($"Ship #{ship.EntityId} server-side pose:");

        // ── EntityPos: what the entity reports to other systems.
        var entityPos = ship.Pos;
        sb.AppendLine(
            $"  Pos:           " +
            $"X={entityPos.X:F4}  Y={entityPos.Y:F4}  Z={entityPos.Z:F4}  " +
            $"Yaw={entityPos.Yaw:F6}  Pitch={entityPos.Pitch:F6}  Roll={entityPos.Roll:F6}");

        // ── dim.CurrentPos: BlockAccessorMovable's internal play-field position.
        var dim = ship.Dimension;
        if (dim is not null)
        {
            var dimPos = dim.CurrentPos;
            sb.AppendLine(
                $"  dim.CurrentPos:" +
                $" X={dimPos.X:F4}  Y={dimPos.Y:F4}  Z={dimPos.Z:F4}  " +
                $"Yaw={dimPos.Yaw:F6}");

            // ── Direct deltas: Pos - CurrentPos per axis and rotation.
            //    Computes deltas even when both are zero so the "no drift" case is
            //    distinguishable from "couldn't compute deltas".
            sb.AppendLine(
                $"  Pos - CurrentPos:" +
                $" dX={(entityPos.X - dimPos.X):+0.0000;-0.0000;0.0000} " +
                $" dY={(entityPos.Y - dimPos.Y):+0.0000;-0.0000;0.0000} " +
                $" dZ={(entityPos.Z - dimPos.Z):+0.0000;-0.0000;0.0000} " +
                $" dYaw={(entityPos.Yaw - dimPos.Yaw):+0.000000;-0.000000;0.000000}");

            // ── Anchor (selectionTrackingOriginalPos): the integer block position the
            //    dimension tracks. Comparing Pos to this anchor shows the sub-block offset.
            if (dim is BlockAccessorMovable movable && movable.selectionTrackingOriginalPos is not null)
            {
                var anchor = movable.selectionTrackingOriginalPos;
                sb.AppendLine(
                    $"  Anchor:        " +
                    $"X={anchor.X}  Y={anchor.Y}  Z={anchor.Z}  " +
                    $"(BlockPos, integer-only)");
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

            // ── CenterOfMass: pivot offset relative to Pos.
            if (dim is BlockAccessorMovable movable2 && movable2.CenterOfMass is not null)
            {
                var com = movable2.CenterOfMass;
                sb.AppendLine(
                    $"  CenterOfMass:  " +
                    $"X={com.X:F4}  Y={com.Y:F4}  Z={com.Z:F4}  " +
                    $"(local offset within ship frame)");
                // This is the same unrotated sum as in the client dump. For example, Pos Z=-3.0
                // plus CoM Z=1.5 gives a pivot Z of -1.5000.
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

        // ── Deltas: horizontal linear motion, vertical motion and yaw rotation
        //    from the last tick.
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
        // The label text differs from the client version of this line, but the value and its
        // format match, so the numbers still line up when the two dumps are diffed.
        sb.AppendLine(
            $"    AngularVelocityY:" +
            $" {ship.AngularVelocityY:+0.000000;-0.000000;0.000000}" +
            $" rad (yaw rotation carry source; ~0.017 = 1 deg/tick)");

        return sb.ToString();
    }

    /// <summary>
    /// Locates the closest <see cref="EntityChunkyShip"/> within
    /// <see cref="NearestShipRangeSquared"/> of the given world position. Returns
    /// null if nothing is found in range.
    /// </summary>
    private static EntityChunkyShip? FindNearestShip(ICoreServerAPI sapi, Vec3d worldPos)
    {
        EntityChunkyShip? nearest = null;
        double bestDist = double.MaxValue;

        foreach (var entity in sapi.World.LoadedEntities.Values)
        {
            if (entity is not EntityChunkyShip candidate) continue;

            double dx = candidate.Pos.X - worldPos.X;
            double dy = candidate.Pos.Y - worldPos.Y;
            double dz = candidate.Pos.Z - worldPos.Z;
            double distSq = dx * dx + dy * dy + dz * dz;

            // Ships at exactly 4096 squared distance are kept, because only distances strictly
            // greater are skipped.
            if (distSq > NearestShipRangeSquared) continue;
            // When distances are equal, the first candidate found in LoadedEntities iteration
            // order wins.
            if (distSq < bestDist)
            {
                nearest = candidate;
                bestDist = distSq;
            }
        }

        return nearest;
    }
}
