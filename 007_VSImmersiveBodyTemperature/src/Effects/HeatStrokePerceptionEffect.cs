/*
 * Drives a client-side heatstroke effect from the player's watched "heatstrokeEffectStrength"
 * value on every unpaused frame. While that value or the effect's own Intensity is above zero, it
 * calls NowActive first so the shader effect id is set, then pushes Intensity into bloom and
 * brightness uniforms, then optionally sways the camera and head. Camera pitch and yaw get smooth
 * cosine and sine waves of in-world time. The head controller offsets are also scaled by simplex
 * noise.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VS_ImmersiveBodyTemperature;

namespace VS_ImmersiveBodyTemperature.Effects;

public class HeatStrokePerceptionEffect(ICoreClientAPI capi) : PerceptionEffect(capi)
{
    private readonly NormalizedSimplexNoise _noiseGen = NormalizedSimplexNoise.FromDefaultOctaves(
        3,
        2.0,
        0.75,
        456L
    );

    public override void OnBeforeGameRender(float deltaTime)
    {
        if (capi.IsGamePaused)
        {
            return;
        }

        float fromWatched = capi
            .World.Player.Entity.WatchedAttributes.GetFloat(
                "heatstrokeEffectStrength",
                0
            );

        // Checking Intensity as well keeps the effect updating after the watched value has dropped
        // to zero, for as long as Intensity is still above zero.
        if (fromWatched <= 0 && Intensity <= 0)
        {
            return;
        }

        NowActive(fromWatched);
        HandleShader();
        HandleMotion();
    }

    private void HandleMotion()
    {
        // Motion is skipped when the player has no head controller or the client config turns off
        // mouse movement during heatstroke.
        if (
            capi.World.Player.Entity.AnimManager.HeadController is not { } hc
            || !ModConfigClient.Instance.MouseMoveDuringHeatstroke
        )
        {
            return;
        }

        //Timing factor
        float timing = (float)(
            capi.InWorldEllapsedMilliseconds
            / 3000d
            % 100d
            * Math.PI
        );

        // The scaled value is added on every frame, so the offsets build up: an Intensity of 0.5
        // gives 0.0005 per wave unit per frame.
        float intensity = Intensity / 1000f;

        // The average of two cosines with slightly different periods stays within plus or minus
        // intensity.
        float pitchAmount = (float)(
            (
                Math.Cos(timing / 1.15)
                + Math.Cos(timing / 1.35)
            )
            * intensity
            / 2d
        );

        // The same amount goes to both the entity pitch and the input pitch, so the view and the
        // mouse state stay in step.
        capi.World.Player.Entity.Pos.Pitch += pitchAmount;
        capi.Input.MousePitch += pitchAmount;

        //Input of yaw offset
        float yawWobble =
            (float)(
                Math.Sin(timing / 3f)
                + Math.Sin(timing / 4f)
                + Math.Sin(timing / 8d)
                    * 0.2
            ) * intensity;

        // Only the third sine term is scaled by 0.2, so the sum can reach plus or minus 2.2 times
        // intensity.
        capi.Input.MouseYaw += yawWobble;

        //Animation-simulating head pitch
        float pitchOffsetTimer = (float)(
            capi.InWorldEllapsedMilliseconds / 2000d
            % (2 * Math.PI)
        );

        // Noise is sampled at the elapsed milliseconds and the current Intensity, so it varies
        // over time and with strength.
        float noiseValue = (float)
            _noiseGen.Noise(capi.InWorldEllapsedMilliseconds, Intensity);

        hc.PitchOffset +=
            (float)Math.Cos(90f - pitchOffsetTimer)
            * intensity
            * 2f
            * noiseValue;

        float yawOffsetTimer = (float)(
            capi.InWorldEllapsedMilliseconds / 3000d
            % (2 * Math.PI)
        );

        hc.YawOffset +=
            (float)Math.Sin(yawOffsetTimer)
            * intensity
            * noiseValue
            * 1.5f;
    }

    private void HandleShader()
    {
        // Doubling before the clamp means any Intensity of 0.5 or more gives the full uniform
        // value of 1; 0.25 gives 0.5.
        capi.Render.ShaderUniforms.ExtraBloom = GameMath.Clamp(
            Intensity * 2f,
            0f,
            1f
        );

        capi.Render.ShaderUniforms.SunlightExtraBrightness = GameMath.Clamp(
            Intensity * 2f,
            0f,
            1f
        );

        capi.Render.ShaderUniforms.PerceptionEffectIntensity = GameMath.Clamp(
            Intensity * 2f,
            0f,
            1f
        );

        // Unlike the uniforms above, this component follows Intensity directly, clamped to 0..1.
        capi.Render.ShaderUniforms.AmbientBloomLevelAdd[3] = GameMath.Clamp(Intensity, 0f, 1f);
    }

    public override void NowActive(float intensity)
    {
        base.NowActive(intensity);
        capi.Render.ShaderUniforms.PerceptionEffectId = PerceptionEffectId;
    }
}
