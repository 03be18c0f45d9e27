/*
 * Keeps, per sub-dimension id, the registered ship-wheel and ship-sail block entities in two
 * static maps that share generic Add and Remove helpers. Add creates a list on first use and skips
 * duplicates, and Remove drops the key once a list empties. The getters return array copies, so
 * callers see a stable snapshot.
 */
using System.Collections.Generic;
using RenteVo.Shipwright.BlockEntities;

namespace RenteVo.Shipwright.Util
{
    /// <summary>The ship-wheel and sail blocks aboard each ship, by sub-dimension id; the controller sums
    /// their settings into steering and thrust.</summary>
    public static class ShipControlRegistry
    {
        private static readonly Dictionary<int, List<BlockEntityShipWheel>> wheels = new();
        private static readonly Dictionary<int, List<BlockEntityShipSail>> sails = new();

        public static void RegisterWheel(int subDimId, BlockEntityShipWheel wheel) => Add(wheels, subDimId, wheel);
        public static void UnregisterWheel(int subDimId, BlockEntityShipWheel wheel) => Remove(wheels, subDimId, wheel);
        public static void RegisterSail(int subDimId, BlockEntityShipSail sail) => Add(sails, subDimId, sail);
        public static void UnregisterSail(int subDimId, BlockEntityShipSail sail) => Remove(sails, subDimId, sail);

        /// <summary>
        /// An unknown id yields an empty array rather than null, so callers can sum over the result
        /// without a check.
        /// </summary>
        public static IReadOnlyList<BlockEntityShipWheel> GetWheels(int subDimId)
            => wheels.TryGetValue(subDimId, out var list) ? list.ToArray() : System.Array.Empty<BlockEntityShipWheel>();

        public static IReadOnlyList<BlockEntityShipSail> GetSails(int subDimId)
            => sails.TryGetValue(subDimId, out var list) ? list.ToArray() : System.Array.Empty<BlockEntityShipSail>();

        private static void Add<T>(Dictionary<int, List<T>> map, int subDimId, T item)
        {
            if (!map.TryGetValue(subDimId, out var list)) map[subDimId] = list = new List<T>();
            // Contains compares by equality, so the same block entity registered twice stays
            // listed once.
            if (!list.Contains(item)) list.Add(item);
        }

        private static void Remove<T>(Dictionary<int, List<T>> map, int subDimId, T item)
        {
            // If the id is unknown or the item was never added, nothing changes. A key is removed
            // only when its list becomes empty.
            if (map.TryGetValue(subDimId, out var list) && list.Remove(item) && list.Count == 0) map.Remove(subDimId);
        }
    }
}
