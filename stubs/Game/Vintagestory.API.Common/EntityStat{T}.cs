// Plain stand-in for the game's single stat value of an entity stat category.
namespace Vintagestory.API.Common
{
    public class EntityStat<T>
    {
        public T Value;
        public bool Persistent;
    }
}
