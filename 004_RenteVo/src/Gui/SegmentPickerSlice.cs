using System.Collections.Generic;
using System.Linq;
using RenteVo.Idol;

namespace RenteVo.Gui
{
    /// <summary>One deck of the segment picker: its tab label and its cells by grid position.</summary>
    public sealed class SegmentPickerSlice
    {
        public string TabLabel { get; }
        public IReadOnlyList<SegmentPickerCell> Cells { get; }

        public SegmentPickerSlice(string tabLabel, IReadOnlyList<SegmentPickerCell> cells)
        {
            TabLabel = tabLabel;
            Cells = cells;
        }

        public SegmentPickerCell CellAt(int col, int row) => Cells.FirstOrDefault(c => c.GridX == col && c.GridY == row);
    }
}
