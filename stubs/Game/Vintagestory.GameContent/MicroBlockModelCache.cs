// Plain stand-in for the game's cache of chiseled-item meshes; nothing is drawn, so it holds none.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class MicroBlockModelCache : ModSystem
    {
        public MultiTextureMeshRef GetOrCreateMeshRef(ItemStack forStack) => null;
    }
}
