// Plain stand-in for the game's math tools: a ray (origin and direction) traced for the selection.
namespace Vintagestory.API.MathTools
{
    public class Ray
    {
        public Vec3d origin = new Vec3d();
        public Vec3d dir = new Vec3d();
    }
}
