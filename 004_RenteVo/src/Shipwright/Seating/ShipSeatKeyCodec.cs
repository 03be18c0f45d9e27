/*
 * Two enums: what a probe found at a ship seat anchor, and the verdict on a seat, from NotOurs to
 * Stale.
 */
using Vintagestory.API.Datastructures;

namespace RenteVo.Shipwright.Seating;

public enum ShipSeatAnchorProbe
{
    AnchorUnreadable,
    ChunkNotLoaded,
    AnchorCellAmbiguous,
    NoFixtureAtAnchor,
    ForeignFixtureAtAnchor,
    ClaimedByOwner,
    ClaimedElsewhereOnShip,
}

public enum ShipSeatVerdict
{
    NotOurs,
    Occupied,
    Unknown,
    Live,
    Stale,
}
