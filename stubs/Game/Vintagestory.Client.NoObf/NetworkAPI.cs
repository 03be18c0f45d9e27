// Plain stand-in for the game's client's native network layer: a block entity packet addressed by raw coordinates (y above 32768 is the mini-dimension layer).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    public class NetworkAPI
    {
        readonly NetworkApi api;
        public NetworkAPI(NetworkApi api) { this.api = api; }
        public virtual void SendBlockEntityPacket(int x, int y, int z, object packetClient)
            => api.SendBlockEntityPacket(new BlockPos(x, y % 32768, z, y / 32768), 0, packetClient);
    }
}
