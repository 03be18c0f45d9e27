#nullable enable
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

/// <summary>
/// Client-side dust motes drifting in the beacon beams. Motes are spawned along each beam's
/// cone, spread uniformly over its cross-section.
/// </summary>
public sealed partial class BeaconBeamParticles : IDisposable
{
    private const int TickIntervalMs = 30;
    public const float MinBeamBrightness = 0.8f;
    private readonly SeamarksModSystem modSystem;
    private readonly ICoreClientAPI capi;
    private readonly long listenerId;
    private readonly Random rand = new();
    private readonly SimpleParticleProperties motes = new()
    {
        MinQuantity = 1,
        AddQuantity = 0,
        MinPos = new Vec3d(),
        AddPos = new Vec3d(),
        MinVelocity = new Vec3f(-0.06f, -0.02f, -0.06f),
        AddVelocity = new Vec3f(0.12f, 0.1f, 0.12f),
        GravityEffect = 0f,
        ParticleModel = EnumParticleModel.Quad,
        LightEmission = ColorUtil.ColorFromRgba(200, 180, 140, 255),
    };

    public BeaconBeamParticles(SeamarksModSystem modSystem, ICoreClientAPI capi)
    {
        this.modSystem = modSystem;
        this.capi = capi;

        listenerId = capi.Event.RegisterGameTickListener(OnTick, TickIntervalMs);
    }

    /// <summary>
    /// Places one mote in the beam given by beamIndex; cos and sin describe beam 0's heading.
    /// </summary>
    private void SpawnMote(
        BeamTuning.Look look, int beamCount, float widthScale,
        double lampX, double lampY, double lampZ,
        float cos, float sin, float heading, int beamIndex)
    {
        // Same distribution as the beam's own volume: uniform along the cone axis, and uniform over the
        // ellipse's area across the cross-section at that depth.
        float along = BeamTuning.DustNear
            + (float)rand.NextDouble() * (BeamTuning.DustFar - BeamTuning.DustNear);
        // The square root of a uniform sample makes the points uniform over the disc's area; a
        // plain uniform radius would crowd them toward the axis.
        float radius = GameMath.Lerp(look.NearRadius, look.FarRadius, along / look.Length)
            * MathF.Sqrt((float)rand.NextDouble());
        float angle = (float)rand.NextDouble() * GameMath.TWOPI;
        // The widthScale stretches the horizontal offset only; beams 2+ use a per-beam heading rotation.
        float ox = radius * MathF.Cos(angle) * look.HScale * widthScale;
        float oy = radius * MathF.Sin(angle) * look.VScale;
        float c = cos, s = sin;
        if (beamIndex > 0)
        {
            // Beams are spaced evenly around the lamp, e.g. with 4 beams each is a quarter turn,
            // TWOPI/4, from the previous one.
            float h = heading + beamIndex * (GameMath.TWOPI / beamCount);
            c = MathF.Cos(h); s = MathF.Sin(h);
        }
        // Rotates the local offset (ox sideways, along forward) by the heading into world X/Z.
        double hx = ox * c + along * s, hz = -ox * s + along * c;
        motes.MinPos.Set(
            lampX + hx,
            lampY + oy,
            lampZ + hz);
        // MinPos is shared and overwritten for each mote, so it must be set right before each
        // spawn.
        capi.World.SpawnParticles(motes);
    }

    public void Dispose()
    {
        capi.Event.UnregisterGameTickListener(listenerId);
        GC.SuppressFinalize(this);
    }
}
