/*
 * Rewrites the IL of ChunkIlluminator.IsDirectlyIlluminated so that every read of its mapsizey
 * field is followed by adding (second parameter / 32768) * 32768. Integer division truncates, so a
 * parameter value of 100 adds 0 and a value of 32800 adds 32768. The installer applies this
 * transpiler under its own Harmony id and logs the result. Any failure is logged and the handle is
 * cleared so that Install can run again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Patches
{
    [HarmonyPatch(typeof(ChunkIlluminator), nameof(ChunkIlluminator.IsDirectlyIlluminated))]
    public static class ShipIsDirectlyIlluminatedDimAwarePatch
    {
        /// <summary>
        /// The field is looked up by its private name. If it is missing, the lookup is null,
        /// nothing matches, and the transpiler throws.
        /// </summary>
        private static readonly FieldInfo MapSizeYField =
            AccessTools.Field(typeof(ChunkIlluminator), "mapsizey");

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var input = new List<CodeInstruction>(instructions);
            // Room is reserved for the six instructions added by one splice.
            var output = new List<CodeInstruction>(input.Count + 6);
            int replaced = 0;

            for (int i = 0; i < input.Count; i++)
            {
                var instr = input[i];
                // The original ldfld is kept, and the splice goes after it, so the value on the
                // stack becomes mapsizey plus the added term.
                output.Add(instr);

                if (instr.opcode == OpCodes.Ldfld &&
                    instr.operand is FieldInfo fi &&
                    fi == MapSizeYField)
                {
                    // Stack trace of the splice: [mapsizey] becomes [mapsizey, arg], then
                    // [mapsizey, arg, 32768], then [mapsizey, arg/32768], then [mapsizey,
                    // arg/32768, 32768], then [mapsizey, (arg/32768)*32768], then their sum. The
                    // argument is loaded with ldarg.2, which is the second declared parameter
                    // because 'this' is argument 0.
                    output.Add(new CodeInstruction(OpCodes.Ldarg_2));
                    output.Add(new CodeInstruction(OpCodes.Ldc_I4, 32768));
                    output.Add(new CodeInstruction(OpCodes.Div));
                    output.Add(new CodeInstruction(OpCodes.Ldc_I4, 32768));
                    output.Add(new CodeInstruction(OpCodes.Mul));
                    output.Add(new CodeInstruction(OpCodes.Add));
                    replaced++;
                }
            }

            // Zero or several matches both throw. The exception comes out of Patch(), and the
            // installer's catch logs it.
            if (replaced != 1)
            {
                throw new InvalidOperationException(
                    "[shipwright M5.17-C] IsDirectlyIlluminated transpile expected exactly 1 " +
                    "'ldfld mapsizey' instruction; found " + replaced +
                    ". VS internals likely shifted; review the decompile and update the splice.");
            }

            return output;
        }
    }

    public static class ShipIsDirectlyIlluminatedDimAwarePatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.isdirectlyilluminateddimaware";
        private static Harmony harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // A repeat Install is ignored while a handle exists.
            if (harmony != null) return;
            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipIsDirectlyIlluminatedDimAwarePatch)).Patch();
                sapi.Logger.Notification(
                    "[shipwright M5.17-C install] ChunkIlluminator.IsDirectlyIlluminated transpiler " +
                    "installed. Loop bound is now (mapsizey + dimensionFloor) instead of bare " +
                    "mapsizey, so the dim-1 (chunky-ship mini-dim) column walk runs against the " +
                    "mini-dim's own ceiling instead of falling through to a state-dependent verdict. " +
                    "Closes the 'ship interior is a gigantic skylight' regression introduced by M5.17-A.");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright M5.17-C] IsDirectlyIlluminated transpile failed to install: {0}\nThis means M5.17-A's downstream 'gigantic skylight' regression will remain. As a temporary revert, set ShipBlockLightPropagationPatches.Enabled = false and rebuild.\n{1}",
                    ex.Message, ex.StackTrace);
                // Clearing the handle after a failure lets a later Install try again.
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
