// Plain stand-in for the game's texture atlas positions.
namespace Vintagestory.API.Client
{
    public class TextureAtlasPosition { }
}
