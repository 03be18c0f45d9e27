// Plain stand-in for the game's weather reader: the wind speed at a position is the world's wind.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class WeatherDataReader : WeatherDataReaderBase
    {
        public WeatherDataReader(ICoreAPI api) : base(api) { }
        public virtual double GetWindSpeed(Vec3d pos) => api.World.BlockAccessor.GetWindSpeedAt(pos).X;
    }
}
