/*
 * Describes how an idol placement forms a formation. Each FormationSpec subclass, chosen from JSON
 * by its kind tag, returns FormationDetectionResult records, and every spec opens a Ward zone with
 * no overlap policy unless it overrides these. SingleIdolFormationSpec treats the placed idol
 * itself as one complete formation.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Systems;

namespace RenteVo.Idol
{
    // Detection result for one completed formation candidate.
    public class FormationDetectionResult
    {
        /// <summary>
        /// Defaults are non-null, so consumers get an empty tier, an empty corner list and an
        /// origin centroid rather than nulls.
        /// </summary>
        public string FormationTier { get; set; } = "";
        public List<BlockPos> CornerPositions { get; set; } = new List<BlockPos>();
        public Vec3d Centroid { get; set; } = new Vec3d();
        public int InnerSide { get; set; }
        public int TierMaxEdge { get; set; }
    }

    [JsonConverter(typeof(FormationSpecConverter))]
    public abstract class FormationSpec
    {
        // kind tag the JSON discriminator reads
        [JsonProperty("kind")]
        public abstract string Kind { get; }

        /// <summary>
        /// Called with the newly placed idol's position and tier, and returns every formation that
        /// placement completes.
        /// </summary>
        public abstract List<FormationDetectionResult> DetectFromPlacement(IWorldAccessor world, BlockPos placedPos, string placedTier, IdolTemplate template);

        // The contract zone a detected formation opens.
        public virtual ZoneKind ProducesZoneKind { get { return ZoneKind.Ward; } }

        public virtual OverlapPolicy OverlapPolicy { get { return OverlapPolicy.None; } }
    }

    
    public class SingleIdolFormationSpec : FormationSpec
    {
        public override string Kind { get { return "single"; } }

        /// <summary>
        /// Returns exactly one result and does not inspect the world. The centroid is the block
        /// centre, so (5,64,-3) gives (5.5,64.5,-2.5). Both sizes are the effect radius, floored at
        /// 1 and then truncated, so 2.7 gives 2 and 0.4 gives 1.
        /// </summary>
        public override List<FormationDetectionResult> DetectFromPlacement(IWorldAccessor world, BlockPos placedPos, string placedTier, IdolTemplate template)
        {
            return new List<FormationDetectionResult>
            {
                new FormationDetectionResult
                {
                    FormationTier = placedTier,
                    CornerPositions = new List<BlockPos> { placedPos.Copy() },
                    Centroid = new Vec3d(placedPos.X + 0.5, placedPos.Y + 0.5, placedPos.Z + 0.5),
                    InnerSide = (int)Math.Max(1f, template.GetEffectRadius(placedTier)),
                    TierMaxEdge = (int)Math.Max(1f, template.GetEffectRadius(placedTier))
                }
            };
        }
    }
}
