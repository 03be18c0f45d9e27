using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Idol
{
    /// <summary>
    /// Validation logic for idol templates, qualification checks, and
    /// Y-rotation / mirroring of chiseled-block voxel data.
    ///
    /// COORDINATE CONVENTION (matches native BlockEntityMicroBlock):
    ///
    ///   The chisel grid is 16x16x16 voxels per block, indexed as
    ///   X + Y*16 + Z*16*16. Each cuboid is packed into a uint via
    ///   BlockEntityMicroBlock.ToUint(x1, y1, z1, x2, y2, z2, mat)
    ///   using 4 bits per coordinate and the material index in the top byte.
    ///
    /// YAW ROTATION CONVENTION:
    ///
    ///   `RotateCuboidsY(uints, n)` rotates every cuboid by n * 90 degrees
    ///   clockwise when viewed from above.
    /// </summary>
    public static class IdolValidator
    {
        /// <summary>Native MicroBlock/ChiseledBlock axis dimension.</summary>
        public const int GRID_SIZE = 16;

        /// <summary>16x16x16 = 4096 voxel cells per idol.</summary>
        public const int GRID_TOTAL = GRID_SIZE * GRID_SIZE * GRID_SIZE;

        /// <summary>"Novice" tier name.</summary>
        public const string TIER_NOVICE = "novice";
        /// <summary>"Practiced" tier name.</summary>
        public const string TIER_PRACTICED = "practiced";
        /// <summary>"Skilled" tier name.</summary>
        public const string TIER_SKILLED = "skilled";
        /// <summary>"Master" tier name.</summary>
        public const string TIER_MASTER = "master";

        /// <summary>
        /// Tier ladder array, shared by reference with IdolTiers.IDOL_ORDER.
        /// </summary>
        public static readonly string[] TIER_ORDER = RenteVo.Util.IdolTiers.IDOL_ORDER;

        /// <summary>
        /// Material value in <see cref="ExpandCuboidsMaterial"/> for voxels
        /// that are empty.
        /// </summary>
        public const byte EMPTY_MATERIAL = 255;

        /// <summary>
        /// Cached on first use by GetWireframeTemplateRotation so the reflection lookup runs once;
        /// stays null if the field is not found, and every later call then repeats the lookup and
        /// reads rotation as 0.
        /// </summary>
        private static FieldInfo _microBlockRotationYField;

        /// <summary>
        /// Return the tier preceding <paramref name="currentTier"/> in
        /// <see cref="TIER_ORDER"/>, <see cref="TIER_NOVICE"/> when no tier is
        /// given, or null if the tier is the first entry or unknown.
        /// </summary>
        public static string GetNextTierUp(string currentTier)
        {
            // A null or empty current tier means nothing has been achieved yet, so the first step
            // up is novice.
            if (string.IsNullOrEmpty(currentTier)) return TIER_NOVICE;
            int idx = Array.IndexOf(TIER_ORDER, currentTier);
            // Index 0 is the top of the ladder and -1 is an unknown tier; neither has a tier above
            // it.
            if (idx <= 0) return null;
            // The ladder runs from highest to lowest, so moving up means moving to a smaller
            // index.
            return TIER_ORDER[idx - 1];
        }

        /// <summary>
        /// True if a player at <paramref name="playerMasteryTier"/> is allowed
        /// to attempt to place or qualify an idol of <paramref name="targetIdolTier"/>.
        /// The rule is "index of mastery &lt;= index of idol" on the tier ladder;
        /// the legacy mastery names "devoted" and "elder" map to position 0.
        /// </summary>
        public static bool MasteryCoversTier(string playerMasteryTier, string targetIdolTier)
        {
            // With no target tier nothing is gated, so any mastery passes.
            if (string.IsNullOrEmpty(targetIdolTier)) return true; // No tier: no gating.
            // A missing mastery counts as novice, and unknown names are clamped by
            // ClampMasteryToIdolLadderIndex rather than rejected.
            int playerIdx = ClampMasteryToIdolLadderIndex(string.IsNullOrEmpty(playerMasteryTier) ? TIER_NOVICE : playerMasteryTier);
            int targetIdx = Array.IndexOf(TIER_ORDER, targetIdolTier);
            // An unknown target tier is always refused, even for a player whose mastery sits at
            // index 0.
            if (targetIdx < 0) return false;
            return playerIdx <= targetIdx;
        }

        /// <summary>
        /// Maps any mastery name to a ladder index that is never below zero as long as TIER_NOVICE
        /// is on the ladder.
        /// </summary>
        private static int ClampMasteryToIdolLadderIndex(string masteryTier)
        {
            int idx = Array.IndexOf(TIER_ORDER, masteryTier);
            if (idx >= 0) return idx;

            // Legacy mastery names sit at the start of the ladder.
            if (masteryTier == "devoted" || masteryTier == "elder")
                return 0;
            // Any other unknown name falls back to novice's position, which is the most
            // restrictive index.
            return Array.IndexOf(TIER_ORDER, TIER_NOVICE);
        }

        /// <summary>
        /// Fill the supplied 16x16x16 grid with filled voxels reconstructed
        /// from a flat <paramref name="cuboids"/> uint list (MicroBlock data layout).
        /// Each uint packs (x1, y1, z1, x2-1, y2-1, z2-1) using 4 bits per coordinate.
        /// </summary>
        public static void ExpandCuboids(IList<uint> cuboids, bool[] grid)
        {
            // The grid is cleared first so that callers can reuse one buffer across calls without
            // stale voxels.
            Array.Clear(grid, 0, grid.Length);
            for (int c = 0; c < cuboids.Count; c++)
            {
                uint b = cuboids[c];
                int x1 = (int)(b & 0xF);
                int y1 = (int)((b >>  4) & 0xF);
                int z1 = (int)((b >>  8) & 0xF);
                // The stored maxima are inclusive, so 1 is added to get exclusive loop bounds; a
                // nibble of 15 becomes 16, the grid edge.
                int x2 = (int)((b >> 12) & 0xF) + 1;
                int y2 = (int)((b >> 16) & 0xF) + 1;
                int z2 = (int)((b >> 20) & 0xF) + 1;

                for (int x = x1; x < x2; x++)
                {
                    for (int y = y1; y < y2; y++)
                    {
                        for (int z = z1; z < z2; z++)
                        {
                            // Overlapping cuboids just set the same cell again, so duplicates
                            // never inflate later counts.
                            grid[x + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fill a material grid with the material index carried by each packed cuboid.
        /// Unfilled voxels are <see cref="EMPTY_MATERIAL"/>.
        /// </summary>
        public static void ExpandCuboidsMaterial(IList<uint> cuboids, byte[] grid)
        {
            // Every cell starts as EMPTY_MATERIAL, so a cuboid with material index 255 cannot be
            // told apart from empty space.
            Array.Fill(grid, EMPTY_MATERIAL);
            for (int c = 0; c < cuboids.Count; c++)
            {
                uint b = cuboids[c];
                int x1 = (int)(b & 0xF);
                int y1 = (int)((b >> 4) & 0xF);
                int z1 = (int)((b >> 8) & 0xF);
                int x2 = (int)((b >> 12) & 0xF) + 1;
                int y2 = (int)((b >> 16) & 0xF) + 1;
                int z2 = (int)((b >> 20) & 0xF) + 1;
                // The top byte holds the material index; where cuboids overlap, the later one in
                // the list wins.
                byte material = (byte)((b >> 24) & 0xFF);

                for (int x = x1; x < x2; x++)
                    for (int y = y1; y < y2; y++)
                        for (int z = z1; z < z2; z++)
                            grid[x + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE] = material;
            }
        }

        /// <summary>
        /// Rotate a material voxel grid clockwise by <paramref name="rotationCount"/>
        /// * 90 degrees around the Y axis.
        /// Normalises modulo 4 so any integer rotates into [0, 3].
        /// </summary>
        public static byte[] RotateGridYMaterial(byte[] grid, int rotationCount)
        {
            // The double modulo maps negative counts too; for example -1 becomes 3.
            rotationCount = ((rotationCount % 4) + 4) % 4;
            // At zero rotation the input array itself is returned, not a copy, so changing the
            // result also changes the input.
            if (rotationCount == 0) return grid;
            var rotated = new byte[GRID_TOTAL];
            Array.Fill(rotated, EMPTY_MATERIAL);

            for (int x = 0; x < GRID_SIZE; x++)
                for (int y = 0; y < GRID_SIZE; y++)
                    for (int z = 0; z < GRID_SIZE; z++)
                    {
                        byte material = grid[x + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE];
                        if (material != EMPTY_MATERIAL)
                        {
                            // Only x and z move; y stays the same because the rotation is about
                            // the vertical axis.
                            RotateCoordsY(x, z, rotationCount, out int nx, out int nz);
                            rotated[nx + y * GRID_SIZE + nz * GRID_SIZE * GRID_SIZE] = material;
                        }
                    }
            return rotated;
        }

        /// <summary>
        /// Rotate a boolean voxel grid clockwise by <paramref name="rotationCount"/>
        /// * 90 degrees around the Y axis.
        /// Normalises modulo 4 so any integer rotates into [0, 3].
        /// </summary>
        public static bool[] RotateGridY(bool[] grid, int rotationCount)
        {
            rotationCount = ((rotationCount % 4) + 4) % 4;
            // At zero rotation the input array itself is returned, not a copy.
            if (rotationCount == 0) return grid;
            var rotated = new bool[GRID_TOTAL];

            for (int x = 0; x < GRID_SIZE; x++)
                for (int y = 0; y < GRID_SIZE; y++)
                    for (int z = 0; z < GRID_SIZE; z++)
                    {
                        if (grid[x + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE])
                        {
                            RotateCoordsY(x, z, rotationCount, out int nx, out int nz);
                            rotated[nx + y * GRID_SIZE + nz * GRID_SIZE * GRID_SIZE] = true;
                        }
                    }
            return rotated;
        }

        /// <summary>
        /// Rotate a uint[] MicroBlock cuboid array clockwise by
        /// <paramref name="rotationCount"/> * 90 degrees around Y.
        /// </summary>
        public static uint[] RotateCuboidsY(uint[] cuboids, int rotationCount)
        {
            // A null input gives an empty array rather than an exception.
            if (cuboids == null) return Array.Empty<uint>();
            rotationCount = ((rotationCount % 4) + 4) % 4;
            // Even at zero rotation a new copy is returned, unlike the grid rotators, so callers
            // may change the result freely.
            if (rotationCount == 0)
            {
                var copy = new uint[cuboids.Length];
                Array.Copy(cuboids, copy, cuboids.Length);
                return copy;
            }

            var rotated = new uint[cuboids.Length];
            var c = new CuboidWithMaterial();
            for (int i = 0; i < cuboids.Length; i++)
            {
                BlockEntityMicroBlock.FromUint(cuboids[i], c);
                // These bounds come from the native cuboid, and the code treats X2 and Z2 as
                // exclusive; that is why the mapping uses GRID_SIZE minus a bound instead of 15
                // minus it.
                int minX = c.X1;
                int maxX = c.X2;
                int minZ = c.Z1;
                int maxZ = c.Z2;

                int newMinX, newMaxX, newMinZ, newMaxZ;
                switch (rotationCount)
                {
                    case 1: // 90 deg CW around +Y.
                        // For example, a cuboid spanning z 2..5 becomes x 11..14: the old maximum
                        // gives the new minimum, so min stays no greater than max.
                        newMinX = GRID_SIZE - maxZ;
                        newMaxX = GRID_SIZE - minZ;
                        newMinZ = minX;
                        newMaxZ = maxX;
                        break;
                    case 2: // 180 deg
                        newMinX = GRID_SIZE - maxX;
                        newMaxX = GRID_SIZE - minX;
                        newMinZ = GRID_SIZE - maxZ;
                        newMaxZ = GRID_SIZE - minZ;
                        break;
                    default: // 270 deg
                        newMinX = minZ;
                        newMaxX = maxZ;
                        newMinZ = GRID_SIZE - maxX;
                        newMaxZ = GRID_SIZE - minX;
                        break;
                }

                // Y and material go through unchanged, and only the plan footprint is remapped.
                rotated[i] = BlockEntityMicroBlock.ToUint(
                    newMinX, c.Y1, newMinZ,
                    newMaxX, c.Y2, newMaxZ,
                    c.Material
                );
            }
            return rotated;
        }

        /// <summary>
        /// Map a voxel coordinate <paramref name="x"/>, <paramref name="z"/>
        /// in the 16x16 plan onto its location after being rotated
        /// clockwise by <paramref name="rotationCount"/> * 90 degrees around
        /// the Y axis.
        /// </summary>
        private static void RotateCoordsY(int x, int z, int rotationCount, out int nx, out int nz)
        {
            switch (rotationCount)
            {
                case 1:
                    // Voxel indices run 0..15, so a reflection here is 15 - v; the cuboid code
                    // uses 16 - bound on exclusive edges instead.
                    nx = 15 - z;
                    nz = x;
                    break;
                case 2:
                    nx = 15 - x;
                    nz = 15 - z;
                    break;
                case 3:
                    nx = z;
                    nz = 15 - x;
                    break;
                default:
                    nx = x;
                    nz = z;
                    break;
            }
        }

        /// <summary>
        /// Mirror a native MicroBlock cuboid array across the X axis. The local
        /// template grid remains 16x16x16; each cuboid's X range is reflected
        /// around the template center without changing material.
        /// </summary>
        public static uint[] MirrorCuboidsX(uint[] cuboids)
        {
            if (cuboids == null) return Array.Empty<uint>();

            var mirrored = new uint[cuboids.Length];
            var c = new CuboidWithMaterial();
            for (int i = 0; i < cuboids.Length; i++)
            {
                BlockEntityMicroBlock.FromUint(cuboids[i], c);
                // The maxima and minima swap so the range stays ordered: x 0..4 mirrors to 12..16.
                int newMinX = GRID_SIZE - c.X2;
                int newMaxX = GRID_SIZE - c.X1;
                mirrored[i] = BlockEntityMicroBlock.ToUint(
                    newMinX, c.Y1, c.Z1, newMaxX, c.Y2, c.Z2, c.Material);
            }
            return mirrored;
        }

        /// <summary>
        /// Mirror a native MicroBlock cuboid array across the Y axis, preserving
        /// material and horizontal placement.
        /// </summary>
        public static uint[] MirrorCuboidsY(uint[] cuboids)
        {
            if (cuboids == null) return Array.Empty<uint>();

            var mirrored = new uint[cuboids.Length];
            var c = new CuboidWithMaterial();
            for (int i = 0; i < cuboids.Length; i++)
            {
                BlockEntityMicroBlock.FromUint(cuboids[i], c);
                // The vertical range is reflected, so for example a base slab at y 0..2 ends up at
                // 14..16.
                int newMinY = GRID_SIZE - c.Y2;
                int newMaxY = GRID_SIZE - c.Y1;
                mirrored[i] = BlockEntityMicroBlock.ToUint(
                    c.X1, newMinY, c.Z1, c.X2, newMaxY, c.Z2, c.Material);
            }
            return mirrored;
        }

        /// <summary>
        /// Mirror a native MicroBlock cuboid array across the Z axis. The local
        /// template grid remains 16x16x16; each cuboid's Z range is reflected
        /// around the template center without changing material.
        /// </summary>
        public static uint[] MirrorCuboidsZ(uint[] cuboids)
        {
            if (cuboids == null) return Array.Empty<uint>();

            var mirrored = new uint[cuboids.Length];
            var c = new CuboidWithMaterial();
            for (int i = 0; i < cuboids.Length; i++)
            {
                BlockEntityMicroBlock.FromUint(cuboids[i], c);
                int newMinZ = GRID_SIZE - c.Z2;
                int newMaxZ = GRID_SIZE - c.Z1;
                mirrored[i] = BlockEntityMicroBlock.ToUint(
                    c.X1, c.Y1, newMinZ, c.X2, c.Y2, newMaxZ, c.Material);
            }
            return mirrored;
        }

        /// <summary>
        /// Reads the native private rotationY field through reflection and returns 0 when the field
        /// is missing or is not a short.
        /// </summary>
        public static int GetWireframeTemplateRotation(BlockEntityMicroBlock beMicro)
        {
            if (beMicro == null) return 0;
            var rotationField = _microBlockRotationYField
                ?? (_microBlockRotationYField = typeof(BlockEntityMicroBlock)
                    .GetField("rotationY", BindingFlags.Instance | BindingFlags.NonPublic));
            object raw = rotationField?.GetValue(beMicro);
            int rotationDegrees = raw is short n ? n : 0;
            // This keeps only whole quarter turns; & 3 wraps 360 to 0 and maps a negative value
            // such as -90 to 3.
            int quarterTurns = (rotationDegrees / 90) & 3;
            // Returns the opposite turn, for example 90 degrees gives 3, because the stored yaw is
            // undone to line the template back up.
            return (4 - quarterTurns) & 3;
        }

        /// <summary>
        /// True if every entry in <paramref name="requiredMaterials"/> is present
        /// in <paramref name="candidateMaterials"/>, after
        /// <see cref="MaterialNormalization.Normalize"/> runs on both sides.
        /// Order does not matter here.
        /// </summary>
        public static bool MaterialsPresent(string[] requiredMaterials, HashSet<string> candidateMaterials)
        {
            // Both sides are normalised, so "-we" or "-cracked" variants count as their base
            // material; a null required list counts as all present.
            var normalisedRequired = MaterialNormalization.NormalizeArray(requiredMaterials);
            var candidateNormalised = MaterialNormalization.NormalizeSet(candidateMaterials);
            for (int i = 0; i < normalisedRequired.Length; i++)
            {
                if (!candidateNormalised.Contains(normalisedRequired[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Check whether <paramref name="candidateCuboids"/> (the player's chiseled
        /// block) matches <paramref name="canonicalNextTier"/> exactly. All 4
        /// Y-rotations are checked so the player can place the block at any yaw.
        /// </summary>
        public static NextTierCheckResult CheckNextTier(
            IList<uint> candidateCuboids,
            IList<uint> canonicalNextTier)
        {
            var candidateGrid = new bool[GRID_TOTAL];
            var canonicalGrid = new bool[GRID_TOTAL];
            ExpandCuboids(candidateCuboids, candidateGrid);
            ExpandCuboids(canonicalNextTier, canonicalGrid);

            int voxelCount      = CountFilled(candidateGrid);
            int requiredVoxels  = CountFilled(canonicalGrid);

            // A cheap count check rejects most shapes before any rotation is tried.
            if (voxelCount != requiredVoxels)
            {
                return new NextTierCheckResult(
                    isExactMatch: false,
                    bestRotation: -1,
                    candidateFilled: voxelCount,
                    canonicalFilled: requiredVoxels);
            }

            // When both grids are empty every rotation matches, so 0 is reported.
            if (voxelCount == 0)
            {
                // Both empty -- match trivially at all rotations.
                return new NextTierCheckResult(isExactMatch: true, bestRotation: 0,
                    candidateFilled: 0, canonicalFilled: 0);
            }

            // The first matching rotation is returned; a symmetric shape may also match at later
            // rotations, which are never tested.
            for (int rot = 0; rot < 4; rot++)
            {
                bool[] rotated = rot == 0 ? candidateGrid : RotateGridY(candidateGrid, rot);
                if (GridsAreIdentical(rotated, canonicalGrid))
                {
                    return new NextTierCheckResult(
                        isExactMatch: true,
                        bestRotation: rot,
                        candidateFilled: voxelCount,
                        canonicalFilled: requiredVoxels);
                }
            }

            return new NextTierCheckResult(
                isExactMatch: false,
                bestRotation: -1,
                candidateFilled: voxelCount,
                canonicalFilled: requiredVoxels);
        }

        /// <summary>
        /// Compare the player's idol against the geometry of the tier it was
        /// placed at. Similarity is the best overlap over the 4 yaw rotations,
        /// divided by the larger of the two filled-voxel counts. The idol is
        /// ruined when similarity falls below <paramref name="ruinThreshold"/>.
        /// </summary>
        public static RuinCheckResult CheckRuinThreshold(
            IList<uint> candidateCuboids,
            IList<uint> canonicalPlacedTier,
            float ruinThreshold = 0.5f)
        {
            var candidateGrid = new bool[GRID_TOTAL];
            var canonicalGrid = new bool[GRID_TOTAL];
            ExpandCuboids(candidateCuboids, candidateGrid);
            ExpandCuboids(canonicalPlacedTier, canonicalGrid);

            int candidateCount = CountFilled(candidateGrid);
            int canonicalCount = CountFilled(canonicalGrid);

            // Two empty grids are treated as identical, with similarity 1, and are never ruined.
            if (canonicalCount == 0 && candidateCount == 0)
            {
                // Both empty -- nothing to lose.
                return new RuinCheckResult(1f, false, 0, ruinThreshold);
            }

            if (canonicalCount == 0 || candidateCount == 0)
            {
                // Exactly one empty grid gives similarity 0; whether that counts as ruin still
                // depends on the threshold, so a threshold of 0 or below is never ruined.
                return new RuinCheckResult(0f, 0f < ruinThreshold, -1, ruinThreshold);
            }

            float bestSimilarity = 0f;
            int bestRotation = 0;
            for (int rot = 0; rot < 4; rot++)
            {
                bool[] rotated = rot == 0 ? candidateGrid : RotateGridY(candidateGrid, rot);
                int matching = CountMatching(rotated, canonicalGrid);
                // Dividing by the larger count penalises both missing voxels and extra ones: 40
                // shared out of 50 candidate and 80 template voxels gives 0.5.
                int denominator = Math.Max(candidateCount, canonicalCount);
                float similarity = (float)matching / denominator;
                // With a strict greater-than, ties keep the earliest rotation, and a zero overlap
                // everywhere reports rotation 0.
                if (similarity > bestSimilarity)
                {
                    bestSimilarity = similarity;
                    bestRotation = rot;
                }
            }

            return new RuinCheckResult(bestSimilarity, bestSimilarity < ruinThreshold, bestRotation, ruinThreshold);
        }

        /// <summary>
        /// Element-wise equality for two bool[] grids. Returns false if the
        /// lengths differ.
        /// </summary>
        private static bool GridsAreIdentical(bool[] a, bool[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        /// <summary>Count of <c>true</c> entries in a voxel grid.</summary>
        public static int CountFilled(bool[] grid)
        {
            int filled = 0;
            for (int i = 0; i < grid.Length; i++)
            {
                if (grid[i]) filled++;
            }
            return filled;
        }

        /// <summary>
        /// Count of voxel positions filled in BOTH a candidate (player's idol)
        /// and a template grid. Single pass over GRID_TOTAL cells.
        /// </summary>
        public static int CountMatching(bool[] candidate, bool[] template)
        {
            int matching = 0;
            // The loop runs over GRID_TOTAL and not over the array lengths, so both arrays must
            // hold at least 4096 cells.
            for (int i = 0; i < GRID_TOTAL; i++)
            {
                if (candidate[i] && template[i]) matching++;
            }
            return matching;
        }
    }

    /// <summary>
    /// Outcome of a next-tier validation pass, including the rotation at
    /// which the candidate matched.
    /// </summary>
    public readonly struct NextTierCheckResult
    {
        /// <summary>True if the candidate matched the required geometry at one of the 4 yaw rotations.</summary>
        public readonly bool IsExactMatch;
        /// <summary>Number of 90-degree clockwise rotations that produced the match (0-3), or -1 if no match found.</summary>
        public readonly int BestRotation;
        /// <summary>Count of filled voxels discovered in the candidate grid.</summary>
        public readonly int CandidateFilled;
        /// <summary>Count of filled voxels required by the canonical tier.</summary>
        public readonly int CanonicalFilled;

        public NextTierCheckResult(bool isExactMatch, int bestRotation, int candidateFilled, int canonicalFilled)
        {
            IsExactMatch    = isExactMatch;
            BestRotation    = bestRotation;
            CandidateFilled = candidateFilled;
            CanonicalFilled = canonicalFilled;
        }
    }

    /// <summary>
    /// Outcome of a ruin threshold check: whether the idol's geometry has
    /// drifted from its template past the ruin threshold.
    /// </summary>
    public readonly struct RuinCheckResult
    {
        /// <summary>Matching ratio between candidate and template grids. Range [0.0, 1.0].</summary>
        public readonly float Similarity;
        /// <summary>True if <see cref="Similarity"/> dropped below <see cref="RuinThreshold"/>.</summary>
        public readonly bool IsRuined;
        /// <summary>Yaw rotation (0,1,2,3) that produced the highest similarity, or -1 if exactly one grid was empty.</summary>
        public readonly int BestRotation;
        /// <summary>Threshold used; the idol is ruined when Similarity &lt; this.</summary>
        public readonly float RuinThreshold;

        public RuinCheckResult(float similarity, bool isRuined, int bestRotation, float ruinThreshold)
        {
            Similarity     = similarity;
            IsRuined       = isRuined;
            BestRotation   = bestRotation;
            RuinThreshold  = ruinThreshold;
        }
    }
}
