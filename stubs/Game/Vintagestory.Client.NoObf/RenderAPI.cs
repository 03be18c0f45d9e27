// Plain stand-in for the client's renderer: accepts the calls and draws nothing.
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
namespace Vintagestory.Client.NoObf
{
    public class RenderAPI : IRenderAPI, IStandardShaderProgram
    {
        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new MultiTextureMeshRef();
        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0) { }
        public void AddPointLight(IPointLight pointlight) { }
        public void RemovePointLight(IPointLight pointlight) { }
        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null) => this;
        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }
        public void GlDisableCullFace() { }
        public Vec4f AmbientColor { get; } = new Vec4f(1, 1, 1, 1);
        public Vec4f FogColor { get; } = new Vec4f(1, 1, 1, 1);
        public float FogMin => 0;
        public float FogDensity => 0;
        public float[] CameraMatrixOriginf { get; } = new float[16];
        public float[] CurrentProjectionMatrix { get; } = new float[16];
        public Vec4f RgbaTint { set { } }
        public Vec4f RgbaAmbientIn { set { } }
        public Vec4f RgbaFogIn { set { } }
        public float FogMinIn { set { } }
        public float FogDensityIn { set { } }
        public int NormalShaded { set { } }
        public float AlphaTest { set { } }
        public float[] ModelMatrix { set { } }
        public float[] ViewMatrix { set { } }
        public float[] ProjectionMatrix { set { } }
        public void Stop() { }
    }
}
