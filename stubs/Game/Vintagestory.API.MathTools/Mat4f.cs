// Plain stand-in for the game's 4x4 float matrix helpers (column-major, as the callers index them).
using System;

namespace Vintagestory.API.MathTools
{
    public static class Mat4f
    {
        public static float[] Create() => Identity(new float[16]);

        public static float[] Identity(float[] m)
        {
            Array.Clear(m, 0, 16);
            m[0] = m[5] = m[10] = m[15] = 1;
            return m;
        }

        public static float[] Multiply(float[] output, float[] a, float[] b)
        {
            var r = new float[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                    r[c * 4 + row] = a[row] * b[c * 4] + a[4 + row] * b[c * 4 + 1] + a[8 + row] * b[c * 4 + 2] + a[12 + row] * b[c * 4 + 3];
            Array.Copy(r, output, 16);
            return output;
        }

        public static float[] Mul(float[] output, float[] a, float[] b) => Multiply(output, a, b);

        public static float[] Translate(float[] output, float[] a, float x, float y, float z)
        {
            var t = Create();
            t[12] = x; t[13] = y; t[14] = z;
            return Multiply(output, a, t);
        }

        /// <summary>Rotates by rad around the given axis (normalized here).</summary>
        public static float[] Rotate(float[] output, float[] a, float rad, float[] axis)
        {
            float x = axis[0], y = axis[1], z = axis[2];
            float len = MathF.Sqrt(x * x + y * y + z * z);
            if (len < 1e-6f) return output;
            x /= len; y /= len; z /= len;
            float s = MathF.Sin(rad), c = MathF.Cos(rad), t = 1 - c;
            var r = new float[16];
            r[0] = x * x * t + c; r[1] = y * x * t + z * s; r[2] = z * x * t - y * s;
            r[4] = x * y * t - z * s; r[5] = y * y * t + c; r[6] = z * y * t + x * s;
            r[8] = x * z * t + y * s; r[9] = y * z * t - x * s; r[10] = z * z * t + c;
            r[15] = 1;
            return Multiply(output, a, r);
        }

        public static float[] RotateY(float[] output, float[] a, float rad) => Rotate(output, a, rad, new float[] { 0, 1, 0 });
    }
}
