using System;
using GardaRio.BlockEntities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace GardaRio.Renderers
{
    // Renders the can press from static meshes using the full VS standard shader.
    //
    //   Main mesh — one of:
    //              can-sealed : sealed preserved can on the platform (when
    //              Inventory[2] is non-empty)
    //              can-fill   : the can body open in the press platform (when
    //              Inventory[1] is non-empty)
    //              base       : the bare press otherwise
    //   Lid ring  — low / mid / full, chosen by the lid count in Inventory[0]
    public class CanPressRenderer : IRenderer
    {
        private readonly ICoreClientAPI capi;
        private readonly BlockPos       pos;
        private readonly Block          block;

        // Rotation around Y from the horizontalorientation variant; 0 for north.
        private readonly float rotYRad;

        // -- Cached MultiTextureMeshRefs (null if shape missing) ---------------
        private MultiTextureMeshRef baseRef;   // canpress.json
        private MultiTextureMeshRef fillRef;   // canpress-fill.json   (can body in platform)
        private MultiTextureMeshRef sealedRef; // canpress-sealed.json  (preserved can)
        private MultiTextureMeshRef lidsLowRef;  // canpresslids-low.json  (1–8 lids)
        private MultiTextureMeshRef lidsMidRef;  // canpresslids-mid.json  (9–16 lids)
        private MultiTextureMeshRef lidsFullRef; // canpresslids-full.json (17+ lids)


        public double RenderOrder => 0.5;
        public int    RenderRange  => 24;

        private readonly Matrixf ModelMat = new Matrixf();

        // -- Construction ------------------------------------------------------

        public CanPressRenderer(ICoreClientAPI capi, BlockPos pos, Block block)
        {
            this.capi  = capi;
            this.pos   = pos;
            this.block = block;

            // Convert horizontalorientation variant to a Y-rotation in radians.
            // Defaults to north (0°) when the variant is missing or unrecognised.
            rotYRad = (block.Variant["horizontalorientation"] ?? "north") switch
            {
                "east"  => 270f  * GameMath.DEG2RAD,
                "south" => 180f  * GameMath.DEG2RAD,
                "west"  =>  90f  * GameMath.DEG2RAD,
                _       =>   0f,  // north or unknown
            };

            LoadMeshes();
        }

        private void LoadMeshes()
        {
            // Without a code no meshes load, baseRef stays null and OnRenderFrame draws nothing.
            if (block?.Code == null) { return; }
            var domain = block.Code.Domain;

            var basLoc  = new AssetLocation(domain, "shapes/block/machines/canpress/canpress.json");
            var fillLoc = new AssetLocation(domain, "shapes/block/machines/canpress/canpress-fill.json");
            var sealLoc = new AssetLocation(domain, "shapes/block/machines/canpress/canpress-sealed.json");
            var ringLow  = new AssetLocation(domain, "shapes/block/machines/canpress/canpresslids-low.json");
            var ringMid  = new AssetLocation(domain, "shapes/block/machines/canpress/canpresslids-mid.json");
            var ringFull = new AssetLocation(domain, "shapes/block/machines/canpress/canpresslids-full.json");

            var basShape  = Vintagestory.API.Common.Shape.TryGet(capi, basLoc);
            var fillShape = Vintagestory.API.Common.Shape.TryGet(capi, fillLoc);
            var sealShape = Vintagestory.API.Common.Shape.TryGet(capi, sealLoc);
            var lLowShape  = Vintagestory.API.Common.Shape.TryGet(capi, ringLow);
            var lMidShape  = Vintagestory.API.Common.Shape.TryGet(capi, ringMid);
            var lFullShape = Vintagestory.API.Common.Shape.TryGet(capi, ringFull);

            // TryGet returns null when the file is missing, so a null-check is
            // sufficient here.
            if (basShape != null) {
                capi.Tesselator.TesselateShape(block, basShape, out var md);
                baseRef = capi.Render.UploadMultiTextureMesh(md);
            }
            if (fillShape != null) {
                capi.Tesselator.TesselateShape(block, fillShape, out var md);
                fillRef = capi.Render.UploadMultiTextureMesh(md);
            }
            if (sealShape != null) {
                capi.Tesselator.TesselateShape(block, sealShape, out var md);
                sealedRef = capi.Render.UploadMultiTextureMesh(md);
            }
            if (lLowShape != null) {
                capi.Tesselator.TesselateShape(block, lLowShape, out var md);
                lidsLowRef = capi.Render.UploadMultiTextureMesh(md);
            }
            if (lMidShape != null) {
                capi.Tesselator.TesselateShape(block, lMidShape, out var md);
                lidsMidRef = capi.Render.UploadMultiTextureMesh(md);
            }
            if (lFullShape != null) {
                capi.Tesselator.TesselateShape(block, lFullShape, out var md);
                lidsFullRef = capi.Render.UploadMultiTextureMesh(md);
            }
        }

        private BlockEntityCanPress GetBE()
            => capi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityCanPress;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            // baseRef is the fallback for both other main meshes, so without it the press is not
            // drawn.
            if (baseRef == null) { return; }

            var be = GetBE();
            // A sealed can in slot 2 takes priority over an open can in slot 1 if both are filled.
            bool canSealed = be != null && !be.Inventory[2].Empty;
            bool canInPress = be != null && !be.Inventory[1].Empty;

            // Pick the main mesh.
            MultiTextureMeshRef mainRef;
            if (canSealed)
                mainRef = sealedRef ?? baseRef;   // preserved can on the platform
            else if (canInPress)
                mainRef = fillRef ?? baseRef;      // open can body in the platform
            else
                mainRef = baseRef;

            var render = capi.Render;
            var camPos = capi.World.Player.Entity.CameraPos;

            render.GlDisableCullFace();
            render.GlToggleBlend(true, EnumBlendMode.Standard);

            // Shared shader state for the main mesh and the lid ring — no need to
            // re-prepare between them since they share the same tint, matrix, and shader flags.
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
                // Pivot around the block centre so RotateY spins the machine in
                // place instead of swinging it around the world origin.
                .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
                .Translate(0.5, 0, 0.5)
                .RotateY(rotYRad)
                .Translate(-0.5, 0, -0.5)
                .Values;
            prog.ViewMatrix       = render.CameraMatrixOriginf;
            prog.ProjectionMatrix = render.CurrentProjectionMatrix;

            // Draw both layers inside the same prepared-shader session.
            // Each RenderMultiTextureMesh call submits one MultiTextureMeshRef;
            // the shader stays bound between calls (no re-prepare needed).
            render.RenderMultiTextureMesh(mainRef, "tex", 0);

            // Lid ring — pick variant by total lid count (Inventory[0].StackSize).
            int lidCount = be?.Inventory[0]?.StackSize ?? 0;
            // Thresholds: 1-8 lids low ring, 9-16 mid, 17 or more full; e.g. 12 lids gives the mid
            // ring, and a missing shape for that band draws no ring.
            MultiTextureMeshRef ringRef = lidCount switch {
                >= 17 => lidsFullRef,
                >= 9  => lidsMidRef,
                >= 1  => lidsLowRef,
                _     => null,
            };
            if (ringRef != null)
                render.RenderMultiTextureMesh(ringRef, "tex", 0);

            prog.Stop();
        }

        /// <summary>
        /// Releases the GPU meshes uploaded in LoadMeshes; refs that failed to load are null and
        /// skipped.
        /// </summary>
        public void Dispose()
        {
            baseRef?.Dispose();
            fillRef?.Dispose();
            sealedRef?.Dispose();
            lidsLowRef?.Dispose();
            lidsMidRef?.Dispose();
            lidsFullRef?.Dispose();
        }
    }
}
