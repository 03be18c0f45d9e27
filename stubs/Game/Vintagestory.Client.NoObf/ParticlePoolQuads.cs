// Plain stand-in for the game's particles: the client's pool of quad particles (particles are not drawn).
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public class ParticlePoolQuads
    {
        protected ClientMain game;
        public ParticlePoolQuads(ClientMain game) { this.game = game; }
        public int SpawnParticles(IParticlePropertiesProvider particleProperties) => 0;
    }
}
