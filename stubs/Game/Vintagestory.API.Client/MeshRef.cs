// Plain stand-in for the game's uploaded meshes.
namespace Vintagestory.API.Client
{
    public class MeshRef
    {
        public bool Disposed;
    }
}
