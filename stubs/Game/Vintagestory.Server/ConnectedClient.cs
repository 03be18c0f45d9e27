// Plain stand-in for the game's server-side record of a connected client.
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ConnectedClient
    {
        public int Id;
        public ServerPlayer Player;
    }
}
