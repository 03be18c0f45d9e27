/*
 * Returns the strings from a glyph alphabet that are visible at a given latitude.
 */
using System.Collections.Generic;

namespace RenteVo.Anchor;

public interface IGlyphVisibilityClassifier
{
    List<string> FilterVisible(double latitude, IReadOnlyList<string> alphabet);
}
