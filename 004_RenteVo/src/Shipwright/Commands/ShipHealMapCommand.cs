using RenteVo.Commands;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// /ra ship healmap &lt;radius&gt; [force]
    ///
    /// Broadcasts a ShipMapHealPacket to every connected client. Each client
    /// walks its own in-memory cartographer mapping cache in the given
    /// radius (in chunks, around the caller) and removes any entry whose cord
    /// does not flow to a valid InscribedMedallion tile.
    ///
    /// Use case: repairing caches polluted by older scan paths. The
    /// cord-walk scan can&apos;t pollute, but any cache that was already
    /// corrupted needs a one-shot purge.
    ///
    /// Must be run as an in-game player — the command needs the
    /// caller&apos;s chunk-x/z to translate radius around their actual
    /// position.
    ///
    /// Each client heals silently; nothing comes back over the network.
    /// Re-running is idempotent.
    /// </summary>
    public static class ShipHealMapCommand
    {
        // Soft sanity cap: larger radii would ship more cords, and the
        // client work grows with the swept area.
        private const int MaxRadiusChunks = 256;

        public static TextCommandResult HandleHealMap(TextCommandCallingArgs args)
        {
            if (!(args.Caller.Player is IServerPlayer player))
                return TestOutput.Error("This command must be run by an in-game player.");

            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API from caller.");

            // The radius argument is cast directly to int, so this relies on the command parser
            // supplying an integer here.
            int radius = (int)args[0];
            if (radius <= 0)
                return TestOutput.Error(
                    "Radius must be a positive chunk count. " +
                    $"Usage: /ra ship healmap [radius<= {MaxRadiusChunks}] [force]");

            if (radius > MaxRadiusChunks)
                return TestOutput.Error(
                    $"Radius {radius} exceeds the cap of {MaxRadiusChunks} chunks " +
                    $"({MaxRadiusChunks * 32} blocks). Sweep in passes instead -- " +
                    "the per-client cord walk is O(radius^2) and a runaway radius " +
                    "would stall every connected client's main thread.");

            bool force = false;
            // The only accepted optional argument is "force"; anything else is rejected rather
            // than ignored.
            if (args.ArgCount >= 2 && args[1] is string flag && flag.Length > 0)
            {
                if (!string.Equals(flag, "force", System.StringComparison.OrdinalIgnoreCase))
                    return TestOutput.Error(
                        $"Unrecognized arg '{flag}'. Only 'force' is accepted " +
                        "(disables the fossil-signature gate for unloaded tiles).");
                force = true;
            }

            RitualNetwork net = RenteVoModSystem.RitualNet;
            if (net == null)
                return TestOutput.Error(
                    "Ritual network channel is not up; cannot broadcast the heal.");

            // Casting to int truncates toward zero and then divides, so negative coordinates round
            // toward zero. For example, X=-10 gives chunk 0, not -1.
            int centerChunkX = (int)player.Entity.Pos.X / 32;
            int centerChunkZ = (int)player.Entity.Pos.Z / 32;

            // Stamp every field explicitly so the client doesn't have to
            // invent defaults if a future field is added without a
            // matching default in the constructor declaration.
            ShipMapHealPacket packet = new ShipMapHealPacket
            {
                CenterChunkX      = centerChunkX,
                CenterChunkZ      = centerChunkZ,
                RadiusChunks      = radius,
                FossilGateEnabled = !force,
            };
            // This is a one-way broadcast; the server gets no confirmation or counts back.
            net.BroadcastShipMapHeal(packet);

            string summary =
                $"Map-heal broadcast: chunks ({centerChunkX - radius},{centerChunkZ - radius}) " +
                $"to ({centerChunkX + radius},{centerChunkZ + radius}), fossil gate " +
                (force ? "OFF (force)" : "ON") +
                ". Each client heals its own map cache silently; counts land in the " +
                "client log at verbose level (extended logging) only.";

            CommandLogHelper.DumpToServerLog(sapi, "ship/healmap", summary);
            return TestOutput.Success(summary);
        }
    }
}
