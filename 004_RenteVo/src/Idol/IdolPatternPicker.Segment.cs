using System;
using System.Linq;

namespace RenteVo.Idol
{
	/// <summary>
	/// One square in the segment picker strip. Wraps a multiblock subcomponent
	/// with its manifest index and its grid coordinate on the multiblock surface.
	/// </summary>
	public sealed class SegmentPickerCell
	{
		/// <summary>Subcomponent id from the manifest.</summary>
		public string SubcomponentId { get; }

		/// <summary>Display label for the tile.</summary>
		public string Label { get; }

		/// <summary>Grid X coordinate on the multiblock surface.</summary>
		public int GridX { get; }

		/// <summary>Grid Y coordinate on the multiblock surface.</summary>
		public int GridY { get; }

		/// <summary>Index into the manifest's Subcomponents list.</summary>
		public int ManifestIndex { get; }

		/// <summary>
		/// Values are stored as given with no validation; ManifestIndex is expected to point into
		/// the manifest's Subcomponents list.
		/// </summary>
		public SegmentPickerCell(string subcomponentId, string label, int gridX, int gridY, int manifestIndex)
		{
			SubcomponentId = subcomponentId;
			Label = label;
			GridX = gridX;
			GridY = gridY;
			ManifestIndex = manifestIndex;
		}
	}
}
