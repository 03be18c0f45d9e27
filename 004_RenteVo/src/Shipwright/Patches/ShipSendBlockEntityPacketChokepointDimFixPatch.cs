using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches;

// Prefix on the client-side NetworkAPI.SendBlockEntityPacket(int, int, int,
// object). Vanilla wraps the raw y into the packet position without the
// mini-dimension Y adjustment, so block-entity packets for ship deck cells
// carry the wrong position.
//
// When the XZ lies on a mini-dim (subDimId >= 1 000 000) and y is still raw
// (< 32 768), the method is re-invoked with y + 32 768 and the original call
// is skipped. Any failure falls through to vanilla.
[HarmonyPatch]
public static class ShipSendBlockEntityPacketChokepointDimFixPatch
{
    // Recursion latch for the re-invocation below.
    [ThreadStatic]
    private static bool s_reentering;

    /// <summary>
    /// Resolving by name is needed because NetworkAPI lives in the client assembly. Throwing here
    /// makes Harmony's Patch fail, which the installer catches.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        Type nativeType = AccessTools.TypeByName("Vintagestory.Client.NoObf.NetworkAPI")
            ?? throw new InvalidOperationException(
                "[shipwright] M5.16-F-chokepoint: Vintagestory.Client.NoObf.NetworkAPI type not found -- vanilla rename?");
        return AccessTools.Method(nativeType, "SendBlockEntityPacket",
            new Type[] { typeof(int), typeof(int), typeof(int), typeof(object) })
            ?? throw new InvalidOperationException(
                "[shipwright] M5.16-F-chokepoint: NetworkAPI.SendBlockEntityPacket(int, int, int, object) not found -- vanilla rename?");
    }

    [HarmonyPrefix]
    public static bool Prefix(
#pragma warning disable IDE1006
        object __instance,
#pragma warning restore IDE1006
        int x, int y, int z, object packetClient)
    {
        // Bouncer 1 — mini-dim XZ discriminator. Non-mini-dim callers pass
        // through unchanged.
        if (Dimensions.SubDimensionIdForPos(x, z) < 1_000_000) return true;

        // Bouncer 2 — fast-path. If y is already InternalY (>= 32 768), this
        // is either our own re-entrant call or a caller that already
        // adjusted. Pass through.
        if (y >= 32_768) return true;

        // Slow path — raw y on a mini-dim XZ. Re-invoke with
        // InternalY = y + 32 768.
        try
        {
            // The method is looked up on the runtime type on each slow-path call, not cached.
            MethodInfo target = AccessTools.Method(__instance.GetType(), "SendBlockEntityPacket",
                new Type[] { typeof(int), typeof(int), typeof(int), typeof(object) });
            if (target == null) return true;

            int internalY = y + 32_768;
            // The latch is per thread. It stops a nested call on the same thread from re-invoking
            // while the outer re-invocation is still running.
            if (s_reentering) return true;
            s_reentering = true;
            try
            {
                // The re-entered call carries y ≥ 32,768, so Bouncer 2 passes it straight to
                // vanilla. For example, raw y 110 is sent as 32,878.
                target.Invoke(__instance, new object[] { x, internalY, z, packetClient });
            }
            finally
            {
                s_reentering = false;
            }
            // The original raw-y call is skipped only after the corrected call returned; any throw
            // falls back to vanilla with raw y.
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }
}
