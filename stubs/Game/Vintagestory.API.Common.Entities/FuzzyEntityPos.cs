// Plain stand-in for the game's spawn position: a position with a spread radius and a count of uses.
namespace Vintagestory.API.Common.Entities
{
    public class FuzzyEntityPos : EntityPos
    {
        public float Radius;
        public int UsesLeft;
    }
}
