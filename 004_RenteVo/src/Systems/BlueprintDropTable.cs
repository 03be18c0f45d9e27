using System;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Weighted table of blueprint-scroll drops: each entry is a ritual id with its chance per kill
    /// (0..1); whatever is left over is "no drop".
    /// </summary>
    public static class BlueprintDropTable
    {
        public sealed record DropEntry(string RitualId, double Chance);

        /// <summary>The table used for drifters and for rolls with no table: the madness rite at the config's BlueprintDropChance.</summary>
        public static readonly IReadOnlyList<DropEntry> Default = new ConfigChanceTable();

        /// <summary>One entry whose chance is read from the config at each roll, so a changed config applies at once.</summary>
        private sealed class ConfigChanceTable : IReadOnlyList<DropEntry>
        {
            public DropEntry this[int index] => new DropEntry("madness-consecration", RenteVoModSystem.Config?.BlueprintDropChance ?? 0.05);
            public int Count => 1;
            public IEnumerator<DropEntry> GetEnumerator() { yield return this[0]; }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>Rolls once: the ritual id whose slice the roll lands in, else null.</summary>
        public static string Roll(Random rng, IReadOnlyList<DropEntry> table)
        {
            double roll = rng.NextDouble(), acc = 0;
            foreach (var e in table ?? Default)
            {
                acc += e.Chance;
                if (roll < acc) return e.RitualId;
            }
            return null;
        }
    }
}
