/*
 * Const ids for the stoneshear spirit journey, a clue id and a ritual id, plus a SEA_LEVEL value
 * of 110.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Systems.Probes.SpiritJourney;

internal static class StoneshearConstants
{
    public const string ClueId = "stoneshear-journey";
    public const string RitualId = "totem-journey-stoneshear";
    public const int SEA_LEVEL = 110;
}
