/*
 * Applies the SendBlockEntityPacket y-correction prefix under a fixed Harmony id and logs the
 * outcome through the client logger. A successful install is kept in the harmony field. A failed
 * one leaves the field null, so Install can be called again.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches;

// Bootstrap installer for the SendBlockEntityPacket prefix.
//
// Installs the single prefix targeting the
// NetworkAPI.SendBlockEntityPacket(int, int, int, object) method on the
// client API. CLIENT-SIDE ONLY.
public static class ShipSendBlockEntityPacketChokepointInstaller
{
    private const string HarmonyId = "rentevo.shipwright.sendblockentitypacketchokepoint";
    private static Harmony harmony;

    public static void Install(ICoreClientAPI capi)
    {
        if (harmony != null)
        {
            return;
        }

        // The patch class's TargetMethod throws InvalidOperationException when the NetworkAPI type
        // or its four-argument overload cannot be found. That exception ends up in the catch
        // below.
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipSendBlockEntityPacketChokepointDimFixPatch)).Patch();
            capi.Logger.Notification(
                "[shipwright] M5.16-F-CHOKEPOINT installed: every NetworkAPI.SendBlockEntityPacket(int,int,int,object) call with raw Y on a mini-dim XZ will be rewritten to use InternalY. Catches firepit + barrel + quern + any future / mod-defined callers with the same anti-pattern.");
        }
        catch (Exception ex)
        {
            capi.Logger.Error(
                "[shipwright] M5.16-F-CHOKEPOINT failed to install: {0}\n{1}",
                ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        if (harmony == null) return;
        // Errors from unpatching are swallowed so that the field is still cleared.
        try { harmony.UnpatchAll(HarmonyId); } catch { }
        harmony = null;
    }
}
