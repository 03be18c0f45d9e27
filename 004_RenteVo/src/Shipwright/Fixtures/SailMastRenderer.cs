/*
 * Draws the upper carved cells of an awakened sail mast as one combined mesh in the opaque stage,
 * placed at the host ship's pose. TryCreate registers the renderer on the client. Each frame,
 * OnRenderFrame ensures the mesh, resolves the anchor's world pose and draws with the standard
 * shader, then restores the previous shader. The mesh is rebuilt when the cloth step count or the
 * carved content changes, with content checked at most every 500 ms. It is stretched along Y to
 * follow the cloth extension. Dispose unregisters and frees the mesh.
 */
using System.Collections.Generic;
using RenteVo.Shipwright.Patches;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Fixtures;

public class SailMastRenderer : IRenderer
{
    public const EnumRenderStage Stage = EnumRenderStage.Opaque;

    private const string ProfilingName = "ra-sail-mast";

    /// <summary>
    /// Minimum gap between checks of the carved cells when the step count has not changed.
    /// </summary>
    private const long CarveRecheckIntervalMs = 500L;

    private readonly ICoreClientAPI _capi;
    private readonly ISailMastSource _source;

    private MultiTextureMeshRef _meshRef;
    private long _carveKey;
    private long _nextCarveCheckMs;

    public double RenderOrder => 0.5;
    public int RenderRange => 160;

    private readonly Matrixf _modelMat = new();

    /// <summary>
    /// -1 means no mesh has been built yet, so the first EnsureMesh call always builds one.
    /// </summary>
    private int _builtClothSteps = -1;

    /// <summary>
    /// After 300 consecutive frames without drawing, one warning is logged, and never again for
    /// this renderer.
    /// </summary>
    private const int InvisibleMastWarnAfterFrames = 300;
    private int _emptyFrames;
    private bool _warnedInvisible;

    private bool _disposed;

    private SailMastRenderer(ICoreClientAPI capi, ISailMastSource source)
    {
        _capi = capi;
        _source = source;
    }

    /// <summary>
    /// Returns null on the server or when source is null. Otherwise the renderer is already
    /// registered and must be disposed to unregister it.
    /// </summary>
    public static SailMastRenderer TryCreate(ICoreAPI api, ISailMastSource source)
    {
        if (api is not ICoreClientAPI capi || source == null) return null;
        var renderer = new SailMastRenderer(capi, source);
        capi.Event.RegisterRenderer(renderer, Stage, ProfilingName);
        return renderer;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (_disposed) return;
        if (stage != Stage) return;
        if (!_source.IsMastRenderActive) return;

        BlockPos anchorPos = _source.MastAnchorPos;
        if (anchorPos == null) return;

        IClientWorldAccessor world = _capi.World;
        if (world == null) return;
        EntityPlayer player = world.Player?.Entity;
        if (player == null) return;

        if (!EnsureMesh(anchorPos) || _meshRef == null)
        {
            ReportIfPersistentlyInvisible(anchorPos,
                "no mast mesh could be built from the three cells above it — most likely none of them resolved to a " +
                "loaded micro-block belonging to this assembly");
            return;
        }

        if (!MiniDimRenderAnchor.TryResolve(_capi, anchorPos,
                out Vec3d worldPos, out float yawRad, out float pitchRad, out float rollRad,
                "SailMastRenderer"))
        {
            ReportIfPersistentlyInvisible(anchorPos, "its host ship's pose could not be resolved, so there is nowhere safe to draw it");
            return;
        }

        // A successful frame resets the invisible-frame counter.
        _emptyFrames = 0;

        IRenderAPI rapi = _capi.Render;
        Vec3d cameraPos = player.CameraPos;
        // The active shader is stopped before the standard shader is prepared and started again
        // afterwards, so other renderers keep their state.
        IShaderProgram prevShader = rapi.CurrentActiveShader;
        prevShader?.Stop();

        IStandardShaderProgram prog = rapi.PreparedStandardShader(
            (int)System.Math.Floor(worldPos.X),
            (int)System.Math.Floor(worldPos.Y),
            (int)System.Math.Floor(worldPos.Z));

        // Translates relative to the camera, since the view matrix is origin-based, then applies
        // roll, pitch and yaw from the resolved pose.
        _modelMat
            .Identity()
            .Translate(worldPos.X - cameraPos.X, worldPos.Y - cameraPos.Y, worldPos.Z - cameraPos.Z)
            .RotateX(rollRad)
            .RotateZ(pitchRad)
            .RotateY(yawRad);
        prog.ModelMatrix = _modelMat.Values;
        prog.ViewMatrix = rapi.CameraMatrixOriginf;
        prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

        rapi.RenderMultiTextureMesh(_meshRef, "tex");

        prog.Stop();
        if (prevShader != null) prevShader.Use();
    }

    /// <summary>
    /// Returns true when a mesh is available to draw. If the step count is unchanged and the
    /// recheck time has not come, the existing mesh is reused. When cells are missing or the build
    /// yields nothing, any older mesh is kept.
    /// </summary>
    private bool EnsureMesh(BlockPos anchorPos)
    {
        int steps = SailMastGeometry.ClampSteps(_source.MastClothSteps);

        long now = _capi.World.ElapsedMilliseconds;
        bool haveMesh = _meshRef != null;
        if (haveMesh && steps == _builtClothSteps && now < _nextCarveCheckMs)
            return true;

        // The next check is scheduled before the work, so failed builds are throttled too.
        _nextCarveCheckMs = now + CarveRecheckIntervalMs;

        List<OarCarveCell> cells = CollectCells(anchorPos);
        if (cells.Count == 0)

            return haveMesh;

        long key = OarCarveMesh.ContentKey(cells);
        if (haveMesh && key == _carveKey && steps == _builtClothSteps)
            return true;

        MeshData combined = OarCarveMesh.BuildCombined(_capi, cells);
        if (combined == null || combined.VerticesCount == 0)
            return haveMesh;

        // The stretch is applied before upload, and only then is the old GPU mesh released.
        ApplyStretch(combined, anchorPos, SailMastGeometry.ExtensionBlocks(steps));
        _meshRef?.Dispose();
        _meshRef = null;
        _meshRef = _capi.Render.UploadMultiTextureMesh(combined);
        _carveKey = key;
        _builtClothSteps = steps;
        return true;
    }

    /// <summary>
    /// Mesh coordinates are centred, so an origin Y equals a mesh Y plus 0.5. For example, a mesh
    /// top of 3.0 gives an origin of 3.5. With no rig found, the head bottom is 2.5 and the band is
    /// (1, 2.5), which is passed as (0.5, 2.0) in mesh space.
    /// </summary>
    private void ApplyStretch(MeshData mesh, BlockPos anchorPos, float extension)
    {
        if (extension <= 0f) return;

        var range = OarCarveMesh.ProjectionBounds(mesh.xyz, mesh.VerticesCount, SailMastGeometry.StretchAxis);
        float modelMinAlong = range.Item1;
        float modelMaxAlong = range.Item2;
        // A flat or empty extent along Y gives nothing to stretch.
        if (modelMaxAlong <= modelMinAlong) return;

        float modelMaxOriginY = modelMaxAlong - SailMastGeometry.CentredMinusOrigin;

        IWorldAccessor world = _capi.World;
        var rig = RenteVo.Shipwright.Fixtures.SailRigGeometry.Measure(world?.BlockAccessor, anchorPos);
        // Uses the measured bar bottom when the rig is found. Otherwise it assumes the head takes
        // the top block of the mesh.
        float headBottomOriginY = rig.Found ? rig.BarBottomOriginY : modelMaxOriginY - SailMastGeometry.FallbackHeadZoneBlocks;
        var band = SailMastGeometry.StretchBandOrigin(headBottomOriginY);
        float bandMin = band.Item1;
        float bandEnd = band.Item2;

        OarCarveMesh.StretchInPlace(mesh.xyz, mesh.VerticesCount, SailMastGeometry.StretchAxis,
            bandMin + SailMastGeometry.CentredMinusOrigin,
            bandEnd + SailMastGeometry.CentredMinusOrigin,
            extension);
    }

    /// <summary>
    /// Skips the foot cell and keeps only cells whose block entity the hide patch reports as
    /// hidden. Each cell is snapshotted with its offset from the anchor.
    /// </summary>
    private List<OarCarveCell> CollectCells(BlockPos anchorPos)
    {
        Vec3i[] offsets = SailMastGeometry.CanonicalCellOffsets;
        // Capacity is one less than the offsets, because the anchor cell is skipped.
        var outList = new List<OarCarveCell>(offsets.Length - 1);
        for (int i = 0; i < offsets.Length; i++)
        {

            if (i == SailMastGeometry.AnchorCellIndex) continue;

            Vec3i o = offsets[i];
            BlockPos cellPos = new BlockPos(anchorPos.X + o.X, anchorPos.Y + o.Y, anchorPos.Z + o.Z, anchorPos.dimension);
            BlockEntity blockEntity = _capi.World.BlockAccessor.GetBlockEntity(cellPos);

            if (!AwakenedSailMastHidePatch.IsHiddenSailMastCell(blockEntity)) continue;

            OarCarveCell snap = OarCarveMesh.Snapshot(blockEntity as BlockEntityMicroBlock, o);
            if (snap != null) outList.Add(snap);
        }
        return outList;
    }

    /// <summary>
    /// Counts calls since the last drawn frame and logs once the count reaches the limit.
    /// </summary>
    private void ReportIfPersistentlyInvisible(BlockPos pos, string reason)
    {
        if (_warnedInvisible) return;
        if (++_emptyFrames < InvisibleMastWarnAfterFrames) return;
        _warnedInvisible = true;

        ModLog.Warn(_capi.Logger,
            $"Awakened sail mast at ({pos.X},{pos.Y},{pos.Z}) dim={pos.dimension}: its " +
            $"upper carved cells are hidden for the one-piece render, but {reason}. The " +
            $"mast is therefore invisible rather than merely un-grown; the foot cell and the cloth sheet are unaffected, which is why the sail looks decapitated rather than absent.");
    }

    /// <summary>
    /// Safe to call more than once, and it resets the cache fields so no stale key or step count
    /// remains.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _capi.Event.UnregisterRenderer(this, Stage);
        _meshRef?.Dispose();
        _meshRef = null;
        _carveKey = 0;
        _builtClothSteps = -1;
    }
}
