using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    /// <summary>
    /// The shared rotation/facing coordinate frame. Player-visible multiblock
    /// labels derive their bearing words from ONE canonical frame: canonical
    /// helm-forward CanonicalHelmFacing (north = −z), with quarter-turns
    /// counted CLOCKWISE in the order north, east, south, west.
    /// </summary>
    public static class MultiblockFacing
    {
        /// <summary>
        /// Canonical helm world facing: the display forward direction of a
        /// built idol is NORTH.
        /// </summary>
        public static readonly BlockFacing CanonicalHelmFacing = BlockFacing.NORTH;

        // The label vocabulary is a per-pack property: a manifest's optional
        // LabelStyle key selects the nautical family (port/starboard/fore/aft)
        // versus the default viewer-relative words (left/right/near/far).
        public const string LABEL_STYLE_NAUTICAL = "nautical";  // MultiblockManifest.LabelStyle NAUTICAL token

        /// <summary>
        /// True when the eastward direction (+x) is port: east is reached from
        /// the helm's opposite by a 3-step clockwise run.
        /// </summary>
        public static bool EastIsPort
        {
            get
            {
                // The clockwise indices give north=0, so the opposite of the helm is south=2 and
                // (2+3)&3 = 1, which is east; with the helm at north this is true.
                int opp = CwIndex(CanonicalHelmFacing.Opposite), east = CwIndex(BlockFacing.EAST);
                // Both checks against -1 make the property false rather than misread an index if
                // the helm facing ever became vertical.
                return east >= 0 && opp >= 0 && east == ((opp + 3) & 3);
            }
        }
        public static bool EastIsViewerLeft
        {
            get { return !EastIsPort; }
        }

        /// <summary>
        /// The helm's forward half: +z when CanonicalHelmFacing is NORTH.
        /// </summary>
        public static bool ForeIsPlusZ
        {
            get { return CanonicalHelmFacing == BlockFacing.NORTH; }
        }

        /// <summary>
        /// Degrees → quarter-turns, truncating and normalized to 0..3.
        /// </summary>
        public static int TurnsFromDegrees(int degrees)
        {
            // Integer division truncates toward zero, so 135 becomes 1 turn and -90 becomes -1,
            // which the +4 %4 step wraps to 3.
            return (((degrees / 90) % 4) + 4) % 4;
        }

        /// <summary>
        /// Re-keys a locked rotation when the assembly migrates by the given
        /// degrees. Returns lockedRotation unchanged for unlocked cues (negative
        /// sentinel — the caller must keep the sentinel).
        /// </summary>
        public static int CoRotateLock(int lockedRotation, int degrees)
        {
            if (lockedRotation < 0) return lockedRotation;
            int turns = TurnsFromDegrees(degrees);
            // Turns are subtracted, so the lock is re-keyed against the migration: lock 1 with 90
            // degrees gives 0, and lock 0 with 90 degrees gives 3.
            return (((lockedRotation - turns) % 4) + 4) % 4;
        }

        /// <summary>
        /// The quarter-turn stamp putting canonical helm-forward onto the given
        /// world bearing: the complement of CwTurnsBetween(CanonicalHelmFacing,
        /// helmToward). Unknown bearing → 0.
        /// </summary>
        public static int RotationForHelmToward(BlockFacing helmToward)
        {
            int cw = CwTurnsBetween(CanonicalHelmFacing, helmToward);
            if (cw < 0) return 0;
            // The complement converts a clockwise count into the stamp convention; with the helm
            // north and the target east, cw=1 gives stamp 3, and the same bearing gives 0.
            return (4 - cw) & 3;
        }

        /// <summary>
        /// The front facing for a placement rotation: the helm's opposite turned
        /// clockwise by the given quarter-turns.
        /// </summary>
        public static BlockFacing FrontFacingForPlacementRotation(int placementQuarterTurns)
        {
            int turns = ((placementQuarterTurns % 4) + 4) % 4;
            // Rotation 0 gives the front facing south, the helm's opposite; 1 gives west, and
            // negative input such as -1 also normalises to west.
            return FacingFromCwIndex((CwIndex(CanonicalHelmFacing.Opposite) + turns) & 3);
        }

        /// <summary>
        /// Clockwise quarter-turns taking <paramref name="from"/> to
        /// <paramref name="to"/>, or −1 for a non-horizontal facing.
        /// </summary>
        public static int CwTurnsBetween(BlockFacing from, BlockFacing to)
        {
            int i = CwIndex(from), j = CwIndex(to);
            if (i < 0 || j < 0) return -1;
            // Adding 4 before the modulo keeps the result in 0..3 when j < i; from west (3) to
            // north (0) gives 1.
            return (j - i + 4) % 4;
        }

        private static int CwIndex(BlockFacing f)
        {
            if (f == BlockFacing.NORTH) return 0;
            if (f == BlockFacing.EAST)  return 1;
            if (f == BlockFacing.SOUTH) return 2;
            if (f == BlockFacing.WEST)  return 3;
            return -1;
        }

        private static BlockFacing FacingFromCwIndex(int idx)
        {
            switch (idx & 3)
            {
                case 0: return BlockFacing.NORTH;
                case 1: return BlockFacing.EAST;
                case 2: return BlockFacing.SOUTH;
                default: return BlockFacing.WEST;
            }
        }

        /// <summary>
        /// The cardinal facing of a horizontal offset, by its dominant axis.
        /// </summary>
        public static BlockFacing CardinalFromOffset(double dx, double dz)
        {
            // A tie, including a zero offset, falls to the z axis, and dz = 0 gives north.
            if (Math.Abs(dx) > Math.Abs(dz))
            {
                return dx > 0 ? BlockFacing.EAST : BlockFacing.WEST;
            }
            return dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH;
        }

        /// <summary>
        /// Player-facing label for a subcomponent: its level word, plus a side
        /// word when it shares its level with other subcomponents.
        /// </summary>
        public static string QuadrantLabel(MultiblockManifest manifest, MultiblockSubcomponentSpec sub)
        {
            List<int> levels = new List<int>();
            foreach (MultiblockSubcomponentSpec spec in manifest.Subcomponents)
            {
                // Distinct heights sorted ascending give each level a rank; heights {0,2,1,2} give
                // levels [0,1,2], so Dy=2 ranks 2.
                if (!levels.Contains(spec.Dy)) levels.Add(spec.Dy);
            }
            levels.Sort();
            int rank = levels.IndexOf(sub.Dy);
            // A sub whose height is not in the manifest is labelled as the lowest level instead of
            // failing.
            if (rank < 0) rank = 0;

            int sameLevelCount = 0;
            bool variesX = false;
            bool variesZ = false;
            int minX = int.MaxValue;
            int minZ = int.MaxValue;
            foreach (MultiblockSubcomponentSpec spec in manifest.Subcomponents)
            {
                if (spec.Dy != sub.Dy) continue;
                sameLevelCount++;
                if (spec.Dx != sub.Dx) variesX = true;
                if (spec.Dz != sub.Dz) variesZ = true;
                if (spec.Dx < minX) minX = spec.Dx;
                if (spec.Dz < minZ) minZ = spec.Dz;
            }

            // A grid has at least two subcomponents on every level.
            bool isGrid = true;
            foreach (int level in levels)
            {
                int count = 0;
                foreach (MultiblockSubcomponentSpec spec in manifest.Subcomponents)
                {
                    if (spec.Dy == level) count++;
                }
                if (count < 2)
                {
                    isGrid = false;
                    break;
                }
            }

            string levelWord = isGrid
                ? GridLevelWord(rank, levels.Count)
                : StackLevelWord(rank, levels.Count);
            // A piece alone on its level gets no side word; with a single level it can return an
            // empty label.
            if (sameLevelCount <= 1) return levelWord;

            bool nautical = IsNauticalStyle(manifest);
            string sideWord;
            // The x axis decides the side whenever it varies, or when neither axis varies; z is
            // used only when the pieces on the level differ in z alone.
            if (variesX || !variesZ)
            {
                // The side is binary against the level's minimum, so three or more pieces in a row
                // share one label for all but the lowest.
                if (sub.Dx > minX)
                    sideWord = nautical ? (EastIsPort ? "port" : "starboard") : (EastIsViewerLeft ? "left" : "right");
                else
                    sideWord = nautical ? (EastIsPort ? "starboard" : "port") : (EastIsViewerLeft ? "right" : "left");
            }
            else
            {
                if (sub.Dz > minZ)
                    sideWord = nautical ? (ForeIsPlusZ ? "fore" : "aft") : (ForeIsPlusZ ? "near" : "far");
                else
                    sideWord = nautical ? (ForeIsPlusZ ? "aft" : "fore") : (ForeIsPlusZ ? "far" : "near");
            }

            if (!string.IsNullOrEmpty(levelWord)) return levelWord + "-" + sideWord;
            return sideWord;
        }

        public static bool IsNauticalStyle(MultiblockManifest manifest)
        {
            return manifest != null
                && string.Equals(manifest.LabelStyle, LABEL_STYLE_NAUTICAL, StringComparison.OrdinalIgnoreCase);
        }

        private static string GridLevelWord(int rank, int levelCount)
        {
            // A one-level structure has no level word, so labels on it are side words alone.
            if (levelCount <= 1) return "";
            if (levelCount == 2) return rank == 0 ? "lower" : "upper";
            if (rank == 0) return "lower";
            if (rank == levelCount - 1) return "upper";
            if (levelCount == 3) return "middle";
            // Ranks are shown 1-based, so the third of five grid levels reads "level 3".
            return $"level {rank + 1}";
        }

        private static string StackLevelWord(int rank, int levelCount)
        {
            if (levelCount <= 1) return "";
            if (rank == 0) return "base";
            if (rank == levelCount - 1) return "top";
            if (levelCount == 3) return "middle";
            // With four stack levels, the two inner ranks become lower (1) and upper (2), between
            // base and top.
            if (levelCount == 4) return rank == 1 ? "lower" : "upper";
            return $"level {rank + 1}";
        }
    }


    /// <summary>One voxel-derived member block of a founding assembly.</summary>
    public readonly struct FootprintMember
    {
        public readonly BlockPos Pos;
        public readonly string ManifestId;
        public readonly string SubId;
        public readonly int Rotation;

        public FootprintMember(BlockPos pos, string manifestId, string subId, int rotation)
        {
            Pos = pos;
            ManifestId = manifestId;
            SubId = subId;
            Rotation = rotation;
        }
    }

    /// <summary>
    /// One founding assembly: its manifest, anchor and rotation, the member
    /// positions, and the template cells that hold no block.
    /// </summary>
    public sealed class FootprintAssembly
    {
        public MultiblockManifest Manifest { get; }
        public BlockPos Anchor { get; }
        public int Rotation { get; }
        /// <summary>The shape-template members.</summary>
        public IReadOnlyList<BlockPos> MemberPositions { get; }
        /// <summary>
        /// Template cells with no block: the positions whose shape-template
        /// slots are still empty.
        /// </summary>
        public IReadOnlyList<(BlockPos pos, MultiblockSubcomponentSpec spec)> EmptySlots { get; }
        /// <summary>
        /// True when two assemblies claim a common position: neither may
        /// advance until the shape changes.
        /// </summary>
        public bool Conflicted { get; internal set; }

        internal FootprintAssembly(
            MultiblockManifest manifest,
            BlockPos anchor,
            int rotation,
            IReadOnlyList<BlockPos> memberPositions,
            IReadOnlyList<(BlockPos pos, MultiblockSubcomponentSpec spec)> emptySlots)
        {
            Manifest = manifest;
            Anchor = anchor;
            Rotation = rotation;
            MemberPositions = memberPositions;
            EmptySlots = emptySlots;
        }
    }

    /// <summary>
    /// A pure-data snapshot of the current founding map: the assemblies and
    /// a content hash.
    /// </summary>
    public sealed class FootprintPlan
    {
        public IReadOnlyList<FootprintAssembly> Assemblies { get; }
        public int ContentHash { get; }

        internal FootprintPlan(IReadOnlyList<FootprintAssembly> assemblies, int contentHash)
        {
            Assemblies = assemblies;
            ContentHash = contentHash;
        }

        public static readonly FootprintPlan Empty =
            new FootprintPlan(Array.Empty<FootprintAssembly>(), 0);
    }
}
