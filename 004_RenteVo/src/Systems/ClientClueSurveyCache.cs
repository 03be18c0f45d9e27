/*
 * Keeps one survey response per clue id, with a later response replacing the earlier one, and
 * raises StateChanged after each so listeners can read it again.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>The client's latest clue survey per clue, from ClueSurveyResponsePackets.</summary>
    public class ClientClueSurveyCache
    {
        private readonly Dictionary<string, ClueSurveyResponsePacket> _byClue = new();

        public event Action StateChanged;

        public void ApplySync(ClueSurveyResponsePacket packet)
        {
            _byClue[packet.ClueId] = packet;
            StateChanged?.Invoke();
        }

        /// <summary>
        /// A null clue id and an unknown clue both give null.
        /// </summary>
        public ClueSurveyResponsePacket Get(string clueId)
            => clueId != null && _byClue.TryGetValue(clueId, out var p) ? p : null;
    }
}
