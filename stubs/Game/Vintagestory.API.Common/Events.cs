// Plain stand-in for the game's event API: tick listeners and callbacks on the host's clock.
using System;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterGameTickListener(Action<IWorldAccessor, Vintagestory.API.MathTools.BlockPos, float> onGameTick, Vintagestory.API.MathTools.BlockPos pos, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterCallback(Action<float> onDelayedCallbackTick, int millisecondDelay);
        long RegisterCallback(Action<float> onDelayedCallbackTick, int millisecondDelay, bool permittedWhilePaused);
        void UnregisterGameTickListener(long listenerId);
        void UnregisterCallback(long listenerId);
        void EnqueueMainThreadTask(Action action, string code);
        void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null);
        void PushEvent(string eventName, IAttribute data = null);
    }

    public delegate void EventBusListenerDelegate(string eventName, ref EnumHandling handling, IAttribute data);
}
