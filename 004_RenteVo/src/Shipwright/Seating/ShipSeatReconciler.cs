/*
 * Finds and removes orphaned seats on a ship, meaning seats whose anchor cell no longer holds a
 * fixture that builds their config. Inspect makes one row per seat: ResolveProbe checks the id's
 * anchor against the ship's mini-dimension, and ProbeAnchor reads the block and block entity
 * there. A fallback asks the ship's fixture registries whether a fixture elsewhere claims the id,
 * and Classify turns the resulting probe into a verdict. Sweep tallies the verdicts and, when
 * allowed, removes stale seats. ScheduleLoadSweep runs two delayed sweeps so that only seats stale
 * in both are removed.
 */
using System;
using System.Collections.Generic;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Seating
{
    public static class ShipSeatReconciler
    {
        /// <summary>
        /// Delays in milliseconds: pass 1 runs LoadSweepDelayMs after scheduling and pass 2 runs
        /// ConfirmDelayMs after that, so no removal happens sooner than 15 seconds in.
        /// </summary>
        public const int LoadSweepDelayMs = 8000;
        public const int ConfirmDelayMs = 7000;

        /// <summary>
        /// Order matters. A foreign id is NotOurs even with a rider, and a rider makes any of our
        /// seats Occupied before the probe is looked at. Every probe that could mean the anchor is
        /// merely unreadable maps to Unknown, which Sweep never removes.
        /// </summary>
        public static ShipSeatVerdict Classify(string seatId, bool hasPassenger, ShipSeatAnchorProbe probe)
        {
            if (!ShipSeatIds.HasAnchorPrefix(seatId)) return ShipSeatVerdict.NotOurs;
            if (hasPassenger) return ShipSeatVerdict.Occupied;
            return probe switch
            {
                ShipSeatAnchorProbe.ClaimedByOwner or ShipSeatAnchorProbe.ClaimedElsewhereOnShip
                    => ShipSeatVerdict.Live,
                ShipSeatAnchorProbe.AnchorUnreadable or ShipSeatAnchorProbe.ChunkNotLoaded
                    or ShipSeatAnchorProbe.AnchorCellAmbiguous
                    => ShipSeatVerdict.Unknown,
                // Stale also requires that no live fixture on this ship claims the id —
                // enforced in ResolveProbe.
                _ => ShipSeatVerdict.Stale,
            };
        }

        /// <summary>
        /// Read-only. Fills one row per non-null seat, using an empty string for a null seat id,
        /// and returns an empty list when the ship has no seatable behavior or no seats.
        /// </summary>
        public static List<ShipSeatRow> Inspect(ICoreServerAPI sapi, EntityChunkyShip ship)
        {
            var rows = new List<ShipSeatRow>();
            var seatable = ship.GetBehavior<EntityBehaviorSeatable>();
            if (seatable?.Seats == null) return rows;

            var dim = ship.Dimension;
            var seats = seatable.Seats;
            for (int i = 0; i < seats.Length; i++)
            {
                var seat = seats[i];
                if (seat == null) continue;

                var row = new ShipSeatRow
                {
                    SeatId = seat.SeatId ?? "",
                    HasPassenger = seat.Passenger != null,
                    ConfigPresent = seat.Config != null,
                };
                if (seat.Passenger != null)
                    row.PassengerLabel = $"{seat.Passenger.GetName()} (entity #{seat.Passenger.EntityId})";

                row.AnchorParsed = ShipSeatIds.TryParseAnchorPos(row.SeatId, out row.AnchorX, out row.AnchorY, out row.AnchorZ);

                row.Probe = ResolveProbe(sapi, ship, dim, row);
                row.Verdict = Classify(row.SeatId, row.HasPassenger, row.Probe);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Three cheap checks come before touching the world: an unparsable id, an unbound
        /// dimension, and an anchor whose X and Z encode a different sub-dimension than this ship.
        /// Each yields AnchorUnreadable with a note. Only an empty or foreign anchor triggers the
        /// registry lookup, which can upgrade the probe to ClaimedElsewhereOnShip.
        /// </summary>
        private static ShipSeatAnchorProbe ResolveProbe(ICoreServerAPI sapi, EntityChunkyShip ship, IMiniDimension dim, ShipSeatRow row)
        {
            if (!row.AnchorParsed)
            {
                row.Note = ShipSeatIds.HasAnchorPrefix(row.SeatId)
                    ? "seat id has one of our prefixes but its coordinates will not parse"
                    : "seat id is not one of ours";
                row.BlockLabel = "(not probed)";
                return ShipSeatAnchorProbe.AnchorUnreadable;
            }

            if (dim == null)
            {
                row.Note = "ship has no mini-dimension bound yet";
                row.BlockLabel = "(not probed)";
                return ShipSeatAnchorProbe.AnchorUnreadable;
            }

            int encodedShipId = Dimensions.SubDimensionIdForPos(row.AnchorX, row.AnchorZ);
            if (encodedShipId != dim.subDimensionId)
            {
                row.Note = $"seat id encodes sub-dim {encodedShipId} but this ship is sub-dim {dim.subDimensionId}";
                row.BlockLabel = "(not probed)";
                return ShipSeatAnchorProbe.AnchorUnreadable;
            }

            var probe = ProbeAnchor(sapi, dim, row);

            if (probe == ShipSeatAnchorProbe.NoFixtureAtAnchor
                || probe == ShipSeatAnchorProbe.ForeignFixtureAtAnchor)
            {
                if (AnyLiveFixtureOnShipClaims(ship, row.SeatId))
                {
                    row.Note = "KEPT: no fixture at the encoded anchor, but a live fixture elsewhere on this ship "
                             + "claims this seat id — that fixture's id has drifted from its own position and is "
                             + "itself a bug worth chasing";
                    return ShipSeatAnchorProbe.ClaimedElsewhereOnShip;
                }
            }

            return probe;
        }

        /// <summary>
        /// A null block means the chunk is not loaded, and the label falls back to the numeric id
        /// when the block has no code. A block entity that builds this id's config is the owner,
        /// and one with a seat source that refuses the id is foreign. One with no seat source
        /// counts as no fixture.
        /// </summary>
        private static ShipSeatAnchorProbe ProbeAnchor(ICoreServerAPI sapi, IMiniDimension dim, ShipSeatRow row)
        {
            var pos = new BlockPos(row.AnchorX, row.AnchorY, row.AnchorZ, 1);
            // The block read takes the position's internal Y, while the block-entity read takes
            // the position itself.
            Block block = dim.GetBlockOrNull(pos.X, pos.InternalY, pos.Z, 1);
            if (block == null)
            {
                row.BlockLabel = "(chunk not loaded)";
                return ShipSeatAnchorProbe.ChunkNotLoaded;
            }
            var blockCode = block.Code;
            row.BlockLabel = blockCode?.ToShortString() ?? $"id:{block.Id}";

            BlockEntity be = dim.GetBlockEntity(pos);
            if (be == null)
            {
                // A null block entity at a non-air block is ambiguity, never emptiness.
                if (block.Id != 0)
                {
                    row.Note = "a non-air block is here but no block entity resolved — the block and block-entity "
                             + "reads use different chunk stores, so this is treated as unreadable rather than empty";
                    return ShipSeatAnchorProbe.AnchorCellAmbiguous;
                }
                return ShipSeatAnchorProbe.NoFixtureAtAnchor;
            }
            row.BlockEntityLabel = be.GetType().Name;

            if (ClaimsSeat(be, row.SeatId)) return ShipSeatAnchorProbe.ClaimedByOwner;
            return HasAnySeatSource(be) ? ShipSeatAnchorProbe.ForeignFixtureAtAnchor : ShipSeatAnchorProbe.NoFixtureAtAnchor;
        }

        // Does any live fixture registered on this ship build a seat config for this id?
        private static bool AnyLiveFixtureOnShipClaims(EntityChunkyShip ship, string seatId)
        {
            // A ship without a dimension, or with a non-positive sub-dimension id, claims nothing.
            // The oar, wheel and anchor registries are checked in turn, and the first fixture that
            // builds a config for the id ends the search.
            int shipId = ship.Dimension?.subDimensionId ?? 0;
            if (shipId <= 0 || string.IsNullOrEmpty(seatId)) return false;

            foreach (var fixture in ShipChiseledFixtureRegistry.GetOars(shipId))
                if (fixture?.TryBuildSeatConfig(seatId) != null) return true;
            foreach (var fixture in ShipChiseledWheelRegistry.GetWheels(shipId))
                if (fixture?.TryBuildSeatConfig(seatId) != null) return true;
            foreach (var fixture in ShipFixtureRegistry.GetAnchors(shipId))
                if (fixture?.TryBuildSeatConfig(seatId) != null) return true;
            return false;
        }

        // The block entity itself first, then its behaviors.
        private static bool ClaimsSeat(BlockEntity be, string seatId)
        {
            // A source counts only when TryBuildSeatConfig returns non-null for this exact id.
            if ((be as IShipSeatConfigSource)?.TryBuildSeatConfig(seatId) != null) return true;
            var behaviors = be.Behaviors;
            if (behaviors != null)
            {
                for (int i = 0, count = behaviors.Count; i < count; i++)
                {
                    if (behaviors[i] is IShipSeatConfigSource src
                        && src.TryBuildSeatConfig(seatId) != null) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike ClaimsSeat, this asks nothing of the sources: any seat-config source on the
        /// entity or its behaviors makes an unclaimed anchor foreign rather than empty.
        /// </summary>
        private static bool HasAnySeatSource(BlockEntity be)
        {
            if (be is IShipSeatConfigSource) return true;
            var behaviors = be.Behaviors;
            if (behaviors != null)
            {
                for (int i = 0, count = behaviors.Count; i < count; i++)
                {
                    if (behaviors[i] is IShipSeatConfigSource) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// confirmAgainst limits removal to ids already in it, and null lets every stale id be
        /// removed. With deferWhileMounted, a passenger on any seat skips the whole sweep and
        /// returns an empty result flagged DeferredForMountedRider, not partial counts.
        /// </summary>
        public static ShipSeatSweepResult Sweep(ICoreServerAPI sapi, EntityChunkyShip ship,
            HashSet<string> confirmAgainst, bool allowRemoval, bool deferWhileMounted, string trigger)
        {
            var result = new ShipSeatSweepResult();
            var seatable = ship.GetBehavior<EntityBehaviorSeatable>();
            if (seatable?.Seats == null) return result;

            if (deferWhileMounted && AnyoneAboard(seatable))
            {
                result.DeferredForMountedRider = true;
                return result;
            }

            // NotOurs rows are counted in no tally.
            result.Rows = Inspect(sapi, ship);
            foreach (var row in result.Rows)
            {
                switch (row.Verdict)
                {
                    case ShipSeatVerdict.Occupied: result.OccupiedCount++; break;
                    case ShipSeatVerdict.Unknown: result.UnknownCount++; break;
                    case ShipSeatVerdict.Live:
                        result.LiveCount++;
                        if (row.Probe == ShipSeatAnchorProbe.ClaimedElsewhereOnShip) result.DriftedIdCount++;
                        break;
                    case ShipSeatVerdict.Stale: result.StaleIds.Add(row.SeatId); break;
                }
            }

            // Drifted ids are kept, but every sweep that finds them logs a warning.
            if (result.DriftedIdCount > 0)
            {
                sapi.Logger.Warning("[Shipwright] Seat reconcile ({0}): ship #{1} has {2} seat(s) whose "
                    + "id does not match the position of the fixture that owns them. Kept, but riders "
                    + "on those seats will be misplaced.",
                    trigger, ship.EntityId, result.DriftedIdCount);
            }

            // Without allowRemoval the sweep stays read-only, as in pass 1.
            if (!allowRemoval || result.StaleIds.Count == 0) return result;

            foreach (var id in result.StaleIds)
            {
                if (confirmAgainst != null && !confirmAgainst.Contains(id)) continue;
                seatable.RemoveSeat(id);
                result.RemovedIds.Add(id);
            }

            // Removals are logged as a notification; a sweep that removes nothing writes only a
            // debug summary.
            if (result.RemovedIds.Count > 0)
            {
                sapi.Logger.Notification("[Shipwright] Seat reconcile ({0}): removed {1} orphaned seat(s) from ship #{2}: {3}",
                    trigger, result.RemovedIds.Count, ship.EntityId, string.Join(", ", result.RemovedIds));
            }
            else
            {
                RenteVo.Util.ModLog.Debug(sapi.Logger,
                    $"[Shipwright] Seat reconcile ({trigger}) on ship #{ship.EntityId}: {result.LiveCount} live, {result.StaleIds.Count} suspect, {result.OccupiedCount} occupied, {result.UnknownCount} unreadable.");
            }
            return result;
        }

        private static bool AnyoneAboard(EntityBehaviorSeatable seatable)
        {
            var seats = seatable.Seats;
            if (seats == null) return false;
            for (int i = 0; i < seats.Length; i++)
                if (seats[i]?.Passenger != null) return true;
            return false;
        }

        // Two passes: pass 1 only reads, pass 2 removes a seat only if it was stale on both.
        public static void ScheduleLoadSweep(ICoreServerAPI sapi, EntityChunkyShip ship, string trigger)
        {
            // Only the entity id is captured. Each callback looks the ship up again and quits if
            // it is gone or no longer a chunky ship when the delay ends.
            long shipId = ship.EntityId;
            sapi.Event.RegisterCallback(_ =>
            {
                // Each pass is wrapped so that an exception is logged with the ship id and ends
                // only this sweep.
                try
                {
                    if (sapi.World.GetEntityById(shipId) is not EntityChunkyShip live) return;
                    var first = Sweep(sapi, live, null, false, true, trigger + " pass 1");
                    // Pass 1 never removes anything. If it was deferred for a rider or found
                    // nothing stale, no second pass is scheduled.
                    if (first.StaleIds.Count == 0) return;

                    var suspects = first.StaleIds;
                    RenteVo.Util.ModLog.Debug(sapi.Logger,
                        $"[Shipwright] Seat reconcile ({trigger}) on ship #{shipId}: {suspects.Count} suspect seat(s); confirming in {ConfirmDelayMs} ms.");

                    sapi.Event.RegisterCallback(__ =>
                    {
                        try
                        {
                            if (sapi.World.GetEntityById(shipId) is not EntityChunkyShip again) return;
                            // Pass 2 removes only ids that are stale now and were also stale in
                            // pass 1, so a seat that became live, unknown or occupied in between
                            // survives. If a rider is aboard at that moment, nothing is removed
                            // and no retry follows.
                            Sweep(sapi, again, suspects, true, true, trigger + " pass 2");
                        }
                        catch (Exception e)
                        {
                            sapi.Logger.Error("[Shipwright] Seat reconcile pass 2 threw for ship #{0}; "
                                + "abandoning this sweep. {1}", shipId, e);
                        }
                    }, ConfirmDelayMs);
                }
                catch (Exception e)
                {
                    sapi.Logger.Error("[Shipwright] Seat reconcile pass 1 threw for ship #{0}; "
                        + "abandoning this sweep. {1}", shipId, e);
                }
            }, LoadSweepDelayMs);
        }
    }
}
