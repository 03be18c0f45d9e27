/*
 * Reads the held dormant fixture item into its stored segments and registered family, turns those
 * segments into carve cells rotated by a quarter-turn count, and maps placeability to a preview
 * tint. The renderer calls TryReadHeldDormantAssembly each frame and then SegmentsKey, and reruns
 * BuildPreviewCells only when that key changes. ToneFor and TintFor then choose the colour. Every
 * rotation masks the turn count to 0–3, so any integer facing is accepted.
 */
using System.Collections.Generic;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Client-side state and geometry for the dormant fixture placement ghost.
    /// </summary>
    public static class DormantPlacementPreview
    {
        /// <summary>
        /// Reads the active hotbar item as a dormant fixture tool. Never creates it.
        /// </summary>
        public static bool TryReadHeldDormantAssembly(IPlayer player, out Block block,
            out List<DormantSegment> segments, out DormantPlacementFamily family)
        {
            // The outputs are cleared first, so every false return leaves all three null.
            block = null; segments = null; family = null;
            if (player?.Entity == null) return false;

            var held = player.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            // Only a BlockDormantShipwright qualifies, and its code path must map to a registered
            // family with PreviewEnabled set.
            if (!(held?.Block is BlockDormantShipwright dormant)) return false;
            if (!DormantPlacementRegistry.TryGet(dormant.Code?.Path, out var found) ||
                found == null || !found.PreviewEnabled) return false;

            var read = DormantAssemblyData.TryRead(held);
            // An item with no stored segments yields false rather than an empty ghost.
            if (read == null || read.Count == 0) return false;
            block = dormant;
            segments = read;
            family = found;
            return true;
        }

        /// <summary>
        /// Reconstructs preview carve cells at the stored tool facing. It intentionally
        /// shares cuboid rotation and material-code resolution with placement.
        /// </summary>
        public static List<OarCarveCell> BuildPreviewCells(IWorldAccessor world,
            IReadOnlyList<DormantSegment> segments, int q)
        {
            var result = new List<OarCarveCell>(segments != null ? segments.Count : 0);
            // A null world or null segments gives an empty list, not null.
            if (world == null || segments == null) return result;

            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                // Segments without cuboids are skipped, so the result can hold fewer cells than
                // there are segments.
                if (seg.Cuboids == null || seg.Cuboids.Length == 0) continue;
                var rotated = RotateSegment(seg, q);
                var offset = rotated.offset;
                var cuboids = rotated.cuboids;

                // Material codes go through the same resolver that placement uses, and the cuboids
                // are copied into a fresh list for the cell.
                var materialIds = BlockDormantShipwright.ResolveMaterialIds(world, seg.MaterialCodes);
                result.Add(new OarCarveCell(offset, new List<uint>(cuboids), materialIds));
            }
            return result;
        }

        internal static (Vec3i offset, uint[] cuboids) RotateSegment(DormantSegment seg, int q)
        {
            // Masking keeps the facing in 0–3: q = 5 gives 1, and q = -1 gives 3 under two's
            // complement.
            int fq = q & 3;
            // At facing 0 the stored array itself is returned unrotated.
            uint[] cuboids = fq == 0 ? seg.Cuboids
                                     : IdolValidator.RotateCuboidsY(seg.Cuboids, fq);
            var (rx, rz) = DormantAssemblyData.RotatePlacementOffset(seg.Dx, seg.Dz, fq);
            // Only the horizontal offset is rotated. Dy passes through because the rotation is
            // about the vertical axis.
            return (new Vec3i(rx, seg.Dy, rz), cuboids);
        }

        /// <summary>
        /// Cheap relevant-state key. Segment count and both packed cuboid endpoints are
        /// included so a same-count edit cannot masquerade as the old carve.
        /// </summary>
        public static long SegmentsKey(DormantPlacementFamily family,
            IReadOnlyList<DormantSegment> segments, int q)
        {
            unchecked
            {
                // This is a 17/31 polynomial hash inside unchecked, so overflow wraps instead of
                // throwing.
                long key = 17L;
                key = key * 31L + (family?.Id ?? 0);
                // The facing enters masked, so q and q + 4 give the same key.
                key = key * 31L + (q & 3);
                if (segments == null) return key;
                for (int i = 0; i < segments.Count; i++)
                {
                    var seg = segments[i];
                    // Per segment, only the lengths, the first and last packed cuboid and the
                    // offsets are mixed in. A change to a middle cuboid that keeps the count and
                    // both endpoints leaves the key unchanged.
                    int cuboidCount = seg.Cuboids?.Length ?? 0;
                    key = key * 31L + cuboidCount;
                    key = key * 31L + (cuboidCount > 0 ? seg.Cuboids[0] : 0L);
                    key = key * 31L + (cuboidCount > 0 ? seg.Cuboids[cuboidCount - 1] : 0L);
                    key = key * 31L + (seg.MaterialCodes?.Length ?? 0);
                    key = key * 31L + seg.Dx;
                    key = key * 31L + seg.Dy;
                    key = key * 31L + seg.Dz;
                }
                return key;
            }
        }

        public static DormantPreviewTone ToneFor(bool placeable)
        {
            // ToneFor only ever returns Valid or Blocked. Backwards can only come from a decorator
            // overriding the tone.
            return placeable ? DormantPreviewTone.Valid : DormantPreviewTone.Blocked;
        }

        public static Vintagestory.API.MathTools.Vec4f TintFor(DormantPreviewTone tone)
        {
            switch (tone)
            {
                case DormantPreviewTone.Blocked:
                    return new Vintagestory.API.MathTools.Vec4f(1.00f, 0.32f, 0.28f, 0.55f);
                case DormantPreviewTone.Backwards:
                    return new Vintagestory.API.MathTools.Vec4f(1.00f, 0.72f, 0.24f, 0.62f);
                // Valid and any tone not listed get a neutral white tint at partial alpha.
                default:
                    return new Vintagestory.API.MathTools.Vec4f(1, 1, 1, 0.55f);
            }
        }
    }
}
