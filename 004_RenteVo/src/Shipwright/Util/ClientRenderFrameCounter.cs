using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Util;

// Counts client render frames. A render-stage IRenderer runs once per
// rendered frame, so the count follows the client's frame rate rather
// than the server's tick rate.
public static class ClientRenderFrameCounter
{
    // Cumulative across the process.
    public static long Counter;

    public static void Install(ICoreClientAPI capi)
    {
        // The Before stage runs once per rendered frame, giving exactly one increment per frame.
        capi.Event.RegisterRenderer(new FrameTickRenderer(), EnumRenderStage.Before, "ralurchframecounter");
    }

    private sealed class FrameTickRenderer : IRenderer
    {
        public double RenderOrder => 0.0;

        public int RenderRange => 9999;

        /// <summary>
        /// Counts only; it draws nothing.
        /// </summary>
        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            Counter++;
        }

        public void Dispose()
        {
        }
    }
}
