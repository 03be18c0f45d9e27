using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Diagnostic: sets or clears the IsFrozen flag on a single
    /// ship.
    ///
    ///   /ra ship freeze         -> nearest ship, freeze ON
    ///   /ra ship freeze &lt;id&gt; -> ship with that id, freeze ON
    ///   /ra ship unfreeze       -> nearest ship, freeze OFF
    ///   /ra ship unfreeze &lt;id&gt;-> ship with that id, freeze OFF
    ///
    /// Without an id the nearest ship within 64 blocks of the calling player
    /// is used; console callers must pass an explicit id.
    ///
    /// Idempotent: running freeze twice in a row stays frozen and reports
    /// that nothing changed.
    /// </summary>
    public static class ShipFreezeCommand
    {
        /// <summary>
        /// Stored squared so the distance test can skip a square root. The range is a 3D sphere, so
        /// vertical distance counts too.
        /// </summary>
        private const double NearestShipRangeSquared = 64.0 * 64.0;

        public static TextCommandResult HandleFreeze(TextCommandCallingArgs args)
            => Toggle(args, freeze: true);

        public static TextCommandResult HandleUnfreeze(TextCommandCallingArgs args)
            => Toggle(args, freeze: false);

        /// <summary>
        /// Shared by freeze and unfreeze. An explicit id always takes precedence over the
        /// nearest-ship search.
        /// </summary>
        private static TextCommandResult Toggle(
            TextCommandCallingArgs args, bool freeze)
        {
            if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
                return TestOutput.Error("Could not resolve server API for this caller (player entity not ready, or console support not initialized).");

            EntityChunkyShip target = null;
            // An empty id string is treated the same as no id, which falls back to the nearest
            // ship.
            if (args.ArgCount >= 1 &&
                args[0] is string idArg && idArg.Length > 0)
            {
                if (!ShipIdResolver.TryResolve(idArg, out long entityId, out string parseErr))
                    return TestOutput.Error(parseErr);

                Entity ent = sapi.World.GetEntityById(entityId);
                if (ent == null)
                    return TestOutput.Error($"No entity found with id {entityId}.");
                if (!(ent is EntityChunkyShip asShip))
                    return TestOutput.Error(
                        $"Entity #{entityId} is not an EntityChunkyShip " +
                        $"(actual type: {ent.GetType().Name}).");
                target = asShip;
            }
            else
            {
                // No shipid → nearest ship is used. Console can't
                // get one, so we require the id argument on console.
                if (player == null)
                    return TestOutput.Error(
                        "Non-player callers (server console) must pass an " +
                        "explicit <shipid>. Find ids via /ra ship list.");
                target = FindNearestShip(sapi, player.Entity.Pos.XYZ);
                if (target == null)
                    return TestOutput.Error(
                        "No EntityChunkyShip found within 64 blocks of you. " +
                        "Specify a shipid or move closer.");
            }

            bool wasFrozen = target.IsFrozen;
            // The flag is assigned even when unchanged, so repeated runs are harmless.
            target.IsFrozen = freeze;

            string verb = freeze ? "frozen" : "unfrozen";
            string wasInfo = wasFrozen ? "(was already frozen)" : "(was unfrozen)";
            // The no-change case still writes to the server log, so repeated runs stay visible
            // there.
            if (freeze == wasFrozen)
            {
                string noChange = $"Ship #{target.EntityId}: already {verb}.";
                CommandLogHelper.DumpToServerLog(
                    sapi,
                    freeze ? "ship/freeze" : "ship/unfreeze",
                    noChange);
                return TestOutput.Success(noChange);
            }

            string summary =
                $"Ship #{target.EntityId} is now {verb} at " +
                $"({target.Pos.X:F4}, {target.Pos.Y:F4}, {target.Pos.Z:F4}) " +
                $"yaw={target.Pos.Yaw:F4} {wasInfo}." +
                (freeze
                   ? " All motion sources (buoyancy, throttle, spin, terrain) " +
                     "will be undone at end of each tick."
                   : " Motion sources will resume mutating ship.Pos.");

            CommandLogHelper.DumpToServerLog(
                sapi,
                freeze ? "ship/freeze" : "ship/unfreeze",
                summary);
            return TestOutput.Success(summary);
        }

        private static EntityChunkyShip FindNearestShip(
            ICoreServerAPI sapi, Vec3d worldPos)
        {
            EntityChunkyShip best = null;
            double bestDistSq = double.MaxValue;
            // Linear scan of all loaded entities. Ships beyond the range are skipped; on equal
            // distances the first one found wins.
            foreach (Entity ent in sapi.World.LoadedEntities.Values)
            {
                if (!(ent is EntityChunkyShip ship)) continue;
                double dx = ship.Pos.X - worldPos.X;
                double dy = ship.Pos.Y - worldPos.Y;
                double dz = ship.Pos.Z - worldPos.Z;
                double distSq = dx * dx + dy * dy + dz * dz;
                if (distSq > NearestShipRangeSquared) continue;
                if (distSq < bestDistSq)
                {
                    best = ship;
                    bestDistSq = distSq;
                }
            }
            return best;
        }
    }
}
