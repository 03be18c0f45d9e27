/*
 * Loads the ward idol template and its effective formation spec. It then scans a box of ±16 blocks
 * horizontally and ±4 vertically around the focus for intact idols of that template. Each idol is
 * handed to the spec's detector with its last pop-off tier, and the scan stops at the first
 * formation whose corners bound the focus in X and Z. The result gives either the tier and sizes,
 * or a reason that tells having no idols apart from idols out of formation.
 */
using System.Linq;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// The madness consecration's second stage: the ward idols carved around the consecration focus
    /// must stand as their template's formation, with the focus inside it. TryComplete evaluates the
    /// idols near the focus and reports the formation it finds, or why there is none.
    /// </summary>
    public static class MadnessConsecrationStage2
    {
        public const string WardIdolTemplateId = "madness-ward-idol";
        private const int SearchRadius = 16;

        public sealed class Result
        {
            public bool IsComplete { get; init; }
            public string FailureReason { get; init; } = "";
            public string FormationTier { get; init; } = "";
            public int InnerSide { get; init; }
            public int TotalProtectedSide { get; init; }
            public int YExtent { get; init; }
            public int IdolCount { get; init; }
        }

        public static Result TryComplete(ICoreServerAPI sapi, IServerPlayer player, BlockPos focus)
        {
            var template = RenteVoModSystem.IdolTemplates.Get(WardIdolTemplateId);
            if (template == null) return new Result { FailureReason = $"idol template '{WardIdolTemplateId}' is not loaded" };
            var spec = template.GetEffectiveFormationSpec();
            if (spec == null) return new Result { FailureReason = $"template '{WardIdolTemplateId}' has no formation" };

            var accessor = sapi.World.BlockAccessor;
            int idols = 0;
            FormationDetectionResult found = null;
            // One BlockPos is reused for the whole scan; the Copy on 468 keeps the detector from
            // seeing later Set calls.
            BlockPos pos = new BlockPos(0, 0, 0);
            // The found == null test in each loop ends all three loops at the first enclosing
            // formation.
            for (int dx = -SearchRadius; dx <= SearchRadius && found == null; dx++)
                for (int dy = -4; dy <= 4 && found == null; dy++)
                    for (int dz = -SearchRadius; dz <= SearchRadius && found == null; dz++)
                    {
                        pos.Set(focus.X + dx, focus.Y + dy, focus.Z + dz);
                        var idol = accessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorIdolTier>();
                        if (idol == null || idol.TemplateId != WardIdolTemplateId || idol.IsRuined) continue;
                        // This counts only idols visited, so on failure it covers every intact
                        // ward idol in the box.
                        idols++;
                        found = spec.DetectFromPlacement(sapi.World, pos.Copy(), idol.LastPopOffTier, template)
                            .FirstOrDefault(r => Encloses(r, focus));
                    }
            if (found == null)
                return new Result { IdolCount = idols, FailureReason = idols == 0 ? "no ward idols near the focus" : $"{idols} ward idol(s) found but they do not stand as the formation around the focus" };
            // On success IdolCount is the formation's corner count, not the scan count. The
            // protected side adds one tier edge on each side: inner 5 and edge 3 give 11. YExtent
            // is ceil(1.5 × edge), so edge 3 gives 5.
            return new Result
            {
                IsComplete = true, FormationTier = found.FormationTier, InnerSide = found.InnerSide, IdolCount = found.CornerPositions.Count,
                TotalProtectedSide = found.InnerSide + 2 * found.TierMaxEdge, YExtent = (int)System.Math.Ceiling(3 * found.TierMaxEdge / 2.0),
            };
        }

        /// <summary>
        /// This tests the inclusive bounding rectangle of the corners and ignores Y; an empty
        /// corner list never encloses.
        /// </summary>
        private static bool Encloses(FormationDetectionResult r, BlockPos focus)
            => r.CornerPositions.Count > 0
               && focus.X >= r.CornerPositions.Min(c => c.X) && focus.X <= r.CornerPositions.Max(c => c.X)
               && focus.Z >= r.CornerPositions.Min(c => c.Z) && focus.Z <= r.CornerPositions.Max(c => c.Z);
    }
}
