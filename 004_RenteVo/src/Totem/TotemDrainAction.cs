/*
 * Four action kinds for totem drain: melee swing, block mined, hit received and ranged shot.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Totem;

public enum TotemDrainAction
{
    MeleeSwing,
    BlockMined,
    HitReceived,
    RangedShot
}
