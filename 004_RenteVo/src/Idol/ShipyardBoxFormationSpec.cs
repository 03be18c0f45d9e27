/*
 * Detects shipyard rectangles when an idol is placed, treating the placed block as one corner. For
 * each of the four X/Z quadrant directions and each side pair w, d from 1 to MaxSide, it asks the
 * inherited TryFindPeerInColumn for a matching idol in the column at the X-side, Z-side and
 * diagonal corners near the placed Y. Every corner set not yet seen becomes one
 * FormationDetectionResult carrying the placed tier.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    /// <summary>
    /// Four corner idols marking a rectangular shipyard (sides need not be equal, up to MaxSide
    /// blocks); the zone built from it is FixedYExtent blocks tall and may not overlap another
    /// shipyard.
    /// </summary>
    public class ShipyardBoxFormationSpec : BoxCornerFormationSpec
    {
        public override string Kind => "shipyardBox";

        public override ZoneKind ProducesZoneKind => ZoneKind.ShipyardBuild;

        public override OverlapPolicy OverlapPolicy => OverlapPolicy.RejectSameKind;

        /// <summary>
        /// Bounds both side loops, so one placement can make up to 4 × (48 + 48 × 48 × 2) = 18624
        /// column probes at the default.
        /// </summary>
        [JsonProperty("maxSide")]
        public int MaxSide { get; set; } = 48;

        [JsonProperty("fixedYExtent")]
        public int FixedYExtent { get; set; } = 36;

        public override List<FormationDetectionResult> DetectFromPlacement(
            IWorldAccessor world, BlockPos placedPos, string placedTier, IdolTemplate template)
        {
            var results = new List<FormationDetectionResult>();
            var emitted = new HashSet<string>();
            var orderedTiers = new List<string>(IdolValidator.TIER_ORDER);
            // The last entry of IdolValidator.TIER_ORDER is passed as the minimum tier for every
            // corner probe.
            string minTier = IdolValidator.TIER_ORDER[IdolValidator.TIER_ORDER.Length - 1];
            foreach (int sx in new[] { 1, -1 })
            foreach (int sz in new[] { 1, -1 })
            for (int w = 1; w <= MaxSide; w++)
            {
                // With no corner at this w, the loop continues rather than breaks, so longer sides
                // are still tried.
                if (!TryFindPeerInColumn(world, placedPos.X + sx * w, placedPos.Z, placedPos.Y, template, minTier, orderedTiers, out BlockPos a, out _)) continue;
                for (int d = 1; d <= MaxSide; d++)
                {
                    if (!TryFindPeerInColumn(world, placedPos.X, placedPos.Z + sz * d, placedPos.Y, template, minTier, orderedTiers, out BlockPos b, out _)) continue;
                    if (!TryFindPeerInColumn(world, placedPos.X + sx * w, placedPos.Z + sz * d, placedPos.Y, template, minTier, orderedTiers, out BlockPos c, out _)) continue;
                    // Corners are listed as placed, X-side, Z-side, diagonal; the placed position
                    // is copied so the result does not share it.
                    var corners = new List<BlockPos> { placedPos.Copy(), a, b, c };
                    // Skips a corner set whose key has already been emitted during this placement.
                    if (!emitted.Add(CanonicalCornerKey(corners))) continue;
                    // Centroid takes the X/Z midpoint plus 0.5 and the mean corner Y plus 0.5.
                    // Example: placed (100,64,200) with sx 1, w 10, sz -1, d 6 gives X 105.5 and Z
                    // 197.5.
                    results.Add(new FormationDetectionResult
                    {
                        FormationTier = placedTier,
                        CornerPositions = corners,
                        Centroid = new Vec3d(placedPos.X + sx * w / 2.0 + 0.5, (placedPos.Y + a.Y + b.Y + c.Y) / 4.0 + 0.5, placedPos.Z + sz * d / 2.0 + 0.5),
                        InnerSide = Math.Min(w, d),
                        TierMaxEdge = MaxSide,
                    });
                }
            }
            // Empty when no rectangle was found.
            return results;
        }
    }
}
