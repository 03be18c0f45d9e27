using System;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Behaviors;

/// <summary>
/// Per-ship control behavior invoked by <see cref="EntityChunkyShip"/> each tick.
/// Aggregates sail thrust and wheel turn across every sail, wheel, anchor and
/// chiseled fixture registered for this ship's mini-dimension, then integrates
/// motion onto the entity's world position/yaw. Server-side only.
///
/// Aggregation model: the summed sail thrust times <see cref="SailThrustPerLevel"/>
/// is the instantaneous thrust target (0.5 blocks/sec per "level"); the
/// accumulated forward speed lerps toward that target at
/// <see cref="SpeedLerpRate"/> per second. The accumulator persists across
/// ticks in the entity's watched attributes and decays toward zero when sails
/// are removed, so a ship coasts to a halt instead of stopping dead.
///
/// The wheel sum rotates the ship's yaw at <see cref="YawRateRadPerSecPerUnit"/>
/// radians/sec per unit.
///
/// Displacement-weighted rate damp: when the ship's
/// <see cref="EntityBehaviorShipPhysics.IsAfloat"/> is false, thrust and
/// turning are scaled by 0.5. When it is true, the multiplier is 0.7 in
/// shallow conditions (<c>DisplacementFraction</c> &lt; 0.25) or 1.0 in deep
/// conditions.
/// </summary>
public class EntityBehaviorShipController : EntityBehavior
{
    public const string Name = "shipcontroller";

    /// <summary>One thrust "level" = this many blocks/sec of forward motion.</summary>
    private const float SailThrustPerLevel = 0.5f;

    /// <summary>One wheel "level" = this many radians/sec of yaw.</summary>
    private const float YawRateRadPerSecPerUnit = 0.5f;

    /// <summary>
    /// Fraction of the thrust-target delta the accumulator crosses per second.
    /// </summary>
    private const float SpeedLerpRate = 1f;

    private const string KEY_FORWARD_SPEED = "ra:ship:ctrl:vfwd";

    /// <summary>Persists the ship's "front" bow.</summary>
    public const string KEY_FRONT_BOW = "ra:ship:frontbow";

    /// <summary>Adds <paramref name="magnitude"/> blocks/sec to the ship's
    /// persisted forward-speed accumulator.</summary>
    public void AddForwardImpulse(float magnitude)
    {
        // A null entity has no attributes to write, so the impulse is dropped.
        if (entity is null) return;
        // A missing key reads as 0, so the first impulse on a fresh ship sets the speed to the
        // magnitude.
        float vfwd = entity.WatchedAttributes.GetFloat(KEY_FORWARD_SPEED, 0f);
        entity.WatchedAttributes.SetFloat(KEY_FORWARD_SPEED, vfwd + magnitude);
    }

    /// <summary>Multiplies the ship's persisted forward-speed accumulator by
    /// <paramref name="factor"/>. No-op when the accumulator is already at
    /// zero.</summary>
    public void ScaleForwardSpeed(float factor)
    {
        if (entity is null) return;
        float vfwd = entity.WatchedAttributes.GetFloat(KEY_FORWARD_SPEED, 0f);
        // Skipping zero leaves an unset key unwritten, so a stationary ship gains no attribute.
        if (vfwd == 0f) return;
        entity.WatchedAttributes.SetFloat(KEY_FORWARD_SPEED, vfwd * factor);
    }

    /// <summary>Subtracts a flat amount (positive <paramref name="magnitude"/>,
    /// clamped at zero) from the ship's forward-speed accumulator. No-op when
    /// the accumulator is not positive.</summary>
    public void SubtractForwardImpulse(float magnitude)
    {
        // A zero or negative magnitude is ignored, so this call can only slow the ship and never
        // speeds it up.
        if (entity is null || magnitude <= 0f) return;
        float vfwd = entity.WatchedAttributes.GetFloat(KEY_FORWARD_SPEED, 0f);
        // A ship going backward or standing still is left alone; only positive speed is reduced
        // toward zero.
        if (vfwd <= 0f) return;
        // The result is clamped at zero, so a large magnitude stops the ship rather than reversing
        // it. Example: 0.3 minus 0.5 gives 0, not -0.2.
        entity.WatchedAttributes.SetFloat(KEY_FORWARD_SPEED, Math.Max(0f, vfwd - magnitude));
    }

    /// <summary>
    /// Designate <paramref name="bow"/> as the ship's front (yaw offset on
    /// forward thrust), stored in the entity's watched attributes.
    /// </summary>
    public static void SetForwardBow(Entity? ship, BowDirection bow)
    {
        if (ship is null) return;
        // Stored as the enum's byte value widened to int. GetForwardBow narrows it back through
        // byte, so both ends must keep the same cast.
        ship.WatchedAttributes.SetInt(KEY_FRONT_BOW, (byte)bow);
    }

    public static BowDirection GetForwardBow(Entity? ship)
    {
        if (ship is null) return BowDirection.None;
        // A missing key reads as 0, which is cast straight to BowDirection.
        return (BowDirection)(byte)ship.WatchedAttributes.GetInt(KEY_FRONT_BOW, 0);
    }

    public EntityBehaviorShipController(Entity entity) : base(entity) { }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
    }

    public override void OnGameTick(float deltaTime)
    {
        base.OnGameTick(deltaTime);

        // Motion is integrated only on the server; clients get the result through synced position.
        if (entity.World.Side != EnumAppSide.Server) return;
        if (entity is not EntityChunkyShip ship) return;
        var miniDim = ship.Dimension;
        // A ship without a mini-dimension has no registered fixtures to sum, so it does not move.
        if (miniDim is null) return;

        int shipDimId = miniDim.subDimensionId;

        // Sail and wheel blocks registered for this ship's dimension.
        float sailSum = 0f;
        foreach (var sail in ShipControlRegistry.GetSails(shipDimId)) sailSum += sail.SailPosition;

        float wheelSum = 0f;
        foreach (var wheel in ShipControlRegistry.GetWheels(shipDimId)) wheelSum += wheel.WheelTurn;

        // Anchor-side contributions layer on top of the sail/wheel blocks.
        foreach (var anchor in ShipFixtureRegistry.GetAnchors(shipDimId))
        {
            if (anchor is Fixtures.BlockEntityWheelAnchor wheelAnchor)
            {
                wheelSum += wheelAnchor.WheelValue;
            }
            else if (anchor is Fixtures.BlockEntitySailAnchor sailAnchor)
            {
                sailSum += sailAnchor.ThrustContribution;
            }
        }

        // Chiseled-block fixtures.
        foreach (var wheel in ShipChiseledWheelRegistry.GetWheels(shipDimId))
        {
            wheelSum += wheel.WheelValue;
        }
        foreach (var sail in ShipChiseledFixtureRegistry.GetSails(shipDimId))
        {
            sailSum += sail.ThrustContribution;
        }

        // Controls suppressed while recovering — zero accumulator
        // and skip integration so the ship drifts cleanly.
        var terrain = entity.GetBehavior<EntityBehaviorShipTerrainCollision>();
        // The accumulator is zeroed before any integration, so after recovery the ship ramps up
        // from rest instead of carrying its old speed.
        if (terrain != null && terrain.IsRecovering)
        {
            entity.WatchedAttributes.SetFloat(KEY_FORWARD_SPEED, 0f);
            return;
        }

        // Displacement-weighted rate damp: read IsAfloat + DisplacementFraction
        // from the sibling physics behavior each tick.
        var physics = entity.GetBehavior<EntityBehaviorShipPhysics>();
        // With no physics sibling the ship is treated as afloat in deep water, so the full rate
        // applies.
        bool isAfloat = physics?.IsAfloat ?? true;
        double displacementFraction = physics?.DisplacementFraction ?? 1.0;
        float rateModifier;
        // Being beached takes priority over shallowness. A grounded ship gets 0.5 whatever its
        // displacement fraction.
        if (!isAfloat)
        {
            rateModifier = 0.5f;
        }
        else if (displacementFraction < 0.25)
        {
            rateModifier = 0.7f;
        }
        else
        {
            rateModifier = 1f;
        }

        // The damp scales the target, not the current speed, so a ship entering shallows slows by
        // lerping down. Example: sails summing 4 give 4 * 0.5 * 0.7 = 1.4 blocks/sec in shallows.
        float thrustTarget = sailSum * SailThrustPerLevel * rateModifier;

        // Lerp the persisted forward speed toward the instant thrust target —
        // this is the "ramp up / coast down" smoothing.
        float current  = entity.WatchedAttributes.GetFloat(KEY_FORWARD_SPEED, 0f);
        // The lerp factor is clamped to 1 so a long tick snaps to the target instead of
        // overshooting. Example: a tick of 0.05 s covers 5% of the gap.
        float lerpT    = Math.Min(1f, deltaTime * SpeedLerpRate);
        float newSpeed = current + (thrustTarget - current) * lerpT;
        entity.WatchedAttributes.SetFloat(KEY_FORWARD_SPEED, newSpeed);

        // Forward direction = entity yaw + per-ship front-bow offset.
        double worldDx = 0, worldDz = 0;
        // Near-zero speeds skip the trig, so a coasting ship stops producing drift once the speed
        // falls below 0.0001.
        if (Math.Abs(newSpeed) > 0.0001f)
        {
            float bowYawOffset = BowDirectionExtensions.ToYawRadians(
                GetForwardBow(entity as Entity));
            float effectiveYaw = entity.Pos.Yaw + bowYawOffset;
            double cosY = GameMath.Cos(effectiveYaw);
            double sinY = GameMath.Sin(effectiveYaw);
            // Sin goes to X and Cos goes to Z, so yaw 0 moves along +Z. The bow offset rotates
            // that heading.
            worldDx = sinY * newSpeed * deltaTime;
            worldDz = cosY * newSpeed * deltaTime;
        }

        // Yaw contribution: wheel-driven rotation about the yaw axis.
        float rotate = 0f;
        if (Math.Abs(wheelSum) > 0.0001f)
        {
            // The wheel sum is not smoothed: turning starts and stops immediately, scaled by the
            // same beached or shallow damp as thrust.
            rotate = (float)(wheelSum * YawRateRadPerSecPerUnit * rateModifier * deltaTime);
        }

        // Apply via the terrain collision proposal so ship motion yields to
        // solid hull cells colliding with real terrain. Falls back to direct
        // pos mutation when the terrain behavior isn't on this entity.
        if (worldDx != 0 || worldDz != 0 || rotate != 0f)
        {
            // Motion is proposed rather than applied, so terrain collision can veto or clip it.
            // The recovery check above returns earlier, so nothing is proposed while recovering.
            if (terrain != null)
            {
                terrain.ProposeMotion(worldDx, 0, worldDz, rotate);
            }
            else
            {
                if (worldDx != 0) entity.Pos.X += worldDx;
                if (worldDz != 0) entity.Pos.Z += worldDz;
                if (rotate != 0f) entity.Pos.Yaw += rotate;
            }
        }
    }

    public override string PropertyName() => Name;
}
