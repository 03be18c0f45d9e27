using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// Builds procedural placeholder idol shapes for testing and development.
    /// </summary>
    public static class IdolShapeBuilder
    {
        /// <summary>
        /// All shapes here live in a 16x16x16 grid, flat index x + y*16 + z*256.
        /// </summary>
        private const int GRID_SIZE = 16;
        private const int GRID_TOTAL = GRID_SIZE * GRID_SIZE * GRID_SIZE;

        /// <summary>
        /// Builds a placeholder ward idol shape: a blocky stepped shape
        /// that's recognizable but distinct from the blaze idol.
        /// </summary>
        public static uint[] GeneratePlaceholderWardIdol()
        {
            var grid = new bool[GRID_TOTAL];

            // Base: wide platform
            FillRegion(grid, 5, 0, 5, 11, 10, 11);

            // Body: narrower column
            FillRegion(grid, 6, 10, 6, 10, 13, 10);

            // Hollow the top of the body
            ClearRegion(grid, 7, 12, 7, 9, 13, 9);
            // Eye slit
            ClearVoxel(grid, 7, 11, 8);
            // Together with the voxel before it, this cuts a two-voxel slit at y 11, z 8.
            ClearVoxel(grid, 8, 11, 8); // both voxels in front face

            // Compress to cuboids
            return CompressToUintCuboids(grid, materialIndex: 0);
        }
        /// <summary>
        /// Takes a reference voxel array and produces a degraded version
        /// with a target match score (0.0 = empty, 1.0 = perfect copy).
        /// Removes voxels at random, favoring removal from edges and ornamental areas.
        /// </summary>
        public static uint[] DegradeShape(uint[] referenceVoxels, float targetMatchScore)
        {
            // Region bounds are exclusive at the upper end, so the base fills x and z 5..10 and y
            // 0..9.
            var referenceGrid = new bool[GRID_TOTAL];
            IdolValidator.ExpandCuboids(referenceVoxels, referenceGrid);

            // Start with a copy of the reference
            var degradedGrid = (bool[])referenceGrid.Clone();
            int totalRefVoxels = IdolValidator.CountFilled(referenceGrid);

            // An empty reference returns an empty array whatever the score.
            if (totalRefVoxels == 0)
                return Array.Empty<uint>();

            if (targetMatchScore < 0f) targetMatchScore = 0f;
            if (targetMatchScore > 1f) targetMatchScore = 1f;

            // Truncation rounds the removal count down; 100 voxels at score 0.73 gives 27
            // removals, leaving 73.
            int voxelsToRemove = (int)(totalRefVoxels * (1f - targetMatchScore));
            // A score of 1, or a shape too small for any removal, returns an unchanged copy of the
            // input.
            if (voxelsToRemove <= 0)
                return (uint[])referenceVoxels.Clone();

            // Get all filled indices, sorted by fewest neighbors first
            // (edge/ornamental voxels get removed before structural core)
            var filled = new List<int>(totalRefVoxels);
            for (int i = 0; i < GRID_TOTAL; i++)
                if (degradedGrid[i]) filled.Add(i);

            // Randomize the tiebreak order first (so same-neighbor-count voxels aren't always same order)
            var rng = new Random(42); // fixed seed for reproducible test runs
            // Neighbor counts are taken from the unmodified grid, so the order is set before any
            // voxel is removed.
            filled.Sort((a, b) =>
            {
                int nA = CountNeighbors(degradedGrid, a);
                int nB = CountNeighbors(degradedGrid, b);
                int cmp = nA.CompareTo(nB);
                // For same neighbor count, randomize order instead of deterministic index
                return cmp == 0 ? rng.Next(-1, 2) : cmp;
            });

            // Remove lowest-neighbor voxels until target reached
            int removed = 0;
            // Removal stops after the count is reached, taking voxels from the front of the sorted
            // list.
            for (int i = 0; i < filled.Count && removed < voxelsToRemove; i++)
            {
                degradedGrid[filled[i]] = false;
                removed++;
            }

            return CompressToUintCuboids(degradedGrid, materialIndex: 0);
        }

        /// <summary>
        /// Generates a degraded ward idol for testing ruin detection.
        /// </summary>
        public static uint[] GenerateDegradedWardIdol(float targetMatchScore)
        {
            var reference = GeneratePlaceholderWardIdol();
            return DegradeShape(reference, targetMatchScore);
        }

        /// <summary>
        /// Upper bounds are exclusive; coordinates must stay within 0..15 or the index leaves the
        /// grid.
        /// </summary>
        private static void FillRegion(bool[] grid, int x1, int y1, int z1, int x2, int y2, int z2)
        {
            for (int x = x1; x < x2; x++)
                for (int y = y1; y < y2; y++)
                    for (int z = z1; z < z2; z++)
                        grid[x + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE] = true;
        }

        private static void ClearRegion(bool[] grid, int x1, int y1, int z1, int x2, int y2, int z2)
        {
            for (int x = x1; x < x2; x++)
                for (int y = y1; y < y2; y++)
                    for (int z = z1; z < z2; z++)
                        grid[x + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE] = false;
        }

        private static void ClearVoxel(bool[] grid, int x, int y, int z)
        {
            grid[x + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE] = false;
        }

        /// <summary>
        /// Each axis is bounds-checked so a voxel on a grid face never reads a wrapped neighbor
        /// from the next row or plane.
        /// </summary>
        private static int CountNeighbors(bool[] grid, int flatIndex)
        {
            int x = flatIndex % GRID_SIZE;
            int y = (flatIndex / GRID_SIZE) % GRID_SIZE;
            int z = flatIndex / (GRID_SIZE * GRID_SIZE);
            int n = 0;
            if (x > 0 && grid[flatIndex - 1]) n++;
            if (x < 15 && grid[flatIndex + 1]) n++;
            if (y > 0 && grid[flatIndex - GRID_SIZE]) n++;
            if (y < 15 && grid[flatIndex + GRID_SIZE]) n++;
            if (z > 0 && grid[flatIndex - GRID_SIZE * GRID_SIZE]) n++;
            if (z < 15 && grid[flatIndex + GRID_SIZE * GRID_SIZE]) n++;
            return n;
        }

        public static uint[] CompressToUintCuboids(bool[] grid, byte materialIndex)
        {
            // A copy is consumed so the caller's grid is left unchanged.
            var workGrid = (bool[])grid.Clone();
            var results = new System.Collections.Generic.List<uint>();

            for (int z = 0; z < GRID_SIZE; z++)
            for (int y = 0; y < GRID_SIZE; y++)
            for (int x = 0; x < GRID_SIZE; x++)
            {
                int flat = x + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE;
                if (!workGrid[flat]) continue;

                // Greedily extend in X
                int x2 = x + 1;
                // Extending X, then Y over the whole row, then Z over the whole plane keeps each
                // cuboid fully filled; the result is greedy, not minimal.
                while (x2 < GRID_SIZE && workGrid[x2 + y * GRID_SIZE + z * GRID_SIZE * GRID_SIZE])
                    x2++;

                // Greedily extend in Y
                int y2 = y + 1;
                while (y2 < GRID_SIZE)
                {
                    bool rowFull = true;
                    for (int ax = x; ax < x2 && rowFull; ax++)
                    {
                        if (!workGrid[ax + y2 * GRID_SIZE + z * GRID_SIZE * GRID_SIZE])
                            rowFull = false;
                    }
                    if (!rowFull) break;
                    y2++;
                }

                // Greedily extend in Z
                int z2 = z + 1;
                while (z2 < GRID_SIZE)
                {
                    bool planeFull = true;
                    for (int ay = y; ay < y2 && planeFull; ay++)
                    for (int ax = x; ax < x2 && planeFull; ax++)
                    {
                        if (!workGrid[ax + ay * GRID_SIZE + z2 * GRID_SIZE * GRID_SIZE])
                            planeFull = false;
                    }
                    if (!planeFull) break;
                    z2++;
                }

                // Clear the region from the work grid
                for (int cz = z; cz < z2; cz++)
                for (int cy = y; cy < y2; cy++)
                for (int cx = x; cx < x2; cx++)
                    workGrid[cx + cy * GRID_SIZE + cz * GRID_SIZE * GRID_SIZE] = false;

                // Pack into uint (4 bits per coord, 0-15), material index in the high byte
                uint packed = (uint)(x | (y << 4) | (z << 8) | ((x2 - 1) << 12) | ((y2 - 1) << 16) | ((z2 - 1) << 20))
                            | ((uint)materialIndex << 24);
                results.Add(packed);
            }

            return results.ToArray();
        }
    }
}
