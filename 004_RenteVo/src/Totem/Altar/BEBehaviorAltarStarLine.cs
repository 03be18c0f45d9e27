using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Block entity behavior that attaches to rock-chalk star-line blocks.
    /// Tags the chalk block entity as a star-line connected to an altar's consecration dias,
    /// stores its line angle and index, and marks whether it sits at an intersection.
    /// All attributes are serialised through the standard
    /// BlockEntityBehavior.ToTreeAttributes / FromTreeAttributes mechanism.
    /// </summary>
    public class BEBehaviorAltarStarLine : BlockEntityBehavior
    {
        public const string BehaviorName = "AltarStarLine";

        /// <summary>
        /// Attribute keys carry an "ra" prefix so they cannot clash with keys the chalk block
        /// entity or other behaviors write into the same tree.
        /// </summary>
        private const string KEY_IS_STAR_LINE    = "raStarLineIsStarLine";
        private const string KEY_LINE_ANGLE      = "raStarLineAngle";
        private const string KEY_IS_INTERSECTION = "raStarLineIsIntersection";
        private const string KEY_LINE_INDEX      = "raStarLineIndex";
        private const string KEY_DIAS_POS_X      = "raStarLineDiasPosX";
        private const string KEY_DIAS_POS_Y      = "raStarLineDiasPosY";
        private const string KEY_DIAS_POS_Z      = "raStarLineDiasPosZ";

        /// <summary>True for chalk star-line blocks; defaults to true.</summary>
        public bool IsStarLine { get; set; } = true;

        /// <summary>Angle of the line this block belongs to.</summary>
        public float LineAngle { get; set; }

        /// <summary>True when this block sits where star lines intersect.</summary>
        public bool IsIntersection { get; set; }

        /// <summary>Index of the line this block belongs to.</summary>
        public int LineIndex { get; set; }

        /// <summary>World position of the consecration dias this line belongs to.</summary>
        public BlockPos DiasPos { get; set; }

        public BEBehaviorAltarStarLine(BlockEntity blockentity) : base(blockentity) { }

        /// <summary>
        /// Serialise ritual attributes into the tree so they persist in the chunk.
        /// Always writes raStarLineIsStarLine explicitly (never inverse) so there is
        /// zero ambiguity when the value is read back on load.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            // The star-line flag is written even when true, so the load-time default of true never
            // has to stand in for a stored value.
            tree.SetBool  (KEY_IS_STAR_LINE,    IsStarLine);
            tree.SetFloat (KEY_LINE_ANGLE,      LineAngle);
            tree.SetInt   (KEY_LINE_INDEX,      LineIndex);
            // Intersection is written only when true; a missing key reads back as false, which
            // keeps ordinary line blocks from storing it.
            if (IsIntersection) tree.SetBool(KEY_IS_INTERSECTION, true);

            // With no dias assigned, no coordinates are written, and FromTreeAttributes then
            // leaves DiasPos as it was.
            if (DiasPos != null)
            {
                tree.SetInt(KEY_DIAS_POS_X, DiasPos.X);
                tree.SetInt(KEY_DIAS_POS_Y, DiasPos.Y);
                tree.SetInt(KEY_DIAS_POS_Z, DiasPos.Z);
            }
        }

        /// <summary>
        /// Restore ritual attributes from the tree on chunk load.
        /// KEY_IS_STAR_LINE defaults to true, IsIntersection defaults to false, and
        /// DiasPos is only restored when it was written.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            IsStarLine = tree.GetBool(KEY_IS_STAR_LINE, defaultValue: true);
            LineAngle  = tree.GetFloat(KEY_LINE_ANGLE,  0f);
            LineIndex  = tree.GetInt(KEY_LINE_INDEX,    0);
            IsIntersection = tree.GetBool(KEY_IS_INTERSECTION, defaultValue: false);

            // Only the X key is checked; Y and Z are always written together with it, so one key
            // is enough to tell whether a position was saved.
            if (tree.HasAttribute(KEY_DIAS_POS_X))
                DiasPos = new BlockPos(
                    tree.GetInt(KEY_DIAS_POS_X, 0),
                    tree.GetInt(KEY_DIAS_POS_Y, 0),
                    tree.GetInt(KEY_DIAS_POS_Z, 0));
        }
    }
}
