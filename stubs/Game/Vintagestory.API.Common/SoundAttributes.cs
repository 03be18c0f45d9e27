// Plain stand-in for the game's sound description (which sound file to play).
namespace Vintagestory.API.Common
{
    public struct SoundAttributes
    {
        public AssetLocation Location;
    }
}
