// Plain stand-in for the game's server packet carrying many entities' positions.
namespace Vintagestory.Server
{
    public class Packet_BulkEntityPosition
    {
    }
}
