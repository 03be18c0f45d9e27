/*
 * Each tick, spawns dust motes along the beams of directional beacons within DustRange of the
 * camera. It returns early with no client, no player, dust disabled or a day fade below
 * MinBeamBrightness. Otherwise it refreshes the shared mote template from BeamTuning, then works
 * out each beacon's lamp position, heading and per-beam count and calls SpawnMote once per mote.
 */
#nullable enable
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed partial class BeaconBeamParticles
{
    /// <summary>
    /// Spawns dust in the beams of the directional beacons near the camera, only while the beams
    /// are bright enough to show it.
    /// </summary>
    private void OnTick(float dt)
    {
        BeaconClient? client = modSystem.Client;
        EntityPlayer? player = capi.World.Player?.Entity;
        if (client == null || player == null || !BeamQuality.DustEnabled)
        {
            return;
        }
        // Motes are only spawned while the daylight-faded beam brightness reaches
        // MinBeamBrightness.
        if (BeamState.DayFadeFactor(capi.World.Calendar.DayLightStrength) < MinBeamBrightness)
        {
            return;
        }
        Vec3d cam = player.CameraPos;
        double nowHours = capi.World.Calendar.TotalHours;
        // One template serves every spawn this tick, so these tuning values apply to all beacons
        // alike and follow tuning changes at once.
        motes.MinSize = BeamTuning.DustMinSize;
        motes.MaxSize = BeamTuning.DustMaxSize;
        motes.LifeLength = BeamTuning.DustLife;
        // The cast truncates DustAlpha, so 120.7 gives alpha 120.
        motes.Color = ColorUtil.ColorFromRgba(255, 240, 200, (int)BeamTuning.DustAlpha);
        foreach (BeaconClientRegistry.RenderBeacon rb in client.Registry.RenderBeacons())
        {
            BeaconInfo info = rb.Info;
            BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[(int)info.Tier];
            // The lamp sits at the block's horizontal centre, BlipOffsetY above its base.
            double lampX = info.Pos.X + 0.5, lampY = info.Pos.Y + archetype.BlipOffsetY, lampZ = info.Pos.Z + 0.5;
            if (!archetype.Beam.Directional || cam.DistanceTo(new Vec3d(lampX, lampY, lampZ)) > BeamTuning.DustRange)
            {
                continue;
            }
            BeamTuning.Look look = BeamTuning.ShapeFor(info.HasPrism);
            // A sweeping beam gets its dust a little ahead of the sweep.
            float heading = BeamState.CurrentHeadingRad(info, nowHours) + (info.MechanicalActive ? BeamTuning.DustLead : 0f);
            float cos = MathF.Cos(heading), sin = MathF.Sin(heading);
            // Dust goes to one to three beams, so a BeamCount of 0 still gets one and 5 gets
            // three.
            int beamCount = Math.Clamp(info.BeamCount, 1, 3);
            // RoundRandom rounds up or down at random, so fractions average out. With DustPerTick
            // 2, count factor 1 and fade 0.25, the expected 0.5 gives one mote on about half the
            // ticks.
            int perBeam = GameMath.RoundRandom(rand, BeamTuning.DustPerTick * BeamQuality.DustCountFactor * rb.Fade);
            for (int k = 0; k < beamCount; k++)
            {
                for (int i = 0; i < perBeam; i++)
                {
                    // The width goes in as a ratio to the default width, so a default-width beam
                    // gives 1.
                    SpawnMote(look, beamCount, info.BeamWidthDegOf(k) / BeaconInfo.DefaultBeamWidthDeg, lampX, lampY, lampZ, cos, sin, heading, k);
                }
            }
        }
    }
}
