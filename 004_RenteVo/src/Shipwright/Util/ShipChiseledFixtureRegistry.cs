/*
 * Keeps two static maps from sub-dimension id to the chiseled oar behaviours and the chiseled sail
 * behaviours registered for it. Register and unregister calls for both kinds go through the same
 * generic Add and Remove helpers, so the rules are identical. An id's entry exists only while its
 * list is non-empty. The getters hand out array copies rather than the live lists.
 */
using System.Collections.Generic;
using RenteVo.Shipwright.Fixtures;

namespace RenteVo.Shipwright.Util
{
    /// <summary>The chiseled oars and sails aboard each ship, by sub-dimension id.</summary>
    public static class ShipChiseledFixtureRegistry
    {
        private static readonly Dictionary<int, List<BEBehaviorChiseledOarRowing>> oars = new();
        private static readonly Dictionary<int, List<BEBehaviorChiseledSail>> sails = new();

        public static void RegisterOar(int subDimId, BEBehaviorChiseledOarRowing oar) => Add(oars, subDimId, oar);
        public static void UnregisterOar(int subDimId, BEBehaviorChiseledOarRowing oar) => Remove(oars, subDimId, oar);
        public static void RegisterSail(int subDimId, BEBehaviorChiseledSail sail) => Add(sails, subDimId, sail);
        public static void UnregisterSail(int subDimId, BEBehaviorChiseledSail sail) => Remove(sails, subDimId, sail);

        /// <summary>
        /// The array copy lets a caller iterate while fixtures register or unregister. An id with
        /// nothing registered gives an empty array, never null.
        /// </summary>
        public static IReadOnlyList<BEBehaviorChiseledOarRowing> GetOars(int subDimId)
            => oars.TryGetValue(subDimId, out var list) ? list.ToArray() : System.Array.Empty<BEBehaviorChiseledOarRowing>();

        public static IReadOnlyList<BEBehaviorChiseledSail> GetSails(int subDimId)
            => sails.TryGetValue(subDimId, out var list) ? list.ToArray() : System.Array.Empty<BEBehaviorChiseledSail>();

        /// <summary>
        /// The list is created on the first registration for an id. Registering the same instance
        /// twice is ignored because of the Contains check.
        /// </summary>
        private static void Add<T>(Dictionary<int, List<T>> map, int subDimId, T item)
        {
            if (!map.TryGetValue(subDimId, out var list)) map[subDimId] = list = new List<T>();
            if (!list.Contains(item)) list.Add(item);
        }

        private static void Remove<T>(Dictionary<int, List<T>> map, int subDimId, T item)
        {
            // The conditions short-circuit, so an unknown id or an item not in the list does
            // nothing. Removing the last item drops the id's key.
            if (map.TryGetValue(subDimId, out var list) && list.Remove(item) && list.Count == 0) map.Remove(subDimId);
        }
    }
}
