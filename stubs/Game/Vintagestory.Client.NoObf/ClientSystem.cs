// Plain stand-in for the game's client systems: each holds the client it runs in.
namespace Vintagestory.Client.NoObf
{
    public abstract class ClientSystem
    {
        internal ClientMain game;
        protected ClientSystem(ClientMain game) { this.game = game; }
    }
}
