// Plain stand-in for the game's renderer of dropped items: it spins the item and loads its model matrix (nothing is drawn).
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityItemRenderer : EntityRenderer
    {
        public Entity entity;
        public ICoreClientAPI capi;
        protected float xangle, yangle, zangle;
        public EntityItemRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }
        protected void LoadModelMatrix(float[] modelMat, bool isShadowPass) { }
    }
}
