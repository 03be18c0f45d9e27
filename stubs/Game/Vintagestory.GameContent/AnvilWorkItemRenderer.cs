// Plain stand-in for the game's block entity renderer (AnvilWorkItemRenderer): draws at its block position; drawing does nothing here.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class AnvilWorkItemRenderer : IRenderer
    {
        protected ICoreClientAPI api;
        protected BlockPos pos;
        public AnvilWorkItemRenderer(ICoreClientAPI capi, BlockPos pos) { api = capi; this.pos = pos; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void RenderRecipeOutLine() { }
        public void Dispose() { }
    }
}
