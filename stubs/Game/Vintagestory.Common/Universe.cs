// Plain stand-in for what both sides of a single-player game share: the clock, the calendar, the
// block grid, the climate, save data and the packets in flight.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public partial class Universe
    {
        public readonly GameCalendar Calendar = new GameCalendar();
        public readonly ClassRegistry ClassRegistry = new ClassRegistry();
        public readonly Dictionary<BlockPos, int> Blocks = new Dictionary<BlockPos, int>();
        public readonly Dictionary<int, IMiniDimension> MiniDimensions = new Dictionary<int, IMiniDimension>();
        public readonly HashSet<BlockPos> PendingClientSync = new HashSet<BlockPos>();
        public readonly Dictionary<string, byte[]> SaveData = new Dictionary<string, byte[]>();
        /// <summary>Packets in flight: (to client?, channel, message type, bytes, from player uid).</summary>
        public readonly Queue<(bool toClient, string channel, Type type, byte[] data, string fromUid)> Packets = new();
        public long ElapsedMs;
        public string DataPath;
        public int SeaLevel = 110;
        public int Seed = 1;
        public int MapSizeY = 256;
        /// <summary>The climate every position reports; the host's lines and tests set it.</summary>
        public ClimateCondition Climate = new ClimateCondition { Temperature = 15, WorldGenTemperature = 15, Rainfall = 0.5f, WorldgenRainfall = 0.5f, Fertility = 0.5f, ForestDensity = 0.3f, ShrubDensity = 0.3f, SunnyDays = 0.5f };
        public Vec3d Wind = new Vec3d(0.2, 0, 0);
        public Random Rand = new Random(1);
    }
}
