/*
 * Four mastery tiers, Novice at zero through Master at three.
 */
namespace RenteVo.Totem.Altar;

public enum MasteryTier
{
    Novice,
    Practiced,
    Skilled,
    Master
}
