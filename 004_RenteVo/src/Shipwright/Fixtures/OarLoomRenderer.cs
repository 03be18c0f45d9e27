namespace RenteVo.Shipwright.Fixtures;

using System;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

/// <summary>
/// Draws the oar LOOM — the mast the bow-mounted paddle sweeps
/// about — at its anchor position.
///
/// The loom's length follows the blade reach and its facing follows
/// the reach direction reported by the source; the tilt follows the
/// active ray. It is a standard-shader world-space pass, registered
/// with a profiling name.
/// </summary>
public class OarLoomRenderer : IRenderer, IDisposable
{
    /// <summary>The opaque stage: a standard-shader world-space pass.</summary>
    public const EnumRenderStage Stage = EnumRenderStage.Opaque;

    private const string ProfilingName = "ra-oar-loom";

    /// <summary>The loom's thickness, in blocks.</summary>
    private const float LoomWidthBlocks = 0.2f;

    private readonly ICoreClientAPI _capi;
    private readonly IOarLoomSource _source;
    private MultiTextureMeshRef _meshRef;

    /// <summary>
    /// Block id 0 means no donor, which also matches a null donor; the existing _meshRef check
    /// keeps that from skipping the first build.
    /// </summary>
    private int _meshDonorBlockId; // what _meshRef was built from; 0 = none

    // Reused every frame so nothing in the per-frame path is newed.
    private readonly Matrixf _modelMat = new();

    private bool _disposed;

    private OarLoomRenderer(ICoreClientAPI capi, IOarLoomSource source)
    {
        _capi = capi;
        _source = source;
    }

    public double RenderOrder => 0.5;
    public int RenderRange => 128;

    /// <summary>Registers on the client side only. Returns null on the
    /// server or without a source.</summary>
    public static OarLoomRenderer TryCreate(ICoreAPI api, IOarLoomSource source)
    {
        if (api is not ICoreClientAPI capi || source == null) return null;
        var renderer = new OarLoomRenderer(capi, source);
        capi.Event.RegisterRenderer(renderer, Stage, ProfilingName);
        return renderer;
    }

    /// <summary>Builds the mesh once per distinct donor block; a donor
    /// that changes between frames rebuilds. False while no mesh can
    /// be built; the caller retries next frame.</summary>
    private bool EnsureMesh()
    {
        var donor = _source.LoomTextureDonor;
        int donorId = donor?.BlockId ?? 0;
        // Rebuilds only when the donor block changes, so a steady donor uploads one time.
        if (_meshRef != null && donorId == _meshDonorBlockId) return true;
        var mesh = OarLoomMesh.BuildCanonicalLoom(_capi, donor);
        if (mesh == null) return false;
        // The old GPU mesh is freed only after a new mesh exists, so a failed build leaves the
        // previous loom drawable.
        _meshRef?.Dispose();
        _meshRef = _capi.Render.UploadMultiTextureMesh(mesh);
        _meshDonorBlockId = donorId;
        return true;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // Registered for this stage alone; the check also stops drawing once the renderer is
        // disposed.
        if (_disposed || stage != Stage) return;

        // Nothing to draw while no blade reaches.
        int reach = _source.BladeReachCells;
        if (reach <= 0) return;
        int dirIdx = _source.BladeReachDirIndex;
        // -1 when no loom direction exists: draw nothing.
        if (dirIdx < 0) return;

        var anchor = _source.LoomAnchorPos;
        if (anchor == null) return;
        var player = _capi.World?.Player?.Entity;
        if (player == null) return;

        if (!EnsureMesh() || _meshRef == null) return;

        // The anchor sits in a ship subdimension, so its world position and the host's yaw, pitch
        // and roll come from the ship.
        if (!MiniDimRenderAnchor.TryResolve(_capi, anchor, out var hostPos,
                out float hostYaw, out float hostPitch, out float hostRoll,
                "MiniDimRenderAnchor")) return;
        float loomLength = OarLoomGeometry.LoomLength(reach);
        float yawRadians = OarLoomGeometry.LoomYawRadians(dirIdx);
        float tiltRadians = OarLoomGeometry.TiltRadians(_source.BladeReachRayIndex);

        var rapi = _capi.Render;
        var camPos = player.CameraPos;
        var active = rapi.CurrentActiveShader;
        // The current shader is stopped and restored after the draw, so other passes in this stage
        // keep their program.
        active?.Stop();
        var prog = rapi.PreparedStandardShader(
            (int)Math.Floor(hostPos.X), (int)Math.Floor(hostPos.Y), (int)Math.Floor(hostPos.Z));
        // The mesh spans local 0..1 along X; it is shifted 0.45 blocks
        // inboard of the anchor and scaled to the loom length plus
        // that overlap, thin in the other two axes.
        prog.ModelMatrix = _modelMat.Identity()
            // Translate to anchor
            .Translate(hostPos.X - camPos.X, hostPos.Y - camPos.Y, hostPos.Z - camPos.Z)
            .RotateX(hostPitch)
            .RotateZ(hostRoll)
            .RotateY(hostYaw)
            // Turn onto the loom's direction
            .RotateY(yawRadians)
            // Tilt the loom by the active paddle ray
            .RotateZ(-tiltRadians)
            .RotateX(GameMath.PIHALF)
            .Translate(-0.45f,
                      0f,
                      0f)
            // Scale biased along X: the root stays at the seat and
            // the reach extends outboard
            .Scale(loomLength + 0.45f, LoomWidthBlocks, LoomWidthBlocks)
            .Values;
        // The camera-origin matrix matches the camera-relative translation above.
        prog.ViewMatrix = rapi.CameraMatrixOriginf;
        prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
        rapi.RenderMultiTextureMesh(_meshRef, "tex");
        prog.Stop();
        active?.Use();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Guarded by _disposed, so unregistering and freeing happen only once.
        _capi.Event.UnregisterRenderer(this, Stage);
        _meshRef?.Dispose();
        _meshRef = null;
        _meshDonorBlockId = 0;
    }
}
