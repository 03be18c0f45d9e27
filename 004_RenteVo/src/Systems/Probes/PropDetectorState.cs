/*
 * Mutable struct holding a last own value, a millisecond timestamp, and a sample flag; a default
 * instance has all three at zero or false.
 */
using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using HarmonyLib;

namespace RenteVo.Systems.Probes;

public struct PropDetectorState
{
    public double LastOwn;
    public long   GapHighSinceMs;
    public bool   HasSample;
}
