/*
 * Two three-way enums: whether a sky object rises at all, and how a value stands against a
 * threshold.
 */
namespace RenteVo.Celestial;

public enum SkyVisibilityState
{
    NeverRises,

    Circumpolar,

    RisesAndSets,
}

public enum ThresholdRegime
{
    Crosses,

    AlwaysAbove,

    AlwaysBelow,
}
