// Plain stand-in for the game's mesh draw modes.
namespace Vintagestory.API.Client
{
    public enum EnumDrawMode { Triangles, Lines, LineStrip }
}
