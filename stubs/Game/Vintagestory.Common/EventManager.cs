// Plain stand-in for the game's event manager: tick listeners and callbacks on the host's clock, event bus.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class EventManager : IEventAPI
    {
        class Listener { public long Id; public Action<float> Handler; public int Interval; public long NextAt; public long LastAt; public bool Once; }
        readonly List<Listener> listeners = new();
        readonly List<(EventBusListenerDelegate handler, double priority, string filter)> bus = new();
        readonly Queue<Action> mainThreadTasks = new();
        static long nextId = 1;
        public long Now;
        public ILogger Logger;
        public IWorldAccessor World;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var l = new Listener { Id = nextId++, Handler = onGameTick, Interval = Math.Max(1, millisecondInterval), NextAt = Now + millisecondInterval + initialDelayOffsetMs, LastAt = Now };
            listeners.Add(l); return l.Id;
        }
        public long RegisterGameTickListener(Action<IWorldAccessor, BlockPos, float> onGameTick, BlockPos pos, int millisecondInterval, int initialDelayOffsetMs = 0) =>
            RegisterGameTickListener(dt => onGameTick(World, pos, dt), millisecondInterval, initialDelayOffsetMs);
        public long RegisterCallback(Action<float> onDelayedCallbackTick, int millisecondDelay)
        {
            var l = new Listener { Id = nextId++, Handler = onDelayedCallbackTick, NextAt = Now + millisecondDelay, LastAt = Now, Once = true };
            listeners.Add(l); return l.Id;
        }
        /// <summary>
        /// The permittedWhilePaused argument is ignored in this stub, so the callback runs on
        /// schedule regardless; in the game, a callback that is not permitted while paused waits
        /// while the game is paused.
        /// </summary>
        public long RegisterCallback(Action<float> onDelayedCallbackTick, int millisecondDelay, bool permittedWhilePaused) => RegisterCallback(onDelayedCallbackTick, millisecondDelay);
        public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);
        public void UnregisterCallback(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);
        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue(action);
        public void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null)
        {
            bus.Add((OnEvent, priority, filterByEventName));
            bus.Sort((a, b) => b.priority.CompareTo(a.priority));
        }
        public void PushEvent(string eventName, IAttribute data = null)
        {
            foreach (var (handler, _, filter) in bus.ToArray())
            {
                if (filter != null && filter != eventName) continue;
                var h = EnumHandling.PassThrough;
                handler(eventName, ref h, data);
                if (h == EnumHandling.PreventSubsequent) break;
            }
        }

        /// <summary>Runs what is due up to the given time; a failing handler is logged and the clock goes on.</summary>
        public void RunUntil(long now)
        {
            Now = now;
            while (mainThreadTasks.Count > 0) Safe(mainThreadTasks.Dequeue());
            foreach (var l in listeners.Where(l => l.NextAt <= now).OrderBy(l => l.NextAt).ToList())
            {
                if (!listeners.Contains(l)) continue;
                float dt = (now - l.LastAt) / 1000f;
                l.LastAt = now;
                if (l.Once) listeners.Remove(l); else l.NextAt = now + l.Interval;
                Safe(() => l.Handler(dt));
            }
        }
        void Safe(Action a) { try { a(); } catch (Exception e) { Logger?.Error("Exception in tick handler: {0}", e); } }
    }
}
