using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using HarmonyLib;
using RenteVo.Shipwright.Patches;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installs the Harmony patches that keep liquids from flowing between ship-deck
    /// mini-dimensions and the main world.
    ///
    /// The gate logic lives in ShipLiquidFlowGate's prefix classes (DoPlaceBlock,
    /// OnNeighbourBlockChange, OnDelayedWaterUpdateCheck). When the RealisticWater
    /// mod is present, its spreading-liquid behavior gets the same prefixes.
    ///
    /// Installing is idempotent; the server and client entry points share one
    /// Harmony instance.
    /// </summary>
    public static class ShipLiquidFlowGateInstaller
    {
        /// <summary>
        /// Fixed Harmony id; Uninstall passes it to UnpatchAll, so only patches made under this id
        /// are removed.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.liquidflowgate";

        // RealisticWater's spreading-liquid BlockBehavior is a separate class with its own
        // OnNeighbourBlockChange/DoPlaceBlock/OnDelayedWaterUpdateCheck that the vanilla
        // patches never touch, so it is patched on its own when found.
        private const string RealisticWaterBehaviorTypeName = "RealisticWater.BlockBehaviorRealisticSpreadingLiquid";

        /// <summary>
        /// Null means not installed; shared by the server and client entry points, so a second
        /// Install in the same process does nothing.
        /// </summary>
        private static Harmony? harmony;

        public static void Install(ICoreServerAPI sapi) => InstallShared(sapi);

        public static void Install(ICoreClientAPI capi) => InstallShared(capi);

        private static void InstallShared(ICoreAPI api)
        {
            // Idempotence guard: without it a second Install would stack the same prefixes again
            // on every target method.
            if (harmony != null) return;

            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipLiquidFlowGate.DoPlaceBlockPrefix)).Patch();
            harmony.CreateClassProcessor(typeof(ShipLiquidFlowGate.OnNeighbourBlockChangePrefix)).Patch();
            harmony.CreateClassProcessor(typeof(ShipLiquidFlowGate.OnDelayedWaterUpdateCheckPrefix)).Patch();

            // Runs after the vanilla patches so the modded-water gate reuses the same Harmony
            // instance and comes out with the same UnpatchAll.
            InstallRealisticWaterSiblingGate(harmony, api);
        }

        /// <summary>
        /// Patches RealisticWater's BlockBehaviorRealisticSpreadingLiquid
        /// OnNeighbourBlockChange/DoPlaceBlock/OnDelayedWaterUpdateCheck with the same
        /// prefixes used for the vanilla path. The type is looked up by name at runtime,
        /// so this compiles and runs whether or not RealisticWater is installed; a null
        /// lookup is the normal "mod not installed" path, not an error.
        /// </summary>
        private static void InstallRealisticWaterSiblingGate(Harmony h, ICoreAPI api)
        {
            var rwType = AccessTools.TypeByName(RealisticWaterBehaviorTypeName);
            if (rwType == null)
            {
                // Mod not installed — normal case, no log needed.
                return;
            }

            // Each RealisticWater method is paired with the prefix the vanilla path uses for the
            // same name, so both liquid systems run the same gate.
            var patches = new (string methodName, HarmonyMethod prefix)[]
            {
                ("DoPlaceBlock", new HarmonyMethod(typeof(ShipLiquidFlowGate.DoPlaceBlockPrefix), nameof(ShipLiquidFlowGate.DoPlaceBlockPrefix.Prefix))),
                ("OnNeighbourBlockChange", new HarmonyMethod(typeof(ShipLiquidFlowGate.OnNeighbourBlockChangePrefix), nameof(ShipLiquidFlowGate.OnNeighbourBlockChangePrefix.Prefix))),
                ("OnDelayedWaterUpdateCheck", new HarmonyMethod(typeof(ShipLiquidFlowGate.OnDelayedWaterUpdateCheckPrefix), nameof(ShipLiquidFlowGate.OnDelayedWaterUpdateCheckPrefix.Prefix)))
            };

            int patchedCount = 0;
            foreach (var (methodName, prefix) in patches)
            {
                // Looked up by name only, with no parameter list, so any one overload with that
                // name on the type matches.
                var method = AccessTools.Method(rwType, methodName);
                if (method == null)
                {
                    // Present-but-drifted: class exists, method by that exact name doesn't.
                    api.Logger.Warning($"[RenteVo] ShipLiquidFlowGate EC-8: realisticwater's spreading-liquid class is present but '{methodName}' was not found (mod version drift? analyzed at 0.2.2). The deck liquid-flow gate is PARTIAL for modded water -- spills on a ship deck may cascade.");
                    // A missing method is skipped rather than aborting, so the other methods are
                    // still gated.
                    continue;
                }
                h.Patch(method, prefix: prefix);
                patchedCount++;
            }

            // Logs once after the loop; patchedCount below 3 means some methods were skipped with
            // the warning above.
            api.Logger.Notification(
                $"[RenteVo] ShipLiquidFlowGate EC-8: realisticwater detected -- " +
                $"sibling spreading-liquid behavior gated for mini-dim cells ({patchedCount}/3 methods).");
        }

        public static void Uninstall()
        {
            // Null-safe, so Uninstall before Install or twice in a row does nothing; clearing the
            // field lets a later Install patch again.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
