// Plain stand-in for the game's item stack interface (what mining speed and similar calls receive).
namespace Vintagestory.API.Common
{
    public interface IItemStack
    {
    }
}
