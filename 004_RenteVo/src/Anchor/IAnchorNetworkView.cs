/*
 * Query contract over anchor records: look one up by signature, list or count an owner's anchors,
 * read an owner's network geometry, and enumerate every record.
 */
using Vintagestory.API.MathTools;
using System.Collections.Generic;

namespace RenteVo.Anchor;

public interface IAnchorNetworkView
{
    bool TryGet(string signature, out AnchorRecord record);
    IReadOnlyList<AnchorRecord> GetOwnedBy(string ownerUid, bool includeDestroyed = false);
    int CountPlaced(string ownerUid);
    int PeakSinceClean(string ownerUid);
    AnchorNetworkGeometry GetNetworkGeometry(string ownerUid);
    IEnumerable<AnchorRecord> AllRecords();
}
