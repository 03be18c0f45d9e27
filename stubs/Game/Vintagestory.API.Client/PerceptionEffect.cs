// Plain stand-in for the game's perception effects (screen effects driven by a strength).
namespace Vintagestory.API.Client
{
    public abstract class PerceptionEffect
    {
        protected ICoreClientAPI capi;
        public int PerceptionEffectId;
        public float Intensity;
        protected PerceptionEffect(ICoreClientAPI capi) { this.capi = capi; }
        public virtual void OnBeforeGameRender(float dt) { }
        public virtual void NowActive(float intensity) => Intensity = intensity;
        public virtual void NowDisabled() => Intensity = 0;
    }
}
