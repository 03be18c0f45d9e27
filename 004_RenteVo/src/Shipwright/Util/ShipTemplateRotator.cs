/*
 * Rotates a loaded ship template about the vertical axis and counts what changed. RotateInPlace
 * visits each cell once. For every cell, RotateXZ moves the X/Z position inside the bounding box
 * and RotateBlockCodeSuffix swaps direction suffixes in the block code and decor codes.
 * RotateDecorFaceKey turns horizontal decor faces, and TryRotateMicroblockTree decodes block
 * entity data so that microblock cuboids can turn too. Each step increments a counter in the
 * returned RotationReport, which ToChatLine turns into one chat message listing the block entity
 * codes that could not be rotated.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using RenteVo.Systems;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Counters that RotateInPlace fills while it walks the cells; a fresh report is created for
    /// each call.
    /// </summary>
    public sealed class RotationReport
    {
        public int Rotations;
        public int CellsRotated;
        public int BlockCodesRemapped;
        public int MicroblockCellsRotated;
        public int DecorFacesRemapped;
        public int BeCellsPassedThrough;
        /// <summary>
        /// A set, so each block code is listed once and Count gives the number of distinct types.
        /// Codes are recorded after suffix remapping, so they show the rotated code.
        /// </summary>
        public HashSet<string> SkippedBeBlockCodes { get; } = new HashSet<string>();

        public string ToChatLine()
        {
            // For example, Rotations = 3 yields "Rotated 270°". The block entity sentence is added
            // only when at least one cell was passed through.
            int degrees = Rotations * 90;
            var sb = new System.Text.StringBuilder();
            sb.Append($"Rotated {degrees}°: ");
            sb.Append($"{CellsRotated} cells, ");
            sb.Append($"{BlockCodesRemapped} block-code suffix(es), ");
            sb.Append($"{MicroblockCellsRotated} microblock(s), ");
            sb.Append($"{DecorFacesRemapped} decor face(s).");
            if (BeCellsPassedThrough > 0)
            {
                sb.Append($" Passed-through {BeCellsPassedThrough} BE cell(s) " +
                          $"of {SkippedBeBlockCodes.Count} distinct type(s) " +
                          $"(orientation may need manual fix after paste): " +
                          $"{string.Join(", ", SkippedBeBlockCodes)}.");
            }
            return sb.ToString();
        }
    }

    // Rotates a ShipTemplate in place by 0..3 quarter-turns around Y,
    // normalizing the result so its bounding box starts at X=Z=0.
    // Geometry + decors + microblock cuboids rotate analytically; other BE
    // state is passed through verbatim, so orientation-dependent BEs may
    // need follow-up.
    public static class ShipTemplateRotator
    {
        // Block-code suffix maps per quarter-turn CW around Y.
        // rotations=1 = 90°, 2 = 180°, 3 = 270°.
        private static readonly Dictionary<string, string>[] SuffixMaps =
        {
            // r=0: identity (kept so indexing is intuitive).
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            // r=1: 90° CW. north->east, east->south, south->west, west->north.
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "-north", "-east" },  { "-east",  "-south" },
                { "-south", "-west" },  { "-west",  "-north" },
                { "-ns",    "-we" },    { "-we",    "-ns" },
                { "-ud",    "-ud" },    { "-up",    "-up" }, { "-down", "-down" }
            },
            // r=2: 180°.
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "-north", "-south" }, { "-south", "-north" },
                { "-east",  "-west" },  { "-west",  "-east" },
                { "-ns",    "-ns" },    { "-we",    "-we" },
                { "-ud",    "-ud" },    { "-up",    "-up" }, { "-down", "-down" }
            },
            // r=3: 270° CW (= 90° counter-CW).
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "-north", "-west" },  { "-west",  "-south" },
                { "-south", "-east" },  { "-east",  "-north" },
                { "-ns",    "-we" },    { "-we",    "-ns" },
                { "-ud",    "-ud" },    { "-up",    "-up" }, { "-down", "-down" }
            }
        };

        public static RotationReport RotateInPlace(ShipTemplate template, int rotations)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            // The range check runs before the template is touched, so a rejected call leaves the
            // template unchanged.
            if (rotations < 0 || rotations > 3)
                throw new ArgumentOutOfRangeException(nameof(rotations),
                    "rotations must be 0, 1, 2, or 3 (= 0/90/180/270 degrees CW around Y).");

            var report = new RotationReport { Rotations = rotations };
            // Zero turns returns an all-zero report and leaves the template as it was, including a
            // bounding box that is not moved to the origin.
            if (rotations == 0) return report;

            // Extents are inclusive; for example, min X 2 and max X 6 give volX 5. Y is never read
            // because rotation about Y leaves it unchanged.
            int minX = template.BoundingBoxMin.X;
            int minZ = template.BoundingBoxMin.Z;
            int volX = template.BoundingBoxMax.X - minX + 1;
            int volZ = template.BoundingBoxMax.Z - minZ + 1;

            for (int i = 0; i < template.Cells.Count; i++)
            {
                var cell = template.Cells[i];
                // Each cell is expected to lie inside the bounding box, so relX is in 0..volX-1
                // and relZ is in 0..volZ-1.
                int relX = cell.Lx - minX;
                int relZ = cell.Lz - minZ;
                // Example: volX 5, volZ 3, one turn, relative (4, 0) becomes (2, 4), which fits
                // the new extents X 3 and Z 5.
                RotateXZ(relX, relZ, volX, volZ, rotations, out int newX, out int newZ);
                cell.Lx = newX;
                cell.Lz = newZ;
                report.CellsRotated++;

                string rotatedCode = RotateBlockCodeSuffix(cell.BlockCode, rotations);
                // A reference comparison works because RotateBlockCodeSuffix returns the same
                // instance when nothing changes; invariant suffixes such as "-up" are therefore
                // not counted as remapped.
                if (!ReferenceEquals(rotatedCode, cell.BlockCode))
                {
                    cell.BlockCode = rotatedCode;
                    report.BlockCodesRemapped++;
                }

                // Every cell with block entity data lands in exactly one counter: rotated
                // microblock or passed through.
                if (cell.BeDataB64 != null)
                {
                    if (TryRotateMicroblockTree(cell, rotations))
                        report.MicroblockCellsRotated++;
                    else
                    {
                        report.BeCellsPassedThrough++;
                        report.SkippedBeBlockCodes.Add(cell.BlockCode);
                    }
                }

                if (cell.Decors != null && cell.Decors.Count > 0)
                {
                    // Face keys map one to one, so the rebuilt dictionary has no collisions. Every
                    // entry is counted, including up and down faces whose key stays the same.
                    var newDecors = new Dictionary<int, string>(cell.Decors.Count);
                    foreach (var kv in cell.Decors)
                    {
                        int newKey = RotateDecorFaceKey(kv.Key, rotations);
                        string rotatedDecorCode = RotateBlockCodeSuffix(kv.Value, rotations);
                        newDecors[newKey] = rotatedDecorCode;
                        report.DecorFacesRemapped++;
                    }
                    cell.Decors = newDecors;
                }
            }

            // Rectangular hulls (volX != volZ) swap extents after 90/270.
            int newVolX, newVolZ;
            // Turns of 90° and 270° swap the X and Z extents, while 180° keeps them.
            switch (rotations)
            {
                case 1: case 3: newVolX = volZ; break;
                default: newVolX = volX; break;
            }
            switch (rotations)
            {
                case 1: case 3: newVolZ = volX; break;
                default: newVolZ = volZ; break;
            }

            // The minimum X and Z become 0 and the maximum becomes the new extent minus 1, with Y
            // bounds kept; a 5 × 3 box becomes max (2, Y, 4).
            template.BoundingBoxMin = new Vec3iData(0, template.BoundingBoxMin.Y, 0);
            template.BoundingBoxMax = new Vec3iData(newVolX - 1, template.BoundingBoxMax.Y, newVolZ - 1);

            return report;
        }

        /// <summary>
        /// Maps a position in a sizeX × sizeZ box into the box after the turn; one or three turns
        /// swap the extents. With two turns, (0, 0) in a 5 × 3 box becomes (4, 2). Any other
        /// rotations value, including 0, returns the input unchanged.
        /// </summary>
        internal static void RotateXZ(int relX, int relZ, int sizeX, int sizeZ, int rotations, out int newX, out int newZ)
        {
            switch (rotations)
            {
                case 1:
                    newX = sizeZ - 1 - relZ;
                    newZ = relX;
                    break;
                case 2:
                    newX = sizeX - 1 - relX;
                    newZ = sizeZ - 1 - relZ;
                    break;
                case 3:
                    newX = relZ;
                    newZ = sizeX - 1 - relX;
                    break;
                default:
                    newX = relX;
                    newZ = relZ;
                    break;
            }
        }

        /// <summary>
        /// Matching ignores case, but the replacement is the map's lowercase value, so "-NS"
        /// becomes "-we". Every key starts with "-" and no key is a suffix of another, so the
        /// dictionary's order does not decide the match. For example, "door-north" with one turn
        /// becomes "door-east". Null, empty, or unmatched codes and the empty zero-turn map return
        /// the input instance.
        /// </summary>
        internal static string RotateBlockCodeSuffix(string code, int rotations)
        {
            if (string.IsNullOrEmpty(code)) return code;
            var map = SuffixMaps[rotations];
            foreach (var kv in map)
            {
                if (code.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(kv.Key, kv.Value, StringComparison.OrdinalIgnoreCase))
                        return code; // round-trip equality, no allocation
                    return code.Substring(0, code.Length - kv.Key.Length) + kv.Value;
                }
            }
            return code;
        }

        /// <summary>
        /// Returns false and leaves BeDataB64 untouched when the data is not Base64, does not parse
        /// as a tree, or has no cuboids entry. On success, the whole tree is re-encoded.
        /// </summary>
        private static bool TryRotateMicroblockTree(ShipTemplateCell cell, int rotations)
        {
            if (cell.BeDataB64 == null) return false;
            byte[] raw;
            try { raw = Convert.FromBase64String(cell.BeDataB64); }
            catch (FormatException) { return false; }
            TreeAttribute tree;
            try { tree = TreeAttribute.CreateFromBytes(raw); }
            catch (Exception) { return false; }
            if (!TryRotateMicroblockCuboids(tree, rotations)) return false;
            cell.BeDataB64 = Convert.ToBase64String(tree.ToBytes());
            return true;
        }

        // Cuboid nibble layout: x1, y1, z1, x2, y2, z2 — six 4-bit fields
        // starting at bit 0; the upper byte is preserved as is. After XZ
        // rotation the (min, max) pair may flip; we re-normalize so X1<=X2
        // and Z1<=Z2.
        internal static bool TryRotateMicroblockCuboids(TreeAttribute tree, int rotations)
        {
            // A tree without an integer array under "cuboids" is not treated as microblock data,
            // so the caller reports the cell as passed through.
            var cuboidsAttr = tree["cuboids"] as IntArrayAttribute;
            if (cuboidsAttr == null) return false;

            uint[] cuboids = cuboidsAttr.AsUint;
            // An empty cuboid list counts as rotated, since there is nothing to change.
            if (cuboids == null || cuboids.Length == 0) return true;

            for (int i = 0; i < cuboids.Length; i++)
            {
                uint packed = cuboids[i];
                int x1 = (int)( packed        & 0xF);
                int y1 = (int)((packed >>  4) & 0xF);
                int z1 = (int)((packed >>  8) & 0xF);
                int x2 = (int)((packed >> 12) & 0xF);
                int y2 = (int)((packed >> 16) & 0xF);
                int z2 = (int)((packed >> 20) & 0xF);
                uint reserved = packed & 0xFF000000u;

                // The extent is 16, so coordinates mirror within 0..15. Example with one turn:
                // corners (0, 0) and (3, 15) become (15, 0) and (0, 3), so a cuboid spanning X
                // 0..3, Z 0..15 becomes X 0..15, Z 0..3 after min/max.
                RotateXZ(x1, z1, 16, 16, rotations, out int rx1, out int rz1);
                RotateXZ(x2, z2, 16, 16, rotations, out int rx2, out int rz2);
                int newX1 = Math.Min(rx1, rx2);
                int newX2 = Math.Max(rx1, rx2);
                int newZ1 = Math.Min(rz1, rz2);
                int newZ2 = Math.Max(rz1, rz2);

                uint rebuilt =
                    (uint)(((newX1 & 0xF)      ) |
                           ((y1    & 0xF) <<  4) |
                           ((newZ1 & 0xF) <<  8) |
                           ((newX2 & 0xF) << 12) |
                           ((y2    & 0xF) << 16) |
                           ((newZ2 & 0xF) << 20)) |
                    reserved;
                cuboids[i] = rebuilt;
            }

            // Stores the rotated values back under "cuboids" before the caller serializes the
            // tree.
            tree["cuboids"] = new IntArrayAttribute(cuboids);
            return true;
        }

        // Decor face keys are `number * 6 + posindex`; posindex 0..3 are
        // horizontal and rotate as a ring, while 4 / 5 are invariant under
        // Y rotation.
        internal static int RotateDecorFaceKey(int packed, int rotations)
        {
            // Example: key 13 is number 2 with posIndex 1; one turn gives posIndex 2 and key 14.
            // With one turn, posIndex 3 wraps to 0, because the & 3 acts as modulo 4 for these
            // non-negative sums.
            int posIndex = packed % 6;
            int number = packed / 6;
            if (posIndex >= 4) return packed;
            int newPos = (posIndex + rotations) & 3;
            return newPos + 6 * number;
        }
    }
}
