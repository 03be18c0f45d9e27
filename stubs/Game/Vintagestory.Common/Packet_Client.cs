// Plain stand-in for the game's client-to-server packet: the part a block packet carries.
namespace Vintagestory.Common
{
    public class Packet_Client
    {
        public Packet_ClientHandInteraction HandInteraction;
        public Packet_ClientBlockPlaceOrBreak BlockPlaceOrBreak;
    }
}
