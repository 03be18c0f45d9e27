using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace RenteVo.Systems
{
    /// <summary>
    /// Carries only a message; no inner exception is kept.
    /// </summary>
    public sealed class RitualDefinitionParseException : Exception
    {
        public RitualDefinitionParseException(string message) : base(message) { }
    }

    public static class RitualFormationEvents
    {
        public static event Action<FormationCompletedEventArgs> OnFormationCompleted;

        public static void RaiseCompleted(FormationCompletedEventArgs args)
        {
            // Snapshot before invoking so a subscriber that unsubscribes
            // mid-iteration doesn't corrupt the invocation list. Each handler
            // is wrapped so one misbehaving subscriber can't break the rest.
            Action<FormationCompletedEventArgs> handlers = OnFormationCompleted;
            if (handlers == null) return;
            // GetInvocationList returns a copy, so subscribing or unsubscribing from inside a
            // handler only takes effect on the next raise.
            foreach (Delegate del in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<FormationCompletedEventArgs>)del)(args);
                }
                catch (Exception ex)
                {
                    // Sapi may be null, in which case the failure is swallowed without a log
                    // entry; the loop still continues to the next handler.
                    args.Sapi?.Logger.Warning(
                        $"[RenteVo] FormationCompleted subscriber " +
                        $"threw: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>Tests / server lifecycle: clear all event subscribers.</summary>
        public static void Reset()
        {
            // Drops every subscriber at once; anything that subscribed before this must subscribe
            // again to hear later completions.
            OnFormationCompleted = null;
        }
    }

    public class FormationCompletedEventArgs
    {
        public Idol.IdolTemplate Template { get; }
        public Idol.FormationDetectionResult Detection { get; }
        public Vintagestory.API.MathTools.BlockPos AnchorPos { get; }
        public Vintagestory.API.Server.IServerPlayer TriggeringPlayer { get; }
        public Vintagestory.API.Server.ICoreServerAPI Sapi { get; }

        /// <summary>
        /// Why this activation fired.
        /// </summary>
        public IdolActivationReason Reason { get; }

        /// <summary>
        /// Reason defaults to Placed, so callers raising for any other cause must pass it
        /// explicitly.
        /// </summary>
        public FormationCompletedEventArgs(
            Vintagestory.API.Server.ICoreServerAPI sapi,
            Idol.IdolTemplate template,
            Idol.FormationDetectionResult detection,
            Vintagestory.API.MathTools.BlockPos anchorPos,
            Vintagestory.API.Server.IServerPlayer triggeringPlayer,
            IdolActivationReason reason = IdolActivationReason.Placed)
        {
            Sapi = sapi;
            Template = template;
            Detection = detection;
            AnchorPos = anchorPos;
            TriggeringPlayer = triggeringPlayer;
            Reason = reason;
        }

        /// <summary>
        /// Total packet side, including the dormant ring: <c>innerSide + 2 *
        /// maxEdge</c>.
        /// </summary>
        public int TotalProtectedSide
        {
            // InnerSide plus one dormant ring of width TierMaxEdge on each side; InnerSide 9 with
            // TierMaxEdge 4 gives 17. Reads Detection on each call, so a null Detection throws
            // here.
            get { return Detection.InnerSide + 2 * Detection.TierMaxEdge; }
        }

        /// <summary>
        /// Vertical packet extent: <c>ceil(3 * maxEdge / 2)</c>.
        /// </summary>
        public int YExtent
        {
            // Integer-times-double division rounds up odd results: TierMaxEdge 5 gives ceil(7.5) =
            // 8, while 4 gives exactly 6.
            get { return (int)Math.Ceiling(3 * Detection.TierMaxEdge / 2.0); }
        }
    }
}
