// Plain stand-in for the game's texture position sources.
namespace Vintagestory.API.Client
{
    public interface ITexPositionSource { }
}
