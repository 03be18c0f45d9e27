using System;
using RenteVo.Commands;
using RenteVo.Shipwright.Entities;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Teleport the caller to within sight of a chosen ship. The entity id
    /// only exists for the current process lifetime, restarts reset it.
    ///
    /// Useful for debugging without having to muck around in /tp with a
    /// manually-computed offset. The teleport is offset from the ship's
    /// position by a small lateral amount and placed just above sea level
    /// so the player spawns just outside the hull rather than inside a wall.
    ///
    /// Usage:
    ///   /ra ship tp 39616
    ///
    /// Get the id from /ra ship list.
    /// </summary>
    public static class ShipTeleportCommand
    {
        /// <summary>
        /// Lateral and vertical offsets applied to the target position
        /// to ensure the caller doesn't spawn inside the hull. Lateral
        /// offset is in blocks; vertical is in Y above sea level.
        /// </summary>
        private const double LateralOffsetBlocks = 3.0;
        /// <summary>
        /// Added to the world's sea level rather than the ship's Y, so the arrival height is the
        /// same whatever height the ship entity reports.
        /// </summary>
        private const double VerticalOffsetAboveSeaLevel = 2.0;

        public static TextCommandResult HandleTeleport(TextCommandCallingArgs args)
        {
            var player = args.Caller.Player as IServerPlayer;
            // Console and other non-player callers have no entity to move, so they stop here
            // before any lookup.
            if (player == null)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }

            var sapi = args.Caller.Player?.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TestOutput.Error("Could not resolve server API.");
            }

            if (args.ArgCount < 1 || !(args[0] is string idArg))
            {
                return TestOutput.Error(
                    "Usage: /ra ship tp <shipid>. " +
                    "Use /ra ship list to find loaded ship ids.");
            }

            long entityId;
            string resolveError;
            // On failure the resolver's own message is returned unchanged, so an unparsable id
            // never reaches the world lookup.
            if (!ShipIdResolver.TryResolve(idArg, out entityId, out resolveError))
            {
                return TestOutput.Error(resolveError);
            }

            // A null result means no loaded entity currently has this id; the message below is
            // also written to the server log so it can be read after the chat scrolls away.
            var entity = sapi.World.GetEntityById(entityId);
            if (entity == null)
            {
                var notFound =
                    $"No entity found with id {entityId}. " +
                    "Use /ra ship list to find loaded ship ids. " +
                    "If the ship is far away its chunks may be unloaded -- /ra ship list will still show it if the entity record exists.";
                CommandLogHelper.DumpToServerLog(sapi, "ship/tp", notFound);
                return TestOutput.Error(notFound);
            }

            // Distinguish root-Entity case from not-a-ship for an
            // actionable message; both are "the id isn't what you want"
            // but the remediation differs.
            var ship = entity as EntityChunkyShip;
            if (ship == null)
            {
                var notShip =
                    $"Entity #{entityId} is not an EntityChunkyShip " +
                    $"(actual type: {entity.GetType().Name}).";
                CommandLogHelper.DumpToServerLog(sapi, "ship/tp", notShip);
                return TestOutput.Error(notShip);
            }

            // Ship position + lateral offset, Y just above sea level. We
            // stay in double coordinates until writing back to TeleportTo --
            // BlockPos coerces to int and would silently floor the
            // lateral offset.
            var targetX = ship.Pos.X + LateralOffsetBlocks;
            // Only Z takes no offset, so the arrival point is always exactly 3 blocks along +X
            // from the ship's centre position.
            var targetY = sapi.World.SeaLevel + VerticalOffsetAboveSeaLevel;
            var targetZ = ship.Pos.Z;

            // Teleports first and builds the report afterwards, so the reported coordinates are
            // the requested target and not a position read back from the player.
            player.Entity.TeleportToDouble(targetX, targetY, targetZ, null);

            // Spawn-relative for /tp paste compatibility.
            // World.DefaultSpawnPosition is what /tp resolves ~/up/north
            // against and what F3 shows in its third coordinate set.
            var spawn = sapi.World.DefaultSpawnPosition.XYZ;
            // Floor instead of a cast so negative offsets round toward minus infinity; for example
            // -2.5 becomes -3, where a plain cast would give -2.
            var relX = (int)Math.Floor(targetX - spawn.X);
            var relY = (int)Math.Floor(targetY - spawn.Y);
            var relZ = (int)Math.Floor(targetZ - spawn.Z);

            var success =
                $"Teleported to ship #{ship.EntityId}.\n" +
                $"  Absolute coords: ({targetX:F1}, {targetY:F1}, {targetZ:F1})\n" +
                $"  Spawn-relative:  ({relX}, {relY}, {relZ})  " +
                $"(this is what /tp and F3 use)\n" +
                $"  Ship is at:      ({ship.Pos.X:F1}, {ship.Pos.Y:F1}, {ship.Pos.Z:F1})";
            CommandLogHelper.DumpToServerLog(sapi, "ship/tp", success);
            // The same text goes to the server log and back to the caller, so both record
            // identical coordinates.
            return TestOutput.Success(success);
        }
    }
}
