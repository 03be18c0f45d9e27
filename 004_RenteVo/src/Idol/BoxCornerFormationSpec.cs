using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    // =====================================================================
    // Box-corner formation: 4 idols floating at the corners of a horizontal
    // square whose per-side edge size determines the formation tier. The
    // 4th corner is the just-placed block; the other three are scanned
    // from a small vertical column around each peer XZ.
    //
    // This is a standalone FormationSpec external modders can mimic with
    // their own asset JSON; no dependency on the rest of the mod beyond
    // IdolTemplate, IdolValidator.TIER_ORDER, and the IdolTier BE behavior.
    //
    // Geometry (covers all four orientations with one rule):
    //   for each candidate tier T with maximum edge length S (= EdgeByTier[T]):
    //     for each inner side s in [1, S]:
    //       candidate corners = placed_xz + (+/-s, 0), (0, +/-s), (+/-s, +/-s)  (4 quadrants)
    //       for each XZ candidate, scan Y in [anchorY - MAX_Y_SPREAD, anchorY + MAX_Y_SPREAD] for an idol block
    //       (anchor = placed Y, so a corner above the placed one is also valid)
    //   choose the first (highest tier) complete set whose Y spread <= MAX_Y_SPREAD.
    //
    // Caller contract:
    //   * results are returned as the spec discovers them; the controller picks
    //     the first valid result.
    // =====================================================================
    public class BoxCornerFormationSpec : FormationSpec
    {
        // Maximum vertical spread between the top and bottom corners. Five blocks lets a
        // ~stair-tall mismatch in placement run through without breaking; players who want
        // a square set should build flat-ish.
        internal const int MAX_Y_SPREAD = 5;

        public override string Kind => "boxCorner";

        [JsonProperty("tolerance")]
        public int Tolerance { get; set; } = 0;

        // Per-tier inner-side edge length in blocks. Templates override the default to
        // tune the canvas size; e.g. { "novice": 5, "practiced": 7, "skilled": 9, ... }.
        [JsonProperty("edgeByTier")]
        public Dictionary<string, int> EdgeByTier { get; set; } = new Dictionary<string, int>();

        public override List<FormationDetectionResult> DetectFromPlacement(
            IWorldAccessor world, BlockPos placedPos, string placedTier, IdolTemplate template)
        {
            List<FormationDetectionResult> results = new List<FormationDetectionResult>();
            // An empty EdgeByTier means no tier has an edge, so nothing is ever detected.
            if (EdgeByTier.Count == 0) return results;

            // Walk candidate tiers from the placed idol's tier downward. The first
            // tier for which a complete square is reachable wins.
            List<string> orderedTiers = new List<string>(IdolValidator.TIER_ORDER);
            // TIER_ORDER runs highest first, so a lower index means a higher tier; an unknown
            // placed tier yields no results.
            int placedIdxHere = IndexOfTierHighToLow(orderedTiers, placedTier);
            if (placedIdxHere < 0) return results;

            // Track corner sets we've already emitted so the same physical formation isn't
            // re-reported under multiple thresholds.
            HashSet<string> emittedTiers = new HashSet<string>();
            foreach (string candidateTier in orderedTiers)
            {
                if (!EdgeByTier.TryGetValue(candidateTier, out int side)) continue;
                int candidateIdx = IndexOfTierHighToLow(orderedTiers, candidateTier);
                // Tiers above the placed idol are skipped, so the walk starts at the placed tier
                // and moves down.
                if (placedIdxHere > candidateIdx) continue; // candidate is above the placed tier
                // Every inner side from 1 up to the tier's edge is tried, smallest first; with an
                // edge of 5 that is five squares per quadrant.
                for (int innerSide = 1; innerSide <= side; innerSide++)
                {
                    TryBoxCandidate(world, placedPos, innerSide, candidateTier, side, orderedTiers, template, results, emittedTiers);
                }
                // Results from the first tier that yields any are kept and lower tiers are never
                // tried.
                if (results.Count > 0) break; // first reachable tier wins
            }
            return results;
        }

        // Try one rotationless square anchored on `placedPos` with inner side = `side`.
        // Enumerates the four corner-sign quadrants (so a player can build the square
        // with the placed corner at any of the four positions) and accumulates results into
        // the caller's list.
        private void TryBoxCandidate(
            IWorldAccessor world, BlockPos placedPos, int side,
            string candidateTier, int candidateMaxEdge,
            List<string> orderedTiers, IdolTemplate template,
            List<FormationDetectionResult> results,
            HashSet<string> emitted)
        {
            // Four corner-sign combos. The square spans [+/-side, +/-side] from `placedPos`.
            (int dxA, int dzA, int dxB, int dzB, int dxC, int dzC)[] quadrants =
            {
                ( side,  0,  0,  side,  side,  side),  // (+,0),(0,+),(+,+)
                (-side,  0,  0,  side, -side,  side),  // (-,0),(0,+),(-,+)
                ( side,  0,  0, -side,  side, -side),  // (+,0),(0,-),(+,-)
                (-side,  0,  0, -side, -side, -side),  // (-,0),(0,-),(-,-)
            };

            // Vertical anchor: the placed idol's Y. Peers are looked for at the same Y first,
            // then alternately above and below it.
            int anchorY = placedPos.Y;

            // A quadrant is dropped as soon as one peer is missing, so all three peers must
            // resolve before the spread check.
            foreach ((int xa, int za, int xb, int zb, int xc, int zc) in quadrants)
            {
                // Peer A
                int xaPeer = placedPos.X + xa;
                int zaPeer = placedPos.Z + za;
                if (!TryFindPeerInColumn(world, xaPeer, zaPeer, anchorY, template, candidateTier, orderedTiers,
                    out BlockPos peerAPos, out string peerATier)) continue;
                // Peer B
                int xbPeer = placedPos.X + xb;
                int zbPeer = placedPos.Z + zb;
                if (!TryFindPeerInColumn(world, xbPeer, zbPeer, anchorY, template, candidateTier, orderedTiers,
                    out BlockPos peerBPos, out string peerBTier)) continue;
                // Peer C
                int xcPeer = placedPos.X + xc;
                int zcPeer = placedPos.Z + zc;
                if (!TryFindPeerInColumn(world, xcPeer, zcPeer, anchorY, template, candidateTier, orderedTiers,
                    out BlockPos peerCPos, out string peerCTier)) continue;

                // Y-spread sanity: all four corners' Y must be within MAX_Y_SPREAD. We've already
                // bound each one to a Y error <= MAX_Y_SPREAD above (peer-column scan caps), but a
                // peer at e.g. (anchorY+5) plus one at (anchorY-5) would give spread=10. Reject.
                int minY = Math.Min(anchorY, Math.Min(peerAPos.Y, Math.Min(peerBPos.Y, peerCPos.Y)));
                int maxY = Math.Max(anchorY, Math.Max(peerAPos.Y, Math.Max(peerBPos.Y, peerCPos.Y)));
                // Each peer is within MAX_Y_SPREAD of anchorY, but a peer at anchorY+5 and one at
                // anchorY-5 spread 10, which is rejected here.
                if (maxY - minY > MAX_Y_SPREAD) continue;

                // Effective formation tier = lowest tier among the placed idol + the three peers.
                // (Mismatch rule: any one noob idol caps the formation; supporting matches tell the
                // player the formation is up to that tier but the noob still denies higher.)
                string effectiveTier = MinTier(orderedTiers, new[] {
                    GetPlacedTier(world, placedPos, template) ?? "",
                    peerATier, peerBTier, peerCTier
                });
                // MinTier returns empty only when no entry is a known tier; the candidate tier
                // then stands in.
                if (string.IsNullOrEmpty(effectiveTier)) effectiveTier = candidateTier;

                // Only commit if the effective tier matches the candidate, or the effective tier's
                // edge still covers this inner side.
                if (!string.Equals(effectiveTier, candidateTier, StringComparison.OrdinalIgnoreCase)
                    && (!EdgeByTier.TryGetValue(effectiveTier, out int effectiveSide) || side > effectiveSide))
                {
                    // A weaker effective tier is kept only if its own edge covers this side; with
                    // edges novice 5 and skilled 9, a side of 7 capped to novice is dropped.
                    continue;
                }

                List<BlockPos> corners = new List<BlockPos>
                {
                    placedPos.Copy(),
                    peerAPos,
                    peerBPos,
                    peerCPos,
                };
                string key = CanonicalCornerKey(corners);
                // The key ignores corner order, so the same four blocks found from another
                // quadrant or side are reported once.
                if (!emitted.Add(key)) continue;

                // The edge is taken from the effective tier when it has one, else from the
                // candidate tier.
                int tierMax = EdgeByTier.TryGetValue(effectiveTier, out int em) ? em : candidateMaxEdge;
                // Adding 0.5 moves from block corners to block centers; corners at X 10, 10, 15,
                // 15 give 13.0.
                Vec3d centroid = new Vec3d(
                    (placedPos.X + peerAPos.X + peerBPos.X + peerCPos.X) / 4.0 + 0.5,
                    (placedPos.Y + peerAPos.Y + peerBPos.Y + peerCPos.Y) / 4.0 + 0.5,
                    (placedPos.Z + peerAPos.Z + peerBPos.Z + peerCPos.Z) / 4.0 + 0.5);

                results.Add(new FormationDetectionResult
                {
                    FormationTier = effectiveTier,
                    CornerPositions = corners,
                    Centroid = centroid,
                    InnerSide = side,
                    TierMaxEdge = tierMax,
                });
            }
        }

        // Look in `column = xzX` for an idol block in the Y range [anchorY - MAX_Y_SPREAD, anchorY + MAX_Y_SPREAD],
        // and if found returns the position and its tier. Tier filter: the candidate tier itself or any
        // higher standing in the order. Mismatch handled at the caller by min-tier picking.
        protected static bool TryFindPeerInColumn(
            IWorldAccessor world, int xzX, int xzZ, int anchorY,
            IdolTemplate template, string minTier, List<string> orderedTiers,
            out BlockPos foundPos, out string foundTier)
        {
            foundPos = new BlockPos(0, 0, 0);
            foundTier = "";
            // The search starts at anchorY and moves outward (0, +1, -1, +2, -2 ...), so when both
            // are present the nearer block wins and the upper one wins a tie.
            for (int dy = 0; dy <= MAX_Y_SPREAD; dy++)
            {
                foreach (int dy2 in dy == 0 ? new[] { 0 } : new[] { dy, -dy })
                {
                    BlockPos probe = new BlockPos(xzX, anchorY + dy2, xzZ);
                    if (!TryGetPeerTier(world, probe, template, out string tier)) continue;
                    // A peer below minTier is skipped and the scan keeps going up and down the
                    // column.
                    if (!TierAtLeast(orderedTiers, tier, minTier)) continue;
                    foundPos = probe;
                    foundTier = tier;
                    return true;
                }
            }
            // On failure foundPos stays at (0,0,0) and foundTier stays empty; callers must check
            // the return value.
            return false;
        }

        protected static bool TryGetPeerTier(IWorldAccessor world, BlockPos pos, IdolTemplate template, out string tier)
        {
            tier = "";
            BlockEntity? be = world.BlockAccessor.GetBlockEntity(pos);
            if (be == null) return false;
            BEBehaviorIdolTier? bh = be.GetBehavior<BEBehaviorIdolTier>();
            if (bh == null) return false;
            if (!bh.IsRitualIdol) return false;
            // Ruined idols, idols of other templates and idols with no LastPopOffTier never count
            // as peers.
            if (bh.IsRuined) return false; // ruined idols leave a hole, don't count toward formation
            if (!string.Equals(bh.TemplateId, template.TemplateId, StringComparison.Ordinal)) return false;
            // Use LastPopOffTier as the peer's tangible formation tier; a peer that has never
            // been popped off doesn't count.
            string resolved = string.IsNullOrEmpty(bh.LastPopOffTier) ? "" : bh.LastPopOffTier;
            if (string.IsNullOrEmpty(resolved)) return false;
            tier = resolved;
            return true;
        }

        // Used by TryBoxCandidate's final tier commit: pull the placed idol's last-popped tier
        // (or empty if no last-popped tier yet, in which case the caller falls back to the
        // candidate tier).
        private static string GetPlacedTier(IWorldAccessor world, BlockPos pos, IdolTemplate template)
        {
            // The placed block goes through the same peer filter, so a ruined or never-popped
            // placed idol gives empty here.
            return TryGetPeerTier(world, pos, template, out string t) ? t : "";
        }

        // True if `actualTier` is at least `minimumTier` in the standard tier order.
        private static bool TierAtLeast(List<string> orderedTiers, string actualTier, string minimumTier)
        {
            int actualIdx = IndexOfTierHighToLow(orderedTiers, actualTier);
            int minIdx = IndexOfTierHighToLow(orderedTiers, minimumTier);
            // A lower index is a higher tier, so "at least" means an index at or below the
            // minimum; an unknown name on either side fails.
            return actualIdx >= 0 && minIdx >= 0 && actualIdx <= minIdx;
        }

        // -1 if unknown.
        private static int IndexOfTierHighToLow(List<string> orderedTiers, string tier)
        {
            for (int i = 0; i < orderedTiers.Count; i++)
            {
                if (string.Equals(orderedTiers[i], tier, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        // The lowest tier among the supplied list (highest index = lowest tier in our convention).
        private static string MinTier(List<string> orderedTiers, IEnumerable<string> tiers)
        {
            int maxIdx = -1;
            string resolved = "";
            foreach (string t in tiers)
            {
                if (string.IsNullOrEmpty(t)) continue;
                int i = IndexOfTierHighToLow(orderedTiers, t);
                if (i < 0) continue;
                // The highest index is the lowest tier; unknown or empty names are ignored.
                if (i > maxIdx) { maxIdx = i; resolved = t; }
            }
            return resolved;
        }

        // Stable order so the HashSet dedup catches duplicate detections. Sort
        // by (X, Y, Z) lexicographically.
        protected static string CanonicalCornerKey(List<BlockPos> corners)
        {
            List<BlockPos> sorted = new List<BlockPos>(corners);
            sorted.Sort((a, b) =>
            {
                int c = a.X.CompareTo(b.X);
                if (c != 0) return c;
                c = a.Y.CompareTo(b.Y);
                if (c != 0) return c;
                return a.Z.CompareTo(b.Z);
            });
            // The key is built from BlockPos.ToString, so it is only as distinct as that text
            // form.
            return string.Join("|", sorted);
        }
    }
}
