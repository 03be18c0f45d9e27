using System;
using System.IO;
using System.Linq;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Rooms;
using RenteVo.Shipwright.Seating;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright;

/// <summary>
/// A floating structure: an ordinary entity whose blocks live in a sub-world. It holds no voxel data of
/// its own; it owns a mini-dimension and behaviours read <see cref="Dimension"/> like any other sub-world
/// holder. On the server it is the ship's real entity, simulated and persisted by the engine's entity
/// system; on a client it is rebuilt from the mini-dimension's attributes plus the entity serialization.
/// </summary>
public class EntityChunkyShip : EntityChunky, ISeatInstSupplier
{
    /// <summary>
    /// Name the entity class is looked up by in the class registry; Create casts the registry
    /// result to this type, so the registration must map this name to EntityChunkyShip.
    /// </summary>
    public const string ClassRegistryName = "EntityChunkyShip";

    /// <summary>How long after <see cref="RecordLaunch"/> the ship counts as freshly launched.</summary>
    public const long LaunchGraceMs = 30000L;

    public static readonly AssetLocation AssetCode = new AssetLocation("rentevo", "chunkyship");

    /// <summary>
    /// The ship's voxel data, the mini-dimension this entity owns.
    /// </summary>
    public IMiniDimension Dimension => blocks;

    /// <summary>Most recent per-tick yaw delta in radians, wrapped into [-π, π) so a step across the
    /// 0/2π seam reads as a small delta rather than a near-full turn. Updated in
    /// <see cref="OnGameTick"/>.</summary>
    public float AngularVelocityY { get; private set; }

    /// <summary>Most recent per-tick vertical (world Y) position delta in world units. Updated in
    /// <see cref="OnGameTick"/> alongside <see cref="AngularVelocityY"/>.</summary>
    public double VerticalDeltaY { get; private set; }

    /// <summary>Most recent per-tick world X position delta. Updated in <see cref="OnGameTick"/>.</summary>
    public double HorizontalDeltaX { get; private set; }

    /// <summary>Most recent per-tick world Z position delta. Updated in <see cref="OnGameTick"/>.</summary>
    public double HorizontalDeltaZ { get; private set; }

    /// <summary>The pose most recently received from the server, captured in
    /// <see cref="OnReceivedServerPos"/>.</summary>
    public EntityPos AuthoritativePos { get; private set; }

    /// <summary>World time in milliseconds of the most recent launch, or null if none was recorded.</summary>
    public System.Nullable<long> LaunchTimeMs { get; private set; }

    /// <summary>
    /// Stays null when the world is not yet available, which leaves IsWithinLaunchGrace false
    /// rather than starting a grace window from zero.
    /// </summary>
    public void RecordLaunch()
    {
        LaunchTimeMs = World?.ElapsedMilliseconds;
    }

    /// <summary>True while less than <see cref="LaunchGraceMs"/> has passed since the recorded launch.</summary>
    public bool IsWithinLaunchGrace
    {
        get
        {
            long? launchTime = LaunchTimeMs;
            if (!launchTime.HasValue)
            {
                return false;
            }
            // With no world the current time reads as 0, so the elapsed time comes out negative
            // and still counts as inside the grace window.
            return (World?.ElapsedMilliseconds ?? 0L) - launchTime.Value < LaunchGraceMs;
        }
    }

    /// <summary>Server-side freeze flag: while set, <see cref="OnGameTick"/> holds the ship at the pose
    /// captured when the freeze began. Persisted to WatchedAttributes.</summary>
    public bool IsFrozen
    {
        // These keys live in WatchedAttributes, so renaming any of them orphans the value already
        // stored in existing saves.
        get => WatchedAttributes.GetBool("ra-frozen", false);
        set => WatchedAttributes.SetBool("ra-frozen", value);
    }

    /// <summary>Whether the ship is settling toward <see cref="SettlingTargetY"/>. Persisted to
    /// WatchedAttributes.</summary>
    public bool IsSettling
    {
        get => WatchedAttributes.GetBool("ra-settling", false);
        set => WatchedAttributes.SetBool("ra-settling", value);
    }

    /// <summary>Target world-Y while <see cref="IsSettling"/> is true; 0 when unset. Persisted to
    /// WatchedAttributes.</summary>
    public double SettlingTargetY
    {
        get => WatchedAttributes.GetDouble("ra-settling-target-y", 0);
        set => WatchedAttributes.SetDouble("ra-settling-target-y", value);
    }

    /// <summary>The settling hold timer in seconds; 0 when unset. Persisted to WatchedAttributes so a
    /// save/reload mid-hold preserves it.</summary>
    public double SettlingHoldSecondsRemaining
    {
        get => WatchedAttributes.GetDouble("ra-settling-hold-secs", 0);
        set => WatchedAttributes.SetDouble("ra-settling-hold-secs", value);
    }

    /// <summary>
    /// Makes sure the seatable behaviour has a seat array before the engine initialises it, then, on the
    /// server and only for a loaded (not freshly spawned) ship, schedules the seat load sweep.
    /// </summary>
    public override void AfterInitialized(bool onFirstSpawn)
    {
        // A null Seats array breaks the engine's seat handling; initialise an empty array before
        // delegating to the engine.
        var seatable = GetBehavior<EntityBehaviorSeatable>();
        if (seatable != null && seatable.Seats == null)
        {
            seatable.Seats = [];
        }

        base.AfterInitialized(onFirstSpawn);

        // A freshly spawned ship has no persisted seats to reconcile; only a loaded ship gets the
        // sweep.
        if (onFirstSpawn)
        {
            return;
        }

        if (Api is not ICoreServerAPI sapi)
        {
            return;
        }

        ShipSeatReconciler.ScheduleLoadSweep(sapi, this, "ship load");
    }

    public override void OnGameTick(float dt)
    {
        // While frozen on the server, capture the pose once and restore it after the engine tick so
        // the engine's physics cannot move the ship.
        if (IsFrozen && _frozenPose == null && Api is ICoreServerAPI)
        {
            _frozenPose = new EntityPos();
            _frozenPose.SetFrom(Pos);
        }
        else if (!IsFrozen && _frozenPose != null)
        {
            _frozenPose = null;
        }

        // The pose is captured before the engine tick and restored after it, so whatever the tick
        // moved is overwritten. Swapping the order would let one tick of movement through each
        // time.
        base.OnGameTick(dt);

        // Clients never capture a frozen pose, so on a client this restore never runs and motion
        // comes only from the server.
        if (IsFrozen && _frozenPose != null && Api is ICoreServerAPI)
        {
            Pos.SetFrom(_frozenPose);
        }

        // Per-tick yaw delta, wrapped into [-π, π).
        const float angleTwoPi = 2f * MathF.PI;
        const float anglePi = MathF.PI;
        if (float.IsNaN(_previousYaw))
        {
            _previousYaw = Pos.Yaw;
            AngularVelocityY = 0f;
        }
        else
        {
            float currYaw = Pos.Yaw;
            float diff = currYaw - _previousYaw;
            // Wrap formula ((diff + pi) % 2pi + 2pi) % 2pi - pi.
            diff = ((diff + anglePi) % angleTwoPi + angleTwoPi) % angleTwoPi - anglePi;
            AngularVelocityY = diff;
            _previousYaw = currYaw;
        }

        // Per-tick vertical delta, parallel to AngularVelocityY.
        if (double.IsNaN(_previousY))
        {
            _previousY = Pos.Y;
            VerticalDeltaY = 0.0;
        }
        else
        {
            double currY = Pos.Y;
            VerticalDeltaY = currY - _previousY;
            _previousY = currY;
        }

        // Per-tick horizontal deltas. The NaN sentinel keeps the first tick from reading the initial
        // position as one big jump from zero.
        if (double.IsNaN(_previousX))
        {
            _previousX = Pos.X;
            _previousZ = Pos.Z;
            HorizontalDeltaX = 0;
            HorizontalDeltaZ = 0;
        }
        else
        {
            double currX = Pos.X;
            double currZ = Pos.Z;
            HorizontalDeltaX = currX - _previousX;
            HorizontalDeltaZ = currZ - _previousZ;
            _previousX = currX;
            _previousZ = currZ;
        }

        // Keep the mini-dimension's own position in step with the entity.
        if (blocks?.CurrentPos != null)
        {
            blocks.CurrentPos.SetFrom(Pos);
        }

        // Pose-sync diagnostics, emitted only while the event log is active.
        if (ShipEventLog.IsActive && blocks?.CurrentPos != null)
        {
            try
            {
                bool isServer = Api is ICoreServerAPI;
                long nowMs = Api?.World?.ElapsedMilliseconds ?? 0L;
                long prevMs = isServer ? _lastPoseSyncServerMs : _lastPoseSyncClientMs;
                // The first sample on each side reports 0 ms instead of the whole elapsed world
                // time. Server and client keep separate stamps, so in a single process one side
                // does not reset the other's interval.
                long dtMs = prevMs > 0 ? nowMs - prevMs : 0L;
                if (isServer) _lastPoseSyncServerMs = nowMs;
                else _lastPoseSyncClientMs = nowMs;

                var pos = new Vec3d(Pos.X, Pos.Y, Pos.Z);
                float yaw = Pos.Yaw;
                var cur = new Vec3d(blocks.CurrentPos.X, blocks.CurrentPos.Y, blocks.CurrentPos.Z);
                float curYaw = blocks.CurrentPos.Yaw;

                float renderYaw = float.NaN, targetYaw = float.NaN;
                int queueCount = -1;
                if (!isServer)
                {
                    var interp = GetBehavior<EntityBehaviorInterpolatePosition>();
                    if (interp != null)
                    {
                        renderYaw = interp.currentYaw;
                        targetYaw = interp.targetYaw;
                        queueCount = interp.queueCount;
                    }
                }

                ShipEventLog.EmitPoseSync(isServer ? "server" : "client", EntityId,
                    pos, yaw, cur, curYaw, renderYaw, targetYaw, queueCount, dtMs);
            }
            catch
            {
                // diagnostic only — swallow rather than break simulation
            }
        }

        if (Api is ICoreServerAPI)
        {
            DeckRiderTrace.EmitShip(this);
        }

        // On the client, keep the selection-tracking origin at the ship's position and register the
        // ship's render anchor, keyed by sub-dimension id.
        if (Api is ICoreClientAPI)
        {
            var trackedOrigin = blocks?.selectionTrackingOriginalPos;
            if (trackedOrigin != null)
            {
                // The casts truncate toward zero, so a negative coordinate such as -0.5 becomes 0,
                // not -1.
                trackedOrigin.X = (int)Pos.X;
                trackedOrigin.Y = (int)Pos.Y;
                trackedOrigin.Z = (int)Pos.Z;

                if (blocks != null)
                {
                    // Registration happens every tick, but only once a tracking origin exists,
                    // which FromBytes sets for a received ship.
                    ShipRenderAnchorRegistry.Register(blocks.subDimensionId, this);
                }
            }
        }
    }

    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        // Drop the render-anchor cache entry, keyed by subDimensionId.
        if (Api is ICoreClientAPI && blocks != null)
        {
            ShipRenderAnchorRegistry.Unregister(blocks.subDimensionId);
        }

        // Drop the server-side ship-rooms cache entry for this dim.
        if (Api is ICoreServerAPI && blocks != null)
        {
            ShipRoomCache.Instance?.Forget(blocks.subDimensionId);
        }

        // Drop the per-ship rider-smoothing tracking entry.
        RenteVo.Shipwright.Util.ShipRenderSmoothing.Forget(EntityId);

        // Drop the carry caches keyed on this ship's entity id.
        RenteVo.Shipwright.Util.ClientSideRiderCarry.ForgetShip(EntityId);

        // Let every fluid-displacement tracker restore and clear its per-ship state.
        if (SidedProperties != null)
        {
            foreach (var behavior in SidedProperties.Behaviors)
            {
                if (behavior is RenteVo.Shipwright.Util.IShipFluidDisplacementSink tracker)
                {
                    tracker.RestoreAllAndClear();
                }
            }
        }

        // Drop the ship-position index entry when the ship died or burned up.
        if (Api is ICoreServerAPI && despawn != null)
        {
            var reason = despawn.Reason;
            // Other despawn reasons, such as unloading, keep the index entry so the ship can still
            // be found while unloaded.
            if (reason is EnumDespawnReason.Death or EnumDespawnReason.Combusted)
            {
                ShipPositionIndex.Forget(EntityId);
            }
        }

        // Cleanup comes before the base despawn so the dimension and behaviours are still in place
        // while the caches are dropped.
        base.OnEntityDespawn(despawn);
    }

    /// <summary>Captures the received pose into <see cref="AuthoritativePos"/>, then hands the event to
    /// the behaviours until one prevents the rest.</summary>
    public override void OnReceivedServerPos(bool isTeleport)
    {
        if (AuthoritativePos == null)
        {
            AuthoritativePos = new EntityPos();
        }
        // This is a copy of the received ServerPos, so the client's smoothed Pos and later changes
        // to it do not alter the captured authoritative pose.
        AuthoritativePos.SetFrom(ServerPos);

        EnumHandling handling = EnumHandling.PassThrough;
        foreach (EntityBehavior behavior in SidedProperties.Behaviors)
        {
            behavior.OnReceivedServerPos(isTeleport, ref handling);
            if (handling == EnumHandling.PreventSubsequent)
            {
                return;
            }
        }
    }

    public override void FromBytes(BinaryReader reader, bool forClient)
    {
        base.FromBytes(reader, forClient);

        // A freshly received ship on the client starts its selection-tracking origin at its own position.
        if (Api is ICoreClientAPI && blocks != null && blocks.selectionTrackingOriginalPos == null)
        {
            blocks.selectionTrackingOriginalPos = Pos.AsBlockPos.Copy();
        }
    }

    /// <summary>
    /// Server-side rehydration: re-binds the persisted mini-dimension, loads its chunks from disk, then
    /// defers the Lazarus retrack and an interior relight.
    /// </summary>
    public override void OnEntityLoaded()
    {
        base.OnEntityLoaded();

        if (Api is not ICoreServerAPI sapi) return;
        // A dimension that is already bound means there is nothing to rebind.
        if (blocks != null) return;

        int subDimId = WatchedAttributes.GetInt("dim", 0);
        // Ids of 0 or below mean no usable sub-dimension; the ship is removed instead of being
        // bound to an empty one.
        if (subDimId <= 0)
        {
            sapi.Logger.Warning(
                "[Shipwright] EntityChunkyShip loaded with subDimensionId={0}; despawning (likely pre-M5.4 save or corrupted entity record).",
                subDimId);
            ShipLifecycleLog.EmitShipLoadRebindFail(this, subDimId);
            Die(EnumDespawnReason.Removed, null);
            return;
        }

        var dim = sapi.Server.GetMiniDimension(subDimId);
        bool foundExisting = dim != null;
        if (dim == null)
        {
            // If the server has nothing registered for the persisted id, a new empty dimension is
            // created and registered under that id, and chunks are then loaded from disk into it.
            dim = sapi.World.BlockAccessor.CreateMiniDimension(new Vec3d(Pos));
            sapi.Server.SetMiniDimension(dim, subDimId);
            dim.SetSubDimensionId(subDimId);
        }

        blocks = dim;
        subDimensionIndex = subDimId;
        ShipLifecycleLog.EmitShipLoadRebind(this, subDimId, subDimId, foundExisting);
        ShipPositionIndex.Record(EntityId, Pos.X, Pos.Y, Pos.Z, subDimId);

        int loadedChunks = MiniDimChunkLoader.LoadShipChunksFromDisk(sapi, dim, subDimId);
        if (loadedChunks > 0)
        {
            ModLog.Debug(sapi.Logger,
                $"[Shipwright] Ship #{EntityId} (sub-dim {subDimId}): loaded {loadedChunks} mini-dim "
                + $"chunk(s) from disk into the wrapper.");
        }
        else if (MiniDimChunkLoader.Disabled)
        {
            sapi.Logger.Warning(
                "[Shipwright] Ship #{0} (sub-dim {1}): MiniDimChunkLoader is disabled (reflection failed at type init: {2}). Ship will load with zero voxels until the engine's surface returns.",
                EntityId, subDimId, MiniDimChunkLoader.ResolutionStatus);
        }

        // Syncs the dimension pose right away rather than waiting for the first tick.
        blocks.CurrentPos.SetFrom(Pos);

        // Deferred by 50 ms so the retrack runs after loading has finished. A failure is logged
        // and never propagates into the load path.
        sapi.Event.RegisterCallback(_ =>
        {
            try
            {
                LazarusProtocol.Run(sapi, EntityId, null, false);
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning(
                    "[Shipwright] Deferred Lazarus L3 retrack failed for ship #{0}: {1}: {2}. Carry may be inconsistent on this rehydrate until the next /ra ship resurrect.",
                    EntityId, ex.GetType().Name, ex.Message);
            }
        }, 50);

        var hullBoundsBehavior = GetBehavior<EntityBehaviorShipPhysics>();
        // The dimension and id are captured now, so the deferred relight uses this binding even if
        // the fields change before it fires.
        var capturedDim = blocks;
        int capturedSubDimId = subDimensionIndex;
        // Runs at 150 ms, after the retrack. If hull bounds are still missing by then, the relight
        // is skipped and not retried here.
        sapi.Event.RegisterCallback(_ =>
        {
            try
            {
                var hullBounds = hullBoundsBehavior?.HullBounds;
                if (hullBounds == null)
                {
                    ModLog.Debug(sapi.Logger,
                        $"[Shipwright M5.17-M] Ship #{EntityId}: "
                        + $"hull bounds not yet available; skipping "
                        + $"auto-relight on this load (chunks will "
                        + $"relight via /ra ship relight or on next "
                        + $"placement-triggered relight task).");
                    return;
                }

                bool relit = ShipMiniDimSunlightHelper.RelightShip(sapi, capturedDim, capturedSubDimId, hullBounds,
                    out int columnsOk, out int columnsFailed);
                ModLog.Debug(sapi.Logger,
                    $"[Shipwright M5.17-M] Ship #{EntityId} "
                    + $"(sub-dim {capturedSubDimId}): auto-relight "
                    + $"after load -- {columnsOk} columns ok, {columnsFailed} columns failed (returned {relit}). Interior should now reflect hull "
                    + $"absorption without needing /ra ship relight.");
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning(
                    "[Shipwright M5.17-M] Auto-relight failed for ship #{0}: {1}: {2}. Interior may show as skylit until /ra ship relight is run manually.",
                    EntityId, ex.GetType().Name, ex.Message);
            }
        }, 150);
    }

    /// <summary>Per-tick yaw state captured in <see cref="OnGameTick"/>. NaN sentinel means
    /// "first tick, not yet captured", so the first observed tick reads AngularVelocityY = 0.</summary>
    private float _previousYaw = float.NaN;

    /// <summary>Per-tick X / Z state captured in <see cref="OnGameTick"/>, symmetric with
    /// <see cref="_previousYaw"/> and the Y-delta path.</summary>
    private double _previousX = double.NaN;
    private double _previousZ = double.NaN;

    /// <summary>Per-tick Y state captured in <see cref="OnGameTick"/> for <see cref="VerticalDeltaY"/>.</summary>
    private double _previousY = double.NaN;

    private long _lastPoseSyncServerMs;
    private long _lastPoseSyncClientMs;

    /// <summary>The pose held while <see cref="IsFrozen"/> is set on the server.</summary>
    private EntityPos _frozenPose;

    /// <summary>
    /// Re-binds <see cref="Dimension"/> to the persisted <c>subDimensionId</c> when the entity has none,
    /// creating and registering a fresh mini-dimension if the server holds none for that id. Returns
    /// false off the server or when no sub-dimension id was persisted.</summary>
    public bool TryLazarusRebind()
    {
        if (Api is not ICoreServerAPI sapi) return false;
        // Returns true, not false, because a bound ship counts as successfully rebound.
        if (blocks != null) return true; // already bound, retrack no-op

        int persistedSubDimId = WatchedAttributes.GetInt("dim", 0);
        if (persistedSubDimId <= 0) return false;

        var reboundDim = sapi.Server.GetMiniDimension(persistedSubDimId);
        if (reboundDim == null)
        {
            reboundDim = sapi.World.BlockAccessor.CreateMiniDimension(new Vec3d(Pos));
            sapi.Server.SetMiniDimension(reboundDim, persistedSubDimId);
            reboundDim.SetSubDimensionId(persistedSubDimId);
        }

        blocks = reboundDim;
        subDimensionIndex = persistedSubDimId;
        blocks.CurrentPos.SetFrom(Pos);
        return true;
    }

    public static EntityChunkyShip Create(ICoreServerAPI sapi, IMiniDimension dimension)
    {
        var entity = (EntityChunkyShip)sapi.World.ClassRegistry.CreateEntity(ClassRegistryName);
        entity.Code = AssetCode;
        // Binding the dimension here is what makes the "dim" attribute available, which
        // SpawnShipForDimension reads back.
        entity.AssociateWithDimension(dimension);
        return entity;
    }

    /// <summary>A block is gone from the ship's voxel dimension: re-derives the hull's connectivity and
    /// sheds every voxel no longer connected to it. If every solid voxel reads as orphaned, no hull
    /// anchors were found and nothing is shed.</summary>
    public void BlockBrokenOnShip(BlockPos localPos)
    {
        if (Api is not ICoreServerAPI sapi) return;
        var dim = blocks;
        if (dim == null) return;

        var physics = GetBehavior<RenteVo.Shipwright.Behaviors.EntityBehaviorShipPhysics>();
        if (physics == null) return;
        try
        {
            // Clearing this private flag by name makes HullBounds re-derive after the break. If
            // the field is renamed, the lookup returns null and the old bounds are used without
            // any error.
            var field = physics.GetType().GetField("_hullBoundsInitialized",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            field?.SetValue(physics, false);
        }
        catch
        {
            // reflection refused; continue with the current bounds
        }

        var hullBounds = physics.HullBounds;
        if (hullBounds == null) return;

        var surface = RenteVo.Shipwright.Util.HullSurfaceIntegrator.Build(dim, hullBounds);
        var orphans = RenteVo.Shipwright.Util.HullConnectivityChecker.FindOrphans(surface, dim);
        // An empty orphan set means the break left everything connected, so nothing is logged.
        if (orphans.Count == 0) return;

        // An orphan set covering every solid voxel means no hull anchors were found; shedding would strip
        // the whole ship.
        if (orphans.Count == surface.SolidVoxelCount)
        {
            sapi.Logger.Warning(
                "[Shipwright] BlockBrokenOnShip: every solid voxel ({0}) flagged as orphan -- no hull-marker anchors found. Refusing to shed; check that the launch path called HullMarkerStamper.StampLiftedHull. Ship #{1}.",
                orphans.Count, EntityId);
            int abortedDim = WatchedAttributes.GetInt("dim", 0);
            RenteVo.Shipwright.Util.ShipEventLog.EmitOrphanShedAborted(
                EntityId, abortedDim,
                new Vintagestory.API.MathTools.Vec3i(localPos.X, localPos.Y, localPos.Z),
                orphans.Count,
                surface.SolidVoxelCount);
            return;
        }

        var (shedCount, shedBlockCodes, shedDebrisPositions) = RenteVo.Shipwright.Util.OrphanedItemShedder.ShedOrphans(sapi.World, this, orphans);
        if (shedCount > 0)
        {
            sapi.Logger.Audit(
                "[Shipwright] BlockBrokenOnShip: shed {0} orphan voxel(s) from ship #{1} after break at local ({2},{3},{4}).",
                shedCount, EntityId, localPos.X, localPos.Y, localPos.Z);

            int phantomWorldDim = WatchedAttributes.GetInt("dim", 0);
            RenteVo.Shipwright.Util.ShipEventLog.EmitOrphanShed(
                EntityId, phantomWorldDim,
                new Vintagestory.API.MathTools.Vec3i(localPos.X, localPos.Y, localPos.Z),
                orphans.Count,
                surface.SolidVoxelCount,
                shedBlockCodes,
                shedDebrisPositions);
        }
    }

    /// <summary><see cref="ISeatInstSupplier"/>: creates the ship's seat instance for a mountable,
    /// building a default config from <paramref name="seatId"/> when none is given.</summary>
    public IMountableSeat CreateSeat(IMountable mountable, string seatId, SeatConfig config = null)
    {
        // When a config is passed in, its own SeatId is kept even if it differs from seatId.
        var cfg = config ?? new SeatConfig { SeatId = seatId };
        bool configWasNull = config == null;
        return new ShipSeat(mountable, seatId, cfg, configWasNull);
    }
}
