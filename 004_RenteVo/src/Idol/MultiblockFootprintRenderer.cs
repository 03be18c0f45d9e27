/*
 * Renders translucent previews of a multiblock's other segments around the block the chisel guide
 * is on. Rebuild runs on Start and on every view-state Changed event: it looks up the manifest for
 * the active template, computes each other segment's offset from the guided segment and bakes fill
 * and outline meshes. OnRenderFrame then draws both at the ghost target position each frame.
 * Dispose undoes Start's subscription and registration and frees the meshes.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    /// <summary>
    /// While the chisel guide follows a block that is one segment of a multiblock, shows where the
    /// other segments go: each segment's master shape faintly filled in its cell (a line cube when
    /// its template is unknown), placed by the manifest offsets from the guided block. Shown only
    /// while the view state's footprints are on.
    /// </summary>
    public sealed class MultiblockFootprintRenderer : IRenderer
    {
        /// <summary>
        /// Both colors share the low three bytes; the outline's top byte of 0x80 against the fill's
        /// 0x30 makes line cubes stand out more than filled shapes.
        /// </summary>
        private const int OutlineColor = unchecked((int)0x80FFD060), FillColor = unchecked((int)0x30FFD060);
        private readonly ICoreClientAPI _capi;
        private readonly MultiblockManifestRegistry _manifests;
        private readonly IdolTemplateRegistry _templates;
        private readonly ChiselGuideViewState _viewState;
        private readonly Matrixf _modelMat = new Matrixf();
        private MeshRef _outline, _fill;
        private BlockPos _origin;

        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        /// <summary>Segments drawn around the guided block; 0 when nothing is shown.</summary>
        public int SegmentCount { get; private set; }

        public MultiblockFootprintRenderer(ICoreClientAPI capi, MultiblockManifestRegistry manifests, IdolTemplateRegistry templates, ChiselGuideViewState viewState)
        {
            _capi = capi;
            _manifests = manifests;
            _templates = templates;
            _viewState = viewState;
        }

        public void Start()
        {
            _viewState.Changed += Rebuild;
            _capi.Event.RegisterRenderer(this, EnumRenderStage.AfterFinalComposition);
            Rebuild();
        }

        private void Rebuild()
        {
            // Old GPU meshes are freed before rebuilding, and leaving them null also makes
            // OnRenderFrame draw nothing when a guard below returns early.
            _outline?.Dispose(); _fill?.Dispose();
            _outline = _fill = null;
            SegmentCount = 0;
            string templateId = _viewState.ActiveTemplateId;
            _origin = _viewState.GhostTargetPos;
            if (!_viewState.FootprintsEnabled || string.IsNullOrEmpty(templateId) || _origin == null) return;
            MultiblockManifest manifest = _manifests?.GetManifestByTemplateId(templateId);
            // The guided block's own segment is the first one in the manifest that names the
            // active template.
            MultiblockSubcomponentSpec self = manifest?.Subcomponents.Find(s => string.Equals(s.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
            if (self == null) return;
            MeshData outline = FootprintMeshBuilder.CreateOutlineMesh(manifest.Subcomponents.Count);
            MeshData fill = FootprintMeshBuilder.CreateFillMesh(manifest.Subcomponents.Count);
            foreach (MultiblockSubcomponentSpec spec in manifest.Subcomponents)
            {
                if (spec == self) continue;
                // Offsets are relative to the guided segment: with it at Dx 1 and another segment
                // at Dx 3, the other is drawn two blocks along +X from the guided block.
                int dx = spec.Dx - self.Dx, dy = spec.Dy - self.Dy, dz = spec.Dz - self.Dz;
                IdolTemplate template = _templates?.Get(spec.TemplateId);
                if (template != null) FootprintMeshBuilder.AddSegmentFill(fill, FillColor, dx, dy, dz, template.GetCanonicalVoxelsForTier("master"));
                else FootprintMeshBuilder.AddLineCube(outline, OutlineColor, dx, dy, dz, 1f);
                SegmentCount++;
            }
            _outline = _capi.Render.UploadMesh(outline);
            _fill = _capi.Render.UploadMesh(fill);
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (_outline == null || !_viewState.FootprintsEnabled) return;
            IRenderAPI rpi = _capi.Render;
            Vec3d cam = _capi.World.Player?.Entity?.CameraPos;
            if (cam == null) return;
            // Subtracting the camera position in doubles before the float cast keeps the
            // translation small, so the mesh is placed without large float coordinates.
            _modelMat.Set(rpi.CameraMatrixOriginf).Translate((float)(_origin.X - cam.X), (float)(_origin.Y - cam.Y), (float)(_origin.Z - cam.Z));
            rpi.GlToggleBlend(true);
            IShaderProgram shader = rpi.GetEngineShader((EnumShaderProgram)25);
            shader.Use();
            // The origin uniform is zero because the model matrix already carries the full
            // translation.
            shader.Uniform("origin", new Vec3f(0f, 0f, 0f));
            shader.UniformMatrix("projectionMatrix", rpi.CurrentProjectionMatrix);
            shader.UniformMatrix("modelViewMatrix", _modelMat.Values);
            // The fill is drawn first so the outlines render over it.
            rpi.RenderMesh(_fill);
            rpi.RenderMesh(_outline);
            shader.Stop();
        }

        public void Dispose()
        {
            _viewState.Changed -= Rebuild;
            _capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterFinalComposition);
            _outline?.Dispose(); _fill?.Dispose();
            _outline = _fill = null;
        }
    }
}
