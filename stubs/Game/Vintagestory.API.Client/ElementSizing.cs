// Plain stand-in for the game's GUI sizing modes.
namespace Vintagestory.API.Client
{
    public enum ElementSizing { Fixed, Percentual, FitToChildren }
}
