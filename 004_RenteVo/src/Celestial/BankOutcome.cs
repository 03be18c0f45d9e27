/*
 * Banking results: new, upgraded to major, or already banked or delivered tonight.
 */
namespace RenteVo.Celestial;

public enum BankOutcome
{
    BankedNew,
    UpgradedToMajor,
    AlreadyBankedTonight,
    AlreadyDeliveredTonight,
}
