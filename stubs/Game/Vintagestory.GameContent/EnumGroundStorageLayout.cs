// Plain stand-in for the game's ground storage layouts.
namespace Vintagestory.GameContent
{
    public enum EnumGroundStorageLayout { SingleCenter, Halves, Quadrants, Stacking, WallHalves, Wall }
}
