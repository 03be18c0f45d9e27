/*
 * Draws the pressure cooker on the client from separately loaded meshes. On construction it
 * tesselates four shapes from the block's own asset domain and uploads them. Each frame it reads
 * the block entity's client-side temperature, fuel progress and input slot to pick one of three
 * body meshes, then draws a water mesh that rises and grows more opaque as the stored litres
 * increase. Dispose frees all four uploaded meshes.
 */
using GardaRio.BlockEntities;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GardaRio.Renderers
{
    /// <summary>
    /// Client-side renderer for the Pressure Cooker block entity.
    ///  - Loads idle / fire-empty / fire-full / water mesh refs on construction
    ///  - Draws a water overlay whose height and opacity follow the water level
    /// </summary>
    public class PressureCookerRenderer : IRenderer, IDisposable
    {
        private readonly ICoreClientAPI capi;
        private readonly BlockPos pos;
        private readonly Block block;

        // Three fire/idle mesh states
        private MultiTextureMeshRef emptyRef;
        /// <summary>
        /// Each ref stays null if its shape file is missing, and rendering then falls back to
        /// emptyRef.
        /// </summary>
        private MultiTextureMeshRef fireEmptyRef;
        private MultiTextureMeshRef fireFullRef;

        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        /// <summary>
        /// Reused every frame; Identity() resets it before each matrix is built.
        /// </summary>
        private readonly Matrixf ModelMat = new Matrixf();

        public PressureCookerRenderer(ICoreClientAPI capi, BlockPos pos, Block block)
        {
            this.capi = capi;
            this.pos = pos;
            this.block = block;

            LoadMeshes();
        }

        // ------------------------------------------------------------------
        // Mesh loading
        // ------------------------------------------------------------------

        private void LoadMeshes()
        {
            // Without a block code nothing is loaded, which also turns off rendering because
            // emptyRef stays null.
            if (this.block?.Code == null) return;
            string domain = this.block.Code.Domain;

            AssetLocation emptyLoc = new AssetLocation(domain, "shapes/block/machines/pressurecooker/pressurecooker-empty.json");
            AssetLocation fireEmptyLoc = new AssetLocation(domain, "shapes/block/machines/pressurecooker/pressurecooker-fireempty.json");
            AssetLocation fireFullLoc = new AssetLocation(domain, "shapes/block/machines/pressurecooker/pressurecooker-firefull.json");
            AssetLocation waterLoc = new AssetLocation(domain, "shapes/block/machines/pressurecooker/pressurecooker-water.json");

            Shape emptyShape = Shape.TryGet(capi, emptyLoc);
            Shape fireEmptyShape = Shape.TryGet(capi, fireEmptyLoc);
            Shape fireFullShape = Shape.TryGet(capi, fireFullLoc);
            Shape waterShape = Shape.TryGet(capi, waterLoc);

            if (emptyShape != null)
            {
                capi.Tesselator.TesselateShape(this.block, emptyShape, out MeshData emptyMesh);
                emptyRef = capi.Render.UploadMultiTextureMesh(emptyMesh);
            }

            if (fireEmptyShape != null)
            {
                capi.Tesselator.TesselateShape(this.block, fireEmptyShape, out MeshData fireEmptyMesh);
                fireEmptyRef = capi.Render.UploadMultiTextureMesh(fireEmptyMesh);
            }

            if (fireFullShape != null)
            {
                capi.Tesselator.TesselateShape(this.block, fireFullShape, out MeshData fireFullMesh);
                fireFullRef = capi.Render.UploadMultiTextureMesh(fireFullMesh);
            }

            if (waterShape != null)
            {
                capi.Tesselator.TesselateShape(this.block, waterShape, out MeshData waterMesh);
                waterRef = capi.Render.UploadMultiTextureMesh(waterMesh);
            }
        }

        // ------------------------------------------------------------------
        // Render
        // ------------------------------------------------------------------

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            // The idle mesh is required; without it nothing is drawn, not even water.
            if (emptyRef == null) return;

            BlockEntityPressureCooker be = GetBE();

            // Pick mesh state
            MultiTextureMeshRef activeRef;
            // A temperature above 50 or any fuel burn progress selects the fire-full mesh. With no
            // block entity, the defaults 20 and 0 fail this test and the null check below, so
            // emptyRef is used.
            if ((be?.ClientTemperature ?? 20f) > 50f
                || (be?.ClientFuelBurnProgress ?? 0f) > 0f)
                activeRef = fireFullRef ?? emptyRef;
            else if (be != null && !be.Inventory[0].Empty)
                activeRef = fireEmptyRef ?? emptyRef;
            else
                activeRef = emptyRef;

            // Set up shader
            IRenderAPI rpi = capi.Render;
            Vec3d camPos = capi.World.Player.Entity.CameraPos;

            // Culling is turned off and standard blending is on so the semi-transparent water and
            // inner faces show.
            rpi.GlDisableCullFace();
            rpi.GlToggleBlend(true, EnumBlendMode.Standard);

            IStandardShaderProgram prog = rpi.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            prog.RgbaAmbientIn = rpi.AmbientColor;
            prog.RgbaFogIn = rpi.FogColor;
            prog.FogMinIn = rpi.FogMin;
            prog.FogDensityIn = rpi.FogDensity;
            prog.NormalShaded = 1;
            prog.AlphaTest = 0.05f;
            prog.RgbaTint = ColorUtil.WhiteArgbVec;
            // The model matrix is the block's offset from the camera, matching the
            // camera-at-origin view matrix set below.
            prog.ModelMatrix = ModelMat.Identity()
                .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
                .Values;
            prog.ViewMatrix = rpi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rpi.CurrentProjectionMatrix;

            rpi.RenderMultiTextureMesh(activeRef, "tex", 0);

            // Water overlay
            float waterLitres = be?.GetWaterLitres() ?? 0f;
            // Less than 0.001 litres counts as no water.
            if (this.waterRef is not null && waterLitres > 0.001f)
            {
                // For example, 2 litres gives fillFrac 0.5, a y offset of 0.0625 + 0.5 × 0.5625 =
                // 0.34375 blocks and an alpha of 0.2 + 0.175 = 0.375; 4 litres or more caps these
                // at 0.625 and 0.55.
                float fillFrac = GameMath.Clamp(waterLitres / MaxLitres, 0f, 1f);
                float yOffset = GameMath.Lerp(WaterMinY, WaterMaxY, fillFrac);
                this.waterTint.W = 0.2f + 0.35f * fillFrac;
                prog.RgbaTint = this.waterTint;
                prog.ModelMatrix = this.ModelMat.Identity()
                    .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
                    .Translate(0f, yOffset, 0f)
                    .Values;
                rpi.RenderMultiTextureMesh(this.waterRef, "tex", 0);
                // Restores the white tint on the shared shader before it is stopped.
                prog.RgbaTint = ColorUtil.WhiteArgbVec;
            }

            prog.Stop();
        }

        public void Dispose()
        {
            // Null-conditional because any of the meshes may have failed to load.
            emptyRef?.Dispose();
            fireEmptyRef?.Dispose();
            fireFullRef?.Dispose();
            waterRef?.Dispose();
        }

        private BlockEntityPressureCooker GetBE()
            => this.capi.World.BlockAccessor.GetBlockEntity(this.pos) as BlockEntityPressureCooker;

        private MultiTextureMeshRef waterRef;
        /// <summary>
        /// Only W is rewritten each frame; the RGB tint stays fixed.
        /// </summary>
        private readonly Vec4f waterTint = new Vec4f(0.2f, 0.55f, 1.0f, 1f);
        /// <summary>
        /// The litres that map to a full water mesh; any larger amount is clamped to full.
        /// </summary>
        private const float MaxLitres = 4f;
        private const float WaterMinY = 0.0625f; // 1/16
        private const float WaterMaxY = 0.625f;  // 10/16
    }
}
