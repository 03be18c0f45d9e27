// Plain stand-in for the game's renderer of animated block entities; nothing is drawn.
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class AnimatableRenderer
    {
        public virtual void Dispose() { }
        protected ICoreClientAPI capi;
        protected Vec3d pos;
        public Vec3f rotationDeg = new Vec3f();
        public float ScaleX = 1;
        public float[] CustomTransform;
        public bool ShouldRender;
        public void OnRenderFrame(float dt, EnumRenderStage stage) { }
    }
}
