/*
 * Carries the outcome of checking a multiblock: a status plus, when filled in, the matched
 * manifest, anchor position, per-slot bindings and a failure message. Each slot ties a
 * subcomponent spec and its world position to the block entity behavior found there.
 */
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    public readonly struct MultiblockValidationSlot
    {
        public readonly MultiblockSubcomponentSpec Spec;
        public readonly BlockPos WorldPos;
        /// <summary>
        /// Behavior found at WorldPos for this spec.
        /// </summary>
        public readonly BEBehaviorMultiblockSubcomponent Behavior;

        public MultiblockValidationSlot(
            MultiblockSubcomponentSpec spec,
            BlockPos worldPos,
            BEBehaviorMultiblockSubcomponent behavior)
        {
            Spec = spec;
            WorldPos = worldPos;
            Behavior = behavior;
        }
    }

    public readonly struct MultiblockValidationResult
    {
        public readonly MultiblockValidationStatus Status;
        public readonly MultiblockManifest          Manifest;
        public readonly BlockPos                    AnchorPos;
        public readonly IReadOnlyList<MultiblockValidationSlot> Slots;
        public readonly string                      FailureDetail;

        /// <summary>
        /// Only the Valid status counts as valid; every other status is treated as a failure.
        /// </summary>
        public bool IsValid => Status == MultiblockValidationStatus.Valid;

        /// <summary>
        /// Every argument but status defaults to null, so a failure can be built from a status
        /// alone.
        /// </summary>
        public MultiblockValidationResult(
            MultiblockValidationStatus status,
            MultiblockManifest          manifest      = null,
            BlockPos                    anchorPos     = null,
            IReadOnlyList<MultiblockValidationSlot> slots = null,
            string                      failureDetail = null)
        {
            Status        = status;
            Manifest      = manifest;
            AnchorPos     = anchorPos;
            Slots         = slots;
            FailureDetail = failureDetail;
        }
    }
}
