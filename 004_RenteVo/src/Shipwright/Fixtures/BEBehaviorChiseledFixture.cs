using System;
using System.Linq;
using RenteVo.Idol;
using RenteVo.Shipwright.Mastery;
using RenteVo.Shipwright.Seating;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Fixtures;

/// <summary>
/// Shared implementation for chiseled-block fixtures awakened from
/// <c>BEBehaviorDormantMultiblockMember</c>. Hosts the family-agnostic scaffolding every
/// such fixture needs to attach to its block entity:
/// <list type="bullet">
///   <item>Activation gate — only on awakened anchors whose multiblockId contains the family keyword.</item>
///   <item>Sub-dim ID resolution at server init + host-ship lookup while the host is unresolved.</item>
///   <item>Seat registration on the host ship via EntityBehaviorSeatable with a fixture-specific seat config.</item>
///   <item>Two-tier tick: <see cref="OnTickAlwaysServer"/> fires whenever active, <see cref="OnTickWhileMannedServer"/> only while a player is seated.</item>
///   <item>Mastery accrual from the host ship's travelled distance.</item>
/// </list>
/// Sub-classes provide the family-specific hooks (activation keyword +
/// activation/deactivation registry + per-tick compute + mastery template + seat config).
/// </summary>
public abstract class BEBehaviorChiseledFixture
    : BlockEntityBehavior, RenteVo.Shipwright.Seating.IShipSeatConfigSource
{
    /// <summary>
    /// Guards Activate and Deactivate so each runs its side effects at most once per activation
    /// cycle.
    /// </summary>
    protected bool _active;
    /// <summary>
    /// Zero or less means not resolved; Activate refuses to turn on without a positive id.
    /// </summary>
    protected int _subDimId;
    /// <summary>
    /// Zero means no tick listener is registered; Deactivate unregisters only non-zero ids.
    /// </summary>
    protected long _tickListenerId;
    /// <summary>
    /// Stays null until the sub-dimension lookup finds the ship; the tick retries until then.
    /// </summary>
    protected EntityChunkyShip? _hostShip;
    // Optional: fixtures that override UsesManning = false never register this field.
    protected IMountableSeat? _seat;
    // Seat id registered with the host ship's EntityBehaviorSeatable. It is derived from the
    // anchor position (see TryResolveHost) and persisted under SeatIdTreeKey.
    protected string _assignedSeatId = "";
    /// <summary>
    /// Entity id of the seated player, or 0 when the seat is empty.
    /// </summary>
    protected long _mannerEntityId;
    /// <summary>
    /// Last value OnGameTick observed in <see cref="_mannerEntityId"/>. Differs from
    /// <see cref="_mannerEntityId"/> when a manner change happens (sit, stand-up,
    /// dismount). The tick compares the two; on inequality it fires the family
    /// hook <see cref="OnMannerChanged"/> with the old/new values.
    /// </summary>
    protected long _lastSeenMannerId;
    /// <summary>
    /// Per-tick hook fired from <see cref="OnGameTick"/> after the
    /// <see cref="_mannerEntityId"/> transition has been computed. The default
    /// is a no-op so fixtures that don't care about manner transitions
    /// don't have to override.
    /// </summary>
    /// <param name="oldMannerId">Previous observation; 0 if no manner was attached.</param>
    /// <param name="newMannerId">Current observation; 0 if no manner is attached now.</param>
    protected virtual void OnMannerChanged(long oldMannerId, long newMannerId) { }
    /// <summary>
    /// NaN marks an unset baseline; the first motion sample only records a position and credits
    /// nothing.
    /// </summary>
    private double _previousShipX = double.NaN;
    private double _previousShipZ = double.NaN;

    /// <summary>
    /// Nothing here touches the world or the API; all setup waits for Initialize on the server.
    /// </summary>
    protected BEBehaviorChiseledFixture(BlockEntity blockentity) : base(blockentity)
    {
    }

    /// <summary>
    /// Whether this fixture registers a seat on its host ship. Fixtures without a seat
    /// override this to <c>false</c>.
    /// </summary>
    protected virtual bool UsesManning => true;

    /// <summary>
    /// Whether this fixture credits mastery for the host ship's travelled distance.
    /// </summary>
    protected virtual bool AccruesDistanceFromShipMotion => true;

    /// <summary>
    /// Server tick interval in milliseconds.
    /// </summary>
    protected virtual int TickIntervalMs => 50;

    /// <summary>
    /// Read-only accessor for the fixture's currently-registered host
    /// ship. Returns null if no ship has been resolved yet.
    /// </summary>
    public EntityChunkyShip HostShip => _hostShip;

    /// <summary>
    /// Optional per-tick fixture-specific callback that runs every game
    /// tick on the server side while the fixture is active, regardless
    /// of who's seated.
    /// </summary>
    protected virtual void OnTickAlwaysServer(float deltaTime) { }

    // ------------------------------------------------------------------
    // Server-side tick hooks.
    // ------------------------------------------------------------------

    /// <summary>
    /// Subclasses run their compute + apply logic here.
    /// Called every <see cref="TickIntervalMs"/> ms while a player is seated
    /// on this fixture.
    /// </summary>
    protected virtual void OnTickWhileMannedServer(float deltaTime) { }

    /// <summary>
    /// One-shot hook fired from <see cref="FromTreeAttributes"/> AFTER the
    /// seat-id has been restored from the tree. Default implementation is
    /// a no-op; subclasses override to re-populate any in-memory state
    /// that's normally only set at activation time. Always safe to call;
    /// should be idempotent.
    /// </summary>
    protected virtual void OnAfterFromTree() { }

    /// <summary>
    /// Write per-fixture rotation-preservation state into <paramref name="into"/>.
    /// Subclasses override to stash whatever in-memory state needs to survive a
    /// rebuild. Default no-op.
    /// </summary>
    /// <param name="into">Tree attributes to populate.</param>
    protected virtual void CaptureRotationState(ITreeAttribute into) { }

    /// <summary>
    /// Restore per-fixture rotation-preservation state from a stash tree
    /// previously written by <see cref="CaptureRotationState"/>. Idempotent.
    /// </summary>
    /// <param name="from">Stash tree captured earlier.</param>
    protected virtual void RestoreRotationState(ITreeAttribute from) { }

    /// <summary>
    /// Resolves the current manner as an <see cref="IServerPlayer"/> for
    /// the mastery dispatch path. Returns null when no player is attached.
    /// </summary>
    protected IServerPlayer? TryResolveMannerAsServerPlayer()
    {
        // Zero means nobody is seated, so the entity lookup is skipped.
        if (_mannerEntityId == 0L) return null;
        if (Api is not ICoreServerAPI sapi) return null;
        var entity = sapi.World.GetEntityById(_mannerEntityId);
        if (entity is not EntityPlayer ep) return null;
        return ep.Player as IServerPlayer;
    }

    /// <summary>
    /// Per-family mastery dispatch hook. Called with the centimetre-unit
    /// count of ship motion accumulated this tick; the default forwards it
    /// to <see cref="ShipwrightMasteryTracker.AddCount"/> for the seated player
    /// under <see cref="MasteryTemplateId"/>.
    /// </summary>
    /// <param name="cmThisTick">
    /// Centimetre-unit ship-motion distance for the current tick, converted
    /// from metres before being handed here.
    /// </param>
    protected virtual void DispatchMotionMasteryCredit(long cmThisTick)
    {
        // Zero or negative counts are dropped, so the tracker only ever receives positive
        // increments.
        if (cmThisTick <= 0L) return;
        var player = TryResolveMannerAsServerPlayer();
        if (player == null) return;
        ShipwrightMasteryTracker.AddCount(player, MasteryTemplateId, cmThisTick);
    }

    // ------------------------------------------------------------------
    // Family-specific abstract / virtual hooks.
    // ------------------------------------------------------------------

    /// <summary>
    /// Substring that must appear in <c>BEBehaviorDormantMultiblockMember.MultiblockId</c>
    /// (e.g. <c>"wheel"</c>, <c>"sail"</c>, <c>"oar"</c>) for this behavior's
    /// fixture to <see cref="Activate"/>.
    /// </summary>
    protected abstract string FamilyKeyword { get; }

    /// <summary>
    /// Family-specific mastery template id passed through
    /// <see cref="ShipwrightMasteryTracker.AddCount"/> from
    /// <see cref="DispatchMotionMasteryCredit"/>.
    /// </summary>
    protected abstract string MasteryTemplateId { get; }

    /// <summary>
    /// Seat-id prefix for EntityBehaviorSeatable registration.
    /// Always combined with the anchor pos via <see cref="ShipSeatIds.Format"/>
    /// to give each fixture a stable seat-id.
    /// </summary>
    protected abstract string SeatIdPrefix { get; }

    /// <summary>
    /// Tree-attribute key carrying this fixture family's assigned seat id.
    /// </summary>
    protected abstract string SeatIdTreeKey { get; }

    /// <summary>
    /// Build the <see cref="SeatConfig"/> for this fixture. The returned
    /// config's <c>SeatId</c> must equal <paramref name="seatId"/>.
    /// </summary>
    protected abstract SeatConfig BuildFixtureSeatConfig(string seatId);

    /// <summary>
    /// Hook fired when the activation predicate has passed AND
    /// <see cref="Activate"/> has set <c>_active = true</c>.
    /// </summary>
    protected abstract void OnActivatedJoinRegistry();

    /// <summary>
    /// Hook fired on deactivation (block removed or unloaded). Mirrors
    /// <see cref="OnActivatedJoinRegistry"/>.
    /// </summary>
    protected abstract void OnDeactivatedLeaveRegistry();

    // ------------------------------------------------------------------
    // Concrete members.
    // ------------------------------------------------------------------

    /// <summary>
    /// True once this specific BE has been activated.
    /// </summary>
    public bool IsActiveFixture => _active;

    /// <summary>
    /// Resolved IMountableSeat, or null when host-ship resolution hasn't
    /// succeeded yet.
    /// </summary>
    public IMountableSeat? GetCachedSeat() => _seat;

    /// <summary>
    /// <see cref="IShipSeatConfigSource.TryBuildSeatConfig"/> implementation. Gates on
    /// <see cref="UsesManning"/>, <c>seatId</c> matching this fixture's
    /// <see cref="_assignedSeatId"/> and <see cref="ShouldBeActive"/>, then delegates to the
    /// concrete subclass's <see cref="BuildFixtureSeatConfig(string)"/>.
    /// </summary>
    public SeatConfig? TryBuildSeatConfig(string seatId)
    {
        // Seatless fixtures never build a config, even if asked with a matching id.
        if (!UsesManning) return null;
        // Only this fixture's own id is answered, so the seatable can ask every source and get at
        // most one config.
        if (string.IsNullOrEmpty(seatId) || seatId != _assignedSeatId) return null;
        // Awakening state is re-checked at build time, so a fixture that stopped qualifying yields
        // no seat config.
        if (!ShouldBeActive()) return null;
        return BuildFixtureSeatConfig(seatId);
    }

    /// <summary>
    /// Server side: activates the fixture when the persisted
    /// <see cref="BEBehaviorDormantMultiblockMember"/> state says it should be active.
    /// </summary>
    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        // Activation and ticking are server-only; the client keeps the behavior inert.
        if (api.Side != EnumAppSide.Server) return;

        // A block entity reloaded as an awakened anchor reactivates here without a new awakening
        // sweep.
        if (ShouldBeActive())
        {
            Activate();
        }
    }

    /// <summary>
    /// True when this BE is an awakened anchor whose multiblockId matches
    /// the subclass's keyword.
    /// </summary>
    protected bool ShouldBeActive()
    {
        var smb = Blockentity?.GetBehavior<BEBehaviorDormantMultiblockMember>();
        // The pattern requires member, anchor and awakened all true; a missing member behavior
        // also fails.
        if (smb is not { IsMember: true, IsAnchor: true, IsAwakened: true }) return false;
        // A missing multiblock id counts as no match.
        return smb.MultiblockId?.Contains(FamilyKeyword) ?? false;
    }

    /// <summary>
    /// Resolve subDimId, mark active, register tick listener, and
    /// resolve the host ship. Idempotent — re-running on an already-active
    /// BE returns immediately.
    /// </summary>
    public void Activate()
    {
        // Repeat calls are no-ops, so the sweep, its retry and Initialize can all call this
        // safely.
        if (_active) return;
        if (Api == null || Api.Side != EnumAppSide.Server) return;
        if (!ShouldBeActive()) return;

        // The sub-dimension id is derived from the block's X and Z; a position outside any
        // sub-dimension gives a non-positive id and the fixture stays off.
        _subDimId = Dimensions.SubDimensionIdForPos(Blockentity.Pos.X, Blockentity.Pos.Z);
        if (_subDimId <= 0)
        {
            return;
        }

        // Active is set before joining the registry and registering the tick so Deactivate can
        // undo both.
        _active = true;
        OnActivatedJoinRegistry();

        _tickListenerId = Blockentity.RegisterGameTickListener(OnGameTick, TickIntervalMs);
        // The host may not exist yet; the tick keeps retrying while it is null.
        TryResolveHost();
    }

    /// <summary>
    /// Look up the host ship by sub-dim. Stores it in the cache and,
    /// where applicable, registers the per-fixture seat.
    /// Called from Activate and from <see cref="OnGameTick"/> while the
    /// host is still unresolved.
    /// </summary>
    protected void TryResolveHost()
    {
        // Resolution happens once; a resolved host is kept until Deactivate clears it.
        if (_hostShip != null) return;
        if (Api == null || Api.Side != EnumAppSide.Server) return;

        if (!BlockPosShipResolver.TryGetShipBySubDimId(Api.World, _subDimId, out var ship) || ship == null) return;

        // The motion baseline is taken when the host is found, so travel before resolution is
        // never credited.
        _hostShip = ship;
        _previousShipX = ship.Pos.X;
        _previousShipZ = ship.Pos.Z;

        // Seatless fixtures stop here with the host cached but no seat registered.
        if (!UsesManning) return;

        var seatable = ship.GetBehavior<EntityBehaviorSeatable>();
        if (seatable == null)
        {
            Api.Logger.Warning(
                "[RenteVo] Chiseled {0} anchor at {1} found no "
                + "EntityBehaviorSeatable on host ship — manning disabled. Check chunkyship.json behaviors.",
                FamilyKeyword, Blockentity.Pos);
            return;
        }

        // The seat id encodes the anchor position. A persisted id that doesn't match the
        // position is dropped from the seatable and replaced.
        var expectedSeatId = ShipSeatIds.Format(
            SeatIdPrefix,
            Blockentity.Pos.X, Blockentity.Pos.Y, Blockentity.Pos.Z);
        // A mismatch covers both an empty id from a new fixture and a stale id restored from the
        // tree.
        if (_assignedSeatId != expectedSeatId)
        {
            // Only a previously stored id is removed; an empty one has nothing registered under
            // it.
            if (!string.IsNullOrEmpty(_assignedSeatId))
            {
                seatable.RemoveSeat(_assignedSeatId);
                Api.Logger.Warning(
                    "[RenteVo] Chiseled {0} anchor at {1} had seat id '{2}', which does not "
                    + "encode its own position. Re-registering as '{3}' and dropping the stale entry. "
                    + "If this recurs, something is relocating fixture block entities without updating {4}.",
                    FamilyKeyword, Blockentity.Pos, _assignedSeatId, expectedSeatId, SeatIdTreeKey);
            }

            _assignedSeatId = expectedSeatId;

            // Persist the id.
            Blockentity.MarkDirty(false);
        }

        // Registration runs on every resolve, including when the id was already correct.
        seatable.RegisterSeat(BuildFixtureSeatConfig(_assignedSeatId));

        // The seat instance is looked up from the seatable's list because registration returns
        // none; if no match is found _seat stays null and no manner is ever seen.
        foreach (var s in seatable.Seats)
        {
            if (s.SeatId != _assignedSeatId) continue;
            _seat = s;
            return;
        }
    }

    private void OnGameTick(float deltaTime)
    {
        // Ticks arriving after deactivation or on the client do nothing.
        if (Api is not { Side: EnumAppSide.Server } || !_active) return;

        // Lazy resolution: re-run the host lookup if it's still null.
        if (_hostShip == null)
        {
            TryResolveHost();
            if (_hostShip == null) return;
        }

        // Manner-attached = a player is sitting on this fixture. The seat reports a null
        // Passenger when empty.
        var newMannerId = (_seat?.Passenger as Vintagestory.API.Common.EntityAgent)?.EntityId ?? 0L;
        // Storing the manner and marking dirty happens only on a change, not every tick.
        if (newMannerId != _mannerEntityId)
        {
            // Manner changed. Reset the ship-motion baseline when a manner attaches so the
            // first manned tick integrates against a fresh snapshot.
            _mannerEntityId = newMannerId;
            if (_mannerEntityId != 0L)
            {
                _previousShipX = _hostShip.Pos.X;
                _previousShipZ = _hostShip.Pos.Z;
            }
            // Marking the block entity dirty on each manner change lets the new state be saved and
            // synced.
            Blockentity.MarkDirty(false);
        }

        // Manner-change detection runs outside the _mannerEntityId != 0L gate so a fixture whose
        // manner just left also sees the OnMannerChanged hook fire.
        if (newMannerId != _lastSeenMannerId)
        {
            // The previous value is passed before being updated so the hook gets the old and new
            // manner.
            OnMannerChanged(_lastSeenMannerId, newMannerId);
            _lastSeenMannerId = newMannerId;
        }

        // Distance-from-ship-motion accrual. Manning fixtures only accrue while a player is
        // seated; fixtures without a seat accrue whenever the ship moves.
        var accrueThisTick = AccruesDistanceFromShipMotion
            && (!UsesManning || _mannerEntityId != 0L);
        if (accrueThisTick)
        {
            AccumulateShipMotionDistance();
        }
        else
        {
            // Track ship baseline anyway so when a manner DOES attach we
            // have a fresh snapshot to integrate against on the next tick.
            _previousShipX = _hostShip.Pos.X;
            _previousShipZ = _hostShip.Pos.Z;
        }

        OnTickAlwaysServer(deltaTime);
        if (_mannerEntityId != 0L)
        {
            OnTickWhileMannedServer(deltaTime);
        }
    }

    /// <summary>
    /// Accumulate horizontal ship motion distance since the last tick, read
    /// straight from the host ship entity. Updates
    /// <see cref="_previousShipX"/>/<see cref="_previousShipZ"/> so the next
    /// tick's baseline is the current snapshot.
    /// </summary>
    private void AccumulateShipMotionDistance()
    {
        if (_hostShip == null) return;
        if (double.IsNaN(_previousShipX) || double.IsNaN(_previousShipZ))
        {
            _previousShipX = _hostShip.Pos.X;
            _previousShipZ = _hostShip.Pos.Z;
            return;
        }
        // Only horizontal motion counts; rising or sinking adds nothing.
        var deltaX = _hostShip.Pos.X - _previousShipX;
        var deltaZ = _hostShip.Pos.Z - _previousShipZ;
        _previousShipX = _hostShip.Pos.X;
        _previousShipZ = _hostShip.Pos.Z;
        // For example a move of 0.3 along X and 0.4 along Z is 0.5 blocks, credited as 50.
        var distance = Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
        if (distance <= 0d) return;
        // Rounding drops moves under half a centimetre, so very slow drift in 50 ms ticks may
        // credit nothing.
        var cmThisTick = (long)Math.Round(distance * 100d);
        if (cmThisTick <= 0L) return;
        DispatchMotionMasteryCredit(cmThisTick);
    }

    // ------------------------------------------------------------------
    // Block-entity static accessors.
    // ------------------------------------------------------------------

    /// <summary>
    /// Invoke <see cref="Activate"/> on every chiseled-fixture behavior on
    /// <paramref name="be"/>.
    /// </summary>
    public static void ActivateAllOn(BlockEntity? be)
    {
        // Null block entities or behavior lists are ignored.
        if (be is not { Behaviors: { } }) return;

        for (var i = 0; i < be.Behaviors.Count; i++)
        {
            if (be.Behaviors[i] is BEBehaviorChiseledFixture fixture)
            {
                fixture.Activate();
            }
        }
    }

    /// <summary>
    /// True iff any chiseled-fixture behavior on <paramref name="be"/> currently
    /// has a non-null <see cref="IMountableSeat.Passenger"/> on its cached
    /// seat.
    /// </summary>
    public static bool HasSeatedRider(BlockEntity? be)
    {
        if (be is not { Behaviors: { } }) return false;

        for (var i = 0; i < be.Behaviors.Count; i++)
        {
            if (be.Behaviors[i] is BEBehaviorChiseledFixture fixture)
            {
                // Any one fixture with a passenger counts; the first found ends the search.
                if (fixture.GetCachedSeat()?.Passenger != null) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Captures rotation-preservation state from every fixture behavior on the
    /// host BE into a fresh tree via <see cref="CaptureRotationState"/>.
    /// Returns null when the host has no fixture behaviors or nothing was captured.
    /// </summary>
    /// <param name="be">Host BE to inspect; null no-ops.</param>
    /// <returns>Captured state tree, or null.</returns>
    public static ITreeAttribute? CaptureRotationStateFrom(BlockEntity? be)
    {
        if (be is not { Behaviors: { } }) return null;

        ITreeAttribute? tree = null;
        for (var i = 0; i < be.Behaviors.Count; i++)
        {
            if (be.Behaviors[i] is BEBehaviorChiseledFixture fixture)
            {
                // The tree is only created once a fixture is found, so hosts without fixtures
                // allocate nothing.
                tree ??= new TreeAttribute();
                fixture.CaptureRotationState(tree);
            }
        }
        // An empty tree is reported as null, so callers need only check for null.
        return tree is { Count: > 0 } ? tree : null;
    }

    /// <summary>
    /// Re-applies a stash captured by <see cref="CaptureRotationStateFrom"/>
    /// to the freshly-placed rebuild's fixture behaviors. No-op when the
    /// stash is null OR the fresh BE has no fixture behaviors.
    /// </summary>
    /// <param name="be">Freshly placed rebuild BE; null no-ops.</param>
    /// <param name="stash">Tree captured earlier; null no-ops.</param>
    public static void RestoreRotationStateOnto(BlockEntity? be, ITreeAttribute? stash)
    {
        // Every fixture reads the same shared stash, so each must only read its own keys.
        if (be is not { Behaviors: { } } || stash == null) return;

        for (var i = 0; i < be.Behaviors.Count; i++)
        {
            if (be.Behaviors[i] is BEBehaviorChiseledFixture fixture)
            {
                fixture.RestoreRotationState(stash);
            }
        }
    }

    /// <summary>
    /// Lookup the host ship from any chiseled-fixture behavior attached to
    /// <paramref name="be"/>. First fixture wins; nulls returned when no
    /// fixture is attached or the host is not yet resolved.
    /// </summary>
    public static EntityChunkyShip? HostShipOf(BlockEntity? be)
    {
        if (be is not { Behaviors: { } }) return null;

        for (var i = 0; i < be.Behaviors.Count; i++)
        {
            // Fixtures whose host is unresolved are skipped, so a later fixture can still supply
            // the ship.
            if (be.Behaviors[i] is BEBehaviorChiseledFixture fixture && fixture.HostShip != null)
                return fixture.HostShip;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Deactivation.
    // ------------------------------------------------------------------

    /// <summary>
    /// Unregisters the seat and the tick listener and drops the cached host
    /// ship / seat references when the block is removed.
    /// </summary>
    public override void OnBlockRemoved()
    {
        // Deactivate runs before the base call, while the block entity is still attached.
        Deactivate();
        base.OnBlockRemoved();
    }

    /// <summary>
    /// Companion to <see cref="OnBlockRemoved"/> for chunk unloads, so the
    /// fixture's tick listener and seat don't stay registered against a
    /// stale BE.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        Deactivate();
        base.OnBlockUnloaded();
    }

    /// <summary>
    /// Idempotent reset shared by <see cref="OnBlockRemoved"/> and
    /// <see cref="OnBlockUnloaded"/>. The <c>_active</c> guard makes the
    /// second call for the same BE a no-op.
    /// </summary>
    protected void Deactivate()
    {
        // Only an active fixture tears down; unresolved or never-activated ones have nothing
        // registered.
        if (!_active) return;

        if (Api is { Side: EnumAppSide.Server })
        {
            // The seat is removed only if one could have been registered under a non-empty id.
            if (_hostShip != null && UsesManning && !string.IsNullOrEmpty(_assignedSeatId))
            {
                _hostShip.GetBehavior<EntityBehaviorSeatable>()?.RemoveSeat(_assignedSeatId);
            }
            OnDeactivatedLeaveRegistry();
            if (_tickListenerId != 0)
            {
                Blockentity.UnregisterGameTickListener(_tickListenerId);
            }
        }

        // References are cleared on both sides so a later Activate starts from a fresh host
        // lookup.
        _seat = null;
        _hostShip = null;
        _tickListenerId = 0;
        // Cleared last so a repeated call mid-teardown still finds the fixture active.
        _active = false;
    }

    /// <summary>
    /// Persist the assigned seat id with the BE so it survives chunk-reload
    /// rebuilds.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // An empty id is not written, so a reload restores it as empty and a fresh id is assigned
        // on resolve.
        if (!string.IsNullOrEmpty(_assignedSeatId))
        {
            tree.SetString(SeatIdTreeKey, _assignedSeatId);
        }
    }

    /// <summary>
    /// Inverse of <see cref="ToTreeAttributes"/>. Subclasses override
    /// <see cref="OnAfterFromTree"/> for family-specific post-restore
    /// state repopulation.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // A missing key restores an empty id, which TryResolveHost treats as unassigned.
        _assignedSeatId = tree.GetString(SeatIdTreeKey, "") ?? "";
        // The hook runs after the seat id is restored so subclasses can rely on it.
        OnAfterFromTree();
    }
}
