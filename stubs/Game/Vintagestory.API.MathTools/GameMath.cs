// Plain stand-in for the game's math helpers.
using System;

namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float TWOPI = (float)(Math.PI * 2);
        public const float PIHALF = (float)(Math.PI / 2);
        public const float DEG2RAD = (float)(Math.PI / 180);
        public const float RAD2DEG = (float)(180 / Math.PI);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static double Max(double a, double b) => Math.Max(a, b);
        public static int Min(params int[] values) => System.Linq.Enumerable.Min(values);
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
        public static double Lerp(double a, double b, double t) => a + (b - a) * t;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static double Sqrt(double v) => Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Mod(float k, float n) => ((k %= n) < 0) ? k + n : k;
        public static double Mod(double k, double n) => ((k %= n) < 0) ? k + n : k;
        public static int Mod(int k, int n) => ((k %= n) < 0) ? k + n : k;
        public static float AngleRadDistance(float start, float end) => Mod(end - start + PI, TWOPI) - PI;
        public static float Smoothstep(float x) { x = Clamp(x, 0, 1); return x * x * (3 - 2 * x); }
        public static float SmoothStep(float x) => Smoothstep(x);
        public static double Smoothstep(double x) { x = Clamp(x, 0, 1); return x * x * (3 - 2 * x); }
        public static int RoundRandom(Random rand, float v) => (int)v + (rand.NextDouble() < v - (int)v ? 1 : 0);
        /// <summary>
        /// This stub mixes the coordinates with a plain multiply-and-xor hash instead of the
        /// MurmurHash3 mixing the game's GameMath uses, so it gives other values for the same x, y,
        /// z, though Mod still keeps each result in [0, mod) for a positive mod.
        /// </summary>
        public static int MurmurHash3Mod(int x, int y, int z, int mod) => Mod(unchecked(x * 73856093 ^ y * 19349663 ^ z * 83492791), mod);
    }

    /// <summary>Deterministic value noise in [0, 1] from a seed; plain, not the game's generator.</summary>
    public class NormalizedSimplexNoise
    {
        readonly double[] amps, freqs; readonly long seed;
        public NormalizedSimplexNoise(double[] amplitudes, double[] frequencies, long seed) { amps = amplitudes; freqs = frequencies; this.seed = seed; }
        public static NormalizedSimplexNoise FromDefaultOctaves(int octaves, double baseFrequency, double persistence, long seed)
        {
            var a = new double[octaves]; var f = new double[octaves];
            for (int i = 0; i < octaves; i++) { a[i] = Math.Pow(persistence, i); f[i] = baseFrequency * Math.Pow(2, i); }
            return new NormalizedSimplexNoise(a, f, seed);
        }
        double Hash(long x, long y, long z) { long h = seed ^ (x * 73856093) ^ (y * 19349663) ^ (z * 83492791); h = (h ^ (h >> 13)) * 1274126177; return ((h ^ (h >> 16)) & 0xffffff) / (double)0xffffff; }
        double Smooth(double x, double y, double z)
        {
            long x0 = (long)Math.Floor(x), y0 = (long)Math.Floor(y), z0 = (long)Math.Floor(z);
            double fx = x - x0, fy = y - y0, fz = z - z0, r = 0;
            for (int i = 0; i < 8; i++)
            {
                int dx = i & 1, dy = (i >> 1) & 1, dz = (i >> 2) & 1;
                r += Hash(x0 + dx, y0 + dy, z0 + dz) * (dx == 1 ? fx : 1 - fx) * (dy == 1 ? fy : 1 - fy) * (dz == 1 ? fz : 1 - fz);
            }
            return r;
        }
        public double Noise(double x, double y, double z = 0)
        {
            double sum = 0, total = 0;
            for (int i = 0; i < amps.Length; i++) { sum += amps[i] * Smooth(x * freqs[i], y * freqs[i], z * freqs[i]); total += amps[i]; }
            return total > 0 ? sum / total : 0;
        }
    }
}
