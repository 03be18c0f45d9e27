/*
 * Each frame, draws one camera-relative quad blip per registered beacon with the shared shader
 * program. Alpha is the range fade toward the capped maximum range, times the near-observer fade
 * and the ignition fade. A directional beacon may swap in its stronger glare disc, and blips left
 * at zero alpha are skipped.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed partial class BeaconBlipRenderer
{
    /// <summary>
    /// One blip per known beacon, faded out toward its maximum range and near the observer; a
    /// directional beacon facing a close observer shows its glare disc instead.
    /// </summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        BeaconClient? client = modSystem.Client;
        EntityPlayer? player = capi.World.Player?.Entity;
        if (client == null || player == null || quadMeshRef == null)
        {
            return;
        }
        Vec3d cam = player.CameraPos;
        // Camera height relative to sea level is negative below it, and feeds MaxRange.
        float observerHeightAboveSea = (float)cam.Y - capi.World.SeaLevel;
        double nowHours = capi.World.Calendar.TotalHours;
        prog.Use();
        foreach (BeaconClientRegistry.RenderBeacon rb in client.Registry.RenderBeacons())
        {
            BeaconInfo info = rb.Info;
            BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[(int)info.Tier];
            float dx = (float)(info.Pos.X + archetype.BlipOffsetX - cam.X);
            float dy = (float)(info.Pos.Y + archetype.BlipOffsetY - cam.Y);
            float dz = (float)(info.Pos.Z + archetype.BlipOffsetZ - cam.Z);
            double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // The smaller of the beacon's visibility range and MaxBeaconDrawDistance is the range
            // the blip fades toward.
            float maxRange = MathF.Min(BeaconVisibility.MaxRange(info, capi.World.SeaLevel, observerHeightAboveSea), MaxBeaconDrawDistance);
            // Only the range fade is clamped to 0..1. A zero from any factor hides the blip unless
            // glare takes over below.
            float alpha = GameMath.Clamp(FadeNearMaxRange(dist, maxRange, archetype.FalloffStartFraction), 0f, 1f) * NearObserverFade(dist) * rb.Fade;
            float size = archetype.BlipSize, glow = 1f;
            if (archetype.Beam.Directional)
            {
                float glare = BeaconVisibility.CloseGlareFactor(info, cam, BeamState.CurrentHeadingRad(info, nowHours), dist) * rb.Fade;
                // Glare wins only where it is stronger, and then size and glow switch to the disc
                // values too. For example, alpha 0.2 with glare 0.6 draws the disc at 0.6.
                if (glare > alpha)
                {
                    alpha = glare;
                    size = CloseGlareSize;
                    glow = CloseGlareGlowStrength;
                }
            }
            // Skipping here avoids the uniform uploads and the draw call for invisible blips.
            if (alpha <= 0f)
            {
                continue;
            }
            // A blip always takes beam 0's colour, even on multi-beam beacons.
            BeamColor.Resolve(info, 0, in archetype, out float r, out float g, out float b);
            prog.Uniform("rgbaIn", new Vec4f(r, g, b, alpha));
            prog.Uniform("glowStrength", glow);
            prog.Uniform("blipSize", size);
            // The offsets were taken as double differences before the float cast, which keeps
            // precision at large world coordinates.
            prog.Uniform("blipOffset", new Vec3f(dx, dy, dz));
            capi.Render.RenderMesh(quadMeshRef);
        }
        // This pairs with Use above. The early return comes before Use, so nothing is left
        // unstopped.
        prog.Stop();
    }
}
