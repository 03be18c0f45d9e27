// Plain stand-in for the game's texture atlases.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public interface ITextureAtlasAPI
    {
        List<LoadedTexture> AtlasTextures { get; }
    }
}
