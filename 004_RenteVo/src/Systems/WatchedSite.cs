using Vintagestory.API.MathTools;

namespace RenteVo.Systems
{
    /// <summary>
    /// Lightweight snapshot of a ritual site being watched, keyed by its
    /// epicentre. The <see cref="RitualDefinition"/> is captured at
    /// registration time.
    /// </summary>
    internal readonly struct WatchedSite
    {
        /// <summary>
        /// Part of a readonly struct, so a copy with changed fields needs a with-expression.
        /// </summary>
        public BlockPos Epicentre { get; init; }
        public string PlayerUid { get; init; }
        public RitualDefinition Definition { get; init; }
        /// <summary>
        /// Time of registration in in-game days.
        /// </summary>
        public double RegisteredAtDay { get; init; }

        /// <summary>
        /// Last failing site conditions.
        /// </summary>
        public NearMissReason FailedConditions { get; init; }
    }
}
