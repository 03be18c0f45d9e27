using System;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// The world's ley-line hotspots: one per square tile of the world, placed at the tile centre
    /// moved by a seeded offset of up to jitter × half a tile. Intensity is 1 within the core
    /// radius of the nearest hotspot and falls off linearly to 0 at the falloff radius.
    /// </summary>
    public static class LeyLineSystem
    {
        /// <summary>Integer division rounding toward negative infinity (-1 / 256 is tile -1).</summary>
        public static int FloorDiv(int a, int b) => (int)Math.Floor(a / (double)b);

        /// <summary>A repeatable value in [0, 1) from the seed, a tile and a salt.</summary>
        internal static double Hash01(long seed, long tileX, long tileZ, long salt)
        {
            unchecked
            {
                ulong h = (ulong)seed ^ ((ulong)tileX * 0x9E3779B97F4A7C15UL) ^ ((ulong)tileZ * 0xC2B2AE3D27D4EB4FUL) ^ ((ulong)salt * 0x165667B19E3779F9UL);
                h ^= h >> 33; h *= 0xFF51AFD7ED558CCDUL; h ^= h >> 33; h *= 0xC4CEB9FE1A85EC53UL; h ^= h >> 33;
                return (h >> 11) / (double)(1UL << 53);
            }
        }

        /// <summary>The hotspot centre of a tile.</summary>
        public static (double x, double z) HotspotOfTile(long worldSeed, int tileX, int tileZ, int tileSize, double jitterFraction)
        {
            double half = tileSize / 2.0;
            double dx = (Hash01(worldSeed, tileX, tileZ, 1) * 2 - 1) * jitterFraction * half;
            double dz = (Hash01(worldSeed, tileX, tileZ, 2) * 2 - 1) * jitterFraction * half;
            return ((long)tileX * tileSize + half + dx, (long)tileZ * tileSize + half + dz);
        }

        /// <summary>The nearest hotspot (the own tile and its eight neighbours are searched) and its squared distance.</summary>
        public static (double x, double z, double distSq) FindNearestHotspot(long worldSeed, double blockX, double blockZ, int tileSize, double jitterFraction)
        {
            int tx = FloorDiv((int)Math.Floor(blockX), tileSize), tz = FloorDiv((int)Math.Floor(blockZ), tileSize);
            (double x, double z, double distSq) best = (0, 0, double.MaxValue);
            for (int ox = -1; ox <= 1; ox++)
                for (int oz = -1; oz <= 1; oz++)
                {
                    var (hx, hz) = HotspotOfTile(worldSeed, tx + ox, tz + oz, tileSize, jitterFraction);
                    double d = (hx - blockX) * (hx - blockX) + (hz - blockZ) * (hz - blockZ);
                    if (d < best.distSq) best = (hx, hz, d);
                }
            return best;
        }

        /// <summary>Ley-line strength at a position: 1 inside the core, linear to 0 at the falloff radius.</summary>
        public static double GetIntensityAt(long worldSeed, double blockX, double blockZ, int tileSize, int coreRadius, int falloffRadius, double jitterFraction)
        {
            double dist = Math.Sqrt(FindNearestHotspot(worldSeed, blockX, blockZ, tileSize, jitterFraction).distSq);
            if (dist <= coreRadius) return 1.0;
            if (dist >= falloffRadius || falloffRadius <= coreRadius) return 0.0;
            return 1.0 - (dist - coreRadius) / (falloffRadius - coreRadius);
        }

        /// <summary>True where the intensity reaches the minimum (inclusive).</summary>
        public static bool IsLeyLineSite(long worldSeed, double blockX, double blockZ, float minIntensity, int tileSize, int coreRadius, int falloffRadius, double jitterFraction)
            => GetIntensityAt(worldSeed, blockX, blockZ, tileSize, coreRadius, falloffRadius, jitterFraction) >= minIntensity;

        /// <summary>The key ("tileX,tileZ") of the hotspot nearest to a position.</summary>
        public static string GetHotspotKey(long worldSeed, double blockX, double blockZ, int tileSize, double jitterFraction)
        {
            var (x, z, _) = FindNearestHotspot(worldSeed, blockX, blockZ, tileSize, jitterFraction);
            return $"{FloorDiv((int)Math.Floor(x), tileSize)},{FloorDiv((int)Math.Floor(z), tileSize)}";
        }

        /// <summary>Every hotspot within the radius, nearest first, with its squared distance.</summary>
        public static List<(double x, double z, double distSq)> FindHotspotsInRadius(long worldSeed, double blockX, double blockZ, double radius, int tileSize, double jitterFraction)
        {
            var list = new List<(double x, double z, double distSq)>();
            int r = (int)Math.Ceiling(radius / tileSize) + 1;
            int tx = FloorDiv((int)Math.Floor(blockX), tileSize), tz = FloorDiv((int)Math.Floor(blockZ), tileSize);
            for (int ox = -r; ox <= r; ox++)
                for (int oz = -r; oz <= r; oz++)
                {
                    var (hx, hz) = HotspotOfTile(worldSeed, tx + ox, tz + oz, tileSize, jitterFraction);
                    double d = (hx - blockX) * (hx - blockX) + (hz - blockZ) * (hz - blockZ);
                    if (d <= radius * radius) list.Add((hx, hz, d));
                }
            list.Sort((a, b) => a.distSq.CompareTo(b.distSq));
            return list;
        }
    }
}
