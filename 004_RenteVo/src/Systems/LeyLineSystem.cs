using System;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Ley lines from the world seed alone: the world is cut into square tiles, each holding one
    /// hotspot near its centre (moved by up to jitter x half a tile, so it stays in its tile).
    /// Intensity is 1 within the core radius of a hotspot and falls linearly to 0 over the falloff.
    /// </summary>
    public static class LeyLineSystem
    {
        /// <summary>Division rounding toward negative infinity (-1 / 512 is -1).</summary>
        public static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

        static double Jitter(long seed, int tileX, int tileZ, int salt)
        {
            unchecked
            {
                ulong h = (ulong)seed * 0x9E3779B97F4A7C15UL ^ (ulong)(uint)tileX * 0xC2B2AE3D27D4EB4FUL ^ (ulong)(uint)tileZ * 0x165667B19E3779F9UL ^ (ulong)salt * 0x27D4EB2F165667C5UL;
                h ^= h >> 33; h *= 0xFF51AFD7ED558CCDUL; h ^= h >> 33; h *= 0xC4CEB9FE1A85EC53UL; h ^= h >> 33;
                return (h >> 11) / (double)(1UL << 53) * 2 - 1;
            }
        }

        /// <summary>The hotspot of one tile, in block coordinates.</summary>
        static (double x, double z) HotspotOf(long seed, int tileX, int tileZ, int tileSize, double jitter)
        {
            double half = tileSize / 2.0;
            return (tileX * tileSize + half + Jitter(seed, tileX, tileZ, 1) * jitter * half,
                    tileZ * tileSize + half + Jitter(seed, tileX, tileZ, 2) * jitter * half);
        }

        /// <summary>The nearest hotspot to a position and its squared distance.</summary>
        public static (double x, double z, double distSq) FindNearestHotspot(long seed, double x, double z, int tileSize, double jitter)
        {
            int tx = FloorDiv((int)Math.Floor(x), tileSize), tz = FloorDiv((int)Math.Floor(z), tileSize);
            (double x, double z, double distSq) best = (0, 0, double.MaxValue);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var (hx, hz) = HotspotOf(seed, tx + dx, tz + dz, tileSize, jitter);
                    double d = (hx - x) * (hx - x) + (hz - z) * (hz - z);
                    if (d < best.distSq) best = (hx, hz, d);
                }
            return best;
        }

        /// <summary>Every hotspot within radius blocks, nearest first.</summary>
        public static List<(double x, double z, double distSq)> FindHotspotsInRadius(long seed, double x, double z, double radius, int tileSize, double jitter)
        {
            var list = new List<(double x, double z, double distSq)>();
            int minX = FloorDiv((int)Math.Floor(x - radius), tileSize), maxX = FloorDiv((int)Math.Floor(x + radius), tileSize);
            int minZ = FloorDiv((int)Math.Floor(z - radius), tileSize), maxZ = FloorDiv((int)Math.Floor(z + radius), tileSize);
            for (int tx = minX; tx <= maxX; tx++)
                for (int tz = minZ; tz <= maxZ; tz++)
                {
                    var (hx, hz) = HotspotOf(seed, tx, tz, tileSize, jitter);
                    double d = (hx - x) * (hx - x) + (hz - z) * (hz - z);
                    if (d <= radius * radius) list.Add((hx, hz, d));
                }
            list.Sort((a, b) => a.distSq.CompareTo(b.distSq));
            return list;
        }

        /// <summary>Ley-line intensity 0..1 at a position.</summary>
        public static double GetIntensityAt(long seed, double x, double z, int tileSize, int coreRadius, int falloffRadius, double jitter)
        {
            double d = Math.Sqrt(FindNearestHotspot(seed, x, z, tileSize, jitter).distSq);
            if (d <= coreRadius) return 1;
            if (falloffRadius <= 0 || d >= coreRadius + falloffRadius) return 0;
            return 1 - (d - coreRadius) / falloffRadius;
        }

        /// <summary>True where the intensity reaches the minimum.</summary>
        public static bool IsLeyLineSite(long seed, double x, double z, float minIntensity, int tileSize, int coreRadius, int falloffRadius, double jitter)
            => GetIntensityAt(seed, x, z, tileSize, coreRadius, falloffRadius, jitter) >= minIntensity;

        /// <summary>Key of the nearest hotspot: its tile, "tileX,tileZ".</summary>
        public static string GetHotspotKey(long seed, double x, double z, int tileSize, double jitter)
        {
            var (hx, hz, _) = FindNearestHotspot(seed, x, z, tileSize, jitter);
            return $"{FloorDiv((int)Math.Floor(hx), tileSize)},{FloorDiv((int)Math.Floor(hz), tileSize)}";
        }
    }
}
