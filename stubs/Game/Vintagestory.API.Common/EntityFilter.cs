// Plain stand-in for the game's entity filter of ray traces.
namespace Vintagestory.API.Common
{
    public delegate bool EntityFilter(Entities.Entity e);
}
