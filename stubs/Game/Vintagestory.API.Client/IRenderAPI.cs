// Plain stand-in for the game's render API; nothing is drawn.
namespace Vintagestory.API.Client
{
    public interface IRenderAPI
    {
        MeshRef UploadMesh(MeshData data);
        void RenderMesh(MeshRef meshRef);
        void DeleteMesh(MeshRef meshRef);
    }
}
