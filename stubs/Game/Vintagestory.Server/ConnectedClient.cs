// Plain stand-in for the game's server-side record of a connected client.
namespace Vintagestory.Server
{
    public class ConnectedClient
    {
        public int Id;
    }
}
