using System;
using RenteVo.Util;
using RenteVo.Shipwright.Behaviors;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Grace state lives in each player's WatchedAttributes, so it survives across ticks without a
/// static per-player table. All counters here are plain static longs bumped without
/// synchronization, which assumes calls come from the server's main thread.
/// </summary>
public static class BoatBlockGraceTracker
{
    /// <summary>
    /// The window length; IsInGrace also uses twice this value (16000 ms) as the ceiling on how far
    /// in the future a stamp may sit before it is ignored.
    /// </summary>
    public const long GraceMs = 8000;

    private const string AttrKey = "ra_boat_block_grace_until_ms";
    private const string FloorYKey = "ra_boat_block_grace_floor_y";
    private const string InitiatorKey = "ra_boat_block_grace_initiator";
    /// <summary>
    /// The server API whose listener is installed, so a second RegisterServerListener with the
    /// same server API never adds another tick listener.
    /// </summary>
    private static ICoreServerAPI? _registeredSapi;

    // Per-tick listener diagnostics. Bumped by EnforceGraceForAllPlayers.
    // Non-zero ListenerInvocations confirms the server tick listener is
    // alive; ListenerClampsApplied counts the ticks on which a grace-holding
    // player was away from the stamped floor.
    public static long ListenerInvocations;
    public static long ListenerClampsApplied;

    // Diagnostic counters bumped from the public stamping API
    // (OnShipBlockChanged -> MarkGraceForAllOverHull -> MarkGrace) so an
    // operator can see exactly where the stamping chain stops firing.
    public static long Diag_BlockChangeEvents;
    public static long Diag_RejectNotMiniDim;
    public static long Diag_RejectSubIdOutOfRange;
    public static long Diag_RejectNoShipMatch;
    public static long Diag_ShipMatched;
    public static long Diag_RejectNoShipPhysics;
    public static long Diag_PlayerChecks;
    public static long Diag_GraceStamps;

    /// <summary>
    /// Mark a player as recently displaced by a detected block edit on the
    /// boat hull. The grace window expires <see cref="GraceMs"/> after
    /// <paramref name="nowMs"/>. Stamps the player's y at the moment of the stamp as
    /// the "floor" -- the listener pins the player back to that y whenever
    /// they leave it during the grace window.
    ///
    /// <paramref name="initiatorName"/> names the subsystem responsible for
    /// this edit -- it appears in the stamp log line so a log reader can tell
    /// which subsystem caused a grace.
    /// </summary>
    public static void MarkGrace(EntityPlayer player, long nowMs, string? initiatorName = null)
    {
        if (player is null) return;
        // Counted before the logging gate, so the counter tallies every stamp even when verbose
        // logging is off or the stamp budget is spent.
        Diag_GraceStamps++;
        try
        {
            if (RenteVoModSystem.Config.VerboseLogging
                && player.Api?.Logger is not null)
            {
                switch (_stampBudget.Next())
                {
                    case LogVerdict.Emit:
                        string pname = player.GetName() ?? player.EntityId.ToString();
                        var stampLog = player.Api.Logger;
                        ModLog.Debug(
                            stampLog,
                            $"[RA:ship/grace] stamp: player={pname} " +
                            $"floor_y={player.Pos.Y:F4} expires_ms={nowMs + GraceMs} " +
                            $"initiator={initiatorName ?? "<null>"}");
                        break;
                    case LogVerdict.Announce:
                        ModLog.Debug(
                            player.Api.Logger,
                            $"[RA:ship/grace] stamp budget of {_stampBudget.Budget} lines spent; further stamps are " +
                            "counted only in Diag_GraceStamps. Read it with /ra ship carry-counters.");
                        break;
                }
            }
        }
        catch { /* Logging must never crash stamping. */ }
        // A new stamp overwrites the old one, so an edit during an active grace restarts the 8000
        // ms window and moves the floor to the player's current y. For example, a stamp at nowMs
        // 12000 holds until 20000.
        player.WatchedAttributes.SetLong(AttrKey, nowMs + GraceMs);
        // The floor is the player's y at the moment of the edit, not the hull's surface, so a
        // player caught mid-jump is held at that mid-air height.
        player.WatchedAttributes.SetDouble(FloorYKey, player.Pos.Y);
        // Null is stored as the empty string, which is why GetInitiator cannot tell "no initiator"
        // apart from "no grace".
        player.WatchedAttributes.SetString(InitiatorKey, initiatorName ?? "");
        // Marking each path dirty pushes the changed attributes to clients, not just the server
        // copy.
        player.WatchedAttributes.MarkPathDirty(AttrKey);
        player.WatchedAttributes.MarkPathDirty(FloorYKey);
        player.WatchedAttributes.MarkPathDirty(InitiatorKey);
    }

    /// <summary>
    /// Read the initiator name attached to an active grace, or empty string
    /// when no initiator was stamped.
    /// </summary>
    public static string GetInitiator(EntityPlayer player)
    {
        if (player is null) return string.Empty;
        return player.WatchedAttributes.GetString(InitiatorKey, "") ?? string.Empty;
    }

    /// <summary>Clear an existing block-edit grace.</summary>
    public static void ClearGrace(EntityPlayer player)
    {
        if (player is null) return;
        try
        {
            player.WatchedAttributes.RemoveAttribute(AttrKey);
            player.WatchedAttributes.RemoveAttribute(FloorYKey);
            player.WatchedAttributes.RemoveAttribute(InitiatorKey);
            // All watched attributes are marked dirty, not just these three, because removed keys
            // have no single path left to mark.
            player.WatchedAttributes.MarkAllDirty();
        }
        catch { /* Clearing must never break the caller. */ }
    }

    /// <summary>Read back the stamped floor y, or NaN if no stamp is present.</summary>
    public static double GetFloorY(EntityPlayer player)
    {
        if (player is null) return double.NaN;
        // NaN is the "no stamp" sentinel; callers must test it with double.IsNaN, since NaN never
        // compares equal to anything, itself included.
        return player.WatchedAttributes.GetDouble(FloorYKey, double.NaN);
    }

    /// <summary>
    /// Install the server-side grace listener. The listener runs at high
    /// frequency (every ~30 ms) and pins any grace-holding player back to
    /// their stamped floor y.
    /// </summary>
    public static void RegisterServerListener(ICoreServerAPI sapi)
    {
        if (sapi is null) return;
        if (ReferenceEquals(_registeredSapi, sapi)) return;  // idempotent: one shared listener per server
        _registeredSapi = sapi;

        // The lambda captures this sapi. A later call with a different sapi (a new server in the
        // same process) installs a listener on that server.
        sapi.Event.RegisterGameTickListener(dt => EnforceGraceForAllPlayers(sapi), 30, 0);
    }

    // ----------------------------------------------------------------------
    // Public stamping API
    // ----------------------------------------------------------------------

    /// <summary>
    /// Rate-limit state for every diagnostic line this file emits.
    /// </summary>
    /// <remarks>
    /// Block-change trace: 30 emitted lines, no time gate. Shared by the
    /// entry banner, the sub-id and no-ship-match rejects, the ship-matched
    /// banner and the per-walk summary line. A budget hit routes through
    /// <see cref="AnnounceBlockChangeBudget"/> exactly once to announce the
    /// transition; subsequent silence is observable from
    /// Diag_BlockChangeEvents / Diag_Reject* / Diag_ShipMatched.
    ///
    /// VerboseLogging gate: every per-block-edit diagnostic line sits
    /// behind the debug-mode flag. The Diag_* counters keep incrementing
    /// independently of the flag, so an operator reading
    /// /ra ship carry-counters still sees the pipeline's health when the
    /// flag is off.
    ///
    /// Player-walk budget: 20 emitted lines with a 1-second window.
    /// Silenced lines remain observable through Diag_PlayerChecks.
    ///
    /// Stamp budget: 20 emitted lines with a 1-second window, so a
    /// multi-player grace burst shows one sample of the pattern and then
    /// silences.
    ///
    /// Clamp budget: 20 emitted lines with a 1-second window. The
    /// listener ticks at ~30 ms and clamps whenever a grace-holding
    /// player is away from their stamped floor, which can happen many
    /// times per second.
    /// </remarks>
    private static readonly LogBudget _blockChangeBudget = new(budget: 30, 0L);
    private static readonly LogBudget _playerWalkBudget  = new(budget: 20, 1_000L);
    private static readonly LogBudget _stampBudget       = new(budget: 20, 1_000L);
    private static readonly LogBudget _clampBudget       = new(budget: 20, 1_000L);
    /// <summary>
    /// Rate-limit cap on the "ship has no ShipPhysics behavior" reject.
    /// The reject reads as a broken-entity-state signal that should be
    /// diagnosable from a single line, so a 3-line ceiling it is. Budget
    /// hits emit one announce line; the silenced lines remain observable
    /// through Diag_RejectNoShipPhysics on /ra ship carry-counters.
    /// </summary>
    private static readonly LogBudget _noPhysicsBudget    = new(budget: 3, 0L);

    /// <summary>Mark every online player that is standing over a boat's hull.
    /// Called from <see cref="OnShipBlockChanged"/> after a block in a ship's
    /// mini-dim sub-entity-id was modified.
    ///
    /// <paramref name="ship"/> is the ship whose cells just changed;
    /// <paramref name="nowMs"/> is the current elapsed-milliseconds value
    /// used as the grace-window anchor.</summary>
    public static void MarkGraceForAllOverHull(EntityChunkyShip ship, long nowMs, string? initiatorName = null)
    {
        if (ship is null) return;
        var world = ship.World;
        if (world?.AllOnlinePlayers is null) return;

        // ShipPhysics owns the HullBounds the IsPlayerOverHull test needs.
        // If we cannot reach it (no physics behavior on this entity, which
        // should not happen for a ship) we bail rather than guess.
        var sp = ship.GetBehavior<EntityBehaviorShipPhysics>();
        // With no physics behavior there are no hull bounds to test against, so no one is stamped
        // for this edit.
        if (sp is null)
        {
            Diag_RejectNoShipPhysics++;
            try
            {
                if (world.Logger is not null)
                {
                    switch (_noPhysicsBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Warn(world.Logger,
                                $"[RA:ship/grace] ship #{ship.EntityId} has no ShipPhysics " +
                                "behavior; cannot resolve hull bounds, so no grace was stamped for this edit. Broken entity state -- check the behavior list in chunkyship.json.");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Warn(world.Logger,
                                $"[RA:ship/grace] missing-ShipPhysics budget of {_noPhysicsBudget.Budget} lines spent; further occurrences " +
                                "are counted only in Diag_RejectNoShipPhysics. Read it with /ra ship carry-counters.");
                            break;
                    }
                }
            }
            catch { /* Logging must never crash stamping. */ }
            return;
        }

        // Walk counts -- distinguish "no online player was evaluated" from
        // "players were evaluated but none was over the hull".
        int playerTestCount = 0;
        int stampedCount = 0;
        foreach (var pl in world.AllOnlinePlayers)
        {
            // Counted before the null-entity skip, so total_players includes online players who
            // have no entity yet.
            playerTestCount++;
            var entity = pl?.Entity;
            if (entity is null) continue;

            bool overHull = sp.IsPlayerOverHull(entity);
            // Counted after the null skip, so this counter only reflects players that were
            // actually tested against the hull.
            Diag_PlayerChecks++;
            // VerboseLogging gates the per-player diag branch below, and
            // the LogBudget caps its emitted lines. Diag_PlayerChecks above
            // still counts every visit so the operator can confirm the walk
            // ran without paying the logging cost on every iteration.
            LogVerdict walkVerdict = RenteVoModSystem.Config.VerboseLogging
                ? _playerWalkBudget.Next()
                : LogVerdict.Suppress;
            if (walkVerdict == LogVerdict.Announce && world.Logger is not null)
            {
                try
                {
                    ModLog.Debug(
                        world.Logger,
                        $"[RA:ship/grace] player-walk budget of {_playerWalkBudget.Budget} lines spent; further hull-membership " +
                        "checks are counted only in Diag_PlayerChecks. Read it with /ra ship carry-counters.");
                }
                catch { /* Logging must never crash the carry path. */ }
            }
            if (walkVerdict == LogVerdict.Emit)
            {
                string diagPlayer = "n/a";
                try
                {
                    var subDim = ship.Dimension as Vintagestory.Common.BlockAccessorMovable;
                    if (subDim is not null && sp.HullBounds is not null)
                    {
                        int subId = subDim.subDimensionId;
                        // Undoes the mini-dimension packing: sub-ids lay out in a 4096-wide grid
                        // of 16384-block cells. For example, subId 1000001 gives xMul = (1000001 %
                        // 4096) * 16384 = 577 * 16384 = 9453568 and zMul = 244 * 16384 = 3997696.
                        int xMul = (subId % 4096) * 16384;
                        int zMul = (subId / 4096) * 16384;
                        var comRaw = subDim.CenterOfMass;
                        // The center of mass is stored in packed mini-dim coordinates; subtracting
                        // the cell origin and adding ship.Pos places it in world space. This is
                        // only used for the log line and never changes overHull.
                        double comWorldX = ship.Pos.X + (comRaw.X - xMul);
                        double comWorldZ = ship.Pos.Z + (comRaw.Z - zMul);
                        double pdx = entity.Pos.X - comWorldX;
                        double pdz = entity.Pos.Z - comWorldZ;
                        double pdist = System.Math.Sqrt(pdx * pdx + pdz * pdz);
                        // Half-diagonal of the hull footprint plus a 4-block margin.
                        double dLocalX = sp.HullBounds.X2 - sp.HullBounds.X1 + 1.0;
                        double dLocalZ = sp.HullBounds.Z2 - sp.HullBounds.Z1 + 1.0;
                        // The +1 counts inclusive block bounds. For example, a 10-by-4 hull gives
                        // 0.5 * sqrt(100 + 16) + 4 ≈ 9.39.
                        double radius = 0.5 * System.Math.Sqrt(dLocalX * dLocalX + dLocalZ * dLocalZ) + 4;
                        diagPlayer =
                            $"com_raw=({comRaw.X:F2},{comRaw.Y:F2},{comRaw.Z:F2}) " +
                            $"subId={subId} xMult={xMul} zMult={zMul} " +
                            $"hullCenter=({comWorldX:F2},{comWorldZ:F2}) " +
                            $"dx={pdx:F2} dz={pdz:F2} dist={pdist:F2} radius={radius:F2}";
                    }
                }
                catch (System.Exception de)
                {
                    // A failure while computing diagnostics is written into the log line rather
                    // than skipping the player or the stamp.
                    diagPlayer = "diag_threw:" + de.Message;
                }
                try
                {
                    if (world.Logger is not null)
                    {
                        ModLog.Debug(
                            world.Logger,
                            $"[RA:ship/grace] player check: " +
                            $"name={entity.GetName() ?? entity.EntityId.ToString()} " +
                            $"pos=({entity.Pos.X:F2},{entity.Pos.Y:F2},{entity.Pos.Z:F2}) " +
                            $"overHull={overHull} ship.Pos=({ship.Pos.X:F2},{ship.Pos.Y:F2},{ship.Pos.Z:F2}) " +
                            $"hullBounds={(sp.HullBounds is null ? "null" : sp.HullBounds.ToString())} " +
                            $"DIAG: {diagPlayer}");
                    }
                }
                catch { /* Logging must never crash the carry path. */ }
            }
            if (overHull)
            {
                stampedCount++;
                // Stamping sits outside every logging try, so it runs whether or not any
                // diagnostic succeeds.
                MarkGrace(entity, nowMs, initiatorName);
            }
        }

        try
        {
            if (world.Logger is not null && RenteVoModSystem.Config.VerboseLogging)
            {
                // The summary line draws from the block-change budget, not the walk budget, so it
                // competes with the entry and match banners.
                switch (_blockChangeBudget.Next())
                {
                    case LogVerdict.Emit:
                        ModLog.Debug(world.Logger,
                            $"[RA:ship/grace] iteration done: total_players={playerTestCount} overHull={stampedCount}");
                        break;
                    case LogVerdict.Announce:
                        AnnounceBlockChangeBudget(world.Logger);
                        break;
                }
            }
        }
        catch { /* Logging must never crash the carry path. */ }
    }

    /// <summary>
    /// Inspect one block-edit for a mini-dim sub-entity-id owned by a
    /// Shipwright boat, and if found, route through
    /// <see cref="MarkGraceForAllOverHull"/> to install a grace on every
    /// online player standing over the boat.
    ///
    /// Guard rails:
    /// <list type="bullet">
    ///   <item>Non-mini-dim edits (dim != 1) are ignored outright.</item>
    ///   <item>Sub-entity-ids below 1,000,000 are not treated as Shipwright
    ///         ships.</item>
    ///   <item>Edits whose sub-entity-id does not resolve to a loaded
    ///         ship are ignored.</item>
    /// </list>
    ///
    /// Diagnostic counters (Diag_BlockChangeEvents,
    /// Diag_RejectNotMiniDim, Diag_RejectSubIdOutOfRange,
    /// Diag_RejectNoShipMatch, Diag_ShipMatched) read back through
    /// <c>/ra ship carry-counters</c> identify the precise stage the
    /// stamping chain stops firing at.
    /// </summary>
    public static void OnShipBlockChanged(ICoreServerAPI sapi, BlockSelection blockSel, string? initiatorName = null)
    {
        Diag_BlockChangeEvents++;

        // VerboseLogging gates every per-edit log line below this point
        // (entry banner, sub-id and no-ship-match rejects, ship-matched
        // banner), and the block-change LogBudget caps their count. With
        // verbose off, the Diag_* counters are the only signal of life;
        // they increment independently of the flag.
        try
        {
            if (RenteVoModSystem.Config.VerboseLogging
                && sapi?.Logger is not null)
            {
                switch (_blockChangeBudget.Next())
                {
                    case LogVerdict.Emit:
                        // -99 marks a missing position in the log only; the real null check comes
                        // after logging.
                        int posDim = blockSel?.Position?.dimension ?? -99;
                        int posX = blockSel?.Position?.X ?? 0;
                        int posY = blockSel?.Position?.Y ?? 0;
                        int posZ = blockSel?.Position?.Z ?? 0;
                        ModLog.Debug(
                            sapi.Logger,
                            $"[RA:ship/grace] OnShipBlockChanged ENTRY: " +
                            $"pos.dim={posDim} pos=({posX},{posY},{posZ})");
                        break;
                    case LogVerdict.Announce:
                        AnnounceBlockChangeBudget(sapi.Logger);
                        break;
                }
            }
        }
        catch { /* Logging must never crash stamping. */ }

        // The entry banner has already logged and counted by this point, so Diag_BlockChangeEvents
        // includes calls with null input.
        if (sapi is null || blockSel?.Position is null) return;
        // Only dimension 1 holds the mini-dimensions that boats are built in.
        if (blockSel.Position.dimension != 1)
        {
            Diag_RejectNotMiniDim++;
            return;
        }

        int subId = Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z);
        // Sub-ids under 1,000,000 are left to other mini-dimension users; only ids from this floor
        // up are matched against ships.
        if (subId < 1_000_000)
        {
            Diag_RejectSubIdOutOfRange++;
            try
            {
                if (RenteVoModSystem.Config.VerboseLogging)
                {
                    switch (_blockChangeBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(
                                sapi.Logger,
                                $"[RA:ship/grace] REJECT: subId={subId} below " +
                                $"FirstId={1_000_000} (not a Shipwright mini-dim)");
                            break;
                        case LogVerdict.Announce:
                            AnnounceBlockChangeBudget(sapi.Logger);
                            break;
                    }
                }
            }
            catch { /* Logging must never crash stamping. */ }
            return;
        }

        // Find the ship whose Dimension.subDimensionId equals this one.
        EntityChunkyShip? ship = null;
        // This is a linear scan of every loaded entity on each qualifying edit. The first match
        // wins, and an unloaded ship yields no match and no grace.
        foreach (var ent in sapi.World.LoadedEntities.Values)
        {
            if (ent is EntityChunkyShip sc
                && sc.Dimension?.subDimensionId == subId)
            {
                ship = sc;
                break;
            }
        }
        if (ship is null)
        {
            Diag_RejectNoShipMatch++;
            try
            {
                if (RenteVoModSystem.Config.VerboseLogging)
                {
                    switch (_blockChangeBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(
                                sapi.Logger,
                                $"[RA:ship/grace] REJECT: no loaded ship owns subId={subId}");
                            break;
                        case LogVerdict.Announce:
                            AnnounceBlockChangeBudget(sapi.Logger);
                            break;
                    }
                }
            }
            catch { /* Logging must never crash stamping. */ }
            return;
        }

        Diag_ShipMatched++;
        try
        {
            if (RenteVoModSystem.Config.VerboseLogging)
            {
                switch (_blockChangeBudget.Next())
                {
                    case LogVerdict.Emit:
                        ModLog.Debug(
                            sapi.Logger,
                            $"[RA:ship/grace] ship matched: id={ship.EntityId} subId={subId}, walking players...");
                        break;
                    case LogVerdict.Announce:
                        AnnounceBlockChangeBudget(sapi.Logger);
                        break;
                }
            }
        }
        catch { /* Logging must never crash stamping. */ }

        // The grace anchor is server elapsed time, the same clock that EnforceGraceForAllPlayers
        // and IsInGrace compare against.
        long nowMs = sapi.World.ElapsedMilliseconds;
        MarkGraceForAllOverHull(ship, nowMs, initiatorName);
    }

    /// <summary>One-shot announce emitted when the block-change-trace
    /// <see cref="LogBudget"/> hits its ceiling. Points the reader at the
    /// matching Diag_* counters on <c>/ra ship carry-counters</c> for the
    /// full firing history.
    /// </summary>
    private static void AnnounceBlockChangeBudget(ILogger? log)
    {
        if (log is null) return;
        try
        {
            ModLog.Debug(
                log,
                $"[RA:ship/grace] block-change trace budget of {_blockChangeBudget.Budget} lines spent; the flow is now visible only " +
                "through Diag_BlockChangeEvents / Diag_Reject* / Diag_ShipMatched. Read them with /ra ship carry-counters.");
        }
        catch { /* Logging must never crash stamping. */ }
    }

    /// <summary>Zero every counter in this file and re-arm every log budget,
    /// so a read after the reset shows only the events that followed it.</summary>
    public static void ResetDiagnostics()
    {
        Diag_BlockChangeEvents = 0;
        Diag_RejectNotMiniDim = 0;
        Diag_RejectSubIdOutOfRange = 0;
        Diag_RejectNoShipMatch = 0;
        Diag_ShipMatched = 0;
        Diag_RejectNoShipPhysics = 0;
        Diag_PlayerChecks = 0;
        Diag_GraceStamps = 0;
        // Re-arm every budget so the first few emits after a reset fire
        // even if the budget had already hit its cap.
        _blockChangeBudget.Reset();
        _playerWalkBudget.Reset();
        _stampBudget.Reset();
        _clampBudget.Reset();
        _noPhysicsBudget.Reset();
    }

    /// <summary>
    /// Server-side enforcement loop. For every online player currently in
    /// grace, pin the player to the stamped floor y and zero their vertical
    /// motion. Runs every ~30 ms.
    /// </summary>
    private static void EnforceGraceForAllPlayers(ICoreServerAPI sapi)
    {
        try
        {
            ListenerInvocations++;
            long nowMs = sapi.World.ElapsedMilliseconds;
            foreach (var pl in sapi.World.AllOnlinePlayers)
            {
                var entity = pl?.Entity as EntityPlayer;
                if (entity is null) continue;
                // The expiry check runs first, so an expired stamp is just skipped rather than
                // cleared; its attributes stay until the next stamp or ClearGrace.
                if (!IsInGrace(entity, nowMs)) continue;

                double floorY = GetFloorY(entity);
                if (double.IsNaN(floorY)) continue;

                // If the player has moved far away during the grace,
                // stop holding them at the old floor.
                if (Math.Abs(entity.Pos.Y - floorY) > 50.0)
                {
                    ClearGrace(entity);
                    continue;
                }

                // Only count and log a clamp when the player is actually off
                // the stamped floor or still has vertical motion.
                if (entity.Pos.Y != floorY || entity.Pos.Motion.Y != 0.0)
                {
                    ListenerClampsApplied++;
                    if (RenteVoModSystem.Config.VerboseLogging)
                    {
                        try
                        {
                            switch (_clampBudget.Next())
                            {
                                case LogVerdict.Emit:
                                    string pname = entity.GetName() ?? entity.EntityId.ToString();
                                    ModLog.Debug(
                                        sapi.Logger,
                                        $"[RA:ship/grace] listener clamp: " +
                                        $"player={pname} pre_y={entity.Pos.Y:F4} " +
                                        $"target_y={floorY:F4} pre_motion_y={entity.Pos.Motion.Y:F4} " +
                                        $"invocations={ListenerInvocations} " +
                                        $"clamps_applied={ListenerClampsApplied}");
                                    break;
                                case LogVerdict.Announce:
                                    ModLog.Debug(
                                        sapi.Logger,
                                        $"[RA:ship/grace] listener-clamp budget of {_clampBudget.Budget} lines spent; further clamps are " +
                                        "counted only in ListenerClampsApplied. Read it with /ra ship carry-counters.");
                                    break;
                            }
                        }
                        catch { /* Logging must never break the clamp. */ }
                    }
                }

                // Y and vertical motion are written together; zeroing motion alone would let the
                // player drift off the floor, and pinning Y alone would keep the fall speed
                // building.
                entity.Pos.Y = floorY;
                entity.Pos.Motion.Y = 0;
            }
        }
        catch
        {
            // A single failure must never crash the server tick.
        }
    }

    /// <summary>Whether the player is currently inside an active block-edit grace window.</summary>
    public static bool IsInGrace(EntityPlayer player, long nowMs)
    {
        if (player is null) return false;
        long until = player.WatchedAttributes.GetLong(AttrKey, 0L);
        if (until == 0) return false;
        // A stamp more than 16000 ms ahead, for example one written under a different clock, is
        // treated as no grace and is not cleared.
        if (until - nowMs > GraceMs * 2) return false;  // sanity guard against wild clocks
        // The end is exclusive: at nowMs == until the grace is already over.
        return nowMs < until;
    }
}
