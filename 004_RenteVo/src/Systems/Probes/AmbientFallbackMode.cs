/*
 * Four settings for when ambient fallback applies: off, with mods present, when propped, or
 * always.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Systems.Probes;

public enum AmbientFallbackMode
{
    Off,

    WhenModsPresent,

    WhenPropped,

    Always,
}
