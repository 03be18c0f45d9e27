/*
 * Three ritual gem categories; Gemstone is first and the default.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Totem;

public enum RitualGemCategory
{

    Gemstone,

    ChiseledStone,

    Crystal
}
