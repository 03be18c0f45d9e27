// Plain stand-in for the game's ray-trace entity filter.
namespace Vintagestory.API.Common
{
    public delegate bool EntityFilter(Vintagestory.API.Common.Entities.Entity e);
}
