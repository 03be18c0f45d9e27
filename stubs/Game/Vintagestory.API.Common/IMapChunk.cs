// Plain stand-in for the game's map chunks: a 32x32 column of the world, loaded or not.
namespace Vintagestory.API.Common
{
    public interface IMapChunk { }
}
