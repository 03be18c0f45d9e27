using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    /// <summary>
    /// Immutable match result: manifest instance, rotation, world anchor,
    /// and slot bindings of subcomponent spec and world position.
    /// </summary>
    public sealed class GeometricArrangement
    {
        /// <summary>
        /// Properties are get-only, but the slot list and positions are stored as passed, not
        /// copied, so the arrangement stays unchanged only if callers leave them alone.
        /// </summary>
        public MultiblockManifest Manifest { get; }
        /// <summary>
        /// Stored as given; no range is enforced here.
        /// </summary>
        public int Rotation { get; }
        public BlockPos AnchorPos { get; }
        public IReadOnlyList<(MultiblockSubcomponentSpec Spec, BlockPos WorldPos)> Slots { get; }

        public GeometricArrangement(
            MultiblockManifest manifest,
            int rotation,
            BlockPos anchorPos,
            IReadOnlyList<(MultiblockSubcomponentSpec Spec, BlockPos WorldPos)> slots)
        {
            Manifest = manifest;
            Rotation = rotation;
            AnchorPos = anchorPos;
            Slots = slots;
        }
    }
}
