// Plain stand-in for the game's network channels: messages are protobuf-net serialized and queued
// to the other side, where the host delivers them.
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Common
{
    public class NetworkChannel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly Universe universe;
        readonly bool isServer;
        public readonly List<Type> MessageTypes = new List<Type>();
        public readonly Dictionary<Type, Action<object, IServerPlayer>> Handlers = new();
        public NetworkChannel(Universe universe, bool isServer, string name) { this.universe = universe; this.isServer = isServer; ChannelName = name; }
        public string ChannelName { get; }
        /// <summary>
        /// This stub always reports the channel as connected, while the game reports the real
        /// connection state.
        /// </summary>
        public bool Connected => true;
        INetworkChannel INetworkChannel.RegisterMessageType(Type type) => Register(type);
        INetworkChannel INetworkChannel.RegisterMessageType<T>() => Register(typeof(T));
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType(Type type) => Register(type);
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => Register(typeof(T));
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType(Type type) => Register(type);
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => Register(typeof(T));
        NetworkChannel Register(Type t) { if (!MessageTypes.Contains(t)) MessageTypes.Add(t); return this; }
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> messageHandler) { Handlers[typeof(T)] = (o, p) => messageHandler(p, (T)o); return this; }
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { Handlers[typeof(T)] = (o, p) => handler((T)o); return this; }
        byte[] Serialize<T>(T message)
        {
            if (!MessageTypes.Contains(typeof(T)) && !MessageTypes.Contains(message.GetType()))
                throw new InvalidOperationException($"Message type {typeof(T)} not registered on channel {ChannelName}");
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.NonGeneric.Serialize(ms, message);
            return ms.ToArray();
        }
        /// <summary>
        /// The player list and the exceptPlayers list are ignored in this stub, so every message
        /// reaches the one client; the game sends only to the listed players or skips the excepted
        /// ones.
        /// </summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players) => universe.Packets.Enqueue((true, ChannelName, message.GetType(), Serialize(message), null));
        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers) => universe.Packets.Enqueue((true, ChannelName, message.GetType(), Serialize(message), null));
        public void SendPacket<T>(T message) => universe.Packets.Enqueue((false, ChannelName, message.GetType(), Serialize(message), null));
        /// <summary>Deserializes and hands a delivered message to its handler.</summary>
        public void Deliver(Type type, byte[] data, IServerPlayer from)
        {
            using var ms = new MemoryStream(data);
            var msg = ProtoBuf.Serializer.NonGeneric.Deserialize(type, ms);
            if (Handlers.TryGetValue(type, out var h)) h(msg, from);
        }
    }

    public class NetworkApi : IServerNetworkAPI, IClientNetworkAPI
    {
        readonly Universe universe;
        readonly bool isServer;
        public readonly Dictionary<string, NetworkChannel> Channels = new();
        public Func<BlockPos, BlockEntity> ServerBlockEntityAt, ClientBlockEntityAt;
        public Func<IServerPlayer> LocalPlayer;
        public NetworkApi(Universe universe, bool isServer) { this.universe = universe; this.isServer = isServer; }
        NetworkChannel Reg(string name) => Channels.TryGetValue(name, out var c) ? c : Channels[name] = new NetworkChannel(universe, isServer, name);
        NetworkChannel Get(string name) => Channels.TryGetValue(name, out var c) ? c : null;
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => Reg(channelName);
        INetworkChannel INetworkAPI.GetChannel(string channelName) => Get(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => Reg(channelName);
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => Get(channelName);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => Reg(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => Get(channelName);
        /// <summary>
        /// The player and skip list are ignored here, and the bytes go straight to the client-side
        /// block entity in the same call; the game sends them over the network to the chosen
        /// players.
        /// </summary>
        public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null) => ClientBlockEntityAt?.Invoke(pos)?.OnReceivedServerPacket(packetId, data);
        public void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null, params IServerPlayer[] skipPlayers) => ClientBlockEntityAt?.Invoke(pos)?.OnReceivedServerPacket(packetId, data);
        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null) => ServerBlockEntityAt?.Invoke(pos)?.OnReceivedClientPacket(LocalPlayer?.Invoke(), packetId, data);
        public void SendBlockEntityPacket(BlockPos pos, int packetId, object packet) => SendBlockEntityPacket(pos, packetId, Vintagestory.API.Util.SerializerUtil.Serialize(packet));
        /// <summary>Set by the host: carries out a dialog's slot packet on the server.</summary>
        public Action<object> ClientPacket;
        public void SendPacketClient(object packet) => ClientPacket?.Invoke(packet);
        public void SendBlockEntityPacket(int x, int y, int z, int packetId, byte[] data = null) => SendBlockEntityPacket(new BlockPos(x, y, z), packetId, data);
        /// <summary>
        /// The x, y, z and packetId arguments are ignored in this stub, and the packet goes to
        /// ClientPacket; the game sends it to the block entity at that position.
        /// </summary>
        public void SendBlockEntityPacket(int x, int y, int z, object packet) => SendPacketClient(packet);
    }
}
