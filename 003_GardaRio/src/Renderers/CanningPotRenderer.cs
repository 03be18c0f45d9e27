using GardaRio.BlockEntities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GardaRio.Renderers
{
    // Renders the canning pot from separate static meshes, choosing one per
    // frame from the pot's state, and draws the water quad on top of it.
    //
    //  cp-empty     — pot only, no fire
    //  cp-fire      — pot + lit fire
    //  cp-fireempty — pot + cold fire
    //  cp-water     — water quad; raised and tinted by the fill level
    public class CanningPotRenderer : IRenderer
    {
        private readonly ICoreClientAPI capi;
        private readonly BlockPos pos;
        private readonly Block block;

        private MultiTextureMeshRef emptyRef;
        private MultiTextureMeshRef fireRef;
        private MultiTextureMeshRef fireEmptyRef;
        private MultiTextureMeshRef waterRef;

        // Litres at which the water is at its visual maximum.
        private const float MaxLitres = 4f;

        // Water plane moves between Y 3 and 8.2 pixels (0.1875 to 0.5125 block units).
        // It is raised by Lerp(WaterMinY, WaterMaxY, litres/MaxLitres).
        private const float WaterMinY = 3f   / 16f;
        /// <summary>
        /// With 2 litres, fraction 0.5 gives Y = 0.1875 + 0.5 * 0.325 = 0.35 block units.
        /// </summary>
        private const float WaterMaxY = 8.2f / 16f;

        public double RenderOrder => 0.5;
        public int    RenderRange  => 24;

        /// <summary>
        /// Reused for every draw each frame; each draw resets it with Identity first.
        /// </summary>
        private readonly Matrixf ModelMat = new Matrixf();
        // Reusable buffer for the per-frame water tint. Mutated in-place each
        // render to avoid a per-frame Vec4f allocation inside OnRenderFrame.
        private readonly Vec4f waterTint = new Vec4f(0.2f, 0.55f, 1f, 1f);

        public CanningPotRenderer(ICoreClientAPI capi, BlockPos pos, Block block)
        {
            this.capi  = capi;
            this.pos   = pos;
            this.block = block;
            // Meshes are uploaded once here and released in Dispose; the renderer owns them.
            LoadMeshes();
        }

        private void LoadMeshes()
        {
            // Without a code there is no domain for the shape paths, so every ref stays null and
            // nothing is drawn.
            if (block?.Code == null) { return; }
            var domain = block.Code.Domain;

            LoadStatic(new AssetLocation(domain, "shapes/block/machines/canningpot/canningpot-empty.json"),     out emptyRef);
            LoadStatic(new AssetLocation(domain, "shapes/block/machines/canningpot/canningpot-fire.json"),      out fireRef);
            LoadStatic(new AssetLocation(domain, "shapes/block/machines/canningpot/canningpot-fireempty.json"), out fireEmptyRef);
            LoadStatic(new AssetLocation(domain, "shapes/block/machines/canningpot/canningpot-water.json"),     out waterRef);
        }

        private void LoadStatic(AssetLocation loc, out MultiTextureMeshRef meshRef)
        {
            // Null on a missing shape or tessellation result; callers fall back to emptyRef or
            // skip drawing.
            meshRef = null;
            var shape = Vintagestory.API.Common.Shape.TryGet(capi, loc);
            if (shape == null) { return; }
            capi.Tesselator.TesselateShape(block, shape, out var meshData);
            if (meshData != null)
            {
                meshRef = capi.Render.UploadMultiTextureMesh(meshData);
            }
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            // emptyRef is every mesh choice's fallback, so without it the pot is not drawn at all.
            if (emptyRef == null) { return; }

            var be           = GetBE();
            // Hot counts as above 50 degrees or any fuel still burning; a missing block entity
            // reads as 20 degrees and no fuel, so it is cold.
            bool isHot       = (be?.ClientTemperature ?? 20f) > 50f
                             || (be?.ClientFuelBurnProgress ?? 0f) > 0f;
            bool isCooking   = be?.ClientIsCooking ?? false;
            bool isLit       = be?.ClientIsLit ?? false;
            bool hasContents = be != null && !be.Inventory[0].Empty;
            bool isHotUnlit  = !isLit && isHot;

            // Lit and cooking: only the water is drawn.
            if (isLit && isCooking)
            {
                RenderWater(be);
                return;
            }

            // Choose which mesh to show:
            //   lit            → fireRef (or emptyRef if fire mesh missing)
            //   hot but unlit  → fireEmptyRef (or emptyRef)
            //   has contents   → fireRef (or emptyRef)
            //   otherwise      → emptyRef
            MultiTextureMeshRef pref;
            // Order matters: lit wins over hot-unlit, which wins over contents, so a pot with
            // contents that is hot but unlit shows the cold-fire mesh.
            if (isLit)
                pref = fireRef ?? emptyRef;
            else if (isHotUnlit)
                pref = fireEmptyRef ?? emptyRef;
            else if (hasContents)
                pref = fireRef ?? emptyRef;
            else
                pref = emptyRef;

            RenderStaticMesh(pref);
            RenderWater(be);
        }

        // Draws a static MultiTextureMeshRef at the block position with the full
        // Vintagestory standard shader and no colour tint.
        private void RenderStaticMesh(MultiTextureMeshRef mesh)
        {
            if (mesh == null) { return; }

            var render = capi.Render;
            // The mesh is placed relative to the camera because the view matrix used is the
            // camera-at-origin matrix.
            var camPos = capi.World.Player.Entity.CameraPos;

            render.GlDisableCullFace();
            render.GlToggleBlend(true, EnumBlendMode.Standard);

            var prog = render.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            prog.RgbaAmbientIn  = render.AmbientColor;
            prog.RgbaFogIn      = render.FogColor;
            prog.FogMinIn       = render.FogMin;
            prog.FogDensityIn   = render.FogDensity;
            prog.NormalShaded   = 1;
            prog.AlphaTest      = 0.05f;
            prog.RgbaTint       = ColorUtil.WhiteArgbVec;
            prog.ModelMatrix    = ModelMat
                .Identity()
                .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
                .Values;
            prog.ViewMatrix       = render.CameraMatrixOriginf;
            prog.ProjectionMatrix = render.CurrentProjectionMatrix;

            render.RenderMultiTextureMesh(mesh, "tex", 0);
            prog.Stop();
        }

        // Draws the water quad inside the pot, raised from the floor up to the
        // water surface level based on how much water is present.
        // Alpha fades from faint (near-empty) to vivid (near-full).
        private void RenderWater(BlockEntityCanningPot be)
        {
            if (waterRef == null) { return; }

            float litres = be?.GetWaterLitres() ?? 0f;
            // Below about a millilitre nothing is drawn, so an empty pot shows no water plane.
            if (litres <= 0.001f) { return; }

            var render = capi.Render;
            var camPos = capi.World.Player.Entity.CameraPos;

            // Normalised fill level: 0 = empty, 1 = full (max litres).
            float fillFraction = GameMath.Clamp(litres / MaxLitres, 0f, 1f);

            // Interpolate the water plane's Y between the floor (WaterMinY) and
            // the surface (WaterMaxY) so the water mesh stays inside the pot.
            float waterY = GameMath.Lerp(WaterMinY, WaterMaxY, fillFraction);

            // AlphaTest is set to 0.05 below, so very low alpha values would have
            // their texels discarded — the multiplier here is in the [0.2, 0.55]
            // range to keep the water visible even when near-empty.

            render.GlDisableCullFace();
            render.GlToggleBlend(true, EnumBlendMode.Standard);

            var prog = render.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            prog.RgbaAmbientIn  = render.AmbientColor;
            prog.RgbaFogIn      = render.FogColor;
            prog.FogMinIn       = render.FogMin;
            prog.FogDensityIn   = render.FogDensity;
            prog.NormalShaded   = 1;
            prog.AlphaTest      = 0.05f;

            // Fade the water from faint (near-empty) to vivid (near-full).
            waterTint.W        = 0.2f + 0.35f * fillFraction;
            prog.RgbaTint      = waterTint;

            // Translate upward by the calculated offset so the water surface
            // reflects the pot's current fill level (in world units).
            prog.ModelMatrix    = ModelMat
                .Identity()
                .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
                .Translate(0, waterY, 0)
                .Values;
            prog.ViewMatrix       = render.CameraMatrixOriginf;
            prog.ProjectionMatrix = render.CurrentProjectionMatrix;

            render.RenderMultiTextureMesh(waterRef, "tex", 0);
            // The shared tint buffer is set back to white before stopping so later users of the
            // shader do not inherit the water colour.
            prog.RgbaTint = ColorUtil.WhiteArgbVec;
            prog.Stop();
        }

        /// <summary>
        /// Looked up every frame; null when the block entity is gone or of another type, which the
        /// callers treat as empty and cold.
        /// </summary>
        private BlockEntityCanningPot GetBE()
            => capi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityCanningPot;

        public void Dispose()
        {
            emptyRef?.Dispose();
            fireRef?.Dispose();
            fireEmptyRef?.Dispose();
            waterRef?.Dispose();
        }
    }
}
