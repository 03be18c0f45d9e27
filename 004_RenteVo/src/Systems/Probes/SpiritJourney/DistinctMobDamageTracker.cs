/*
 * Counts how many different attacker entities have hit a player. It keeps one flag per attacker ID
 * and a running total, both stored per player in ClueProbeState under keys that begin with the
 * constructor's prefix.
 */
namespace RenteVo.Systems.Probes.SpiritJourney
{
    // =====================================================================
    // Stage 2 Trackers
    // =====================================================================

    /// <summary>
    /// Counts distinct entities that have damaged the player.
    /// Tracks entity IDs so each attacker only counts once.
    /// </summary>
    internal class DistinctMobDamageTracker
    {
        private readonly string _statePrefix;

        public DistinctMobDamageTracker(string statePrefix = "") { _statePrefix = statePrefix; }

        private string KeyCount => _statePrefix + "attacker_count";

        public int RecordHit(long attackerEntityId, string playerUid, ClueProbeState state)
        {
            string key = $"{_statePrefix}attacker_{attackerEntityId}";
            // A flag below 1.0 means this attacker has not been counted yet. Example: hits from
            // entity 7, 7, then 9 return 1, 1, 2, because the second hit from 7 only reads the
            // total.
            if (state.Get(playerUid, key) < 1.0)
            {
                state.Set(playerUid, key, 1.0);
                return (int)state.Add(playerUid, KeyCount, 1.0);
            }
            return (int)state.Get(playerUid, KeyCount);
        }

        public int GetDistinctCount(string playerUid, ClueProbeState state) =>
            (int)state.Get(playerUid, KeyCount);

        public void Reset(string playerUid, ClueProbeState state) =>
            state.Set(playerUid, KeyCount, 0.0);
    }
}
