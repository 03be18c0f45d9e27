/*
 * Clue and ritual ids for the fletchwind spirit journey; being const, their values are copied into
 * each caller when it is compiled.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Systems.Probes.SpiritJourney;

internal static class FletchwindConstants
{
    public const string ClueId = "fletchwind-journey";
    public const string RitualId = "totem-journey-fletchwind";
}
