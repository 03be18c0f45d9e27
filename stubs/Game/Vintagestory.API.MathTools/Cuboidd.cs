// Plain stand-in for the game's double cuboids.
using System;
namespace Vintagestory.API.MathTools
{
    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidd Translate(double x, double y, double z) { X1 += x; Y1 += y; Z1 += z; X2 += x; Y2 += y; Z2 += z; return this; }
        public double ShortestDistanceFrom(double x, double y, double z)
        {
            double dx = Math.Max(0, Math.Max(X1 - x, x - X2)), dy = Math.Max(0, Math.Max(Y1 - y, y - Y2)), dz = Math.Max(0, Math.Max(Z1 - z, z - Z2));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
