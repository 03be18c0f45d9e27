/*
 * Applies the bed seat patch class once per side, each under its own Harmony instance whose id
 * ends in .server or .client.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>Installs <see cref="ShipBedSeatPositionPatch"/> on each side (a bed aboard a ship seats its sleeper on the moving deck).</summary>
    public static class ShipBedSeatPositionPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.bedseatposition";
        private static Harmony? serverHarmony, clientHarmony;

        public static void Install(ICoreServerAPI sapi) => Install(ref serverHarmony, HarmonyId + ".server");
        public static void Install(ICoreClientAPI capi) => Install(ref clientHarmony, HarmonyId + ".client");

        /// <summary>
        /// The field is passed by ref so one body guards and fills whichever side's instance; a
        /// second call for the same side returns at once.
        /// </summary>
        private static void Install(ref Harmony? harmony, string id)
        {
            if (harmony != null) return;
            harmony = new Harmony(id);
            harmony.CreateClassProcessor(typeof(ShipBedSeatPositionPatch)).Patch();
        }

        /// <summary>
        /// Tears down both sides in one call.
        /// </summary>
        public static void Uninstall()
        {
            serverHarmony?.UnpatchAll(HarmonyId + ".server");
            clientHarmony?.UnpatchAll(HarmonyId + ".client");
            serverHarmony = clientHarmony = null;
        }
    }
}
