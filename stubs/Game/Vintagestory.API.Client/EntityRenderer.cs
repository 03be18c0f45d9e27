// Plain stand-in for the game's entity renderers.
namespace Vintagestory.API.Client
{
    public abstract class EntityRenderer { }
}
