// Plain stand-in for the game's moon phases (eight, one per night).
namespace Vintagestory.API.Common
{
    public enum EnumMoonPhase { New, WaxingCrescent, FirstQuarter, WaxingGibbous, Full, WaningGibbous, LastQuarter, WaningCrescent, Empty = New }
}
