// Plain stand-in for the game's render API: it accepts the calls and draws nothing.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface IRenderAPI
    {
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        MeshRef UploadMesh(MeshData data);
        void RenderMesh(MeshRef meshRef);
        void GlDisableCullFace();
        void GlEnableCullFace();
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        void AddPointLight(IPointLight pointlight);
        void RemovePointLight(IPointLight pointlight);
        void Reset3DProjection();
    }
}
