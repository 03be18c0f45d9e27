/*
 * Draws a translucent ghost of the held dormant fixture during the opaque stage. Each frame it
 * reads the held assembly, resolves facing and anchor, checks range and footprint, and lets the
 * family's decorator adjust the tone. It then makes sure a combined carve mesh is built and
 * uploaded before drawing it at the anchor's world transform. Two cache keys avoid redundant work:
 * _carveKey gates rebuilding the mesh, while _uploadedCarveKey together with _uploadedVariantKey
 * gates re-uploading it. Decorators are created per family in Start, which must run before frames
 * arrive. StopPreviewing and ReleaseGpu drop the cached state, and Dispose defers GPU release to
 * the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Common;
using RenteVo.Idol;
using RenteVo.Shipwright.Idol;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Client-owned ghost for held dormant fixture assemblies. Generic by family: the
    /// renderer owns base-mesh lifetime, decorator selection, reset, and GPU release.
    /// </summary>
    public sealed class DormantPlacementPreviewRenderer : IRenderer, IDisposable
    {
        public const EnumRenderStage Stage = EnumRenderStage.Opaque;
        private const string ProfilingName = "ra-dormant-place-preview";
        /// <summary>
        /// The same 24-block value serves as RenderRange and as the radius in IsInRange.
        /// </summary>
        private const float RangeBlocks = 24f;
        /// <summary>
        /// This sentinel can never match a registered family Id, since those are 1–3.
        /// </summary>
        private const int NoFamily = int.MinValue;

        private readonly ICoreClientAPI _capi;
        private readonly Dictionary<int, IPlacementPreviewDecorator> _decorators =
            new Dictionary<int, IPlacementPreviewDecorator>();
        private readonly Matrixf _modelMat = new Matrixf();
        /// <summary>
        /// A scratch list is reused for each frame's footprint check instead of allocating a new
        /// one.
        /// </summary>
        private readonly List<BlockPos> _footprintScratch = new List<BlockPos>(4);

        private IPlacementPreviewDecorator _activeDecorator;
        private int _activeFamilyId = NoFamily;
        private MeshData _base;
        private float[] _pristineXyz;
        private MultiTextureMeshRef _meshRef;
        /// <summary>
        /// long.MinValue in these keys means nothing is built or uploaded, which forces a rebuild
        /// on the next frame.
        /// </summary>
        private long _carveKey = long.MinValue;
        private long _uploadedCarveKey = long.MinValue;
        private int _uploadedVariantKey = NoFamily;
        /// <summary>
        /// Records that a held assembly was seen since the last stop, so the dial reset in
        /// StopPreviewing fires only once per session.
        /// </summary>
        private bool _wasPreviewing;
        private bool _disposed;

        public bool IsGhostLive { get; private set; }
        public double RenderOrder { get { return 0.9; } }
        public int RenderRange { get { return (int)RangeBlocks; } }

        public DormantPlacementPreviewRenderer(ICoreClientAPI capi)
        {
            _capi = capi;
        }

        public void Start()
        {
            _capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, ProfilingName);
            foreach (var family in DormantPlacementRegistry.All)
            {
                // Families without a factory get no dictionary entry, so their active decorator
                // stays null.
                if (family.DecoratorFactory == null) continue;
                var decorator = family.DecoratorFactory();
                decorator.Start(_capi);
                _decorators[family.Id] = decorator;
            }
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (_disposed || stage != EnumRenderStage.Opaque) return;

            var prefs = RenteVoModSystem.ClientPrefs;
            // When preferences are null the preview stays enabled.
            if (prefs != null && !prefs.DormantPlacementPreviewEnabled)
            {
                StopPreviewing();
                return;
            }

            var world = _capi.World;
            var localPlayer = world?.Player;
            var entity = localPlayer?.Entity;
            if (localPlayer == null || entity == null)
            {
                StopPreviewing();
                return;
            }

            if (!DormantPlacementPreview.TryReadHeldDormantAssembly(
                    localPlayer, out var block, out var segments, out var family) ||
                block == null || segments == null || family == null)
            {
                StopPreviewing();
                return;
            }

            // A family change resets the old decorator and drops its meshes before anything is
            // built for the new family.
            if (family.Id != _activeFamilyId) SwitchFamily(family);

            int q = BlockDormantShipwright.PlacementRotationFor(
                localPlayer, family.UsesPlacementDial);
            var anchor = BlockDormantShipwright.ResolvePlacementAnchor(
                world, localPlayer.CurrentBlockSelection, block);
            // With no anchor, or with the anchor out of range, the ghost is hidden but the cached
            // meshes are kept. This differs from StopPreviewing, which frees them.
            if (anchor == null)
            {
                MarkPreviewing(false);
                return;
            }

            if (!IsInRange(entity.Pos, anchor))
            {
                MarkPreviewing(false);
                return;
            }
            MarkPreviewing(false);

            // Whether the footprint is free decides the base tone, Valid or Blocked.
            bool footprintFree = BlockDormantShipwright.TryBuildFootprint(
                world, anchor, segments, q, _footprintScratch, out _);
            var previewTarget = new PlacementPreviewTarget(
                world, localPlayer, anchor, q, footprintFree, world.ElapsedMilliseconds);
            var tone = DormantPlacementPreview.ToneFor(footprintFree);
            if (_activeDecorator != null)
                tone = _activeDecorator.OnTargetResolved(in previewTarget, tone);

            // The mesh must exist before upload. Any early return here leaves IsGhostLive false,
            // as set above.
            if (!EnsureBaseMesh(world, family, segments, q, out var baseMeshChanged))
                return;

            if (!EnsureUpload(in previewTarget, baseMeshChanged) || _meshRef == null)
                return;

            // False here means the host ship or its mini-dimension is not resolved yet, so this
            // frame is skipped.
            if (!MiniDimRenderAnchor.TryResolve(
                    _capi, anchor, out var renderAnchor, out float yaw,
                    out float pitch, out float roll, "MiniDimRenderAnchor"))
                return;

            IsGhostLive = true;
            Draw(renderAnchor, yaw, pitch, roll, entity.CameraPos, tone);
        }

        /// <summary>
        /// Preview reach is a 24-block distance check. Anchors inside mini-dimensions
        /// are always treated as in range.
        /// </summary>
        private static bool IsInRange(EntityPos playerPos, BlockPos anchor)
        {
            // Anchors in dimension 1 or above skip the distance test.
            if (anchor.dimension >= 1) return true;
            // Distance is measured to the block centre. For example, a player at (10.5, 5, 0.5)
            // and an anchor at (10, 5, 0) give 0.25, well within 576.
            double dx = playerPos.X - (anchor.X + 0.5);
            double dy = playerPos.Y - (anchor.Y + 0.5);
            double dz = playerPos.Z - (anchor.Z + 0.5);
            const double rangeSq = RangeBlocks * RangeBlocks;
            return dx * dx + dy * dy + dz * dz <= rangeSq;
        }

        private void SwitchFamily(DormantPlacementFamily family)
        {
            // The dial is reset only when switching away from a real family, not on the first pick
            // after NoFamily.
            bool preservesDialState = _activeFamilyId != NoFamily;
            _activeDecorator?.Reset();
            // TryGetValue sets _activeDecorator to null when the family has no decorator.
            _decorators.TryGetValue(family.Id, out _activeDecorator);
            _activeFamilyId = family.Id;
            ReleaseGpu();
            if (preservesDialState) ResetDialIfArmed();
        }

        /// <summary>
        /// Builds/caches the renderer-owned base mesh. When a decorator is active, a
        /// pristine copy of the vertex positions is kept so variants never accumulate.
        /// </summary>
        private bool EnsureBaseMesh(IWorldAccessor world, DormantPlacementFamily family,
            IReadOnlyList<DormantSegment> segments, int q, out bool baseMeshChanged)
        {
            baseMeshChanged = false;
            long key = DormantPlacementPreview.SegmentsKey(family, segments, q);
            if (_base != null && key == _carveKey) return true;

            var cells = DormantPlacementPreview.BuildPreviewCells(world, segments, q);
            var mesh = OarCarveMesh.BuildCombined(_capi, cells);
            // A failed build keeps any previous mesh and leaves _carveKey unchanged, so the next
            // frame tries again.
            if (mesh == null) return _base != null;

            _base = mesh;
            if (_activeDecorator != null)
            {
                // A pristine copy of the positions, three floats per vertex, is kept only when a
                // decorator will rewrite them.
                int floatCount = mesh.VerticesCount * 3;
                _pristineXyz = new float[floatCount];
                Array.Copy(mesh.xyz, _pristineXyz, floatCount);
            }
            else _pristineXyz = null;
            _carveKey = key;
            baseMeshChanged = true;
            return true;
        }

        private bool EnsureUpload(in PlacementPreviewTarget target, bool baseMeshChanged)
        {
            if (_base == null) return false;

            if (_activeDecorator == null)
            {
                // Without a decorator, a re-upload happens only when the carve key changes.
                if (_meshRef != null && _uploadedCarveKey == _carveKey) return true;
                ReplaceMeshRef();
                _uploadedCarveKey = _carveKey;
                _uploadedVariantKey = 0;
                return true;
            }

            // With no pristine copy the variant cannot be rebuilt, so false skips drawing.
            if (_pristineXyz == null) return false;
            // baseMeshChanged tells the decorator the pristine positions are new. The variant id
            // it returns is compared with the uploaded one.
            int variant = _activeDecorator.PrepareMeshVariant(
                in target, _pristineXyz, _base.VerticesCount, baseMeshChanged);
            if (_meshRef != null && _uploadedCarveKey == _carveKey &&
                variant == _uploadedVariantKey) return true;

            // Restoring the pristine positions first makes each variant apply to the original
            // geometry instead of to the previous variant.
            Array.Copy(_pristineXyz, _base.xyz, _pristineXyz.Length);
            _activeDecorator.ApplyMeshVariant(_base, variant);
            ReplaceMeshRef();
            _uploadedCarveKey = _carveKey;
            _uploadedVariantKey = variant;
            return true;
        }

        private void ReplaceMeshRef()
        {
            // The old GPU mesh is freed before the new upload so handles do not pile up.
            _meshRef?.Dispose();
            _meshRef = null;
            if (_base != null) _meshRef = _capi.Render.UploadMultiTextureMesh(_base);
        }

        private void Draw(Vec3d anchorWorld, float yaw, float pitch, float roll,
            Vec3d camPos, DormantPreviewTone tone)
        {
            if (_meshRef == null) return;
            var render = _capi.Render;
            // The active shader is stopped here and restored at the end so other renderers' state
            // survives this draw.
            var prev = render.CurrentActiveShader;
            prev?.Stop();

            var prog = render.PreparedStandardShader(
                (int)Math.Floor(anchorWorld.X), (int)Math.Floor(anchorWorld.Y),
                (int)Math.Floor(anchorWorld.Z));

            // The translation is camera-relative to match CameraMatrixOriginf. Rotations apply
            // roll about X, then pitch about Z, then yaw about Y.
            _modelMat.Identity()
                .Translate(anchorWorld.X - camPos.X, anchorWorld.Y - camPos.Y,
                           anchorWorld.Z - camPos.Z)
                .RotateX(roll)
                .RotateZ(pitch)
                .RotateY(yaw);
            prog.ModelMatrix = _modelMat.Values;
            prog.ViewMatrix = render.CameraMatrixOriginf;
            prog.ProjectionMatrix = render.CurrentProjectionMatrix;
            prog.RgbaTint = DormantPlacementPreview.TintFor(tone);

            // Blending is on and depth writes are off for the ghost. Both are restored right
            // after.
            render.GlToggleBlend(true);
            render.GLDepthMask(false);
            render.RenderMultiTextureMesh(_meshRef, "tex");
            render.GLDepthMask(true);
            render.GlToggleBlend(false);

            // The tint is reset to opaque white so later users of the standard shader are not
            // tinted.
            prog.RgbaTint = new Vec4f(1, 1, 1, 1);
            prog.Stop();
            prev?.Use();
        }

        private void MarkPreviewing(bool ghostLive)
        {
            _wasPreviewing = true;
            IsGhostLive = ghostLive;
        }

        private void StopPreviewing()
        {
            IsGhostLive = false;
            // Nothing was previewed and no meshes are held, so there is nothing to free.
            if (!_wasPreviewing && _base == null && _meshRef == null) return;

            ReleaseGpu();
            _activeDecorator?.Reset();
            _activeDecorator = null;
            _activeFamilyId = NoFamily;

            // The dial reset is sent only if a preview session was actually active.
            if (!_wasPreviewing) return;
            _wasPreviewing = false;
            ResetDialIfArmed();
        }

        private void ResetDialIfArmed()
        {
            var player = _capi.World?.Player?.Entity;
            // A reset packet goes out only when the player's watched placement offset is nonzero.
            if ((player?.WatchedAttributes?.GetInt(
                    "ra:oarPlaceQOffset", 0) ?? 0) == 0) return;
            RenteVoModSystem.RitualNet?.SendOarPlacementDial(
                new OarPlacementDialPacket { Reset = true });
        }

        private void ReleaseGpu()
        {
            _meshRef?.Dispose();
            _meshRef = null;
            // Resetting the keys to sentinels forces a full rebuild and upload on the next use.
            _uploadedCarveKey = long.MinValue;
            _uploadedVariantKey = NoFamily;
            _base = null;
            _pristineXyz = null;
            _carveKey = long.MinValue;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            IsGhostLive = false;
            // Decorators are disposed on the calling thread. Only the GPU release is deferred.
            foreach (var dec in _decorators.Values) dec.Dispose();
            _decorators.Clear();
            _activeDecorator = null;
            _activeFamilyId = NoFamily;

            // GPU release and unregistering happen on the main thread. Off that thread they are
            // queued, and errors from queueing are ignored.
            if (Environment.CurrentManagedThreadId == RuntimeEnv.MainThreadId)
                DisposeOnMainThread();
            else
            {
                try
                {
                    _capi.Event.EnqueueMainThreadTask(
                        DisposeOnMainThread, "ra-dormant-preview-dispose");
                }
                catch { }
            }
        }

        private void DisposeOnMainThread()
        {
            ReleaseGpu();
            _capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        }
    }
}
