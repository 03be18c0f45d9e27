using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// What WorldRegionProbe read around a ritual epicentre: the loaded components, the last failure,
    /// the positions of the block codes asked for (offsets from the epicentre; null when none were
    /// asked), lit and extinguished fire codes, and the players inside the radius.
    /// </summary>
    public sealed class WorldRegionSnapshot
    {
        public IReadOnlyDictionary<string, int> LoadedComponents { get; }
        public double LastFailureTimestampSeconds { get; }
        public IReadOnlyDictionary<(int, int, int), string> PlacedBlocks { get; }
        public IReadOnlySet<string> LitBlockCodes { get; }
        public IReadOnlySet<string> ExtinguishedBlockCodes { get; }
        public IReadOnlySet<string> ParticipantUids { get; }

        public WorldRegionSnapshot(IReadOnlyDictionary<string, int> loadedComponents, double lastFailureTimestampSeconds)
            : this(loadedComponents, lastFailureTimestampSeconds, null, new HashSet<string>(), new HashSet<string>(), new HashSet<string>()) { }

        public WorldRegionSnapshot(IReadOnlyDictionary<string, int> loadedComponents, double lastFailureTimestampSeconds,
            IReadOnlyDictionary<(int, int, int), string> placedBlocks, IReadOnlySet<string> lit,
            IReadOnlySet<string> extinguished, IReadOnlySet<string> participants)
        {
            LoadedComponents = loadedComponents;
            LastFailureTimestampSeconds = lastFailureTimestampSeconds;
            PlacedBlocks = placedBlocks;
            LitBlockCodes = lit;
            ExtinguishedBlockCodes = extinguished;
            ParticipantUids = participants;
        }
    }
}
