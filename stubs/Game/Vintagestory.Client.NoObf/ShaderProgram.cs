// Plain stand-in for the game's shader programs: they compile and take uniforms, drawing nothing.
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public class ShaderProgram : IStandardShaderProgram, IShader
    {
        public EnumShaderType Type { get; set; }
        public string AssetDomain { get; set; }
        public IShader VertexShader { get; set; }
        public IShader FragmentShader { get; set; }
        public int Tex2D { set { } }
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
        /// <summary>
        /// Compile always succeeds here; the game's compile can fail and return false.
        /// </summary>
        public bool Compile() => true;
        public void Use() { }
        public void Stop() { }
        public bool Disposed { get; set; }
        /// <summary>
        /// Uniform setters drop their values, unlike the game's, which upload them to the GPU.
        /// </summary>
        public void Uniform(string uniformName, float value) { }
        public void Uniform(string uniformName, int value) { }
        public void Uniform(string uniformName, float x, float y, float z) { }
        public void Uniforms4(string uniformName, int count, float[] values) { }
        public void Uniform(string uniformName, Vec3f value) { }
        public void Uniform(string uniformName, Vec4f value) { }
        public void UniformMatrix(string uniformName, float[] matrix) { }
        public void BindTexture2D(string samplerName, int textureId, int textureNumber) { }
        public void Dispose() => Disposed = true;
    }
}
