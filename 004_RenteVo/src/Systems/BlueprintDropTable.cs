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

        /// <summary>The table used for drifters and for rolls with no table.</summary>
        public static readonly IReadOnlyList<DropEntry> Default = new[] { new DropEntry("madness-consecration", 0.05) };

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
