/*
 * Tuning constants for ship interpolator catch-up: a queue drain trigger depth and speed
 * multiplier of 3, and queue depth, divergence and per-frame nudge thresholds for smooth snapping.
 */
using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using HarmonyLib;

namespace RenteVo.Shipwright.Patches;

internal static class ChunkyShipInterpolatorCatchupPatch_Const
{
    internal const int QueueDrainTriggerDepth = 0;
    internal const float QueueDrainSpeedMultiplier = 3.0f;
    internal const int SmoothSnapQueueDepthThreshold = 3;
    internal const double SmoothSnapDivergenceThreshold = 1.5;
    internal const double SmoothSnapMaxNudgePerFrame = 1.0;
}
