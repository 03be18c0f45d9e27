// Plain stand-in for the game's block entity renderer (BloomeryContentsRenderer): draws at its block position; drawing does nothing here.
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
    public class BloomeryContentsRenderer : IRenderer
    {
        protected ICoreClientAPI api;
        protected BlockPos pos;
        public BloomeryContentsRenderer(ICoreClientAPI capi, BlockPos pos) { api = capi; this.pos = pos; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
