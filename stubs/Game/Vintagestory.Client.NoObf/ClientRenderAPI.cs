// Plain stand-in for the game's client render API: keeps the perception effects and shader values.
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class ClientRenderAPI : IRenderAPI
    {
        public ClientRenderAPI(ICoreClientAPI capi) { PerceptionEffects = new PerceptionEffects(capi); }
        public PerceptionEffects PerceptionEffects { get; }
        public DefaultShaderUniforms ShaderUniforms { get; } = new DefaultShaderUniforms();
    }
}
