// Plain stand-in for the game's loaded map regions: the regions around each online player, each
// carrying the climate the world reports (worldgen temperature, rainfall, forest density) and the
// surface height at its centre, refreshed whenever the regions are read.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    /// <summary>A region the stand-in world generated (regions put in by hand are left as they are).</summary>
    public class ServerGeneratedMapRegion : MapRegion { }

    public static class ServerMapRegions
    {
        /// <summary>Makes the 3x3 regions around each online player and refreshes the climate of the generated ones.</summary>
        public static void LoadAround(ServerMain server)
        {
            int size = server.RegionSize;
            foreach (IPlayer player in server.AllOnlinePlayers)
            {
                if (player.Entity == null) continue;
                int rx = (int)Math.Floor(player.Entity.Pos.X / size), rz = (int)Math.Floor(player.Entity.Pos.Z / size);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (!server.MapRegions.ContainsKey((rx + dx, rz + dz)))
                            server.MapRegions[(rx + dx, rz + dz)] = new ServerGeneratedMapRegion();
            }
            foreach (var kv in server.MapRegions)
            {
                if (kv.Value is not ServerGeneratedMapRegion region) continue;
                var centre = new BlockPos(kv.Key.Item1 * size + size / 2, server.SeaLevel, kv.Key.Item2 * size + size / 2);
                var climate = server.Accessor.GetClimateAt(centre, EnumGetClimateMode.WorldGenValues);
                int temp = Byte((climate.Temperature + 20f) / 60f), rain = Byte(climate.WorldgenRainfall);
                region.ClimateMap = new IntDataMap2D { Size = 1, Data = new[] { temp << 16 | rain << 8 } };
                region.ForestMap = new IntDataMap2D { Size = 1, Data = new[] { Byte(climate.ForestDensity) } };
                region.TerrainMap = new[] { (ushort)server.Accessor.GetRainMapHeightAt(centre.X, centre.Z) };
            }
        }

        static int Byte(float fraction) => (int)Math.Round(Math.Clamp(fraction, 0f, 1f) * 255f);
    }
}
