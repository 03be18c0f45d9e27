// Plain stand-in for the game's server's handling of block packets from the client: right-clicks on blocks and block entity packets.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ServerSystemBlockSimulation
    {
        /// <summary>A client's place (Mode 1) or break packet: refused out of reach, else the block is placed from the held stack or broken.</summary>
        public virtual bool TryModifyBlockInWorld(ServerPlayer player, Packet_ClientBlockPlaceOrBreak cmd)
        {
            var sel = new BlockSelection { Position = new BlockPos(cmd.X, cmd.Y, cmd.Z), Face = BlockFacing.ALLFACES[cmd.OnBlockFace], DidOffset = cmd.DidOffset > 0, SelectionBoxIndex = cmd.SelectionBoxIndex };
            if (!ServerPlayer.isInInteractionRangeOf(player, server.BlockAccessor, sel.Position, 0.5f)) return false;
            if (cmd.Mode != 1) { server.BlockAccessor.BreakBlock(sel.Position, player); return true; }
            var stack = player.InventoryManager.ActiveHotbarSlot?.Itemstack;
            string failure = null;
            return stack?.Block != null && stack.Block.TryPlaceBlock(server, player, stack, sel, ref failure);
        }
        protected ServerMain server;
        public ServerSystemBlockSimulation(ServerMain server) { this.server = server; }

        /// <summary>A client's right-click on a block: the block at the selected position handles it.</summary>
        public virtual bool HandleBlockInteract(Packet_Client packet, ConnectedClient client)
        {
            var p = packet.HandInteraction;
            var blockSel = new BlockSelection(new BlockPos(p.X, p.Y, p.Z), BlockFacing.ALLFACES[p.OnBlockFace], null) { HitPosition = new Vec3d(CollectibleNet.DeserializeDoublePrecise(p.HitX), CollectibleNet.DeserializeDoublePrecise(p.HitY), CollectibleNet.DeserializeDoublePrecise(p.HitZ)) };
            Block block = server.BlockAccessor.GetBlock(blockSel.Position);
            return block.OnBlockInteractStart(server, client.Player, blockSel);
        }

        /// <summary>A client's block placement or break packet.</summary>
        public virtual void HandleBlockPlaceOrBreak(Packet_Client packet, ConnectedClient client) => TryModifyBlockInWorld(client.Player, packet.BlockPlaceOrBreak);


        /// <summary>A client's packet for the block entity at (x, y, z).</summary>
        public virtual void HandleBlockEntityPacket(IServerPlayer player, int x, int y, int z, int packetId, byte[] data)
        {
            var pos = new BlockPos(x, y, z);
            server.BlockAccessor.GetBlockEntity(pos)?.OnReceivedClientPacket(player, packetId, data);
        }
    }
}
