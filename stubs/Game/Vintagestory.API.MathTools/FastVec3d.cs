// Plain stand-in for the game's math tools: a vector of three doubles kept by value.
namespace Vintagestory.API.MathTools
{
    public struct FastVec3d
    {
        public double X, Y, Z;
        public FastVec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double DistanceSq(FastVec3d other) { double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z; return dx * dx + dy * dy + dz * dz; }
    }
}
