// Plain stand-in for the game's source of blocks a selection ray is tested against.
namespace Vintagestory.API.Common
{
    public interface IWorldIntersectionSupplier
    {
        IBlockAccessor blockAccessor { get; }
    }
}
