/*
 * Maps each sub-dimension id to the chiseled wheel steering behaviours registered aboard it.
 * Duplicate registrations are ignored, and an id's entry is dropped once its last wheel
 * unregisters.
 */
using System.Collections.Generic;
using RenteVo.Shipwright.Fixtures;

namespace RenteVo.Shipwright.Util
{
    /// <summary>The chiseled steering wheels aboard each ship, by sub-dimension id; the controller sums their turn.</summary>
    public static class ShipChiseledWheelRegistry
    {
        private static readonly Dictionary<int, List<BEBehaviorChiseledWheelSteering>> wheels = new();

        public static void Register(int subDimId, BEBehaviorChiseledWheelSteering wheel)
        {
            if (!wheels.TryGetValue(subDimId, out var list)) wheels[subDimId] = list = new List<BEBehaviorChiseledWheelSteering>();
            // Contains keeps one entry per instance, so a repeated Register for a wheel cannot
            // count it twice.
            if (!list.Contains(wheel)) list.Add(wheel);
        }

        public static void Unregister(int subDimId, BEBehaviorChiseledWheelSteering wheel)
        {
            if (wheels.TryGetValue(subDimId, out var list) && list.Remove(wheel) && list.Count == 0) wheels.Remove(subDimId);
        }

        /// <summary>
        /// Returns a copy of the list, or an empty array for an unknown id, never null.
        /// </summary>
        public static IReadOnlyList<BEBehaviorChiseledWheelSteering> GetWheels(int subDimId)
            => wheels.TryGetValue(subDimId, out var list) ? list.ToArray() : System.Array.Empty<BEBehaviorChiseledWheelSteering>();
    }
}
