using System;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright
{
    /// <summary>Client half of the map heal: each chunk column a <see cref="ShipMapHealPacket"/> names
    /// is marked dirty from bottom to top, so its map and lighting are redrawn.</summary>
    public sealed class ShipMapHealSystem
    {
        private readonly ICoreClientAPI capi;

        public ShipMapHealSystem(ICoreClientAPI capi, RitualNetwork net)
        {
            this.capi = capi;
            net.ShipMapHealReceived += OnHeal;
        }

        private void OnHeal(ShipMapHealPacket packet)
        {
            int n = Math.Min(packet.ChunkXs.Length, packet.ChunkZs.Length);
            for (int i = 0; i < n; i++)
                for (int y = 0; y < capi.World.BlockAccessor.MapSizeY; y += 32)
                    capi.World.BlockAccessor.MarkBlockDirty(new BlockPos(packet.ChunkXs[i] * 32, y, packet.ChunkZs[i] * 32, 0));
        }
    }
}
