// Plain stand-in for the game's network API: channels carrying protobuf-net messages between the sides.
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
        INetworkChannel GetChannel(string channelName);
    }

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType(Type type);
        INetworkChannel RegisterMessageType<T>();
    }

    public enum EnumChannelState { NotFound, Registered, Connected }
}

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerNetworkAPI : Vintagestory.API.Common.INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        new IServerNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(IServerPlayer player, Vintagestory.API.MathTools.BlockPos pos, int packetId, byte[] data = null);
        void BroadcastBlockEntityPacket(Vintagestory.API.MathTools.BlockPos pos, int packetId, byte[] data = null, params IServerPlayer[] skipPlayers);
    }

    public interface IServerNetworkChannel : Vintagestory.API.Common.INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType(Type type);
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> messageHandler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }
}

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkAPI : Vintagestory.API.Common.INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        new IClientNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(Vintagestory.API.MathTools.BlockPos pos, int packetId, byte[] data = null);
        void SendBlockEntityPacket(Vintagestory.API.MathTools.BlockPos pos, int packetId, object packet);
        void SendBlockEntityPacket(int x, int y, int z, int packetId, byte[] data = null);
        void SendBlockEntityPacket(int x, int y, int z, object packet);
    }

    public interface IClientNetworkChannel : Vintagestory.API.Common.INetworkChannel
    {
        new IClientNetworkChannel RegisterMessageType(Type type);
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
        bool Connected { get; }
    }
}
