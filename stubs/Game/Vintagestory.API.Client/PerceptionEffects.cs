// Plain stand-in for the game's perception effect registry; the client renders it each frame, which
// gives every effect its OnBeforeGameRender call.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public class PerceptionEffects : IRenderer
    {
        public readonly Dictionary<string, PerceptionEffect> RegisteredEffects = new();
        public void RegisterPerceptionEffect(PerceptionEffect effect, string code)
        {
            effect.PerceptionEffectId = RegisteredEffects.Count + 1;
            RegisteredEffects[code] = effect;
        }
        public void TriggerEffect(string code, float intensity, bool? on = null)
        {
            if (!RegisteredEffects.TryGetValue(code, out var e)) return;
            if (on == false) e.NowDisabled(); else e.NowActive(intensity);
        }
        public double RenderOrder => 0;
        public int RenderRange => 0;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { foreach (var e in RegisteredEffects.Values) e.OnBeforeGameRender(deltaTime); }
        public void Dispose() { }
    }
}
