// Plain stand-in for the game's renderer of animated block entities; nothing is drawn.
namespace Vintagestory.API.Common
{
    public class AnimatableRenderer
    {
        public virtual void Dispose() { }
    }
}
