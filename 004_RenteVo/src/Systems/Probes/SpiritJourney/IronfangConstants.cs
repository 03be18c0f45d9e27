/*
 * Internal const clue and ritual id strings for the ironfang spirit journey, compiled into
 * callers.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Systems.Probes.SpiritJourney;

internal static class IronfangConstants
{
    public const string ClueId = "ironfang-journey";
    public const string RitualId = "totem-journey-ironfang";
}
