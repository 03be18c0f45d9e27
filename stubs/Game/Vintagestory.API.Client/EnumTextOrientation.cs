// Plain stand-in for the game's text orientations.
namespace Vintagestory.API.Client
{
    public enum EnumTextOrientation { Left, Right, Center, Justify }
}
