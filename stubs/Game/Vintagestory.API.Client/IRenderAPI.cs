// Plain stand-in for the game's render API: it accepts the calls and draws nothing.
namespace Vintagestory.API.Client
{
    public interface IRenderAPI
    {
        double[] CameraMatrixOrigin { get; }
        int FrameWidth { get; }
        IShaderProgram CurrentActiveShader { get; }
        int FrameHeight { get; }
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        MeshRef UploadMesh(MeshData data);
        void RenderMesh(MeshRef meshRef);
        void DeleteMesh(MeshRef meshRef);
        void GlDisableCullFace();
        void GlEnableCullFace();
        void GLDepthMask(bool on);
        void GLDisableDepthTest();
        void GLEnableDepthTest();
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ);
        void AddPointLight(IPointLight pointlight);
        void RemovePointLight(IPointLight pointlight);
        void Reset3DProjection();
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        Vintagestory.API.MathTools.Vec4f AmbientColor { get; }
        Vintagestory.API.MathTools.Vec4f FogColor { get; }
        float FogMin { get; }
        float FogDensity { get; }
        PerceptionEffects PerceptionEffects { get; }
        DefaultShaderUniforms ShaderUniforms { get; }
        void GlPushMatrix();
        void GlTranslate(float x, float y, float z);
        void GlPopMatrix();
        float[] CurrentModelviewMatrix { get; }
        float LineWidth { set; }
        IShaderProgram GetEngineShader(EnumShaderProgram program);
        void RenderTexture(int textureid, double posX, double posY, double width, double height, float z = 50, Vintagestory.API.MathTools.Vec4f color = null);
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vintagestory.API.MathTools.Vec4f color = null);
        void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50, Vintagestory.API.MathTools.Vec4f color = null);
        void RenderItemstackToGui(Vintagestory.API.Common.ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true);
        void GLDeleteTexture(int textureId);
    }
}
