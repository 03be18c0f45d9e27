using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installs and uninstalls the Harmony patch for EntityItem by calling
    /// Harmony.CreateClassProcessor(typeof(EntityItemRideShipPostfix)).Patch() directly.
    /// </summary>
    public static class EntityItemRideShipPatchInstaller
    {
        /// <summary>
        /// Distinct id so UnpatchAll removes only this patch and leaves other Harmony patches in
        /// the process alone.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.entityitem.rideship";
        private static Harmony harmony;

        /// <summary>
        /// Installs the EntityItemRideShipPostfix patch on EntityItem.OnGameTick.
        /// Idempotent — re-entry short-circuits on a non-null harmony field.
        /// </summary>
        public static void Install()
        {
            if (harmony is not null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(EntityItemRideShipPostfix)).Patch();
        }

        public static void Uninstall()
        {
            // UnpatchAll with an id removes only patches owned by that id; null harmony makes this
            // a no-op before Install.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
