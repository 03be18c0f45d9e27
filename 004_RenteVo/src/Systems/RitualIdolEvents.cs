/*
 * Defines static activation and deactivation events for idols and the argument objects passed to
 * them. Each Raise method copies the current delegate, returns early when nobody subscribed, then
 * invokes every handler in subscription order. It logs any exception through the args' server API
 * so later handlers still run. Reset drops all subscribers, after which both Raise methods do
 * nothing until handlers register again.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// Events for idol activation/deactivation state transitions.
    ///
    /// Subscribers are wrapped in try/catch by the dispatcher so a single
    /// misbehaving listener can't break the rest. The
    /// same pattern as <see cref="RitualFormationEvents"/>.
    /// </summary>
    public static class RitualIdolEvents
    {
        public static event Action<IdolActivatedEventArgs> OnIdolActivated;
        public static event Action<IdolDeactivatedEventArgs> OnIdolDeactivated;

        public static void RaiseActivated(IdolActivatedEventArgs args)
        {
            // Delegates are immutable, so this local copy keeps the list fixed even if a handler
            // subscribes or unsubscribes during dispatch; the null check and the loop then see the
            // same value.
            Action<IdolActivatedEventArgs> handlers = OnIdolActivated;
            if (handlers == null) return;
            foreach (Delegate del in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<IdolActivatedEventArgs>)del)(args);
                }
                catch (Exception ex)
                {
                    // When Sapi is null the exception is swallowed without any log entry, and the
                    // loop continues with the next handler.
                    args.Sapi?.Logger.Warning(
                        "[RenteVo] IdolActivated subscriber threw: " +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        public static void RaiseDeactivated(IdolDeactivatedEventArgs args)
        {
            Action<IdolDeactivatedEventArgs> handlers = OnIdolDeactivated;
            if (handlers == null) return;
            foreach (Delegate del in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<IdolDeactivatedEventArgs>)del)(args);
                }
                catch (Exception ex)
                {
                    args.Sapi?.Logger.Warning(
                        "[RenteVo] IdolDeactivated subscriber threw: " +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Tests / server lifecycle: clear all event subscribers.</summary>
        public static void Reset()
        {
            OnIdolActivated = null;
            OnIdolDeactivated = null;
        }
    }

    public class IdolActivatedEventArgs
    {
        /// <summary>
        /// Unlike the deactivation args, which carry only the template id and tier strings,
        /// activation passes the behavior object itself.
        /// </summary>
        public Idol.BEBehaviorIdolTier Behavior { get; }
        public BlockPos Pos { get; }
        public IdolActivationReason Reason { get; }
        public ICoreServerAPI Sapi { get; }

        public IdolActivatedEventArgs(Idol.BEBehaviorIdolTier behavior, BlockPos pos,
                                      IdolActivationReason reason, ICoreServerAPI sapi)
        {
            Behavior = behavior;
            Pos = pos;
            Reason = reason;
            Sapi = sapi;
        }
    }

    public class IdolDeactivatedEventArgs
    {
        public string TemplateId { get; }
        public string LastPopOffTier { get; }
        public BlockPos Pos { get; }
        public IdolDeactivationReason Reason { get; }
        public ICoreServerAPI Sapi { get; }

        public IdolDeactivatedEventArgs(string templateId, string lastPopOffTier,
                                        BlockPos pos, IdolDeactivationReason reason,
                                        ICoreServerAPI sapi)
        {
            // A null template id or tier becomes an empty string, so subscribers can compare them
            // without null checks; Pos and Sapi are stored as given and may be null.
            TemplateId = templateId ?? "";
            LastPopOffTier = lastPopOffTier ?? "";
            Pos = pos;
            Reason = reason;
            Sapi = sapi;
        }
    }
}
