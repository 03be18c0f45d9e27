/*
 * Maps dormant block code paths to placement-preview families with fixed Ids 1 to 3. All three
 * families enable the preview and the placement dial, but only oars supply a decorator factory.
 * The renderer looks families up by path through TryGet and iterates All once in Start to build
 * decorators.
 */
using System.Collections.Generic;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>Resolves a dormant block path to its placement-preview family.</summary>
    public static class DormantPlacementRegistry
    {
        public const string OarsPath = "shipwright-dormant-oars";
        public const string SailsPath = "shipwright-dormant-sails";
        public const string WheelPath = "shipwright-dormant-wheel";

        private static readonly Dictionary<string, DormantPlacementFamily> ByPath =
            new Dictionary<string, DormantPlacementFamily>
            {
                [OarsPath] = new DormantPlacementFamily(1, OarsPath,
                    previewEnabled: true, usesPlacementDial: true,
                    decoratorFactory: static () => new OarPlacementDecorator()),

                [SailsPath] = new DormantPlacementFamily(2, SailsPath,
                    previewEnabled: true, usesPlacementDial: true),

                [WheelPath] = new DormantPlacementFamily(3, WheelPath,
                    previewEnabled: true, usesPlacementDial: true),
            };

        public static bool TryGet(string dormantPath, out DormantPlacementFamily family)
        {
            family = null;
            // Null or empty paths return false before the dictionary lookup, which would throw on
            // a null key.
            return !string.IsNullOrEmpty(dormantPath) && ByPath.TryGetValue(dormantPath, out family);
        }

        public static IEnumerable<DormantPlacementFamily> All { get { return ByPath.Values; } }
    }
}
