using System;
using System.Collections.Generic;
using RenteVo.Shipwright.BlockEntities;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Behaviors;

/// <summary>
/// Tick-deferred terrain collision for chunky ships. <c>ProposeMotion</c> calls
/// arriving during a tick are accumulated; <c>OnGameTick</c> runs
/// <see cref="ShipTerrainCollisionTester.Probe"/> once and commits the proposal
/// scaled per axis by the contact fractions the probe returns, with scrape
/// contacts on the horizontal axes floored to <see cref="CrawlMinFraction"/>.
/// Vegetation without collision boxes that the hull touches is broken.
/// <para>
/// Before that, each server tick checks whether the hull's face voxels overlap
/// solid terrain. If they do, the ship is recovering: sails are lowered, the
/// proposal is dropped, and the hull is nudged one step in whichever cardinal
/// direction reduces the overlap most, until the overlap is gone or no
/// direction has helped for <see cref="RecoveryFutileTickCap"/> ticks.
/// </para>
/// </summary>
public class EntityBehaviorShipTerrainCollision : EntityBehavior
{
    public const string Name = "shipterraincollision";

    public override string PropertyName() => Name;

    EntityChunkyShip? _ship;

    /// <summary>
    /// <c>true</c> while the hull overlaps solid terrain and the recovery nudge
    /// runs instead of the proposed motion.
    /// </summary>
    public bool IsRecovering { get; private set; }

    public RenteVo.Shipwright.Util.CollisionResult? LastCollision { get; private set; }
    public byte LastContactAxes { get; private set; }

    public event Action<EntityChunkyShip, RenteVo.Shipwright.Util.CollisionResult>? CollisionOccurred;

    public double CollisionImpulseThresholdMps { get; set; } = 0.05;

    /// <summary>
    /// Latest hull surface, read by the collision probe and by the recovery
    /// overlap scan.
    /// </summary>
    public RenteVo.Shipwright.Util.HullSurfaceResult? LatestSurface { get; set; }

    /// <summary>
    /// Read from the behavior's <c>enableSoftFloorFallback</c> attribute; off
    /// by default.
    /// </summary>
    public bool EnableSoftFloorFallback { get; set; } = false;

    /// <summary>
    /// Proposals accumulated since the last tick.
    /// </summary>
    ProposedMotion _accumulated = ProposedMotion.Zero;

    /// <summary>
    /// Log budgets for the crawl diagnostic, harvest failures and recovery
    /// give-ups.
    /// </summary>
    readonly RenteVo.Util.LogBudget _crawlBudget = new(20, 1000L);
    /// <summary>
    /// Harvest failures and recovery give-ups are budgeted per ship instance, while the Diag
    /// counters are shared statics.
    /// </summary>
    readonly RenteVo.Util.LogBudget _harvestFailBudget = new(5, 0L);
    readonly RenteVo.Util.LogBudget _recoveryGiveUpBudget = new(5, 0L);

    /// <summary>
    /// Lower bound on the fraction of motion committed on a horizontal or yaw
    /// axis that scrapes terrain, so a hull slides along a bar instead of
    /// stopping dead.
    /// </summary>
    public const double CrawlMinFraction = 0.30;


    /// <summary>
    /// Blocks the recovery nudge moves the hull per tick.
    /// </summary>
    public const double RecoveryStepSize = 0.1;

    /// <summary>
    /// Directions tried by one recovery scan: the four cardinals.
    /// </summary>
    public const int RecoveryDirectionCount = 4;

    /// <summary>
    /// Consecutive recovery ticks without a better direction before recovery
    /// gives up and releases the ship.
    /// </summary>
    public const int RecoveryFutileTickCap = 30;

    /// <summary>
    /// Four horizontal steps only; recovery never moves the hull up or down.
    /// </summary>
    static readonly (double dx, double dz)[] RecoveryDirections =
    {
        (-RecoveryStepSize, 0d),
        (RecoveryStepSize, 0d),
        (0d, -RecoveryStepSize),
        (0d, RecoveryStepSize),
    };


    public static void ResetTerrainCollisionDiagnostics()
    {
        Diag_CrawlFlooredContacts = 0;
        Diag_HarvestFailures = 0;
        Diag_RecoveryGiveUps = 0;
    }

    int _recoveryFutileTicks;

    /// <summary>
    /// Vegetation harvest failures, process-cumulative.
    /// </summary>
    public static long Diag_HarvestFailures;

    /// <summary>
    /// Recovery give-ups, process-cumulative: times no direction reduced the
    /// terrain overlap for <see cref="RecoveryFutileTickCap"/> ticks and the
    /// recovery flag was dropped.
    /// </summary>
    public static long Diag_RecoveryGiveUps;

    /// <summary>
    /// Ticks on which at least one scrape contact was floored to
    /// <see cref="CrawlMinFraction"/>.
    /// </summary>
    public static long Diag_CrawlFlooredContacts;

    public EntityBehaviorShipTerrainCollision(Entity entity) : base(entity) { }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        _ship = entity as EntityChunkyShip;
        if (_ship is null)
        {
            entity.World.Logger.Warning(
                "EntityBehaviorShipTerrainCollision attached to non-EntityChunkyShip entity '{0}'; behavior is a no-op.",
                entity.Code);
            return;
        }
        CollisionImpulseThresholdMps = attributes["collisionImpulseThresholdMps"].AsDouble(CollisionImpulseThresholdMps);
        EnableSoftFloorFallback = attributes["enableSoftFloorFallback"].AsBool(EnableSoftFloorFallback);
    }

    public void ProposeMotion(double deltaX, double deltaY, double deltaZ, float deltaYaw)
    {
        // All-zero proposals are skipped so they do not count as motion.
        if (deltaX == 0d && deltaY == 0d && deltaZ == 0d && deltaYaw == 0f) return;
        var proposal = new ProposedMotion(deltaX, deltaY, deltaZ, deltaYaw);
        _accumulated = _accumulated.Add(in proposal);
    }

    public void ProposeMotion(in ProposedMotion proposal)
    {
        if (proposal.IsZero) return;
        _accumulated = _accumulated.Add(in proposal);
    }

    public override void OnGameTick(float deltaTime)
    {
        base.OnGameTick(deltaTime);
        if (entity.World.Side != EnumAppSide.Server) return;
        if (_ship is null) return;

        // A tick spent recovering drops every queued proposal, so motion queued while wedged is
        // never applied afterwards.
        if (TryRunRecoveryTick())
        {
            _accumulated = ProposedMotion.Zero;
            return;
        }

        var proposal = _accumulated;
        // No proposal this tick also clears LastCollision, so a stale contact is never reported
        // while idle.
        if (proposal.IsZero)
        {
            LastCollision = null;
            return;
        }
        _accumulated = ProposedMotion.Zero;

        var result = ShipTerrainCollisionTester.Probe(entity.World, _ship, LatestSurface, proposal);
        // The floor applies only to scrape contacts; other contact kinds keep their raw fraction,
        // and vertical motion is left unfloored.
        double kx = ApplyCrawlFloor(result.KX, result.KindX, false);
        double ky = result.KY;
        double kz = ApplyCrawlFloor(result.KZ, result.KindZ, false);
        double kyaw = ApplyCrawlFloor(result.KYaw, result.KindYaw, false);
        var committed = proposal.ScalePerAxis(kx, ky, kz, kyaw);
        ApplyToPose(in committed);

        bool anyContact = result.KindX != ContactKind.None || result.KindY != ContactKind.None
            || result.KindZ != ContactKind.None || result.KindYaw != ContactKind.None;
        if (!anyContact)
        {
            LastCollision = null;
            return;
        }

        LastCollision = result;
        // An axis mask of zero keeps the previous mask rather than clearing it.
        if (result.ContactAxes != 0)
            LastContactAxes = result.ContactAxes;

        // Compares raw fractions, so the counter records only ticks where the floor actually
        // raised one.
        bool floored = (result.KindX == ContactKind.Scrape && result.KX < CrawlMinFraction)
            || (result.KindZ == ContactKind.Scrape && result.KZ < CrawlMinFraction)
            || (result.KindYaw == ContactKind.Scrape && result.KYaw < CrawlMinFraction);
        if (floored)
        {
            Diag_CrawlFlooredContacts++;
            if (RenteVoModSystem.Config.VerboseLogging)
            {
                switch (_crawlBudget.Next())
                {
                    case RenteVo.Util.LogVerdict.Emit:
                        RenteVo.Util.ModLog.Debug(entity.World.Logger,
                            $"[RA:ship/crawl] ship={_ship.EntityId} " +
                            $"kX={result.KX:F3}/{result.KindX} kY={result.KY:F3}/{result.KindY} kZ={result.KZ:F3}/{result.KindZ} kYaw={result.KYaw:F3}/{result.KindYaw} " +
                            $"appliedX={kx:F3} appliedZ={kz:F3} appliedYaw={kyaw:F3}");
                        break;
                    case RenteVo.Util.LogVerdict.Announce:
                        RenteVo.Util.ModLog.Debug(entity.World.Logger,
                            $"[RA:ship/crawl] ship={_ship.EntityId}: crawl-diagnostic budget " +
                            $"of {_crawlBudget.Budget} lines spent; further scrape contacts " +
                            "are counted only in Diag_CrawlFlooredContacts. A ship grinding a sandbar scrapes on nearly every tick, so this condition is steady-state rather than an event.");
                        break;
                }
            }
        }

        // Uses the proposed displacement for this tick, not the committed one, against the squared
        // threshold to avoid a square root.
        double motionSq = proposal.DeltaX * proposal.DeltaX + proposal.DeltaY * proposal.DeltaY + proposal.DeltaZ * proposal.DeltaZ;
        double thresholdSq = CollisionImpulseThresholdMps * CollisionImpulseThresholdMps;
        if (motionSq > thresholdSq)
            CollisionOccurred?.Invoke(_ship, result);

        if (result.BreakableVegetation.Count > 0)
            HarvestBreakables(result.BreakableVegetation);
    }

    /// <summary>
    /// Breaks the touched blocks that have no collision boxes.
    /// </summary>
    void HarvestBreakables(IReadOnlyList<BlockPos> breakables)
    {
        var accessor = entity.World.BlockAccessor;
        for (int i = 0; i < breakables.Count; i++)
        {
            var pos = breakables[i];
            try
            {
                var block = accessor.GetBlock(pos);
                if (block is null) continue;
                var boxes = block.CollisionBoxes;
                // Rechecked at break time, so a cell that gained a collision box since the probe
                // is left standing.
                if (boxes is not null && boxes.Length != 0) continue;
                accessor.BreakBlock(pos, null, 1f);
            }
            catch (Exception ex)
            {
                Diag_HarvestFailures++;
                switch (_harvestFailBudget.Next())
                {
                    case RenteVo.Util.LogVerdict.Emit:
                        entity.World.Logger.Warning("[RA:ship/harvest] vegetation harvest at {0} failed: {1}: {2}",
                            pos, ex.GetType().Name, ex.Message);
                        break;
                    case RenteVo.Util.LogVerdict.Announce:
                        entity.World.Logger.Warning("[RA:ship/harvest] harvest-failure budget of {0} lines spent; further failures are counted only in Diag_HarvestFailures. A repeating failure here is usually land protection or a mod-added plant with a broken drop table -- the same cause for every cell, so the lines above already show it.",
                            _harvestFailBudget.Budget);
                        break;
                }
            }
        }
    }

    /// <returns>
    /// <c>true</c> if the hull overlaps terrain and this tick was spent on
    /// recovery; <c>false</c> if the normal collision pass should run.
    /// </returns>
    bool TryRunRecoveryTick()
    {
        var surface = LatestSurface;
        var dim = _ship?.Dimension;
        // With no hull data there is nothing to test, so any recovery in progress is cleared
        // rather than left stuck on.
        if (_ship is null || dim is null || surface is null || surface.SolidVoxelCount == 0)
        {
            if (IsRecovering)
            {
                IsRecovering = false;
                _recoveryFutileTicks = 0;
            }
            return false;
        }

        int overlap = CountFaceVoxelOverlap(0d, 0d);
        if (overlap == 0)
        {
            if (IsRecovering)
            {
                IsRecovering = false;
                _recoveryFutileTicks = 0;
            }
            return false;
        }

        bool wasRecovering = IsRecovering;
        IsRecovering = true;
        // Sails are lowered once when recovery begins, not on every recovery tick.
        if (!wasRecovering)
            LowerAllSails();

        double bestDx = 0d;
        double bestDz = 0d;
        // Starting from the current overlap means a direction is taken only if it strictly reduces
        // the overlap; ties keep the hull still.
        int best = overlap;
        foreach (var (dx, dz) in RecoveryDirections)
        {
            int candidate = CountFaceVoxelOverlap(dx, dz);
            if (candidate < best)
            {
                best = candidate;
                bestDx = dx;
                bestDz = dz;
            }
        }

        if (best < overlap)
        {
            entity.Pos.X += bestDx;
            entity.Pos.Z += bestDz;
            _recoveryFutileTicks = 0;
            return true;
        }

        _recoveryFutileTicks++;
        // The count must exceed the cap, so 31 futile ticks pass before release; the next tick can
        // find overlap and re-enter recovery.
        if (_recoveryFutileTicks > RecoveryFutileTickCap)
        {
            IsRecovering = false;
            _recoveryFutileTicks = 0;
            Diag_RecoveryGiveUps++;
            switch (_recoveryGiveUpBudget.Next())
            {
                case RenteVo.Util.LogVerdict.Emit:
                    entity.World.Logger.Warning("[RA:ship/recovery] ship {0} stuck in terrain for {1} ticks with no recovery direction available; releasing recovery flag. Player may need /ra ship rescue.",
                        _ship.EntityId, RecoveryFutileTickCap);
                    break;
                case RenteVo.Util.LogVerdict.Announce:
                    entity.World.Logger.Warning("[RA:ship/recovery] ship {0}: stuck-in-terrain budget of {1} lines spent; further give-ups are counted only in Diag_RecoveryGiveUps. This fires once per second for as long as the ship stays wedged, so it is a state, not an event.",
                        _ship.EntityId, _recoveryGiveUpBudget.Budget);
                    break;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Counts the hull's face voxels that, shifted horizontally by the given
    /// offset, sit in a solid world block.
    /// </summary>
    int CountFaceVoxelOverlap(double dxOffset, double dzOffset)
    {
        var surface = LatestSurface;
        var dim = _ship?.Dimension;
        if (_ship is null || dim is null || surface is null) return 0;

        var accessor = entity.World.BlockAccessor;
        if (accessor is null) return 0;

        int count = 0;
        var pos = new BlockPos(0);
        var faces = new IReadOnlyList<Vec3i>[]
        {
            surface.FaceMinusX, surface.FacePlusX,
            surface.FaceMinusY, surface.FacePlusY,
            surface.FaceMinusZ, surface.FacePlusZ,
        };
        foreach (var face in faces)
        {
            for (int i = 0; i < face.Count; i++)
            {
                var cell = face[i];
                Vec3d world = MiniDimCoords.LocalArrayToWorld(cell.X + 0.5, cell.Y + 0.5, cell.Z + 0.5, dim);
                // Floor, not truncation, so negative world coordinates map to the right block.
                pos.Set((int)Math.Floor(world.X + dxOffset), (int)Math.Floor(world.Y), (int)Math.Floor(world.Z + dzOffset));
                // The probe targets the main world, not the ship's own subdimension, so terrain is
                // read rather than the hull's own blocks.
                pos.SetDimension(0);
                if (IsBlockCollisionSolid(accessor.GetBlock(pos, 1)))
                    count++;
            }
        }
        return count;
    }

    static bool IsBlockCollisionSolid(Block? block)
    {
        if (block is null) return false;
        // Air (id 0) and liquids are never solid, so a hull sitting in water does not count as
        // stuck.
        if (block.BlockId == 0) return false;
        if (block.IsLiquid()) return false;
        var boxes = block.CollisionBoxes;
        return boxes is not null && boxes.Length != 0;
    }

    /// <summary>
    /// Takes in every sail of the ship: sail blocks, sail anchors and chiseled
    /// sails.
    /// </summary>
    void LowerAllSails()
    {
        if (_ship is null) return;
        var dim = _ship.Dimension;
        if (dim is null) return;

        int subDimId = dim.subDimensionId;
        foreach (var sail in ShipControlRegistry.GetSails(subDimId))
            sail.SailPosition = 0;
        foreach (var anchor in ShipFixtureRegistry.GetAnchors(subDimId))
        {
            if (anchor is BlockEntitySailAnchor sailAnchor)
                sailAnchor.TryForceLower();
        }
        foreach (var chiseledSail in ShipChiseledFixtureRegistry.GetSails(subDimId))
            chiseledSail.ForceFurl();
    }

    static double ApplyCrawlFloor(double rawFraction, ContactKind kind, bool isVertical)
    {
        // No caller passes true here, so this branch never runs in the shown code.
        if (isVertical) return rawFraction;
        if (kind != ContactKind.Scrape) return rawFraction;
        return Math.Max(rawFraction, CrawlMinFraction);
    }

    void ApplyToPose(in ProposedMotion committed)
    {
        if (committed.IsZero) return;
        var pos = entity.Pos;
        pos.X += committed.DeltaX;
        pos.Y += committed.DeltaY;
        pos.Z += committed.DeltaZ;
        // Yaw is written only when it changed, so pure translations leave the heading untouched.
        if (committed.DeltaYaw != 0f)
            pos.Yaw += committed.DeltaYaw;
    }
}
