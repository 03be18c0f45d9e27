// Plain stand-in for the game's shape renderer of entities; nothing is drawn.
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class EntityShapeRenderer : EntityRenderer
    {
        public float[] ModelMat = Mat4f.Create();
        public virtual void loadModelMatrix(Entity entity, float dt, bool isShadowPass) { Mat4f.Identity(ModelMat); }
        public Func<float> getFrostAlpha;
    }
}
