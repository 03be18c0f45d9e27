/*
 * Carries canning machine state between server and client over one shared network channel. Start
 * registers the same eight message types in the same order on each side. It then wires the server
 * to react to GUI open and close requests, and the client to apply progress updates to the
 * matching block entity. Server GUI handlers look up the block entity at the packet's coordinates,
 * allow opening only after reach-distance and land-claim checks, and let closing through without
 * those checks. NetworkBroadcastHelper sends a packet from the server through the stored static
 * channel to online players within a radius of a block.
 */
using System;
using GardaRio.BlockEntities;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GardaRio.Networking
{
    /// <summary>
    /// Registers one "gardario" channel on both sides; the message types must be registered in the
    /// same order on server and client, or packet ids will not match.
    /// </summary>
    public class ModSystemCannedGoodsNetworking : ModSystem
    {
        /// <summary>
        /// Static so that block entities and NetworkBroadcastHelper can send without holding a
        /// reference to this mod system; it is null until Start runs on the server, and null again
        /// after Dispose.
        /// </summary>
        public static IServerNetworkChannel ServerChannel;
        /// <summary>
        /// Set only when Start runs on the client side; it stays null on a server-only process.
        /// </summary>
        public static IClientNetworkChannel ClientChannel;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            // Start runs once per side, so when one process hosts both sides, each branch fills
            // its own static field.
            if (api.Side == EnumAppSide.Server)
            {
                ICoreServerAPI sapi = api as ICoreServerAPI;
                ServerChannel = sapi.Network.RegisterChannel("gardario")
                    .RegisterMessageType<CanningProgressPacket>()
                    .RegisterMessageType<CanningBenchGuiPacket>()
                    .RegisterMessageType<CanPressProgressPacket>()
                    .RegisterMessageType<CanPressGuiPacket>()
                    .RegisterMessageType<PressureCookerProgressPacket>()
                    .RegisterMessageType<PressureCookerGuiPacket>()
                    .RegisterMessageType<CanningPotProgressPacket>()
                    .RegisterMessageType<CanningPotGuiPacket>()
                    .SetMessageHandler<CanningBenchGuiPacket>((fromPlayer, pkt) => HandleGuiPacketServer(sapi, fromPlayer, pkt))
                    .SetMessageHandler<CanPressGuiPacket>((fromPlayer, pkt) => HandleCanPressGuiPacketServer(sapi, fromPlayer, pkt))
                    .SetMessageHandler<PressureCookerGuiPacket>((fromPlayer, pkt) => HandlePressureCookerGuiPacketServer(sapi, fromPlayer, pkt))
                    .SetMessageHandler<CanningPotGuiPacket>((fromPlayer, pkt) => HandleCanningPotGuiPacketServer(sapi, fromPlayer, pkt));
            }

            if (api.Side == EnumAppSide.Client)
            {
                ICoreClientAPI capi = api as ICoreClientAPI;
                ClientChannel = capi.Network.RegisterChannel("gardario")
                    .RegisterMessageType<CanningProgressPacket>()
                    .RegisterMessageType<CanningBenchGuiPacket>()
                    .RegisterMessageType<CanPressProgressPacket>()
                    .RegisterMessageType<CanPressGuiPacket>()
                    .RegisterMessageType<PressureCookerProgressPacket>()
                    .RegisterMessageType<PressureCookerGuiPacket>()
                    .RegisterMessageType<CanningPotProgressPacket>()
                    .RegisterMessageType<CanningPotGuiPacket>()
                    .SetMessageHandler<CanningProgressPacket>(pkt => HandleProgressPacketClient(capi, pkt))
                    .SetMessageHandler<CanPressProgressPacket>(pkt => HandleCanPressProgressPacketClient(capi, pkt))
                    .SetMessageHandler<PressureCookerProgressPacket>(pkt => HandlePressureCookerProgressPacketClient(capi, pkt))
                    .SetMessageHandler<CanningPotProgressPacket>(pkt => HandleCanningPotProgressPacketClient(capi, pkt));
            }
        }

        // ----------------------------------------------------------------
        //  Client handlers
        // ----------------------------------------------------------------

        private static void HandleProgressPacketClient(ICoreClientAPI capi, CanningProgressPacket pkt)
        {
            BlockPos pos = new BlockPos(pkt.X, pkt.Y, pkt.Z);
            // Returns silently when no block entity of the expected type is at that position, for
            // example after the block was broken.
            if (capi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCanningBench be) return;
            be.ApplyClientProgress(pkt.Progress, pkt.IsPacking);
        }

        private static void HandleCanPressProgressPacketClient(ICoreClientAPI capi, CanPressProgressPacket pkt)
        {
            BlockPos pos = new BlockPos(pkt.X, pkt.Y, pkt.Z);
            if (capi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCanPress be) return;
            // PressState is forwarded as a raw int, unchanged.
            be.ApplyClientPressState(pkt.Progress, pkt.IsPressing, pkt.PressState);
        }

        private static void HandlePressureCookerProgressPacketClient(ICoreClientAPI capi, PressureCookerProgressPacket pkt)
        {
            BlockPos pos = new BlockPos(pkt.X, pkt.Y, pkt.Z);
            if (capi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityPressureCooker be) return;
            // All seven state fields are forwarded in packet order; the canning pot handler below
            // has the same shape with its own packet and block entity types.
            be.ApplyClientState(pkt.Temperature, pkt.CookProgress, pkt.IsCooking, pkt.FuelBurnProgress, pkt.WaterLitres, pkt.WaterLitresRequired, pkt.IsLit);
        }

        private static void HandleCanningPotProgressPacketClient(ICoreClientAPI capi, CanningPotProgressPacket pkt)
        {
            BlockPos pos = new BlockPos(pkt.X, pkt.Y, pkt.Z);
            if (capi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCanningPot be) return;
            be.ApplyClientState(pkt.Temperature, pkt.CookProgress, pkt.IsCooking, pkt.FuelBurnProgress, pkt.WaterLitres, pkt.WaterLitresRequired, pkt.IsLit);
        }

        // ----------------------------------------------------------------
        //  Server handlers
        // ----------------------------------------------------------------

        private static void HandleCanPressGuiPacketServer(ICoreServerAPI sapi, IServerPlayer fromPlayer, CanPressGuiPacket pkt)
        {
            BlockPos pos = new BlockPos(pkt.X, pkt.Y, pkt.Z);
            // A missing or mismatched block entity ends the request with no reply to the player.
            if (sapi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCanPress be) return;

            if (pkt.Open)
            {
                // Opening requires the player to be within reach and allowed to use the block; a
                // failed check drops the request silently.
                if (!CanPlayerReach(sapi, fromPlayer, pos)) return;
                ServerOpenInventoryForPlayer(fromPlayer, be.Inventory, sapi);
                return;
            }
            // Closing skips the reach check, so a player who has walked away can still close the
            // GUI.
            ServerCloseInventoryForPlayer(fromPlayer, be.Inventory, sapi);
        }

        /// <summary>
        /// Same open and close flow as the can press handler, for the canning bench inventory.
        /// </summary>
        private static void HandleGuiPacketServer(ICoreServerAPI sapi, IServerPlayer fromPlayer, CanningBenchGuiPacket pkt)
        {
            BlockPos pos = new BlockPos(pkt.X, pkt.Y, pkt.Z);
            if (sapi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCanningBench be) return;

            if (pkt.Open)
            {
                if (!CanPlayerReach(sapi, fromPlayer, pos)) return;
                ServerOpenInventoryForPlayer(fromPlayer, be.Inventory, sapi);
                return;
            }
            ServerCloseInventoryForPlayer(fromPlayer, be.Inventory, sapi);
        }

        private static void HandlePressureCookerGuiPacketServer(ICoreServerAPI sapi, IServerPlayer fromPlayer, PressureCookerGuiPacket pkt)
        {
            BlockPos pos = new BlockPos(pkt.X, pkt.Y, pkt.Z);
            if (sapi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityPressureCooker be) return;

            if (pkt.Open)
            {
                if (!CanPlayerReach(sapi, fromPlayer, pos)) return;
                ServerOpenInventoryForPlayer(fromPlayer, be.Inventory, sapi);
                return;
            }
            ServerCloseInventoryForPlayer(fromPlayer, be.Inventory, sapi);
        }

        private static void HandleCanningPotGuiPacketServer(ICoreServerAPI sapi, IServerPlayer fromPlayer, CanningPotGuiPacket pkt)
        {
            BlockPos pos = new BlockPos(pkt.X, pkt.Y, pkt.Z);
            if (sapi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCanningPot be) return;

            if (pkt.Open)
            {
                if (!CanPlayerReach(sapi, fromPlayer, pos)) return;
                ServerOpenInventoryForPlayer(fromPlayer, be.Inventory, sapi);
                return;
            }
            ServerCloseInventoryForPlayer(fromPlayer, be.Inventory, sapi);
        }

        private static bool CanPlayerReach(ICoreServerAPI sapi, IServerPlayer player, BlockPos pos)
        {
            // A player with no entity can never reach anything.
            if (player?.Entity is null) return false;

            // Falls back to the game's default picking range when the player has no world data.
            float range = player.WorldData?.PickingRange ?? GlobalConstants.DefaultPickingRange;
            // Adds one extra block of slack on top of the picking range.
            double reach = range + 1.0;
            double dx = player.Entity.Pos.X - (pos.X + 0.5);
            // Measures from eye height to the block centre and compares squared distances, so no
            // square root is needed. For example, a range of 4.5 gives a reach of 5.5 and a limit
            // of 30.25: offsets 3, 2 and 4 sum to 29 and pass, while 3, 3 and 4 sum to 34 and
            // fail.
            double dy = player.Entity.Pos.Y + player.Entity.LocalEyePos.Y - (pos.Y + 0.5);
            double dz = player.Entity.Pos.Z - (pos.Z + 0.5);
            if (dx * dx + dy * dy + dz * dz > reach * reach) return false;

            // Even within reach, land claims must grant Use access at this position.
            return sapi.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.Use);
        }

        private static void ServerOpenInventoryForPlayer(IPlayer byPlayer, InventoryBase inv, ICoreAPI api)
        {
            // A missing inventory manager or a null inventory makes this a no-op.
            if (byPlayer?.InventoryManager is null || inv is null) return;

            // Exceptions from opening are logged rather than rethrown, so a failure does not
            // escape the network message handler.
            try
            {
                byPlayer.InventoryManager.OpenInventory(inv);
            }
            catch (Exception ex)
            {
                api.Logger.Error("[ICG] Failed to open inventory: " + ex);
            }
        }

        private static void ServerCloseInventoryForPlayer(IPlayer byPlayer, InventoryBase inv, ICoreAPI api)
        {
            if (byPlayer?.InventoryManager is null || inv is null) return;

            try
            {
                // Failures here are logged the same way as on open.
                byPlayer.InventoryManager.CloseInventoryAndSync(inv);
            }
            catch (Exception ex)
            {
                api.Logger.Error("[ICG] Failed to close inventory: " + ex);
            }
        }

        public override void Dispose()
        {
            // Clearing the statics makes SendToNearbyPlayers a no-op after unload, because it
            // checks the channel for null.
            ServerChannel = null;
            ClientChannel = null;
            base.Dispose();
        }
    }

    public static class NetworkBroadcastHelper
    {
        /// <summary>
        /// Sends the packet to every online server player whose entity is within range blocks of
        /// the block's centre.
        /// </summary>
        public static void SendToNearbyPlayers<T>(
            ICoreServerAPI sapi,
            BlockPos pos,
            T packet,
            float range = 24f)
        {
            IServerNetworkChannel channel = ModSystemCannedGoodsNetworking.ServerChannel;
            // A null channel means the server side has not started or has been disposed, so
            // nothing is sent.
            if (channel is null) return;

            // Compares squared distances; the default range of 24 gives a limit of 576.
            float rangeSq = range * range;

            foreach (IPlayer pl in sapi.World.AllOnlinePlayers)
            {
                if (pl is not IServerPlayer spl) continue;
                if (spl.Entity is null) continue;
                double dx = spl.Entity.Pos.X - (pos.X + 0.5);
                // Uses the entity's foot position with no eye offset, unlike CanPlayerReach. For
                // example, a player at (10, 64, 10) and a block at (0, 64, 0) give 90.25 + 0.25 +
                // 90.25 = 180.75, which is within 576, so the packet is sent.
                double dy = spl.Entity.Pos.Y - (pos.Y + 0.5);
                double dz = spl.Entity.Pos.Z - (pos.Z + 0.5);
                if (dx * dx + dy * dy + dz * dz > rangeSq) continue;

                // T should be one of the message types registered in Start; only the progress
                // types have client handlers.
                channel.SendPacket(packet, spl);
            }
        }

    }

    // ----------------------------------------------------------------
    //  Canning Bench packets
    // ----------------------------------------------------------------

    [ProtoContract]
    public class CanningBenchGuiPacket
    {
        /// <summary>
        /// Integer block coordinates of the target block entity. ProtoMember numbers are the
        /// protobuf wire tags, so server and client must agree on them; renumbering or reusing a
        /// tag breaks decoding.
        /// </summary>
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        /// <summary>
        /// True asks the server to open the bench inventory for the sender; false asks it to close
        /// it.
        /// </summary>
        [ProtoMember(4)] public bool Open;
    }

    [ProtoContract]
    public class CanningProgressPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        /// <summary>
        /// Passed straight to ApplyClientProgress together with IsPacking.
        /// </summary>
        [ProtoMember(4)] public float Progress;
        [ProtoMember(5)] public bool IsPacking;
    }

    // ----------------------------------------------------------------
    //  Can Press packets
    // ----------------------------------------------------------------

    [ProtoContract]
    public class CanPressGuiPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        [ProtoMember(4)] public bool Open;
    }

    [ProtoContract]
    public class CanPressProgressPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        [ProtoMember(4)] public float Progress;
        [ProtoMember(5)] public bool IsPressing;
        /// <summary>
        /// Raw int, forwarded unchanged to ApplyClientPressState.
        /// </summary>
        [ProtoMember(6)] public int PressState;
    }

    [ProtoContract]
    public class PressureCookerGuiPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        [ProtoMember(4)] public bool Open;
    }

    [ProtoContract]
    public class PressureCookerProgressPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        /// <summary>
        /// These seven fields are passed to ApplyClientState in the order they are declared here.
        /// </summary>
        [ProtoMember(4)] public float Temperature;
        [ProtoMember(5)] public float CookProgress;
        [ProtoMember(6)] public bool IsCooking;
        [ProtoMember(7)] public float FuelBurnProgress;
        [ProtoMember(8)] public float WaterLitres;
        [ProtoMember(9)] public float WaterLitresRequired;
        [ProtoMember(10)] public bool IsLit;
    }

    [ProtoContract]
    public class CanningPotGuiPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        [ProtoMember(4)] public bool Open;
    }

    [ProtoContract]
    public class CanningPotProgressPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        /// <summary>
        /// Same layout as the pressure cooker packet, but a separate type, so each machine has its
        /// own registered message id.
        /// </summary>
        [ProtoMember(4)] public float Temperature;
        [ProtoMember(5)] public float CookProgress;
        [ProtoMember(6)] public bool IsCooking;
        [ProtoMember(7)] public float FuelBurnProgress;
        [ProtoMember(8)] public float WaterLitres;
        [ProtoMember(9)] public float WaterLitresRequired;
        [ProtoMember(10)] public bool IsLit;
    }
}
