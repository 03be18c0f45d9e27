// Plain stand-in for the game's uploaded meshes; nothing is on a GPU.
namespace Vintagestory.API.Client
{
    public class MultiTextureMeshRef : System.IDisposable
    {
        public void Dispose() { }
    }
}
