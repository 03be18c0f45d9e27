using System.Collections.Generic;
using System.Linq;
using RenteVo.Idol;

namespace RenteVo.Gui
{
    /// <summary>
    /// The idol legend's segment picker: a multiblock's segments laid out as grids, one slice per
    /// deck (distinct height), columns and rows from the segments' x and z offsets. Nautical builds
    /// are viewed from the helm: fore at the top, port on the left.
    /// </summary>
    public sealed class SegmentPickerModel
    {
        public IReadOnlyList<SegmentPickerSlice> Slices { get; private set; } = new List<SegmentPickerSlice>();
        public int GridWidth { get; private set; }
        public int GridHeight { get; private set; }
        public bool Nautical { get; private set; }

        /// <summary>The slice holding the segment, or 0 when no slice does.</summary>
        public int SliceIndexOfSegment(string subcomponentId)
        {
            for (int i = 0; i < Slices.Count; i++)
                if (Slices[i].Cells.Any(c => string.Equals(c.SubcomponentId, subcomponentId, System.StringComparison.OrdinalIgnoreCase))) return i;
            return 0;
        }

        public static SegmentPickerModel Build(MultiblockManifest manifest)
        {
            var model = new SegmentPickerModel { Nautical = MultiblockFacing.IsNauticalStyle(manifest) };
            var subs = manifest?.Subcomponents ?? new List<MultiblockSubcomponentSpec>();
            if (subs.Count == 0) return model;
            int minX = subs.Min(s => s.Dx), maxX = subs.Max(s => s.Dx), minZ = subs.Min(s => s.Dz), maxZ = subs.Max(s => s.Dz);
            model.GridWidth = maxX - minX + 1;
            model.GridHeight = maxZ - minZ + 1;
            bool flipX = model.Nautical && MultiblockFacing.EastIsViewerLeft, flipZ = model.Nautical && MultiblockFacing.ForeIsPlusZ;
            var decks = subs.Select(s => s.Dy).Distinct().OrderBy(y => y).ToList();
            model.Slices = decks.Select((dy, level) => new SegmentPickerSlice(
                decks.Count == 1 ? "" : (model.Nautical ? "Deck " : "Level ") + (level + 1),
                subs.Select((s, index) => (s, index)).Where(t => t.s.Dy == dy).Select(t => new SegmentPickerCell(
                    t.s.Id, MultiblockSegmentNames.SegmentWord(manifest, t.s),
                    flipX ? maxX - t.s.Dx : t.s.Dx - minX, flipZ ? maxZ - t.s.Dz : t.s.Dz - minZ, t.index)).ToList())).ToList();
            return model;
        }
    }
}
