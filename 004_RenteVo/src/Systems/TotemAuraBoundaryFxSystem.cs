using System;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Systems;

/// <summary>
/// Server-side boundary indicator that renders particles ONLY while a
/// player is inside a deployed totem's aura. A player walking around
/// sees a local aura perimeter, not a map-wide network of external
/// proximity hints.
///
/// Every 3 seconds, for each totem that still has charge, each online
/// player is tested against the aura disc plus a vertical allowance.
/// If any player is inside, the boundary ring and column markers are
/// spawned; otherwise nothing is shown. This keeps the aura readable
/// as a territory wall instead of a faint large proximity sticker.
/// </summary>
public class TotemAuraBoundaryFxSystem : ModSystem
{
    // Server tick: every 3 seconds to keep this a decorative boundary cue.
    private const int RING_TICK_MS = 3000;

    // Ring density: one point every 5 blocks along the circumference.
    // Spacing stays proportional to radius, with a tiny floor for very
    // small auras.
    private const float RING_SPACING = 5f;
    /// <summary>
    /// The floor keeps small auras visible: a radius of 3 gives round(18.85/5)=4 points, raised to
    /// 6.
    /// </summary>
    private const int MIN_RING_POINTS = 6;

    // Column markers are sparser vertical breadcrumbs. They make the
    // local wall readable to players standing nearby without revealing
    // the whole aura from across the world.
    private const float COLUMN_SPACING = 8f;
    /// <summary>
    /// A radius of 3 gives round(18.85/8)=2 columns, raised to 4.
    /// </summary>
    private const int MIN_COLUMNS = 4;
    private const float COLUMN_HEIGHT = 2f;
    private const int COLUMN_PARTICLE_LAYERS = 3;

    private ICoreServerAPI sapi;
    private long tickListenerId;

    // Reusable particle template for ring points. Mutated per-spawn via
    // Color + MinPos so the GC doesn't see a fresh object each tick.
    private SimpleParticleProperties _ringProps;
    // Separate template for column markers: smaller, dimmer per-particle.
    private SimpleParticleProperties _columnProps;

    /// <summary>
    /// Server-side only.
    /// </summary>
    public override bool ShouldLoad(
        EnumAppSide forSide)
    {
        return forSide == EnumAppSide.Server;
    }

    /// <summary>
    /// Run after RenteVoModSystem so the totem-aura
    /// registry is loaded before this system starts iterating.
    /// </summary>
    public override double ExecuteOrder()
    {
        // Must stay above the main mod system's order so the aura registry is filled before the
        // first tick reads it.
        return 1.3;
    }

    /// <summary>Register the repeating boundary-ring tick and build the
    /// reusable particle templates.</summary>
    public override void StartServerSide(
        ICoreServerAPI api)
    {
        sapi = api;
        tickListenerId = api.Event
            .RegisterGameTickListener(
                OnTick, RING_TICK_MS);
        _ringProps = CreateRingTemplate();
        _columnProps = CreateColumnTemplate();

        api.Logger.Notification(
            "[RenteVo] " +
            "TotemAuraBoundaryFxSystem armed " +
            $"(interval={RING_TICK_MS}ms, " +
            $"ringSpacing={RING_SPACING}, " +
            $"columnSpacing={COLUMN_SPACING}, " +
            "density scales with radius).");
    }

    /// <summary>Unregister the tick and drop the particle templates.
    /// Called on server shutdown so no boundary particles fire against a
    /// disposed API.</summary>
    public override void Dispose()
    {
        base.Dispose();
        // Dispose may run without StartServerSide having set sapi, so the unregister is guarded.
        if (sapi != null)
        {
            sapi.Event.UnregisterGameTickListener(
                tickListenerId);
        }
        _ringProps = null;
        _columnProps = null;
        sapi = null;
    }

    private void OnTick(float dt)
    {
        if (sapi == null)
        {
            return;
        }

        // Looked up every tick rather than cached, so a registry that becomes available later is
        // still found.
        var registry =
            sapi.ModLoader
                .GetModSystem<TotemAuraRegistry>(true);
        if (registry == null)
        {
            return;
        }

        var config =
            RenteVoModSystem.Config;
        var players = sapi.World.AllOnlinePlayers;
        foreach (var entry in registry.AllDeployed)
        {
            var t = entry.Value;
            // Discharged totems show no boundary even if a player stands inside.
            if (t.Charge <= 0f)
            {
                continue;
            }

            // Authoritative aura radius from the registry, so
            // the visual matches the registry's own radius.
            float radius =
                registry.GetAuraRadius(t, config);

            // Visibility rule: show the boundary ONLY when a player
            // stands inside this aura. Geometry, in aura-local
            // coordinates: totem center at (totemX + 0.5,
            // totemY + 0.5, totemZ + 0.5), vertical reach is the
            // configured aura half-height.
            float verticalReach =
                config.TotemAuraHalfHeight;
            bool playerInsideAura = false;
            foreach (var p in players)
            {
                if (p.Entity == null)
                {
                    continue;
                }
                var pp = p.Entity.Pos.XYZ;
                // The vertical test runs first and skips the distance math for players out of
                // height range.
                double dyAbs = Math.Abs(
                    pp.Y - (t.Pos.Y + 0.5));
                if (dyAbs > verticalReach)
                {
                    continue;
                }
                double dxR = pp.X - (t.Pos.X + 0.5);
                double dzR = pp.Z - (t.Pos.Z + 0.5);
                double distSq = dxR * dxR + dzR * dzR;
                // Squared distances avoid a square root; a player on the exact edge counts as
                // inside.
                double rSq = (double)radius * radius;
                if (distSq <= rSq)
                {
                    playerInsideAura = true;
                    break;
                }
            }

            if (playerInsideAura)
            {
                int color =
                    TotemVisualConfig
                        .GetBoundaryParticleColor(
                            t.TotemTypeId);

                int ringPoints =
                    ComputeRingPoints(radius);

                SpawnGroundRing(
                    t.Pos, radius,
                    color, ringPoints);

                // Column markers: vertical posts at evenly-spaced
                // angular positions on the ring circumference so
                // the player reads the boundary as a wall instead
                // of only a flat disc. Count scales with radius
                // (smaller auras get fewer posts to avoid spamming
                // close-up players with absurd column density).
                int columnCount =
                    ComputeColumnCount(radius);
                SpawnColumnMarkers(
                    t.Pos, radius, color, columnCount);
            }
            // No external proximity hints on deployed totems:
            // when no player is inside an aura, this system
            // shows nothing for it.
        }
    }

    // ==========================================
    // Particle template factories
    // ==========================================

    private static int ComputeRingPoints(
        float radius)
    {
        // One point per 5 blocks of circumference: a radius of 16 gives round(100.53/5)=20 points.
        int computed = (int)Math.Round(
            2.0 * Math.PI * radius / RING_SPACING);
        return Math.Max(MIN_RING_POINTS, computed);
    }

    private static int ComputeColumnCount(
        float radius)
    {
        // One column per 8 blocks: a radius of 16 gives round(100.53/8)=13 columns.
        int computed = (int)Math.Round(
            2.0 * Math.PI * radius / COLUMN_SPACING);
        return Math.Max(MIN_COLUMNS, computed);
    }

    private static SimpleParticleProperties
        CreateRingTemplate()
    {
        var props =
            new SimpleParticleProperties(
                minQuantity: 1f,
                maxQuantity: 1f,
                color: 0,
                minPos: Vec3d.Zero,
                maxPos: Vec3d.Zero,
                minVelocity:
                    new Vec3f(0f, 0.01f, 0f),
                maxVelocity:
                    new Vec3f(0f, 0.04f, 0f),
                lifeLength: 2.8f,
                gravityEffect: -0.005f,
                minSize: 0.12f,
                maxSize: 0.22f,
                model: EnumParticleModel.Quad)
            {
                VertexFlags = 255,
                LightEmission = int.MaxValue
            };
        // Quantity is fixed at one so each ring slot yields exactly one particle per spawn call.
        return props;
    }

    private static SimpleParticleProperties
        CreateColumnTemplate()
    {
        // Column markers drift upward in a slow continuous
        // stream so the player reads a "wall of magic" along
        // the visible boundary.
        var props =
            new SimpleParticleProperties(
                minQuantity: 1f,
                maxQuantity: 2f,
                color: 0,
                minPos: Vec3d.Zero,
                maxPos: Vec3d.Zero,
                minVelocity:
                    new Vec3f(0f, 0.005f, 0f),
                maxVelocity:
                    new Vec3f(0f, 0.015f, 0f),
                lifeLength: 2.8f,
                gravityEffect: -0.003f,
                minSize: 0.15f,
                maxSize: 0.28f,
                model: EnumParticleModel.Quad)
            {
                VertexFlags = 255,
                LightEmission = int.MaxValue
            };
        // Up to two particles per layer, with slower lift than the ring so the posts rise in a
        // stream.
        return props;
    }

    // ==========================================
    // Spawn methods
    // ==========================================

    /// <summary>
    /// Spawn boundary ring particles. One particle per
    /// ringPoint slot, slightly above the totem's Y.
    /// Drift is gentle so the ring reads as a flat outline,
    /// not a cloud.
    /// </summary>
    private void SpawnGroundRing(
        BlockPos totemPos,
        float radius,
        int color,
        int ringPoints)
    {
        if (sapi == null || _ringProps == null)
        {
            return;
        }

        double cx = totemPos.X + 0.5;
        double cy = totemPos.Y + 0.8;
        double cz = totemPos.Z + 0.5;

        // The shared template is mutated in place; colour and position must be set before every
        // spawn since the previous totem's values remain.
        _ringProps.Color = color;

        double angleStep =
            (2.0 * Math.PI) / ringPoints;

        for (int i = 0; i < ringPoints; i++)
        {
            double angle = i * angleStep;
            double px =
                cx + radius * Math.Cos(angle);
            double pz =
                cz + radius * Math.Sin(angle);

            // Each particle is placed at random within a 0.3 by 0.15 by 0.3 box around the ring
            // point, which softens the outline.
            _ringProps.MinPos.Set(
                px - 0.15, cy - 0.05, pz - 0.15);
            _ringProps.AddPos.Set(0.3, 0.15, 0.3);

            sapi.World.SpawnParticles(_ringProps);
        }
    }

    /// <summary>
    /// Spawn vertical column markers at evenly-spaced angular
    /// positions ON THE RING CIRCUMFERENCE. Each column is a
    /// short stack of layers rising 0 -&gt;
    /// COLUMN_HEIGHT so the player sees a vertical post at
    /// that spot. This gives the boundary a "wall"
    /// look without spawning hundreds of vertical particles
    /// across the whole aura interior.
    ///
    /// The columns start just above the totem's Y and rise via
    /// the per-particle upward drift.
    /// </summary>
    private void SpawnColumnMarkers(
        BlockPos totemPos,
        float radius,
        int color,
        int columnCount)
    {
        if (sapi == null || _columnProps == null)
        {
            return;
        }

        double cx = totemPos.X + 0.5;
        double cy = totemPos.Y + 0.1;
        double cz = totemPos.Z + 0.5;

        _columnProps.Color = color;

        double angleStep =
            (2.0 * Math.PI) / columnCount;

        // With 3 layers and height 2 the layers sit 1 block apart at 0, 1 and 2; the Max guards
        // against division by zero for a single layer.
        float layerHeight =
            COLUMN_HEIGHT /
            Math.Max(1, COLUMN_PARTICLE_LAYERS - 1);

        for (int i = 0; i < columnCount; i++)
        {
            double angle = i * angleStep;
            double px =
                cx + radius * Math.Cos(angle);
            double pz =
                cz + radius * Math.Sin(angle);

            for (int layer = 0;
                 layer < COLUMN_PARTICLE_LAYERS;
                 layer++)
            {
                // Columns start at totem Y plus 0.1, lower than the ring's 0.8, so posts rise
                // through the ring.
                double py = cy + layer * layerHeight;

                _columnProps.MinPos.Set(
                    px - 0.08, py - 0.08, pz - 0.08);
                _columnProps.AddPos.Set(
                    0.16, 0.16, 0.16);

                sapi.World.SpawnParticles(
                    _columnProps);
            }
        }
    }
}
