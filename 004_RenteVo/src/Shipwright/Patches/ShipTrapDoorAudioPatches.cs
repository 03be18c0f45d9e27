/*
 * Rewrites the IL of BEBehaviorTrapDoor.ToggleDoorState(IPlayer, bool) so that each read of the
 * BlockPos.Y field becomes a call to the BlockPos.InternalY getter. The two reflection handles are
 * resolved in static initializers, TargetMethod supplies the patch target, and Transpile performs
 * the swap. The installer has server and client overloads that share one Harmony field, so in a
 * given process the first call owns the patch and later calls return early.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Audio anchor fix. BEBehaviorTrapDoor.ToggleDoorState reads BlockPos.Y for its
    /// PlaySoundAt call, which places the open/close click far below the ship on dim-1. The
    /// transpiler replaces every BlockPos.Y field load in that method with the BlockPos.InternalY
    /// getter so the sound plays at the rendered hull pose.
    /// </summary>
    [HarmonyPatch]
    public static class ShipTrapDoorAudioPatches
    {
        /// <summary>
        /// If this lookup fails, the throw surfaces as a type initialization error when Harmony
        /// first uses the class, and the installer's catch reports it.
        /// </summary>
        private static readonly FieldInfo BlockPosYField =
            AccessTools.Field(typeof(BlockPos), "Y")
            ?? throw new InvalidOperationException(
                "[shipwright M5.18-B] BlockPos.Y field not found -- VS API drift. " +
                "Trapdoor audio anchor fix cannot install.");

        private static readonly MethodInfo BlockPosInternalYGetter =
            AccessTools.PropertyGetter(typeof(BlockPos), "InternalY")
            ?? throw new InvalidOperationException(
                "[shipwright M5.18-B] BlockPos.InternalY getter not found -- VS API drift. " +
                "Trapdoor audio anchor fix cannot install.");

        /// <summary>
        /// Harmony patches the method returned here because the class attribute names no target;
        /// throwing aborts the whole patch.
        /// </summary>
        [HarmonyTargetMethod]
        public static MethodBase TargetMethod()
        {
            var m = AccessTools.Method(
                typeof(BEBehaviorTrapDoor), "ToggleDoorState",
                new[] { typeof(IPlayer), typeof(bool) });
            if (m == null)
            {
                throw new InvalidOperationException(
                    "[shipwright M5.18-B] BEBehaviorTrapDoor.ToggleDoorState(IPlayer, bool) " +
                    "not found -- VS API drift. Trapdoor audio anchor fix cannot install. " +
                    "Re-survey the trapdoor's open/close entry point per M5.18-B spec.");
            }
            return m;
        }

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions)
        {
            // Counts replaced loads only for the diagnostic line printed after the loop.
            int swapCount = 0;
            foreach (var inst in instructions)
            {
                // Only loads of this exact field are replaced; every other instruction, including
                // any store to Y, is passed through unchanged.
                if (inst.LoadsField(BlockPosYField))
                {
                    // Replacement: CodeInstruction.Call dispatches to the InternalY property
                    // getter, which matches the stack effect (pops BlockPos receiver, pushes
                    // int) of the field load it replaces.
                    yield return new CodeInstruction(OpCodes.Call, BlockPosInternalYGetter)
                        .MoveLabelsFrom(inst)
                        .MoveBlocksFrom(inst);
                    // MoveLabelsFrom and MoveBlocksFrom above keep branch targets and
                    // exception-block markers on the new call, so jumps that landed on the old
                    // load still land correctly.
                    swapCount++;
                }
                else
                {
                    yield return inst;
                }
            }
            // This runs only after Harmony has drained the enumerator. The count is printed but
            // not checked, so an unexpected number still installs.
            System.Console.Error.WriteLine(
                $"[shipwright M5.18-B] Trapdoor audio transpiler installed; " +
                $"swapped {swapCount} BlockPos.Y read(s) to InternalY in " +
                $"BEBehaviorTrapDoor.ToggleDoorState. Expected: 1.");
        }
    }

    public static class ShipTrapDoorAudioPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.trapdoor_audio";
        private static Harmony? harmony;

        public static void Install(Vintagestory.API.Server.ICoreServerAPI sapi)
        {
            // The field is shared with the client overload, so whichever side installs first makes
            // the other a no-op.
            if (harmony != null) return;
            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipTrapDoorAudioPatches)).Patch();
                sapi.Logger.Notification(
                    "[shipwright] Trapdoor audio anchor patch installed (M5.18-B): " +
                    "BEBehaviorTrapDoor.ToggleDoorState now reads Pos.InternalY at the " +
                    "PlaySoundAt site so the open/close click plays at the rendered hull " +
                    "pose on dim-1 ships.");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright] Trapdoor audio patch failed to install: {0}\n" +
                    "Trapdoor open/close clicks will continue to play 32 km below the ship " +
                    "on dim-1. Other Shipwright features unaffected.\n{1}",
                    ex.Message, ex.StackTrace);
                // Clearing the field after a failure lets a later Install try again.
                harmony = null;
            }
        }

        /// <summary>
        /// Same flow as the server overload, logging through the client API instead.
        /// </summary>
        public static void Install(Vintagestory.API.Client.ICoreClientAPI capi)
        {
            if (harmony != null) return;
            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipTrapDoorAudioPatches)).Patch();
                capi.Logger.Notification(
                    "[shipwright] Trapdoor audio anchor patch installed client-side (M5.18-B).");
            }
            catch (Exception ex)
            {
                capi.Logger.Error(
                    "[shipwright] Trapdoor audio patch failed to install client-side: {0}\n{1}",
                    ex.Message, ex.StackTrace);
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            if (harmony == null) return;
            // Unpatch errors are swallowed, and finally clears the field even if UnpatchAll
            // throws, so Install can run again.
            try { harmony.UnpatchAll(HarmonyId); } catch { /* swallow */ } finally { harmony = null; }
        }
    }
}
