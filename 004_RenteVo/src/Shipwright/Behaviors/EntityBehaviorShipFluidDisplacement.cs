using System;
using System.Collections.Generic;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Behaviors;

/// <summary>
/// Ship fluid displacement behavior. Each server tick it reads the hull
/// surface cached by the sibling <see cref="EntityBehaviorShipPhysics"/>,
/// finds the hull's sealed air pockets, rotates every solid and sealed cell
/// through the ship's live yaw/pitch/roll about its centre of mass and
/// distributes each rotated cell's volume over the world cells it overlaps.
/// World cells with at least half coverage form the desired set; the tracker
/// diffs it against the last-applied set. New cells get their fluid layer
/// cleared (the hull parts the water), exited cells get their original fluid
/// back, or are queued when their chunk is not loaded.
///
/// The applied set is written into the entity's watched attributes on save
/// and reconciled against the world when the entity is loaded.
/// All scratch collections are owned by the behavior and reused between ticks.
/// </summary>
public class EntityBehaviorShipFluidDisplacement : EntityBehavior,
    IShipFluidDisplacementSink
{
    public const string Name = "shipfluiddisplacement";

    private EntityChunkyShip? _ship;
    private EntityBehaviorShipPhysics? _physics;
    private WorldFluidDisplacementTracker? _tracker;
    private HashSet<long>? _scratchVisited;
    private Queue<long>? _scratchQueue;
    private HashSet<long>? _scratchSealedCells;
    private HashSet<BlockPos>? _desiredScratch;
    private Dictionary<long, float>? _coverageScratch;

    /// <summary>Summed coverage a world cell needs to be carved.</summary>
    private const float CarveCoverageThreshold = 0.5f;

    private List<DisplacementEntry>? _entrantsScratch;
    private List<DisplacementEntry>? _exitsScratch;
    private bool _attributeLoaded;

    private const int WorldCellHorizontalBits = 25;
    private const int WorldCellYBias = 8192;

    public override string PropertyName() => Name;

    /// <summary>
    /// Read-only view of the behavior's current applied set — world position
    /// → original fluid id.
    /// </summary>
    public IReadOnlyDictionary<BlockPos, int> AppliedSet =>
        _tracker?.AppliedSet ?? EmptyAppliedSet;

    /// <summary>Last tick's entrant count. Zero at steady state.</summary>
    public int LastEntrantCount { get; private set; }

    /// <summary>Last tick's exit count. Zero at steady state.</summary>
    public int LastExitCount { get; private set; }

    /// <summary>
    /// Consecutive ticks where the applied set is stable (both delta lists
    /// empty).
    /// </summary>
    public int ConsecutiveSteadyTicks { get; private set; }

    /// <summary>
    /// Number of EndTrack calls in this behavior's tracker that found no
    /// matching Track. Forwards from
    /// <see cref="WorldFluidDisplacementTracker.MissingExitWarnCount"/>.
    /// </summary>
    public int TrackerMissingExitWarnCount => _tracker?.MissingExitWarnCount ?? 0;

    /// <summary>
    /// Number of Track calls that overwrote an existing applied-set entry.
    /// Forwards from
    /// <see cref="WorldFluidDisplacementTracker.DuplicateEntrantWarnCount"/>.
    /// </summary>
    public int TrackerDuplicateEntrantWarnCount => _tracker?.DuplicateEntrantWarnCount ?? 0;

    public EntityBehaviorShipFluidDisplacement(Entity entity) : base(entity) { }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        _ship = entity as EntityChunkyShip;
        if (_ship is null)
        {
            entity.World.Logger.Warning(
                "EntityBehaviorShipFluidDisplacement attached to non-EntityChunkyShip entity '{0}'; behavior is a no-op.",
                entity.Code);
            return;
        }

        // Collections are created only for ship entities. Every later entry point checks _ship or
        // _tracker and does nothing on other entities.
        _tracker = new WorldFluidDisplacementTracker(1024);
        _scratchVisited = new HashSet<long>(capacity: 4096);
        _scratchQueue = new Queue<long>(capacity: 4096);
        _scratchSealedCells = new HashSet<long>(capacity: 1024);
        _desiredScratch = new HashSet<BlockPos>(capacity: 1024);
        _coverageScratch = new Dictionary<long, float>(capacity: 2048);
        _entrantsScratch = new List<DisplacementEntry>(capacity: 256);
        _exitsScratch = new List<DisplacementEntry>(capacity: 256);
    }

    /// <inheritdoc />
    public override void OnEntityLoaded()
    {
        base.OnEntityLoaded();

        // Server-only: the tracker is never invoked on the client.
        if (entity.World.Side != EnumAppSide.Server) return;
        if (_ship is null || _tracker is null) return;
        // The persisted set is loaded only once per behavior instance, so a second load event
        // cannot double-load the tracker.
        if (_attributeLoaded) return;

        if (!ShipFluidDisplacementPersistence.TryLoad(
                entity.WatchedAttributes,
                out var positions,
                out var fluidIds))
        {
            // Even when there is no saved state the flag is set, so later loads do not retry.
            _attributeLoaded = true;
            return;
        }

        // The saved set is loaded into the tracker before reconciling, so the next tick's diff
        // covers cells carved before the save.
        _tracker.LoadState(new DisplacementSaveState(positions, fluidIds));

        var report = ShipFluidDisplacementPersistence.Reconcile(positions,
            entity.World.BlockAccessor);
        if (entity.World.Api is ICoreServerAPI sapi)
        {
            RenteVo.Util.ModLog.Debug(
                sapi.Logger,
                $"[Shipwright/M5.7] Ship #{entity.EntityId} fluid carve reconcile: " +
                    $"{report.AlreadyCorrectCount} ok, " +
                    $"{report.RecarvedCount} re-carved, " +
                    $"{report.UnloadedSkipCount} deferred (chunks unloaded)");
        }

        _attributeLoaded = true;
    }

    /// <inheritdoc />
    public override void ToBytes(bool forClient)
    {
        // The set is flushed only for server-side saves, so client sync packets never carry the
        // applied set.
        if (!forClient && _tracker is not null && entity.World.Side == EnumAppSide.Server)
        {
            FlushTrackerToAttributes();
        }
        // The flush runs before the base serialization so the attributes written here go into this
        // save.
        base.ToBytes(forClient);
    }

    /// <summary>
    /// Writes the tracker's current applied set into the entity's
    /// WatchedAttributes so the save serializes it with the ship.
    /// </summary>
    private void FlushTrackerToAttributes()
    {
        if (_tracker is null) return;

        var state = _tracker.SaveState();
        int count = state.Positions.Count;
        var positions = new BlockPos[count];
        var fluidIds = new int[count];
        for (int i = 0; i < count; i++)
        {
            positions[i] = state.Positions[i];
            fluidIds[i] = state.OriginalFluidIds[i];
        }

        ShipFluidDisplacementPersistence.Save(entity.WatchedAttributes, positions, fluidIds);
    }

    /// <summary>
    /// Restores every displaced cell's original fluid (or queues it when its
    /// chunk is not loaded) and clears the tracker and the persisted state.
    /// Falls back to the persisted attributes when the tracker is empty.
    /// </summary>
    public void RestoreAllAndClear()
    {
        if (_tracker is null || _ship is null) return;

        // Drain the tracker; the output order doesn't matter for restoration
        // (each cell is independent).
        var entries = _tracker.ClearAndProduceRestoreDelta();
        int count = entries.Count;

        // If the tracker is empty but a previous flush left data in the
        // attributes, fall back to the persisted state.
        if (count == 0)
        {
            // After a reload with no tick since, the tracker may be empty while the attributes
            // still hold displaced cells. Those cells are restored here so the water is not lost.
            if (ShipFluidDisplacementPersistence.TryLoad(
                    entity.WatchedAttributes,
                    out var persistedPositions,
                    out var persistedFluidIds))
            {
                int restored = RestoreOrEnqueueAll(persistedPositions, persistedFluidIds);
                // The persisted state is cleared after restoring so a later flush or load cannot
                // restore or re-carve the same cells again.
                ShipFluidDisplacementPersistence.Clear(entity.WatchedAttributes);
                if (entity.World.Api is ICoreServerAPI sapi)
                {
                    sapi.Logger.Debug(
                        "[Shipwright/M5.7] Ship #{0} despawn-flush tracker-empty fallback: restored {1} cells from persisted WatchedAttributes.",
                        entity.EntityId, restored);
                }

                // Refresh client lighting for the restored cells.
                BroadcastMapHealFor(persistedPositions);
            }
            return;
        }

        var positions = new BlockPos[count];
        var fluidIds = new int[count];
        for (int i = 0; i < count; i++)
        {
            positions[i] = entries[i].Pos;
            fluidIds[i] = entries[i].OriginalFluidId;
        }

        int r = RestoreOrEnqueueAll(positions, fluidIds);

        // The persisted copy is cleared too, otherwise the next load would re-carve water that was
        // just restored.
        ShipFluidDisplacementPersistence.Clear(entity.WatchedAttributes);

        // Reset behavior-level visibility state so a reused behavior instance
        // doesn't see stale stats.
        LastEntrantCount = 0;
        LastExitCount = 0;
        ConsecutiveSteadyTicks = 0;

        if (entity.World.Api is ICoreServerAPI sapi2)
        {
            sapi2.Logger.Debug(
                "[Shipwright/M5.7] Ship #{0} despawn-flush restored {1} cells.",
                entity.EntityId, r);
        }

        // Refresh client lighting for the restored region.
        BroadcastMapHealFor(positions);
    }

    private int RestoreOrEnqueueAll(BlockPos[] positions, int[] fluidIds)
    {
        var accessor = entity.World.BlockAccessor;
        int restored = 0;
        for (int i = 0; i < positions.Length; i++)
        {
            // Cells in unloaded chunks are queued rather than dropped, and only immediate restores
            // are counted.
            if (ShipFluidRestoreQueue.RestoreOrEnqueue(accessor, positions[i], fluidIds[i]))
            {
                restored++;
            }
        }
        return restored;
    }

    /// <summary>
    /// Broadcasts a lighting refresh covering the supplied cell positions to
    /// nearby clients.
    /// </summary>
    private void BroadcastMapHealFor(IReadOnlyList<BlockPos> cells)
    {
        if (entity.World.Api is not ICoreServerAPI) return;
        ShipMapHealBroadcast.ForCells(cells);
    }

    /// <inheritdoc />
    public override void OnGameTick(float deltaTime)
    {
        base.OnGameTick(deltaTime);
        if (entity.World.Side != EnumAppSide.Server) return;
        if (_ship is null || _tracker is null) return;

        // Resolve the physics sibling lazily — its Initialize may run after
        // ours depending on the behavior order. While it is missing, each
        // tick tries the lookup again.
        if (_physics is null)
        {
            _physics = entity.GetBehavior<EntityBehaviorShipPhysics>();
            if (_physics is null)
            {
                // First time we observe a missing sibling is worth a warning;
                // per-tick noise is not.
                if (ConsecutiveSteadyTicks == 0)
                {
                    entity.World.Logger.Warning(
                        "[Shipwright/M5.7] Ship #{0} has no shipphysics sibling; fluid displacement disabled. Check chunkyship.json behavior order.",
                        entity.EntityId);
                }
                ConsecutiveSteadyTicks++;
                return;
            }
        }

        var miniDim = _ship.Dimension;
        if (miniDim is null) return;
        // Dimension ids below 1000000 are skipped before any carving.
        if (miniDim.subDimensionId < 1000000) return;

        // Pull the cached surface the physics behavior computed.
        var surface = _physics.LatestSurface;
        var hullBounds = _physics.HullBounds;
        if (surface is null || hullBounds is null) return;

        // Step 1: find the hull's sealed air pockets.
        int surfaceY = entity.World.SeaLevel;
        // This is the sea surface height relative to the ship, which the cavity search uses for
        // the waterline.
        double yDeltaShipToSea = surfaceY - entity.Pos.Y;
        var integration = EnclosedCavityIntegrator.IntegrateAirPockets(
            surface, hullBounds, yDeltaShipToSea, _scratchVisited, _scratchQueue, _scratchSealedCells);
        var sealedSet = integration.SealedCells;
        // With no sealed set this tick, the applied set is left untouched, so no cells are carved
        // or restored.
        if (sealedSet is null) return;

        // Step 2: build the desired displaced-world-cell set.
        BuildDesiredDisplacedSet(surface.SolidCells, sealedSet,
            surface.NonDisplacingCells, miniDim);

        // Step 3: diff against the tracker, apply block writes, restore
        // exits.
        ApplyDelta();
    }

    /// <summary>
    /// Recompute the desired world-cell set through the entity's live
    /// rotation about the mini-dimension's centre of mass. Every rotated
    /// ship cell distributes its volume over the world cells its rotated
    /// bounding box overlaps; sealed-cavity cells contribute a saturated 1.0
    /// to each overlapped cell. Cells whose summed coverage reaches
    /// <see cref="CarveCoverageThreshold"/> are added to the desired set.
    /// </summary>
    /// <param name="nonDisplacingCells">
    /// Ship cells that must not displace water; skipped in the solid loop.
    /// </param>
    private void BuildDesiredDisplacedSet(IReadOnlySet<long> solidCells,
        IReadOnlySet<long> sealedCells,
        IReadOnlySet<long>? nonDisplacingCells,
        IMiniDimension miniDim)
    {
        if (_desiredScratch is null || _coverageScratch is null) return;

        _desiredScratch.Clear();
        _coverageScratch.Clear();
        // Pre-size so dense hulls don't trigger a rehash mid-fill.
        int expectedTotal = solidCells.Count + sealedCells.Count;
        _desiredScratch.EnsureCapacity(expectedTotal);
        // The coverage map gets double capacity because a rotated cell can spread over several
        // world cells.
        _coverageScratch.EnsureCapacity(expectedTotal * 2);

        var cpos = entity.Pos;
        // Rotation pivot: entity position plus the mini-dimension's centre of
        // mass, folded back out of the sub-dimension's packed coordinate range
        // when it lies there.
        var centerOfMass = ((BlockAccessorMovable)miniDim).CenterOfMass
            ?? new Vec3d(0, 0, 0);
        // The sub-dimension id is split into X and Z slots of a 4096-wide grid. Example: id 8195
        // gives miniX 3 and miniZ 2.
        int miniX = miniDim.subDimensionId % 4096;
        int miniZ = miniDim.subDimensionId / 4096;
        // A centre of mass beyond ±8192 is treated as lying in the packed sub-dimension range and
        // is shifted back by that slot times 16384 to make it local.
        double com2X = Math.Abs(centerOfMass.X) > 8192.0
            ? centerOfMass.X - miniX * 16384.0
            : centerOfMass.X;
        double com2Z = Math.Abs(centerOfMass.Z) > 8192.0
            ? centerOfMass.Z - miniZ * 16384.0
            : centerOfMass.Z;
        double pivotX = cpos.X + com2X;
        double pivotY = cpos.Y + centerOfMass.Y;
        double pivotZ = cpos.Z + com2Z;

        double cosY = GameMath.Cos(cpos.Yaw);
        double sinY = GameMath.Sin(cpos.Yaw);
        double cosZ = GameMath.Cos(cpos.Pitch);
        double sinZ = GameMath.Sin(cpos.Pitch);
        double cosX = GameMath.Cos(cpos.Roll);
        double sinX = GameMath.Sin(cpos.Roll);

        bool rejectListNonEmpty = nonDisplacingCells is not null && nonDisplacingCells.Count > 0;

        foreach (long miniKey in solidCells)
        {
            // Non-displacing cells are skipped only for solid cells; sealed cavity cells are still
            // carved.
            if (rejectListNonEmpty && nonDisplacingCells!.Contains(miniKey)) continue;
            HullSurfaceIntegrator.UnpackKey(miniKey, out int lx, out int ly, out int lz);

            AddRotatedCell(
                cpos, pivotX, pivotY, pivotZ,
                cosY, sinY, cosZ, sinZ, cosX, sinX,
                lx, ly, lz,
                saturate: false);
        }

        // Sealed-cavity cells: same sweep with a saturated value.
        foreach (long sealedKey in sealedCells)
        {
            HullSurfaceIntegrator.UnpackKey(sealedKey, out int lx, out int ly, out int lz);
            AddRotatedCell(
                cpos, pivotX, pivotY, pivotZ,
                cosY, sinY, cosZ, sinZ, cosX, sinX,
                lx, ly, lz,
                saturate: true);
        }

        // Cells with at least threshold coverage go into the desired set.
        foreach (var kv in _coverageScratch)
        {
            // Threshold 0.5 keeps a cell whose rotated neighbours together cover at least half of
            // it. A cell touched only by slivers keeps its water.
            if (kv.Value < CarveCoverageThreshold) continue;
            UnpackWorldCell(kv.Key, out int wx, out int wy, out int wz);
            _desiredScratch.Add(new BlockPos(wx, wy, wz));
        }
    }

    // ---- World-cell key packing ----
    // Packs non-negative X and Z (25 bits each) and Y + bias (14 bits) into a
    // long. Layout: X << 39, Z << 14, (Y + 8192) in the low 14 bits.

    internal static long PackWorldCell(int wx, int wy, int wz)
    {
        // The masks wrap out-of-range values silently, so callers must check CanPackWorldCell
        // first.
        long sx = wx & 0x1FFFFFF;
        long sz = wz & 0x1FFFFFF;
        // The Y bias maps -8192..8191 to 0..16383 in the 14 low bits. Example: y = 62 is stored as
        // 8254.
        long sy = (wy + WorldCellYBias) & 0x3FFF;  // [0, 16383]
        return (sx << 39) | (sz << 14) | sy;
    }

    internal static void UnpackWorldCell(long key, out int wx, out int wy, out int wz)
    {
        int sy = (int)(key & 0x3FFF);
        int sz = (int)((key >> 14) & 0x1FFFFFF);
        // X sits above bit 39 with 25 bits, reaching bit 63. X values of 2^24 and above set the
        // sign bit, but the mask restores the value on unpack.
        int sx = (int)((key >> 39) & 0x1FFFFFF);
        wy = sy - WorldCellYBias;
        wz = sz;
        wx = sx;
    }

    internal static bool CanPackWorldCell(int wx, int wy, int wz)
    {
        return wx >= 0 && wz >= 0
               && wx < (1 << WorldCellHorizontalBits) && wz < (1 << WorldCellHorizontalBits)
               && wy >= -WorldCellYBias && wy < WorldCellYBias;
    }

    /// <summary>
    /// Rotates the 8 corners of the ship-local cell <c>(lx, ly, lz)</c> about
    /// the pivot (yaw about Y, then the Z-axis rotation, then the X-axis
    /// rotation), takes the world-space bounding box of the rotated corners
    /// and distributes its coverage into <see cref="_coverageScratch"/>.
    /// </summary>
    /// <param name="cpos">Captured entity position.</param>
    /// <param name="pivotX">Rotation pivot in world coordinates.</param>
    /// <param name="cosY">Cosine of the yaw.</param>
    /// <param name="sinY">Sine of the yaw.</param>
    /// <param name="cosZ">Cosine of the rotation about Z.</param>
    /// <param name="sinZ">Sine of the rotation about Z.</param>
    /// <param name="cosX">Cosine of the rotation about X.</param>
    /// <param name="sinX">Sine of the rotation about X.</param>
    /// <param name="lx">Ship-local X of cell's -X corner.</param>
    /// <param name="ly">Ship-local Y of cell's -Y corner.</param>
    /// <param name="lz">Ship-local Z of cell's -Z corner.</param>
    private void AddRotatedCell(
        EntityPos cpos,
        double pivotX, double pivotY, double pivotZ,
        double cosY, double sinY,
        double cosZ, double sinZ,
        double cosX, double sinX,
        int lx, int ly, int lz,
        bool saturate = false)
    {
        if (_coverageScratch is null) return;

        // Centre-of-mass offset from the entity position.
        double comOffsetX = pivotX - cpos.X;
        double comOffsetY = pivotY - cpos.Y;
        double comOffsetZ = pivotZ - cpos.Z;

        double minWx = double.MaxValue, maxWx = double.MinValue;
        double minWy = double.MaxValue, maxWy = double.MinValue;
        double minWz = double.MaxValue, maxWz = double.MinValue;

        // The corner index bits select the corner: bit 0 is +X, bit 1 is +Y, bit 2 is +Z. The
        // eight values cover every corner of the unit cell.
        for (int corner = 0; corner < 8; corner++)
        {
            int cornerX = corner & 1;
            int cornerY = (corner >> 1) & 1;
            int cornerZ = (corner >> 2) & 1;

            // Corner relative to the pivot.
            double x = lx + cornerX - comOffsetX;
            double y = ly + cornerY - comOffsetY;
            double z = lz + cornerZ - comOffsetZ;

            // Yaw about Y.
            double yawX = cosY * x + sinY * z;
            double yawY = y;
            double yawZ = -sinY * x + cosY * z;

            // Rotation about Z.
            double zRotX = cosZ * yawX - sinZ * yawY;
            double zRotY = sinZ * yawX + cosZ * yawY;
            double zRotZ = yawZ;

            // Rotation about X.
            double finalX = zRotX;
            double finalY = cosX * zRotY - sinX * zRotZ;
            double finalZ = sinX * zRotY + cosX * zRotZ;

            double worldX = pivotX + finalX;
            double worldY = pivotY + finalY;
            double worldZ = pivotZ + finalZ;

            if (worldX < minWx) minWx = worldX;
            if (worldX > maxWx) maxWx = worldX;
            if (worldY < minWy) minWy = worldY;
            if (worldY > maxWy) maxWy = worldY;
            if (worldZ < minWz) minWz = worldZ;
            if (worldZ > maxWz) maxWz = worldZ;
        }

        // Inclusive integer range of candidate world cells.
        int iMinX = (int)Math.Floor(minWx);
        int iMaxX = (int)Math.Floor(maxWx);
        int iMinY = (int)Math.Floor(minWy);
        int iMaxY = (int)Math.Floor(maxWy);
        int iMinZ = (int)Math.Floor(minWz);
        int iMaxZ = (int)Math.Floor(maxWz);

        DistributeAabbCoverage(
            minWx, minWy, minWz, maxWx, maxWy, maxWz,
            iMinX, iMinY, iMinZ, iMaxX, iMaxY, iMaxZ,
            _coverageScratch, saturate);
    }

    /// <summary>
    /// Distributes coverage of the float AABB (<paramref name="minWx"/>,
    /// <paramref name="minWy"/>, <paramref name="minWz"/>) to (<paramref name="maxWx"/>, ...)
    /// across every unit-cube cell in the inclusive integer range. Each overlapping
    /// cell receives intersection-volume / AABB-volume. Saturating mode
    /// (<paramref name="saturate"/>) adds 1.0 to every overlapping cell instead.
    /// </summary>
    internal static void DistributeAabbCoverage(
        double minWx, double minWy, double minWz,
        double maxWx, double maxWy, double maxWz,
        int iMinX, int iMinY, int iMinZ,
        int iMaxX, int iMaxY, int iMaxZ,
        Dictionary<long, float> accumulator,
        bool saturate = false)
    {
        double aabbVolume = (maxWx - minWx) * (maxWy - minWy) * (maxWz - minWz);
        // A degenerate box with zero volume contributes nothing and avoids a divide by zero.
        if (aabbVolume <= 0) return;

        for (int cx = iMinX; cx <= iMaxX; cx++)
        {
            // A box edge lying exactly on an integer gives zero overlap for the next cell. This
            // check skips that cell.
            double dx = Math.Min(maxWx, cx + 1.0) - Math.Max(minWx, cx);
            if (dx <= 0) continue;
            for (int cy = iMinY; cy <= iMaxY; cy++)
            {
                double dy = Math.Min(maxWy, cy + 1.0) - Math.Max(minWy, cy);
                if (dy <= 0) continue;
                for (int cz = iMinZ; cz <= iMaxZ; cz++)
                {
                    double dz = Math.Min(maxWz, cz + 1.0) - Math.Max(minWz, cz);
                    if (dz <= 0) continue;

                    // Guard the bit-pack bounds.
                    if (!CanPackWorldCell(cx, cy, cz)) continue;

                    float coverage = saturate
                        ? 1.0f
                        : (float)(dx * dy * dz / aabbVolume);
                    long key = PackWorldCell(cx, cy, cz);
                    accumulator.TryGetValue(key, out float cur);
                    accumulator[key] = cur + coverage;
                }
            }
        }
    }

    /// <summary>
    /// Compute entrants/exits and apply block writes. Entrants get their fluid
    /// layer cleared; exits that displaced a fluid get it restored through
    /// <see cref="ShipFluidRestoreQueue"/>, which queues cells in unloaded chunks.
    /// </summary>
    private void ApplyDelta()
    {
        if (_tracker is null || _desiredScratch is null
            || _entrantsScratch is null || _exitsScratch is null) return;
        _entrantsScratch.Clear();
        _exitsScratch.Clear();

        var accessor = entity.World.BlockAccessor;
        // Scratch lists are cleared before ComputeDelta fills them with this tick's delta.
        _tracker.ComputeDelta(_desiredScratch, accessor, _entrantsScratch, _exitsScratch);

        int entrantCount = _entrantsScratch.Count;
        int exitCount = _exitsScratch.Count;

        // Apply entrants: clear the fluid layer of the cell.
        for (int i = 0; i < entrantCount; i++)
        {
            var e = _entrantsScratch[i];
            // Writing block id 0 to the fluid layer clears only the water, leaving the solid layer
            // of that cell unchanged.
            accessor.SetBlock(0, e.Pos, BlockLayersAccess.Fluid);
        }

        // Apply exits: restore the original fluid; cells that held none are skipped.
        for (int i = 0; i < exitCount; i++)
        {
            var e = _exitsScratch[i];
            // An original fluid id of 0 means the cell held no fluid, so nothing is written back.
            if (e.OriginalFluidId == 0) continue;
            ShipFluidRestoreQueue.RestoreOrEnqueue(accessor, e.Pos, e.OriginalFluidId);
        }

        // The tracker is committed after the world writes, so the applied set reflects cells
        // actually carved this tick.
        _tracker.CommitEntrants(_entrantsScratch);
        _tracker.CommitExits(_exitsScratch);
        LastEntrantCount = entrantCount;
        LastExitCount = exitCount;
        if (entrantCount == 0 && exitCount == 0) ConsecutiveSteadyTicks++;
        else ConsecutiveSteadyTicks = 0;
    }

    private static readonly IReadOnlyDictionary<BlockPos, int> EmptyAppliedSet =
        new Dictionary<BlockPos, int>(0);
}
