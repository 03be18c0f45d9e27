using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Read of the per-rider auto-row toggle. It lives on the player's
    /// tree attributes rather than on the oar, because the preference belongs to
    /// the rower, not the oar they happen to be holding at that moment.
    /// </summary>
    public static class OarAutoRow
    {
        /// <summary>
        /// Player watched-attribute key for the toggle. Namespaced because it rides on
        /// the player entity alongside the vanilla attributes and other mods'.
        /// </summary>
        public const string KEY_AUTO_ROW = "ra:oar:autorow";

        /// <summary>
        /// Cycle phase at which the synthetic hold ends.
        /// </summary>
        public const double ReleaseAtPhase = 0.96;

        /// <summary>
        /// True when <paramref name="rider"/> has opted into the auto-rower.
        /// Null-tolerant: a null entity or missing attribute tree reads as off.
        /// </summary>
        public static bool IsEnabledFor(Entity rider)
        {
            // The null-conditional chain yields a nullable bool, so comparing to true folds null
            // rider, null attributes and a stored false into off.
            return rider?.WatchedAttributes?.GetBool(KEY_AUTO_ROW, false) == true;
        }

        /// <summary>Stores the toggle on the rider's watched attributes (a no-op on a null rider).</summary>
        public static void SetFor(Entity player, bool enabled)
        {
            if (player == null)
            {
                return;
            }

            // Watched attributes are the ones synced to clients, so the renderer and other clients
            // can read the toggle without a separate packet.
            player.WatchedAttributes?.SetBool(KEY_AUTO_ROW, enabled);
        }

        /// <summary>
        /// Whether the auto-rower is holding the oar down: always while no cadence phase
        /// is known, otherwise from the catch until <see cref="ReleaseAtPhase"/>.
        /// </summary>
        public static bool SynthesiseHold(double cadencePhase) => cadencePhase < 0 || (cadencePhase >= OarCadence.CatchStart && cadencePhase < ReleaseAtPhase);
    }
}
