// Plain stand-in for the game's shader programs: uniforms are accepted and dropped.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface IShaderProgram
    {
        string AssetDomain { get; set; }
        IShader VertexShader { get; set; }
        IShader FragmentShader { get; set; }
        bool Compile();
        void Use();
        void Stop();
        bool Disposed { get; }
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, int value);
        void Uniform(string uniformName, float x, float y, float z);
        void Uniforms4(string uniformName, int count, float[] values);
        void Uniform(string uniformName, Vec3f value);
        void Uniform(string uniformName, Vec4f value);
        void UniformMatrix(string uniformName, float[] matrix);
        void BindTexture2D(string samplerName, int textureId, int textureNumber);
        void Dispose();
    }
}
