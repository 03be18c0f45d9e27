// Plain stand-in for the game's client world map: the block accessor that reads without chunk checks.
using Vintagestory.API.Common;
namespace Vintagestory.Client.NoObf
{
    public class ClientWorldMap
    {
        public IBlockAccessor RelaxedBlockAccess;
    }
}
