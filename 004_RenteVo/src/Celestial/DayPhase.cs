/*
 * Four day phases; Night is the first member and the default value.
 */
namespace RenteVo.Celestial;

public enum DayPhase
{
    Night,
    Dawn,
    Day,
    Dusk,
}
