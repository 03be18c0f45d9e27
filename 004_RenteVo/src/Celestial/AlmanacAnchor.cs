/*
 * Four almanac reference days; Today is value zero and so the enum's default.
 */
namespace RenteVo.Celestial;

public enum AlmanacAnchor
{
    Today,
    DarkestDay,
    Equinox,
    BrightestDay,
}
