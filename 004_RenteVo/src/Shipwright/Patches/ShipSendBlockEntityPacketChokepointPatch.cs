/*
 * Holds one internal constant, the raw Y threshold of 32,768, used by the block entity packet
 * chokepoint patch.
 */
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Shipwright.Patches;

public static class ShipSendBlockEntityPacketChokepointPatch
{
    internal const int RawYThreshold = 32_768;
}
