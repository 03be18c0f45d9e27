using System;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Pure buoyancy force integrator. Intentionally free of any
/// Vintagestory.API dependency so the force math is unit-testable in
/// isolation.
///
/// Force model:
/// <code>
///   fBuoyancy   = displacedVolumeBlocks * waterDensity * gravity
///   fGravity    = totalMass * gravity
///   netForce    = fBuoyancy - fGravity
///   vAccel      = netForce / max(totalMass, 1)
///   damping     = max(0, 1 - dampingFactor * dt)
///   newVelocity = currentVerticalVelocity * damping + vAccel * dt
/// </code>
/// The result is clamped to +/- MaxAbsVelocity.
/// </summary>
public static class BuoyancyIntegrator
{
    /// <summary>
    /// Compute the next vertical velocity for a body of mass
    /// <paramref name="totalMass"/> with <paramref name="displacedVolumeBlocks"/>
    /// of its bounding box submerged under still water.
    /// </summary>
    public static double Step(
        double displacedVolumeBlocks,
        double totalMass,
        double currentVerticalVelocity,
        double dt,
        BuoyancyConfig config)
    {
        // Force balance: buoyancy pushes up, gravity pulls down.
        double fBuoy  = displacedVolumeBlocks * config.WaterDensity * config.Gravity;
        // Mass and displaced volume share the same density scale. With the default config, neutral
        // buoyancy is mass = volume * 1000.
        double fGrav  = totalMass * config.Gravity;
        double netF   = fBuoy - fGrav;
        // The floor of 1 keeps a zero-mass body from dividing by zero, but it also makes light
        // bodies rise at full buoyancy per unit. For example, volume 0.01 with mass 0 gives 98.1
        // upward acceleration.
        double vAccel = netF / Math.Max(totalMass, 1.0);  // guard against 0/0 for empty entities

        // Damping is applied to the current velocity before this step's
        // acceleration is added. The damping factor is clamped at 0 so a
        // misconfigured damp >= 1 / dt cannot invert the velocity in a
        // single tick.
        double dampingFactor = 1.0 - config.DampingFactor * dt;
        // With the default 0.4, dt must exceed 2.5 s to reach this clamp; at dt 0.05 the factor is
        // 0.98.
        if (dampingFactor < 0.0) dampingFactor = 0.0;

        // Explicit Euler step. For example, with defaults, volume 2, mass 1500, v 0 and dt 0.05:
        // net force is 19620 - 14715 = 4905, acceleration is 3.27, and the new velocity is 0.1635.
        double newVerticalVelocity = (currentVerticalVelocity * dampingFactor) + (vAccel * dt);

        // Clamp to prevent numerical explosion on a single mis-sized
        // displacedVolumeBlocks reading.
        if (newVerticalVelocity >  config.MaxAbsVelocity) newVerticalVelocity =  config.MaxAbsVelocity;
        else if (newVerticalVelocity < -config.MaxAbsVelocity) newVerticalVelocity = -config.MaxAbsVelocity;

        return newVerticalVelocity;
    }
}

/// <summary>
/// Immutable buoyancy parameters, split out so a unit-test caller can
/// inject custom values without touching game state.
/// </summary>
public readonly struct BuoyancyConfig
{
    /// <summary>Water density in kg/m^3. Defaults to 1000 for fresh water.</summary>
    public readonly double WaterDensity;
    /// <summary>Local gravity in m/s^2. Defaults to Earth-standard 9.81.</summary>
    public readonly double Gravity;
    /// <summary>
    /// Per-second damping applied to vertical velocity. Set at 0.0 to
    /// disable damping. Stable as long as dt stays well below
    /// 1/DampingFactor.
    /// </summary>
    public readonly double DampingFactor;
    /// <summary>
    /// Per-tick clamp on the absolute velocity magnitude. Defends the
    /// solver against a transient spike where the volume read reports a
    /// wildly wrong number.
    /// </summary>
    public readonly double MaxAbsVelocity;

    /// <summary>
    /// Values are stored as given with no validation; a zero or negative MaxAbsVelocity changes
    /// what the clamp in Step does.
    /// </summary>
    public BuoyancyConfig(
        double waterDensity,
        double gravity,
        double dampingFactor,
        double maxAbsVelocity)
    {
        WaterDensity    = waterDensity;
        Gravity         = gravity;
        DampingFactor   = dampingFactor;
        MaxAbsVelocity  = maxAbsVelocity;
    }

    /// <summary>Default fresh-water parameter set.</summary>
    public static BuoyancyConfig Default { get; } = new BuoyancyConfig(
        waterDensity:   1000.0,
        gravity:        9.81,
        dampingFactor:  0.4,
        maxAbsVelocity: 8.0);
}
