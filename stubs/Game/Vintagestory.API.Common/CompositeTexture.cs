// Plain stand-in for the game's collectible textures; nothing is baked, so Baked stays null.
namespace Vintagestory.API.Common
{
    public class CompositeTexture
    {
        public BakedCompositeTexture Baked;
    }
}
