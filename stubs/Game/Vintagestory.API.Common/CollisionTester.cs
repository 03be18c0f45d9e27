// Plain stand-in for the game's collision tests: whether two boxes at their positions overlap.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class CollisionTester
    {
        public static bool AabbIntersect(Cuboidf box, double x, double y, double z, Cuboidf box2, Vec3d pos2)
            => x + box.X1 < pos2.X + box2.X2 && x + box.X2 > pos2.X + box2.X1
            && y + box.Y1 < pos2.Y + box2.Y2 && y + box.Y2 > pos2.Y + box2.Y1
            && z + box.Z1 < pos2.Z + box2.Z2 && z + box.Z2 > pos2.Z + box2.Z1;
    }
}
