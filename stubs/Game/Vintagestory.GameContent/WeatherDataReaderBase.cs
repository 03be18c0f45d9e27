// Plain stand-in for the game's weather reader base: reads weather around positions for one side.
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
    public class WeatherDataReaderBase
    {
        protected ICoreAPI api;
        public WeatherDataReaderBase(ICoreAPI api) { this.api = api; }
    }
}
