// Plain stand-in for the game's server UDP channel for entity positions; nothing is sent.
namespace Vintagestory.Server.Systems
{
    public class ServerUdpNetwork
    {
        public void SendPacket_Threadsafe(ConnectedClient client, Packet_BulkEntityPosition contentPacket) { }
    }
}
