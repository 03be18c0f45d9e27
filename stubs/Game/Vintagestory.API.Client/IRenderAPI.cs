// Plain stand-in for the game's render API: it accepts every call and draws nothing.
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Client
{
    public interface IRenderAPI
    {
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        void AddPointLight(IPointLight pointlight);
        void RemovePointLight(IPointLight pointlight);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        void GlDisableCullFace();
        Vec4f AmbientColor { get; }
        Vec4f FogColor { get; }
        float FogMin { get; }
        float FogDensity { get; }
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
    }
}
