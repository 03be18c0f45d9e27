using System.Collections.Generic;

namespace RenteVo.Shipwright.Seating
{
    /// <summary>Per-seat classification row.</summary>
    public sealed class ShipSeatRow
    {
        /// <summary>
        /// Rows are filled by the reconciler's Inspect and ResolveProbe; the defaults show up in a
        /// row whose probe never got that far.
        /// </summary>
        public string SeatId = "";
        public string PassengerLabel = "none";
        public bool AnchorParsed;
        public int AnchorX, AnchorY, AnchorZ;
        public string BlockLabel = "-";
        public string BlockEntityLabel = "-";
        public bool HasPassenger;
        public bool ConfigPresent;
        /// <summary>
        /// A probe of ClaimedElsewhereOnShip with verdict Live is a seat whose id has drifted from
        /// its fixture.
        /// </summary>
        public ShipSeatAnchorProbe Probe;
        public ShipSeatVerdict Verdict;
        public string Note = "";
    }

    public sealed class ShipSeatSweepResult
    {
        public int OccupiedCount;
        public int UnknownCount;
        public int LiveCount;
        // Live only because a live fixture elsewhere on this ship claims the seat id while
        // nothing at its encoded anchor does.
        public int DriftedIdCount;
        public bool DeferredForMountedRider;
        public List<ShipSeatRow> Rows = new List<ShipSeatRow>();
        /// <summary>
        /// A set, so a repeated stale id is removed at most once per sweep.
        /// </summary>
        public HashSet<string> StaleIds = new HashSet<string>();
        public List<string> RemovedIds = new List<string>();
    }
}
