using System;
using RenteVo.Systems;
using Vintagestory.API.Client;

namespace RenteVo.Celestial
{
    /// <summary>
    /// The client side of a cloud melt broadcast (/ra sky clearclouds): the weather there is
    /// already clear, so the clouds still shown fade out over the packet's duration instead of the
    /// game's slow blend: <see cref="CloudFactor"/> goes from 1 to 0 over the melt.
    /// </summary>
    public sealed class CloudMelter : IDisposable
    {
        private readonly ICoreClientAPI _capi;
        private readonly RitualNetwork _network;
        private long _startMs, _durationMs, _listenerId;

        public float CloudFactor { get; private set; } = 1f;

        public CloudMelter(ICoreClientAPI capi, RitualNetwork network)
        {
            _capi = capi;
            _network = network;
            if (_network != null) _network.CloudMeltReceived += OnMelt;
        }

        private void OnMelt(CloudMeltPacket packet)
        {
            _startMs = _capi.World.ElapsedMilliseconds;
            _durationMs = Math.Max(1, packet.DurationMs);
            if (_listenerId == 0) _listenerId = _capi.Event.RegisterGameTickListener(_ => Step(), 100);
            _capi.Logger.Notification("[RenteVo] Cloud melt over {0} ms", _durationMs);
        }

        private void Step()
        {
            CloudFactor = Math.Clamp(1f - (_capi.World.ElapsedMilliseconds - _startMs) / (float)_durationMs, 0f, 1f);
            if (CloudFactor > 0f) return;
            _capi.Event.UnregisterGameTickListener(_listenerId);
            _listenerId = 0;
            _capi.Logger.Notification("[RenteVo] Clouds melted");
        }

        public void Dispose()
        {
            if (_network != null) _network.CloudMeltReceived -= OnMelt;
            if (_listenerId != 0) _capi.Event.UnregisterGameTickListener(_listenerId);
        }
    }
}
