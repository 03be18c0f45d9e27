// Plain stand-in for the game's map chunks: the in-memory world has every column loaded.
using Vintagestory.API.Common;

namespace Vintagestory.Common
{
    public class MapChunk : IMapChunk { }
}
