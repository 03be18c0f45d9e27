// Plain stand-in for the game's particles: a generic particle that ticks (particles are not drawn or moved).
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class ParticleGeneric : ParticleBase
    {
        public void TickNow(float dt, float physicsdt, ICoreClientAPI api) { }
    }
}
