// Plain stand-in for the game's math tools: a ray from an origin along a direction (its length is the reach).
namespace Vintagestory.API.MathTools
{
    public class Ray
    {
        public Vec3d origin = new Vec3d(), dir = new Vec3d();
    }
}
