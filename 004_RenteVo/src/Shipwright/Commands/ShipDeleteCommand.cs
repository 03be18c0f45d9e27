/*
 * Deletes one chunky ship on a server command. It checks the caller and argument, resolves the id
 * through ShipIdResolver, and refuses any entity that is missing or is not an EntityChunkyShip,
 * writing those refusals to the server log. Before despawning, it reads the ship's "dim" attribute
 * and position, because the later steps need them after Die. It then removes the ship from
 * ShipPositionIndex, broadcasts a map-heal packet, returns the sub-dim id to the launch allocator
 * and logs the reply.
 */
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Handler for <c>/ra ship delete &lt;shipid&gt;</c>. Accepts the numeric
    /// <c>EntityId</c> shown by <c>/ra ship list</c>. Despawns the
    /// <see cref="EntityChunkyShip"/> with <c>EnumDespawnReason.Removed</c>,
    /// tells clients to re-render the map around its last position and
    /// frees its sub-dim id for reuse.
    /// </summary>
    public static class ShipDeleteCommand
    {
        /// <summary>
        /// Each failure returns an error result instead of throwing. Only the entity-lookup and
        /// wrong-type refusals are logged; the caller and argument errors are not.
        /// </summary>
        public static TextCommandResult HandleDelete(TextCommandCallingArgs args)
        {
            if (args.Caller.Player is not IServerPlayer player)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }
            if (player.Entity?.Api is not ICoreServerAPI sapi)
            {
                return TestOutput.Error("Could not resolve server API from caller.");
            }
            // Any string passes this check, because the text is only parsed into an entity id by
            // the resolver below.
            if (args.ArgCount < 1 || args[0] is not string target)
            {
                return TestOutput.Error("Usage: /ra ship delete <shipid>. Use /ra ship list to find loaded ship ids.");
            }

            // On failure the resolver supplies the message, which is returned to the caller
            // unchanged.
            if (!ShipIdResolver.TryResolve(target, out long entityId, out string resolverError))
            {
                return TestOutput.Error(resolverError);
            }

            Entity? entity = sapi.World.GetEntityById(entityId);
            if (entity is null)
            {
                string miss = $"No entity found with id {entityId}. "
                    + "It may already be despawned or in an unloaded chunk. Use /ra ship list to find loaded ship ids.";
                CommandLogHelper.DumpToServerLog(sapi, "ship/delete", miss);
                return TestOutput.Error(miss);
            }

            if (entity is not EntityChunkyShip ship)
            {
                string typeMsg = $"Entity #{entityId} is not an EntityChunkyShip "
                    + $"(actual type: {entity.GetType().Name}). "
                    + "/ra ship delete is shipwright-only -- refusing to despawn.";
                CommandLogHelper.DumpToServerLog(sapi, "ship/delete", typeMsg);
                return TestOutput.Error(typeMsg);
            }

            // Snapshot before despawn.
            int dim = ship.WatchedAttributes.GetInt("dim", -1);
            // The position is copied before Die so the heal packet and the reply still use the
            // ship's last location.
            double posX = ship.Pos.X;
            double posY = ship.Pos.Y;
            double posZ = ship.Pos.Z;

            ShipPositionIndex.Forget(entityId);
            ship.Die(EnumDespawnReason.Removed);

            // Tell every client to re-render the 7x7 chunk region around
            // the ship's last position.
            RenteVoModSystem.RitualNet?.BroadcastShipMapHeal(new
                RenteVo.Systems.ShipMapHealPacket
                {
                    CenterChunkX = (int)posX / 32,
                    CenterChunkZ = (int)posZ / 32,
                    RadiusChunks = 3,
                    FossilGateEnabled = false,
                });

            bool freed = false;
            // GetInt defaults to -1 when "dim" is missing, and 0 is also rejected, so only a
            // positive id is handed back to the allocator.
            if (dim > 0)
            {
                // The allocator comes from ShipLaunchCommand, so the freed id goes back into the
                // pool that launches draw from.
                ShipLaunchCommand.GetOrCreateAllocator(sapi).Free(dim);
                freed = true;
            }

            // Coordinates are shown to one decimal place, so 12.345 prints as 12.3. The wording
            // depends on whether an id was freed.
            string response = $"Deleted ship #{ship.EntityId} (was at {posX:F1}, {posY:F1}, {posZ:F1}). "
                + (freed
                    ? $"Freed sub-dim id {dim}; allocator can reuse it on next launch."
                    : "No sub-dim id stored on entity (pre-M4 spawn?); allocator unchanged.")
                + " Note: mini-dim chunk data persists in memory until session end "
                + "(no public unload primitive); does not affect gameplay.";
            CommandLogHelper.DumpToServerLog(sapi, "ship/delete", response);
            return TestOutput.Success(response);
        }
    }
}
