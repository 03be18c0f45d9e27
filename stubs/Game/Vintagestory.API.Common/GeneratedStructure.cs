// Plain stand-in for the game's record of a generated structure (ruin): its code and bounds.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class GeneratedStructure
    {
        public Cuboidi Location;
        public string Code;
        public string Group;
    }
}
