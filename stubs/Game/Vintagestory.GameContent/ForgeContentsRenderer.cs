// Plain stand-in for the game's block entity renderer (ForgeContentsRenderer): draws at its block position; drawing does nothing here.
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
    public class ForgeContentsRenderer : IRenderer
    {
        protected ICoreClientAPI capi;
        protected BlockPos pos;
        public ForgeContentsRenderer(ICoreClientAPI capi, BlockPos pos) { this.capi = capi; this.pos = pos; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
