/*
 * Checks whether a multiblock idol stands complete, in two ways. TryValidate starts from one
 * committed segment block and looks up its manifest and segment. It undoes that segment's rotated
 * offset to find the anchor, then visits every manifest segment at its rotated offset and stops at
 * the first that is missing, stamped for another manifest or segment, turned differently, or below
 * wireframe step 4. TryFindGeometricArrangement ignores the stamps and tries each rotation and
 * each segment for the clicked block, accepting the first combination where every slot's voxels
 * match its template's master shape. SlotPos and AnchorFrom are inverses, both built on
 * CanonicalOffsetToWorld.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Idol
{
    /// <summary>
    /// Checks that a multiblock idol stands complete: every segment of the manifest sits at its
    /// rotated offset from the anchor, stamped with the same manifest, its own segment id and the
    /// same rotation, and carved to the last wireframe step (4, master).
    /// </summary>
    public static class MultiblockIdolValidator
    {
        /// <summary>
        /// Canonical (dx, dz) to world for quarter-turns r: 0 as is, 1 (dz, -dx), 2 (-dx, -dz),
        /// 3 (-dz, dx).
        /// </summary>
        public static (int dx, int dz) CanonicalOffsetToWorld(int dx, int dz, int rotation)
        {
            // Masking maps any int onto 0..3, so 5 acts as 1 and -1 as 3. Example: offset (2, 1)
            // at rotation 1 becomes (1, -2).
            switch (rotation & 3)
            {
                case 1: return (dz, -dx);
                case 2: return (-dx, -dz);
                case 3: return (-dz, dx);
                default: return (dx, dz);
            }
        }

        /// <summary>
        /// Only X and Z are rotated; Dy is added unchanged and the anchor's dimension is kept.
        /// </summary>
        private static BlockPos SlotPos(BlockPos anchor, MultiblockSubcomponentSpec spec, int rotation)
        {
            var (wx, wz) = CanonicalOffsetToWorld(spec.Dx, spec.Dz, rotation);
            return new BlockPos(anchor.X + wx, anchor.Y + spec.Dy, anchor.Z + wz, anchor.dimension);
        }

        /// <summary>
        /// Inverse of SlotPos. Example: pos (10,5,10), spec Dx 2, Dy 1, Dz 0, rotation 1 gives
        /// world offset (0,-2) and anchor (10,4,12).
        /// </summary>
        private static BlockPos AnchorFrom(BlockPos pos, MultiblockSubcomponentSpec spec, int rotation)
        {
            var (wx, wz) = CanonicalOffsetToWorld(spec.Dx, spec.Dz, rotation);
            return new BlockPos(pos.X - wx, pos.Y - spec.Dy, pos.Z - wz, pos.dimension);
        }

        public static MultiblockValidationResult TryValidate(IWorldAccessor world, BlockPos pos, MultiblockManifestRegistry registry)
        {
            // Null when there is no block entity or it lacks the segment behaviour.
            var trigger = world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            if (trigger == null || !trigger.IsCommitted)
                return new MultiblockValidationResult(MultiblockValidationStatus.NotACandidate, failureDetail: "no committed multiblock segment at " + pos);
            // A null registry also ends in UnknownManifest.
            MultiblockManifest manifest = registry?.Get(trigger.MultiblockTemplateId);
            if (manifest == null)
                return new MultiblockValidationResult(MultiblockValidationStatus.UnknownManifest, failureDetail: "manifest '" + trigger.MultiblockTemplateId + "' is not registered");
            var triggerSpec = manifest.GetSubcomponent(trigger.MultiblockSubcomponentId);
            if (triggerSpec == null)
                return new MultiblockValidationResult(MultiblockValidationStatus.UnknownSubcomponent, manifest, failureDetail: "segment '" + trigger.MultiblockSubcomponentId + "' is not in " + manifest.MultiblockId);
            // A negative rotation means the segment was never oriented, so it is reported as not
            // ready rather than as a mismatch.
            if (trigger.Rotation < 0)
                return new MultiblockValidationResult(MultiblockValidationStatus.SiblingNotReady, manifest, failureDetail: "segment at " + pos + " has no rotation yet");

            int rotation = trigger.Rotation & 3;
            BlockPos anchor = AnchorFrom(pos, triggerSpec, rotation);
            // Holds the segments that passed so far; every failure returns this partial list
            // together with the anchor.
            var slots = new List<MultiblockValidationSlot>(manifest.Subcomponents.Count);
            // Manifest order decides which failure is reported first; the trigger block is itself
            // one of the segments and is checked again here.
            foreach (var spec in manifest.Subcomponents)
            {
                BlockPos at = SlotPos(anchor, spec, rotation);
                var bh = world.BlockAccessor.GetBlockEntity(at)?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
                if (bh == null || !bh.IsCommitted)
                    return new MultiblockValidationResult(MultiblockValidationStatus.MissingBlock, manifest, anchor, slots, "segment '" + spec.Id + "' missing at " + at);
                // Stamps are compared ignoring case.
                if (!string.Equals(bh.MultiblockTemplateId, manifest.MultiblockId, System.StringComparison.OrdinalIgnoreCase))
                    return new MultiblockValidationResult(MultiblockValidationStatus.WrongTemplate, manifest, anchor, slots, "block at " + at + " belongs to '" + bh.MultiblockTemplateId + "'");
                if (!string.Equals(bh.MultiblockSubcomponentId, spec.Id, System.StringComparison.OrdinalIgnoreCase))
                    return new MultiblockValidationResult(MultiblockValidationStatus.WrongSubcomponent, manifest, anchor, slots, "block at " + at + " carves '" + bh.MultiblockSubcomponentId + "', expected '" + spec.Id + "'");
                if (bh.Rotation != rotation)
                    return new MultiblockValidationResult(MultiblockValidationStatus.RotationMismatch, manifest, anchor, slots, "block at " + at + " has rotation " + bh.Rotation + ", expected " + rotation);
                // Only step 4 (master) passes; steps 0 to 3 all fail.
                if (bh.WireframeStep < 4)
                    return new MultiblockValidationResult(MultiblockValidationStatus.SiblingNotReady, manifest, anchor, slots, "segment '" + spec.Id + "' at " + at + " is at step " + bh.WireframeStep + " of 4");
                slots.Add(new MultiblockValidationSlot(spec, at, bh));
            }
            // Reached only when every segment passed, so slots then has one entry per segment, in
            // manifest order.
            return new MultiblockValidationResult(MultiblockValidationStatus.Valid, manifest, anchor, slots);
        }

        public static GeometricArrangement TryFindGeometricArrangement(IWorldAccessor world, BlockPos pos, MultiblockManifest manifest, IdolTemplateRegistry roster)
            => TryFindGeometricArrangement(world, pos, manifest, roster, 0);

        /// <summary>
        /// Ignores the stored stamps and looks at the carved shapes: finds a rotation (trying
        /// preferredRotation first) and a segment for the block at pos such that every segment's
        /// position holds a carving equal to its template's master shape.
        /// </summary>
        public static GeometricArrangement TryFindGeometricArrangement(IWorldAccessor world, BlockPos pos, MultiblockManifest manifest, IdolTemplateRegistry roster, int preferredRotation)
        {
            // Any null argument gives no arrangement.
            if (world == null || pos == null || manifest == null || roster == null) return null;
            for (int i = 0; i < 4; i++)
            {
                // Each rotation is tried once, starting at the preferred one: preferred 3 tries 3,
                // 0, 1, 2.
                int rotation = (preferredRotation + i) & 3;
                // Each segment in turn is assumed to be the one carved at pos.
                foreach (var triggerSpec in manifest.Subcomponents)
                {
                    BlockPos anchor = AnchorFrom(pos, triggerSpec, rotation);
                    var slots = new List<(MultiblockSubcomponentSpec Spec, BlockPos WorldPos)>();
                    foreach (var spec in manifest.Subcomponents)
                    {
                        BlockPos at = SlotPos(anchor, spec, rotation);
                        var micro = world.BlockAccessor.GetBlockEntity(at) as BlockEntityMicroBlock;
                        uint[] canonical = roster.Get(spec.TemplateId)?.GetCanonicalVoxelsForTier("master");
                        // The first failing slot breaks out, leaving slots short, so this guess is
                        // rejected below.
                        if (micro?.VoxelCuboids == null || canonical == null || canonical.Length == 0) break;
                        if (!IdolValidator.CheckNextTier(micro.VoxelCuboids, canonical).IsExactMatch) break;
                        slots.Add((spec, at));
                    }
                    // Only a full set counts; the first success in rotation-then-manifest order
                    // wins.
                    if (slots.Count == manifest.Subcomponents.Count)
                        return new GeometricArrangement(manifest, rotation, anchor, slots);
                }
            }
            return null;
        }
    }
}
