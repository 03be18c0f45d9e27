/*
 * Holds only the newest shipyard survey response, replacing it on each sync and then raising
 * StateChanged; Latest is null until the first one arrives.
 */
using System;

namespace RenteVo.Systems
{
    /// <summary>The client's latest shipyard survey, from ShipyardSurveyResponsePackets.</summary>
    public class ClientShipyardSurveyCache
    {
        public ShipyardSurveyResponsePacket Latest { get; private set; }

        public event Action StateChanged;

        public void ApplySync(ShipyardSurveyResponsePacket packet)
        {
            Latest = packet;
            StateChanged?.Invoke();
        }
    }
}
