// Plain stand-in for the game's small float vector value (push and axis directions).
using System;

namespace Vintagestory.API.MathTools
{
    public struct FastVec3f
    {
        public float X, Y, Z;
        public FastVec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public FastVec3f(Vec3f v) { X = v.X; Y = v.Y; Z = v.Z; }
        public FastVec3f Normalize() { float l = (float)Math.Sqrt(X * X + Y * Y + Z * Z); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
        public FastVec3f Cross(FastVec3f o) => new FastVec3f(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public float Dot(FastVec3f o) => X * o.X + Y * o.Y + Z * o.Z;
    }
}
