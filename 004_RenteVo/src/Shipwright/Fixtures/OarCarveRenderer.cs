using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Patches;
using RenteVo.Util;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Renders the Awakened Carved Oar's carve footprint as ONE combined micro-block
    /// mesh, stretched in place toward the water. The carved cells are read live off
    /// the four cells <see cref="AwakenedOarCarveHidePatch"/> recognises, and the mesh
    /// is drawn at the host ship's pose with the oar's stroke applied.
    /// </summary>
    public class OarCarveRenderer : IRenderer
    {
        public const EnumRenderStage Stage = EnumRenderStage.Opaque;
        private const string ProfilingName = "ra-oar-carve";
        /// <summary>
        /// Rereading the four block entities costs lookups and snapshots, so between rechecks the
        /// cached mesh is reused for up to 0.5 s.
        /// </summary>
        private const long CarveRecheckIntervalMs = 500;
        /// <summary>
        /// The extension is quantised to 1/8 block, so the mesh is re-uploaded only when the drop
        /// changes by about 0.0625 block or more.
        /// </summary>
        private const float StretchQuantaPerBlock = 8f;

        private readonly ICoreClientAPI _capi;
        private readonly IOarCarveSource _source;
        // The unstretched carve, mesh-local. Rebuilt only when the carve content or
        // the placement rotation actually changes — never per frame.
        private MeshData _base;
        private float[] _pristineXyz;
        private long _carveKey;
        // Throttle on the carve recheck.
        private long _nextCarveCheckMs;
        private float _snapYaw;
        // The geometry's measured projection extent along the stretch axis.
        private float _carveTipProjection;
        private float _bandA;
        private float _bandB;
        private bool _finishingRecovery;
        // Axis of the heading (ship-local), derived via the placement rotation.
        private Vec3d _axis = new Vec3d(0, -1, 0);
        // Axis the stretch runs along: the cell column's own.
        private Vec3d _stretchAxis = new Vec3d(0, -1, 0);
        /// <summary>
        /// int.MinValue never equals a masked rotation of 0..3, so the first frame always builds
        /// the mesh.
        /// </summary>
        private int _meshRotation = int.MinValue;
        /// <summary>
        /// No real axis key can equal int.MinValue, so the first call always resolves the axis.
        /// </summary>
        private int _axisKey = int.MinValue;
        private bool _boundsDirty = true;
        private readonly OarStrokeLatch _strokeLatch = new OarStrokeLatch();
        private readonly ShipCadenceLatch _cadenceLatch = new ShipCadenceLatch();
        private readonly Matrixf _modelMat = new Matrixf();
        private Vec3d _pivot = new Vec3d(0, 0.5, 0);
        private int _oarDirIndex = -1;
        private float _dipFrameYaw;
        private int _uploadedStretchKey = int.MinValue;
        private bool _warnedAmbiguousSide;
        private MultiTextureMeshRef _meshRef;
        private const int InvisibleOarWarnAfterFrames = 300;
        private int _emptyFrames;
        private bool _warnedInvisible;
        private bool _disposed;
        public double RenderOrder => 0.5;
        public int RenderRange => 128;

        private OarCarveRenderer(ICoreClientAPI capi, IOarCarveSource source)
        {
            _capi = capi;
            _source = source;
        }

        public static OarCarveRenderer TryCreate(ICoreAPI api, IOarCarveSource source)
        {
            if (api is not ICoreClientAPI capi || source == null)
            {
                return null;
            }

            var renderer = new OarCarveRenderer(capi, source);
            // The renderer runs in the opaque pass only; OnRenderFrame ignores calls from any
            // other stage.
            capi.Event.RegisterRenderer(renderer, Stage, ProfilingName);
            return renderer;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (_disposed || stage != Stage)
            {
                return;
            }

            if (!_source.IsCarveRenderActive)
            {
                return;
            }

            BlockPos pos = _source.CarveAnchorPos;
            if (pos == null)
            {
                return;
            }
            IClientWorldAccessor world = _capi.World;
            if (world == null)
            {
                return;
            }
            IPlayer player = world.Player;
            EntityPlayer entity = player?.Entity;
            if (entity == null)
            {
                return;
            }

            long now = world.ElapsedMilliseconds;
            // Observing before any gate keeps the stroke latch tracked even on frames
            // that draw nothing.
            _strokeLatch.Observe(_source.CarveLastStrokeTimeSeconds, now);
            if (!EnsureBaseMesh(pos))
            {
                ReportIfPersistentlyInvisible(pos, "no carve mesh could be built from its four cells — most likely none of them resolved to a loaded micro-block belonging to this assembly");
                return;
            }

            RefreshAxisAndBounds();
            if (_base == null)
            {
                return;
            }

            float extension = ComputeExtension();
            if (!EnsureUpload(extension) || _meshRef == null)
            {
                return;
            }

            if (!MiniDimRenderAnchor.TryResolve(_capi, pos, out Vec3d anchor, out float yaw, out float roll, out float pitch, out EntityChunkyShip hostShip, "MiniDimRenderAnchor"))
            {
                ReportIfPersistentlyInvisible(pos, "its host ship's pose could not be resolved, so there is nowhere safe to draw it");
                return;
            }
            _emptyFrames = 0;
            OarStrokePose pose = ResolveStrokePose(pos, hostShip, now);
            IRenderAPI rapi = _capi.Render;
            Vec3d cam = entity.CameraPos;
            IShaderProgram prevShader = rapi.CurrentActiveShader;
            // The current shader is stopped so the standard shader can be bound, and it is
            // restored after the draw.
            prevShader?.Stop();
            // The anchor's block position sets the light sampled for the mesh.
            IStandardShaderProgram prog = rapi.PreparedStandardShader(
                (int)Math.Floor(anchor.X),
                (int)Math.Floor(anchor.Y),
                (int)Math.Floor(anchor.Z));
            // Translating relative to the camera keeps large world coordinates out of the float
            // matrix.
            _modelMat.Identity()
                .Translate(anchor.X - cam.X, anchor.Y - cam.Y, anchor.Z - cam.Z)
                .RotateX(pitch).RotateZ(roll).RotateY(yaw);
            // The stroke is applied after the ship pose and before the snap yaw, so it happens in
            // the snapped frame of the placed mesh.
            if (!pose.IsAtRest)
            {
                // Sweep then dip, about the sweep pivot, and the dip re-framed into the
                // loom's frame first so it heaves about its own horizontal axis at any
                // heading.
                _modelMat.Translate(_pivot.X, _pivot.Y, _pivot.Z)
                    .RotateY(pose.Sweep).RotateY(_dipFrameYaw).RotateZ(pose.Dip)
                    .RotateY(-_dipFrameYaw).Translate(-_pivot.X, -_pivot.Y, -_pivot.Z);
            }
            // Turn the placed cell column onto the effective heading.
            if (_snapYaw != 0f)
            {
                _modelMat.RotateY(_snapYaw);
            }
            prog.ModelMatrix = _modelMat.Values;
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
            rapi.RenderMultiTextureMesh(_meshRef, "tex", 0);
            // Restore whatever shader was active before this draw.
            prog.Stop();
            if (prevShader != null)
            {
                prevShader.Use();
            }
        }

        /// <summary>
        /// Resolves the four carve cells into one set of cuboids and builds the single
        /// micro-block mesh. Returns whether a usable base mesh exists afterwards.
        /// </summary>
        private bool EnsureBaseMesh(BlockPos anchorPos)
        {
            long now = _capi.World.ElapsedMilliseconds;
            // Masked so that a rotation outside 0..3 compares equal to the one stored in
            // _meshRotation.
            var placementRotation = _source.CarvePlacementRotation & 3;
            bool rotationChanged = placementRotation != _meshRotation;
            // A rotation change skips the throttle, because the cell offsets depend on it.
            if (_base != null && !rotationChanged && now < _nextCarveCheckMs)
            {
                return true;
            }
            _nextCarveCheckMs = now + CarveRecheckIntervalMs;

            var cells = CollectCells(anchorPos);
            if (cells.Count == 0)
            {
                // No carve observed this frame. Keep the last good mesh; nothing to draw
                // if there has never been one.
                return _base != null;
            }

            long carveKey = OarCarveMesh.ContentKey(cells);
            // Same content under the same rotation means the mesh is still valid; this also avoids
            // a re-upload.
            if (_base != null && !rotationChanged && carveKey == _carveKey)
            {
                return true;
            }

            var mesh = OarCarveMesh.BuildCombined(_capi, cells);
            if (mesh == null)
            {
                // Cells resolved but produced no renderable geometry. Keep the previous
                // mesh rather than flashing the uncarved block while it rebuilds.
                return _base != null;
            }

            // Retain the pristine positions so each stretch starts from them.
            _base = mesh;
            _meshRotation = placementRotation;
            // xyz may be longer than the vertex count, so only VerticesCount * 3 floats are
            // copied.
            int count = mesh.VerticesCount * 3;
            _pristineXyz = new float[count];
            Array.Copy(mesh.xyz, _pristineXyz, count);
            _carveKey = carveKey;
            _boundsDirty = true;
            // Forces the next EnsureUpload to stretch and upload the new mesh.
            _uploadedStretchKey = int.MinValue;
            return true;
        }

        /// <summary>
        /// Reads the four placed cells off the live block. Only called when the mesh must be
        /// rebuilt; the per-frame stretch reuses the mesh and never re-reads the block.
        /// </summary>
        private List<OarCarveCell> CollectCells(BlockPos anchorPos)
        {
            var offsets = OarCarveGeometry.CellOffsets(_source.CarvePlacementRotation);
            var cells = new List<OarCarveCell>(offsets.Length);
            for (int i = 0; i < offsets.Length; i++)
            {
                Vec3i offset = offsets[i];
                // The dimension is carried over so the lookup stays in the ship's mini-dimension.
                var partPos = new BlockPos(anchorPos.X + offset.X, anchorPos.Y + offset.Y, anchorPos.Z + offset.Z, anchorPos.dimension);
                var be = _capi.World.BlockAccessor.GetBlockEntity(partPos);
                // Only carve cells contribute.
                if (!AwakenedOarCarveHidePatch.IsAwakenedOarCell(be))
                {
                    continue;
                }

                OarCarveCell cell = OarCarveMesh.Snapshot(be as BlockEntityMicroBlock, offset);
                if (cell != null)
                {
                    cells.Add(cell);
                }
            }
            return cells;
        }

        /// <summary>
        /// Re-resolves the stretch axis and the projection extent when the rotation, the
        /// outboard direction or the mesh changed. Runs only on those changes, so the
        /// per-frame draw never takes this path.
        /// </summary>
        private void RefreshAxisAndBounds()
        {
            // The rotation the mesh was built for is preferred, so the axis matches the geometry
            // even before a rotation change has been rebuilt.
            var placementRotation = _meshRotation >= 0 && _meshRotation <= 3
                ? _meshRotation
                : _source.CarvePlacementRotation & 3;
            var outboardDirIndex = _source.CarveOutboardDirIndex;
            // Adding 2 before the shift keeps an unresolved index of -1 or -2 out of the low bits;
            // values 0..3 there are the rotation.
            int axisKey = (placementRotation & 3) | ((outboardDirIndex + 2) << 4);
            if (axisKey != _axisKey)
            {
                int yawRotation = OarCarveGeometry.EffectiveRotation(placementRotation, outboardDirIndex);
                // The stretch runs along the CELL column's axis, the one the cells were
                // built along; the effective axis is for the heading and the sweep.
                _stretchAxis = OarCarveGeometry.CarveAxis(placementRotation);
                _axis = OarCarveGeometry.CarveAxis(yawRotation);
                _snapYaw = OarCarveGeometry.SnapYawRadians(placementRotation, yawRotation);
                _axisKey = axisKey;
                _boundsDirty = true;
                // A changed axis invalidates the stretched upload.
                _uploadedStretchKey = int.MinValue;
                // The heading's horizontal cardinal, for the sweep gate and the sweep
                // axis; -1 skips the sweep.
                _oarDirIndex = OarStrokeAnimator.HorizontalCardinalIndex(_axis);
                _dipFrameYaw = OarLoomGeometry.LoomYawRadians(_oarDirIndex);
                _pivot = OarStrokeAnimator.Pivot(yawRotation);
                // A new heading can resolve the side, so the ambiguity warning may fire once more.
                _warnedAmbiguousSide = false;
            }

            if (_boundsDirty && _base != null && _pristineXyz != null)
            {
                // Measured here, in the mesh's own local space, not authored as a
                // run fraction.
                var bounds = OarCarveMesh.ProjectionBounds(_pristineXyz, _base.VerticesCount, _stretchAxis);
                float sMin = bounds.sMin;
                float sMax = bounds.sMax;
                // The blade tip's projection; only travel beyond it becomes extension.
                _carveTipProjection = sMax;
                var band = OarCarveGeometry.StretchBand(sMin, sMax);
                _bandA = band.a;
                _bandB = band.b;
                _boundsDirty = false;
            }
        }

        /// <summary>
        /// The stretch's extension: the travel to the water, less the geometry's own tip
        /// projection. Zero while the mesh was built for another rotation.
        /// </summary>
        private float ComputeExtension()
        {
            int stretchRotation = _meshRotation;
            int liveRotation = _source.CarvePlacementRotation;
            // Until the mesh is rebuilt for the new rotation the axis and band belong to the old
            // one, so nothing is stretched.
            if (stretchRotation != (liveRotation & 3))
            {
                return 0f;
            }

            float drop = OarCarveGeometry.DropToWaterBlocks(_source.BladeReachCells, _source.BladeReachDirIndex, _source.BladeReachRayIndex);
            return OarCarveGeometry.Extension(
                OarCarveGeometry.TipTravelBlocks(drop, _stretchAxis.Y),
                _carveTipProjection);
        }

        /// <summary>
        /// The stroke pose from the host ship's rowing cadence. A stroke in progress runs
        /// on until the cadence next reaches the drive; otherwise the oar is at rest.
        /// </summary>
        private OarStrokePose ResolveStrokePose(BlockPos pos, EntityChunkyShip hostShip, long nowMs)
        {
            if (hostShip == null)
            {
                return OarStrokePose.Rest;
            }

            _cadenceLatch.Observe(EntityBehaviorShipRowingCadence.ReadEpoch(hostShip), nowMs);
            // A negative phase from the stroke latch means no stroke is recent.
            bool stroking = _strokeLatch.Phase(nowMs) >= 0;
            double phase = _cadenceLatch.Phase(nowMs);
            if (phase < 0)
            {
                return OarStrokePose.Rest;
            }

            // Once rowing stops, the pose runs on through recovery and settles at rest at the next
            // drive start, not in mid-stroke.
            if (stroking)
            {
                _finishingRecovery = true;
            }
            else if (_finishingRecovery)
            {
                if (OarCadence.IsInDrive(phase))
                {
                    _finishingRecovery = false;
                    return OarStrokePose.Rest;
                }
            }
            else
            {
                return OarStrokePose.Rest;
            }

            int forwardDirIndex = OarStrokeAnimator.ForwardCardinalIndex(EntityBehaviorShipController.GetForwardBow(hostShip));
            int side = OarStrokeAnimator.SideSign(forwardDirIndex, _oarDirIndex);
            // Side 0 means the oar lies along the bow axis, so there is no port or starboard sweep
            // direction.
            if (side == 0)
            {
                ReportAmbiguousSideOnce(pos, forwardDirIndex);
                return OarStrokePose.Rest;
            }
            return OarStrokeAnimator.Pose(phase, side);
        }

        private void ReportAmbiguousSideOnce(BlockPos pos, int forwardDirIndex)
        {
            if (_warnedAmbiguousSide)
            {
                return;
            }
            _warnedAmbiguousSide = true;
            ModLog.Debug(_capi.Logger,
                $"Awakened oar at ({pos.X},{pos.Y},{pos.Z}) dim={pos.dimension} is being rowed, " +
                $"but the direction it points ({CardinalName(_oarDirIndex)}) lies along the ship's " +
                $"own forward axis ({CardinalName(forwardDirIndex)}), so it has no port/starboard " +
                "side to sweep relative to and is drawn at rest. Expected for an oar mounted off the " +
                "bow or the stern; on a gunwale it means either the hull's bow or the oar's outboard " +
                "direction resolved along the wrong axis.");
        }

        private static string CardinalName(int dirIndex)
        {
            return dirIndex >= 0 && dirIndex < OarWaterProbe.OutwardOffsets.Length
                ? OarWaterProbe.OutwardOffsets[dirIndex].Item3
                : $"unresolved ({dirIndex})";
        }

        /// <summary>
        /// Re-uploads the mesh stretched to the given extension when its quantised value
        /// changed. Returns whether there is a mesh to draw.
        /// </summary>
        private bool EnsureUpload(float extension)
        {
            if (_base == null || _pristineXyz == null)
            {
                return false;
            }

            // The stretch is quantised: an extension of 1.3 gives key 10, and the mesh is
            // stretched by 1.25.
            int extraKey = (int)MathF.Round(extension * StretchQuantaPerBlock);
            if (_meshRef != null && extraKey == _uploadedStretchKey)
            {
                return true;
            }

            // Each stretch starts from the pristine positions, so repeated stretches never pile
            // up.
            Array.Copy(_pristineXyz, _base.xyz, _pristineXyz.Length);
            OarCarveMesh.StretchInPlace(_base.xyz, _base.VerticesCount, _stretchAxis, _bandA, _bandB, extraKey / StretchQuantaPerBlock);
            // Swap, not update: dispose the old reference before uploading the new one.
            _meshRef?.Dispose();
            _meshRef = null;
            // UploadMultiTextureMesh copies the data to the GPU, so _base.xyz can be overwritten
            // on the next stretch.
            _meshRef = _capi.Render.UploadMultiTextureMesh(_base);
            _uploadedStretchKey = extraKey;
            return true;
        }

        /// <summary>
        /// Says, once, that the carve is hiding its own blocks while nothing is drawn in
        /// their place, after the failure has persisted for
        /// <see cref="InvisibleOarWarnAfterFrames"/> frames.
        /// </summary>
        private void ReportIfPersistentlyInvisible(BlockPos pos, string reason)
        {
            if (_warnedInvisible)
            {
                return;
            }
            // Counts only the failing frames; a successful resolve of the anchor resets the count
            // to zero.
            if (++_emptyFrames < InvisibleOarWarnAfterFrames)
            {
                return;
            }

            _warnedInvisible = true;
            ModLog.Warn(_capi.Logger,
                $"Awakened oar at ({pos.X},{pos.Y},{pos.Z}) dim={pos.dimension}: its carved " +
                $"cells are hidden for the one-piece render, but {reason}. The oar is " +
                "therefore invisible rather than merely un-extended.");
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Unregistering first stops OnRenderFrame from touching the mesh ref after it is
            // disposed.
            _capi.Event.UnregisterRenderer(this, Stage);
            _meshRef?.Dispose();
            _meshRef = null;
            // Reset the cache so nothing keeps state tied to the disposed mesh ref.
            _uploadedStretchKey = int.MinValue;
            _base = null;
            _pristineXyz = null;
            _carveKey = 0;
            _meshRotation = int.MinValue;
        }
    }
}
