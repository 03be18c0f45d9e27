/*
 * Reports, per hotspot key, whether it is energized and how many recharge days remain.
 */
namespace RenteVo.Anchor;

public interface ILeylineEnergyView
{
    bool IsEnergized(string hotspotKey);
    double RechargeRemainingDays(string hotspotKey);
}
