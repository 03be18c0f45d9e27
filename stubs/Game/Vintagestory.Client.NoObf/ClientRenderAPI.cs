// Plain stand-in for the game's client renderer: meshes are accepted and nothing is drawn.
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class ClientRenderAPI : IRenderAPI
    {
        public MeshRef UploadMesh(MeshData data) => new MeshRef();
        public void RenderMesh(MeshRef meshRef) { }
        public void DeleteMesh(MeshRef meshRef) { if (meshRef != null) meshRef.Disposed = true; }
    }
}
