using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;
using RenteVo.Idol;
using RenteVo.Totem;
using RenteVo.Util;

namespace RenteVo.Compat
{
    /// <summary>
    /// Chisel-activity detection: when the player commits a chisel voxel-edit on
    /// an active idol, the idol behavior records the activity so the full
    /// brightness holds while tweaking.
    /// </summary>
    // Patches BlockEntityChisel.OnReceivedClientPacket. The packet ID is checked
    // against the chisel voxel-edit ID and only on edit packets do we record
    // the activity.
    [HarmonyPatch(typeof(BlockEntityChisel), nameof(BlockEntityChisel.OnReceivedClientPacket))]
    public static class ChiselPacketGlowPatch
    {
        // Packet ID the client sends when it commits a chisel voxel edit.
        private const int PACKET_CHISEL_VOXEL_EDIT = 1010;

        /// <summary>
        /// Runs after vanilla has applied the packet. Only the voxel-edit packet ID records
        /// activity; every other chisel packet passes through untouched.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(BlockEntityChisel __instance, int packetid)
        {
            // Defensive null check on the patched instance.
            if (packetid != PACKET_CHISEL_VOXEL_EDIT) return;
            if (__instance == null) return;
            // Idol state lives on this behavior. A chisel block without it, or one not flagged as
            // a ritual idol, is treated as an ordinary microblock.
            BEBehaviorIdolTier behavior = __instance.GetBehavior<BEBehaviorIdolTier>();
            if (behavior == null || !behavior.IsRitualIdol) return;
            behavior.RecordChiselActivity();
        }
    }

    /// <summary>
    /// Harmony postfix on BlockEntityMicroBlock.GetLightHsv that replaces the
    /// light of a ritual idol with its tier-scaled (or, for totems,
    /// charge-scaled) glow.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.GetLightHsv))]
    public static class MicroBlockGlowPatch
    {
        // Diagnostic counters.
        public static long HitCount;
        public static long BailCount;
        public static string LastBailReason = "(never called)";

        // Brightness tiers: hue + saturation pass through unchanged from the
        // base light; brightness is scaled by novice=6/20, practiced=9/20,
        // skilled=14/20, master=20/20.
        [HarmonyPostfix]
        public static void Postfix(BlockEntityMicroBlock __instance, ref byte[] __result)
        {
            // Every early return below leaves __result exactly as vanilla computed it, so the
            // block keeps its normal light.
            if (__instance == null) return;
            BEBehaviorIdolTier behavior = __instance.GetBehavior<BEBehaviorIdolTier>();
            if (behavior == null) return;  // silent bail — vanilla microblock
            if (!behavior.IsRitualIdol) return;
            // Totem charge gate. A depleted totem doesn't glow at all. Checked
            // first so the diagnostic counters distinguish "totem path bailed"
            // from "non-totem path bailed".
            BEBehaviorTotem totem = __instance.GetBehavior<BEBehaviorTotem>();
            // A depleted totem keeps the vanilla light instead of being forced dark, because
            // __result is left untouched.
            if (totem != null && totem.IsTotem && !totem.HasCharge)
            {
                BailCount++;
                LastBailReason = "Totem depleted (charge=0)";
                // Leave __result untouched.
                return;
            }

            if (behavior.IsGlowSuppressed)
            {
                BailCount++;
                LastBailReason = "IsGlowSuppressed=true";
                return;
            }
            string tier = behavior.LastPopOffTier;
            if (string.IsNullOrEmpty(tier))
            {
                BailCount++;
                LastBailReason = "LastPopOffTier is empty (templateId=" + behavior.TemplateId + ")";
                return;
            }
            byte[] baseHsv = behavior.BaseLightHsv;
            // A zero base brightness would scale to zero for every tier, so it bails here with a
            // clearer reason.
            if (baseHsv == null || baseHsv.Length < 3 || baseHsv[2] == 0)
            {
                BailCount++;
                LastBailReason = "BaseLightHsv is null/empty (templateId=" + behavior.TemplateId + ")";
                return;
            }

            // Dispatch on totem vs non-totem FIRST so the tier multiplier is
            // skipped for totems. A totem's brightness fraction is set by the
            // charge scaling below instead.
            bool isTotem = totem != null && totem.IsTotem;
            byte[] hsv;
            if (isTotem)
            {
                // Copy rather than alias, because hsv[2] is rewritten by the charge scaling below
                // and must not alter BaseLightHsv.
                hsv = new byte[] { baseHsv[0], baseHsv[1], baseHsv[2] };
            }
            else
            {
                int brightnessMul;
                switch (tier.ToLowerInvariant())
                {
                    case "novice":    brightnessMul = 6;  break;
                    case "practiced": brightnessMul = 9;  break;
                    case "skilled":   brightnessMul = 14; break;
                    case "master":    brightnessMul = 20; break;
                    default:          brightnessMul = 0;  break;
                }
                if (brightnessMul == 0)
                {
                    BailCount++;
                    LastBailReason = "Unknown tier '" + tier + "' for tier scaling";
                    return;
                }
                // Scale the base brightness by brightnessMul/20, rounded to
                // the nearest step.
                int brightness = (baseHsv[2] * brightnessMul + 10) / 20;
                // The +10 rounds half up. For example, base 18 at novice gives (18*6+10)/20 =
                // 118/20 = 5. The clamp keeps the value in byte range.
                brightness = GameMath.Clamp(brightness, 0, 255);
                hsv = new byte[] { baseHsv[0], baseHsv[1], (byte)brightness };
            }
            // Small bases can round to zero. For example, base 1 at novice gives (6+10)/20 = 0.
            if (hsv[2] == 0)
            {
                BailCount++;
                LastBailReason = "Computed brightness is 0 (tier='" + tier + "')";
                return;
            }
            // Totem charge scaling: brightness follows the charge fraction via
            // the totem glow curve, so the glow fades as charge bleeds.
            //
            // totem is non-null on this branch — isTotem implies
            // (totem != null && totem.IsTotem).
            //
            // Max-charge falls back to 1.0 on zero/negative rather than
            // dividing by zero.
            if (isTotem && totem.Charge > 0f)
            {
                // For example, charge 30 with max 60 gives chargeFrac 0.5, which the glow curve
                // then maps to a brightness fraction.
                float maxCharge = RenteVoModSystem.Config.TotemMaxCharge;
                float chargeFrac = maxCharge > 0f
                    ? GameMath.Clamp(totem.Charge / maxCharge, 0f, 1f)
                    : 1f;
                float glowFrac = TotemVisualConfig.GetGlowBrightnessFraction(chargeFrac);
                int scaled = (int)(hsv[2] * glowFrac + 0.5f);
                // The lower bound of 1 keeps a totem that still holds charge from going fully
                // dark. The +0.5f rounds to the nearest step.
                hsv[2] = (byte)GameMath.Clamp(scaled, 1, 255);
            }
            // A fresh array is returned on every call, so callers never share the behavior's base
            // array.
            __result = hsv;
            HitCount++;
        }
    }

    /// <summary>
    /// Relight-queue cleanup for the same-block-replace case: when a queued
    /// lighting task replaces a block with the same block id, the
    /// ChunkIlluminator.RemoveBlockLight call for that task is skipped and an
    /// empty result is returned instead.
    /// </summary>
    public static class SameBlockRelightFix
    {
        // [ThreadStatic] because the prefix and the RemoveBlockLight call it
        // governs run on the same thread.
        [ThreadStatic]
        internal static bool SkipNextRemove;

        /// <summary>
        /// Runs before ProcessLightingTask. The flag it sets is consumed by the first
        /// RemoveBlockLight call on this thread.
        /// </summary>
        public static void ProcessLightingTaskPrefix(UpdateLightingTask task)
        {
            // Only pure same-block-id transitions with no light to remove
            // and no absorb update are skipped.
            if (task != null
                && !task.absorbUpdate
                && task.removeLightHsv == null
                && task.oldBlockId > 0
                && task.oldBlockId == task.newBlockId)
            {
                // Set only here, and cleared by the postfix or by the first skipped removal.
                SkipNextRemove = true;
            }
        }

        // Reset after every ProcessLightingTask so the flag never outlives the
        // task that set it.
        public static void ProcessLightingTaskPostfix()
        {
            SkipNextRemove = false;
        }

        /// <summary>
        /// Returning true lets the original run. Only the single call right after a flagged task is
        /// skipped.
        /// </summary>
        public static bool RemoveBlockLightPrefix(ref FastSetOfLongs __result)
        {
            if (SkipNextRemove)
            {
                // Cleared before skipping, so at most one removal per flagged task is suppressed.
                SkipNextRemove = false;
                // An empty set means no positions are handed on for relighting.
                __result = new FastSetOfLongs();
                return false; // skip original method body
            }
            return true;
        }
    }
}
