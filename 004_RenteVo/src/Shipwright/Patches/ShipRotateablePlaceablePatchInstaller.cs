/*
 * Applies the ShipRotateablePlaceablePatches postfix on
 * BlockBehaviorRotateablePlaceable.DoPlaceBlock once per side. Each side's Harmony instance sits
 * in its own static field, and that field marks the side as installed.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

// Server- and client-side installers for the MeshAngleRad patch. Each side
// gets its own Harmony id so the two installs can be removed independently.
public static class ShipRotateablePlaceablePatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.rotateableplaceable";
    private static Harmony serverHarmony;
    private static Harmony clientHarmony;

    public static void InstallServer()
    {
        if (serverHarmony != null) { return; }
        // The uninstall method must rebuild this exact id string, because UnpatchAll removes only
        // the patches owned by the matching id.
        serverHarmony = new Harmony(HarmonyId + ".server");
        serverHarmony.CreateClassProcessor(typeof(ShipRotateablePlaceablePatches)).Patch();
    }

    public static void InstallClient()
    {
        if (clientHarmony != null) { return; }
        clientHarmony = new Harmony(HarmonyId + ".client");
        clientHarmony.CreateClassProcessor(typeof(ShipRotateablePlaceablePatches)).Patch();
    }

    public static void UninstallServer()
    {
        // If InstallServer has not run, the field is null, so this only resets the field.
        serverHarmony?.UnpatchAll(HarmonyId + ".server");
        serverHarmony = null;
    }

    public static void UninstallClient()
    {
        clientHarmony?.UnpatchAll(HarmonyId + ".client");
        clientHarmony = null;
    }
}
