/*
 * Per-player wound queries: the wound list, the active burden, suppression at a time given in
 * total days, and the union of wound glyphs.
 */
using System.Collections.Generic;

namespace RenteVo.Anchor;

public interface IWoundLedgerView
{
    IReadOnlyList<AnchorWoundView> GetWounds(string playerUid);
    int ActiveBurden(string playerUid);
    bool IsSuppressed(string playerUid, double nowTotalDays);
    IReadOnlyCollection<string> WoundGlyphUnion(string playerUid);
}
