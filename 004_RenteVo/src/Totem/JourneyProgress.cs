/*
 * Value type pairing a current stage with the game hours at which it was reached; both default to
 * zero.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Totem;

public struct JourneyProgress
{
    public int CurrentStage;

    public double ReachedAtGameHours;
}
