using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// The renderer anchor patches hand the block-entity renderers a floored world position, so a
    /// deck-mounted renderer would sit up to a block off the hull. This transpiler splices
    /// <see cref="BeRendererAnchorHelper.ApplyPendingFracAndRotate"/> after the first Translate that follows
    /// each model-matrix Identity() in the renderers' draw methods, which adds the stashed sub-block
    /// remainder and the ship's yaw (the forge draws two models, so it gets two splices).
    /// </summary>
    [HarmonyPatch]
    public static class ShipBeRendererSubBlockTranslatePatch
    {
        public static readonly MethodInfo ApplyPendingFracAndRotateMethod =
            AccessTools.Method(typeof(BeRendererAnchorHelper), nameof(BeRendererAnchorHelper.ApplyPendingFracAndRotate));

        /// <summary>Splices inserted on the last transpiler run for each method.</summary>
        public static readonly Dictionary<MethodBase, int> InstallTimeSpliceCountByMethod = new();

        /// <summary>All splices inserted across every transpiler run.</summary>
        public static long InstallTimeSpliceCount;

        public static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ForgeContentsRenderer), "OnRenderFrame");
            yield return AccessTools.Method(typeof(FirepitContentsRenderer), "OnRenderFrame");
            yield return AccessTools.Method(typeof(AnvilWorkItemRenderer), "OnRenderFrame");
            yield return AccessTools.Method(typeof(AnvilWorkItemRenderer), "RenderRecipeOutLine");
            yield return AccessTools.Method(typeof(QuernTopRenderer), "OnRenderFrame");
            yield return AccessTools.Method(typeof(HelveHammerRenderer), "OnRenderFrame");
            yield return AccessTools.Method(typeof(FruitpressContentsRenderer), "OnRenderFrame");
        }

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var output = new List<CodeInstruction>();
            bool afterIdentity = false;
            int spliced = 0;
            foreach (var ins in instructions)
            {
                output.Add(ins);
                if (ins.operand is not MethodInfo mi || mi.DeclaringType != typeof(Matrixf)) continue;
                if (mi.Name == nameof(Matrixf.Identity)) afterIdentity = true;
                else if (afterIdentity && mi.Name == nameof(Matrixf.Translate))
                {
                    output.Add(new CodeInstruction(OpCodes.Call, ApplyPendingFracAndRotateMethod));
                    afterIdentity = false;
                    spliced++;
                }
            }
            InstallTimeSpliceCountByMethod[original] = spliced;
            InstallTimeSpliceCount += spliced;
            return output;
        }
    }

    public static class ShipBeRendererSubBlockTranslateInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.berenderersubblocktranslate.m5_16_d";
        private static Harmony? harmony;

        public static void Install(ICoreClientAPI capi)
        {
            if (harmony != null) return;
            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipBeRendererSubBlockTranslatePatch)).Patch();
                capi.Logger.Notification("[shipwright] M5.16-D sub-block translate installed: {0} splice(s) in the block-entity renderers.", ShipBeRendererSubBlockTranslatePatch.InstallTimeSpliceCount);
            }
            catch (Exception ex)
            {
                capi.Logger.Error("[shipwright] M5.16-D install failed: {0}\n{1}", ex.Message, ex.StackTrace);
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
