// Plain stand-in for the game's client render API.
namespace Vintagestory.API.Client
{
    public interface IRenderAPI
    {
        PerceptionEffects PerceptionEffects { get; }
        DefaultShaderUniforms ShaderUniforms { get; }
    }
}
