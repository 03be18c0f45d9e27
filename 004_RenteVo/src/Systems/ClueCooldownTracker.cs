using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Per player and ritual, the game hour of the last clue drop: another clue for that ritual may
    /// drop only once the acquisition cooldown has passed (RenteVoModSystem.ClueCooldown).
    /// </summary>
    public class ClueCooldownTracker
    {
        private Dictionary<string, Dictionary<string, double>> _lastDrop = new();

        public void RecordDrop(string playerUid, string ritualId, double totalHours)
        {
            if (!_lastDrop.TryGetValue(playerUid, out var byRitual)) _lastDrop[playerUid] = byRitual = new();
            byRitual[ritualId] = totalHours;
        }

        /// <summary>Hours left before a clue of this ritual may drop again; 0 when free.</summary>
        public double GetRemainingHours(string playerUid, string ritualId, double nowHours, double cooldownHours)
        {
            if (!_lastDrop.TryGetValue(playerUid, out var byRitual) || !byRitual.TryGetValue(ritualId, out double last)) return 0;
            return System.Math.Max(0, last + cooldownHours - nowHours);
        }

        public void ResetPlayer(string playerUid) => _lastDrop.Remove(playerUid);

        public bool ResetPlayerRitual(string playerUid, string ritualId) => _lastDrop.TryGetValue(playerUid, out var byRitual) && byRitual.Remove(ritualId);

        public Dictionary<string, Dictionary<string, double>> ToSnapshot()
        {
            var copy = new Dictionary<string, Dictionary<string, double>>();
            foreach (var (uid, byRitual) in _lastDrop) copy[uid] = new Dictionary<string, double>(byRitual);
            return copy;
        }

        public void LoadSnapshot(Dictionary<string, Dictionary<string, double>> snapshot)
            => _lastDrop = snapshot ?? new();
    }
}
