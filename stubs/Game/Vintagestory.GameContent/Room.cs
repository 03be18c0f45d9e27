// Plain stand-in for the game's room: the enclosed (or open) air around a position.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class Room
    {
        public Cuboidi Location;
        public int ExitCount;
        public int SkylightCount;
        public int NonSkylightCount;
        public bool IsSmallRoom;
    }
}
