/*
 * Internal combinable flags: NotEvening and LeyLineCooldown can both be set, and None means no
 * reason.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RenteVo.Systems;

[Flags]
internal enum NearMissReason
{
    None = 0,
    NotEvening = 1 << 0,
    LeyLineCooldown = 1 << 1,
}
