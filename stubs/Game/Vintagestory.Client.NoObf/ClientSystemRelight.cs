// Plain stand-in for the game's client relighting system: it takes queued lighting tasks (lighting is not simulated).
using Vintagestory.Common;
namespace Vintagestory.Client.NoObf
{
    public class ClientSystemRelight : ClientSystem
    {
        public ClientSystemRelight(ClientMain game) : base(game) { }
        public virtual void ProcessLightingTask(UpdateLightingTask task) { }
    }
}
