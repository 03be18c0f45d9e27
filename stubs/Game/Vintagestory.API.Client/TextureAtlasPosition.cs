// Plain stand-in for the game's atlas positions.
namespace Vintagestory.API.Client
{
    public class TextureAtlasPosition
    {
    }
}
