// Plain stand-in for the game's ground storage properties of an item: its pile layout, wall offset and whether Ctrl must be held.
namespace Vintagestory.GameContent
{
    public class GroundStorageProperties
    {
        public EnumGroundStorageLayout Layout;
        public int WallOffY = 1;
        public bool CtrlKey;
    }
}
