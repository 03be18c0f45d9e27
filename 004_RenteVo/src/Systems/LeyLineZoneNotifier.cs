using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// Watches each online player once a second and tells their client when they step into or out
    /// of a ley-line zone (intensity at or above the configured minimum), with a
    /// LeyLineZoneTransitionPacket; the client shows its entry vignette and particles.
    /// </summary>
    public sealed class LeyLineZoneNotifier : IDisposable
    {
        private const int TickIntervalMs = 1000;
        private readonly ICoreServerAPI _sapi;
        private readonly HashSet<string> _inZone = new HashSet<string>(StringComparer.Ordinal);
        private long _listenerId;

        public LeyLineZoneNotifier(ICoreServerAPI sapi)
        {
            _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
            _listenerId = sapi.Event.RegisterGameTickListener(OnTick, TickIntervalMs);
        }

        private void OnTick(float dt)
        {
            var cfg = RenteVoModSystem.Config;
            var net = RenteVoModSystem.RitualNet;
            if (cfg == null || net == null) return;
            foreach (var p in _sapi.World.AllOnlinePlayers)
            {
                if (p is not IServerPlayer player || player.Entity == null) continue;
                bool inside = LeyLineSystem.IsLeyLineSite(_sapi.World.Seed, player.Entity.Pos.X, player.Entity.Pos.Z,
                    cfg.LeyLineMinIntensity, cfg.LeyLineTileSize, cfg.LeyLineCoreRadius, cfg.LeyLineFalloffRadius, cfg.LeyLineJitter);
                bool was = _inZone.Contains(player.PlayerUID);
                if (inside == was) continue;
                if (inside) _inZone.Add(player.PlayerUID); else _inZone.Remove(player.PlayerUID);
                net.SendLeyLineZoneTransition(player, new LeyLineZoneTransitionPacket { Entered = inside });
            }
        }

        public void Dispose()
        {
            if (_listenerId != 0) _sapi.Event.UnregisterGameTickListener(_listenerId);
            _listenerId = 0;
        }
    }
}
