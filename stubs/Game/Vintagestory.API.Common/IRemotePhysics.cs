// Plain stand-in for the game's entity physics: a physics behaviour that also steps remote (client-side) copies.
namespace Vintagestory.API.Common
{
    public interface IRemotePhysics
    {
        void HandleRemotePhysics(float dt, bool isTeleport);
    }
}
