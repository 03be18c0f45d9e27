using System.Text;
using RenteVo.Commands;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Developer commands that exercise the multi-deck substrate
    /// without requiring CSBE, Valkyrien Skies, or any other mod. They make
    /// eyeball testing of the substrate landmine trivially reproducible.
    /// </summary>
    public static class ShipMultiDeckCommand
    {
        /// <summary>
        /// <c>/ra ship spawn-multi-deck</c> -- spawns a fresh chunky ship
        /// with a 2-level test hull (lower deck + upper deck + pillars)
        /// so the small-step stair / cliff-rejection behaviour can be
        /// eyeballed without arranging a ship ourselves.
        /// </summary>
        public static TextCommandResult HandleSpawnMultiDeck(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return TestOutput.Error("This command must be run by an in-game player.");

            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error(
                    "Could not resolve server API from caller -- spawn-multi-deck aborted.");

            // Spawns one block below the player's position, taken from their entity position at
            // call time.
            EntityPos origin = player.Entity.Pos;
            Vec3d spawnPos = new Vec3d(origin.X, origin.Y - 1, origin.Z);

            // A null ship is reported as the mini-dimension allocation cap being used up; no other
            // failure cause is distinguished here.
            EntityChunkyShip ship = MiniDimensionFactory.SpawnEmptyShipAt(sapi, spawnPos);
            if (ship == null)
            {
                string failMsg = "spawn-multi-deck failed: server has exhausted its " +
                    "mini-dimension allocation cap (16777216).";
                CommandLogHelper.DumpToServerLog(sapi, "ship/spawn-multi-deck", failMsg);
                return TestOutput.Error(failMsg);
            }

            // Read with a -1 default so a missing "dim" attribute shows up as -1 in the report
            // rather than failing.
            int dimId = ship.WatchedAttributes.GetInt("dim", -1);
            int placed = ShipDeckPainter.PaintMultiDeckTestHull(sapi, ship);
            // Zero painted blocks means the ship exists but is empty; it is reported as an error,
            // and the spawned ship is left in place.
            if (placed == 0)
            {
                string failMsg = $"spawn-multi-deck: ship #{ship.EntityId} spawned but " +
                    "PaintMultiDeckTestHull wrote 0 blocks. Check the server log for " +
                    "[Shipwright] warnings (typically a missing oak-planks block registration).";
                CommandLogHelper.DumpToServerLog(sapi, "ship/spawn-multi-deck", failMsg);
                return TestOutput.Error(failMsg);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("Shipwright: spawned multi-deck test ship ");
            sb.Append($"#{ship.EntityId} at ({spawnPos.X:F1}, {spawnPos.Y:F1}, {spawnPos.Z:F1}) ");
            sb.Append($"with sub-dim id {dimId}. ");
            sb.Append($"Painted {placed} oak-plank blocks: ");
            sb.Append("7x7 lower deck (local Y=0), ");
            sb.Append("7x7 upper deck (local Y=3) minus 2x2 hatch over the pivot. ");
            sb.Append("Snap-to-deck test points: stand on lower deck, ");
            sb.Append("creative-fly onto upper deck, walk across hatch.");
            string msg = sb.ToString();

            CommandLogHelper.DumpToServerLog(sapi, "ship/spawn-multi-deck", msg);
            return TestOutput.Success(msg);
        }
    }
}
