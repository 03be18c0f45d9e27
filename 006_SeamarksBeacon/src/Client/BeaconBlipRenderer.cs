using System;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

/// <summary>
/// Draws beacon blips in the world via <see cref="EnumRenderStage.AfterOIT"/> using a quad mesh and the
/// "beacon" shader. Beam visibility is distance-falloff only.
/// </summary>
public sealed partial class BeaconBlipRenderer : IRenderer, IDisposable
{
    /// <summary>Max distance (blocks) a beacon blip can be drawn at; the camera's far clip is raised to it.</summary>
    public const float MaxBeaconDrawDistance = 8192;

    private const float ThirdPersonPinMarginBlocks = 0.5f;
    private const float MinThirdPersonPinBlocks = 1f;

    /// <summary>Observer fade-in ramp: 0 within 24 blocks, full from 64.</summary>
    private const float NearFadeStartBlocks = 64;
    private const float NearFadeEndBlocks = 24;

    /// <summary>Size and glow strength of the close-range glare disc.</summary>
    private const float CloseGlareSize = 1.5f;
    private const float CloseGlareGlowStrength = 2f;

    private readonly SeamarksModSystem modSystem;
    private readonly ICoreClientAPI capi;

    private IShaderProgram prog;
    private MeshRef quadMeshRef;

    public double RenderOrder => 0.1; // After terrain/entities, like vanilla world overlays.
    public int RenderRange => 9999;

    public BeaconBlipRenderer(SeamarksModSystem modSystem, ICoreClientAPI capi)
    {
        this.modSystem = modSystem;
        this.capi = capi;

        // Recompiles the shader on every shader reload; LoadShader replaces prog each time.
        capi.Event.ReloadShader += LoadShader;
        LoadShader();

        quadMeshRef = capi.Render.UploadMesh(
            QuadMeshUtil.GetQuad()
        );

        capi.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT);
        capi.Event.LevelFinalize += Init;
    }

    public void Init()
    {
        // Raise the camera's far clip so distant blips are not clipped; the projection is rebuilt
        // for the new far plane to take effect.
        PlayerCamera cam = ((ClientMain)capi.World).MainCamera;
        // Only raised, never lowered, so a larger far clip from the user's settings is kept.
        if (cam.ZFar < MaxBeaconDrawDistance)
        {
            cam.ZFar = MaxBeaconDrawDistance;
            // Without rebuilding the projection, the new ZFar does not take effect.
            capi.Render.Reset3DProjection();
        }
    }

    public bool LoadShader()
    {
        prog = capi.Shader.NewShaderProgram();
        prog.AssetDomain = "seamarks";
        prog.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
        prog.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
        capi.Shader.RegisterFileShaderProgram("beacon", prog);
        return prog.Compile();
    }

    private static float FadeNearMaxRange(double dist, float maxRange, float falloffStartFraction)
    {
        // Full strength out to falloffStartFraction·maxRange, then a linear taper
        // to 0 at maxRange.
        float start = maxRange * falloffStartFraction;
        if (dist <= start)
        {
            return 1f;
        }
        // Linear from 1 at the start of the band to 0 at maxRange; with maxRange 1000 and fraction
        // 0.8 a blip at 900 blocks draws at 0.5. Beyond maxRange the result turns negative, since
        // it is not clamped here.
        return 1f - (float)((dist - start) / (maxRange - start));
    }

    private static float NearObserverFade(double dist)
    {
        // Hides blips the observer is standing next to: 44 blocks is (44 − 24)/(64 − 24) = 0.5.
        if (dist >= NearFadeStartBlocks)
        {
            return 1f;
        }
        if (dist <= NearFadeEndBlocks)
        {
            return 0f;
        }
        return (float)((dist - NearFadeEndBlocks) / (NearFadeStartBlocks - NearFadeEndBlocks));
    }

    public void Dispose()
    {
        capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
        // Null-checked and cleared so a second Dispose does not free the mesh twice.
        quadMeshRef?.Dispose();
        quadMeshRef = null;
        capi.Event.ReloadShader -= LoadShader;
        capi.Event.LevelFinalize -= this.Init;
        GC.SuppressFinalize(this);
    }
}
