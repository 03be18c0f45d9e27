/*
 * Server-side Harmony postfixes that append one diagnostic line each time a smelting inventory or
 * a firepit block entity changes at a position whose sub-dimension id is 1,000,000 or more. The
 * inventory postfix records the modified slot, the item in slot 1 with its storageType attribute,
 * and the contents of slots 3 to 6. The firepit postfix records the requested state and whether
 * the world block at the entity's position matches the entity's own block. Both call
 * ShipFirepitCookwareDebugLogPatches to resolve the log path and skip when it stays null, and the
 * installer applies or removes both patch classes under one Harmony id.
 */
using System;
using System.Globalization;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Runs after InventorySmelting.DidModifyItemSlot returns, so the slots already hold their new
/// contents when they are read.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InventorySmelting), nameof(InventorySmelting.DidModifyItemSlot))]
public static class ShipInventorySmeltingDidModifyDebugLogPatch
{
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix(InventorySmelting __instance, ItemSlot slot, ItemStack extractedStack)
    {
        // The null-conditional chain makes a missing Api compare unequal to Server, so client
        // calls and inventories without an Api are both ignored.
        if (__instance?.Api?.Side != EnumAppSide.Server) return;
        if (__instance.pos == null) return;

        // Only X and Z feed the sub-dimension id, and ids below 1,000,000 return before any file
        // work is done.
        int subId = Dimensions.SubDimensionIdForPos(__instance.pos.X, __instance.pos.Z);
        if (subId < 1_000_000) return;

        ShipFirepitCookwareDebugLogPatches.EnsureLogFilePath(__instance.Api);
        if (ShipFirepitCookwareDebugLogPatches.LogFilePath == null) return;

        // Any exception while reading slots or writing the line is swallowed, so a logging failure
        // never reaches the game's slot-modification call.
        try
        {
            int slotId = __instance.GetSlotId(slot);
            string modCode = slot?.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>";
            int modStack = slot?.Itemstack?.StackSize ?? 0;
            string extCode = extractedStack?.Collectible?.Code?.ToString() ?? "<none>";

            // Slot 1 is logged as the cookware; storageType is read only when the attribute
            // exists, otherwise stVal stays "n/a", and AsInt falls back to -1.
            ItemSlot cookware = __instance[1];
            string cookCode = cookware?.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>";
            bool hasStorageType = cookware?.Itemstack?.ItemAttributes?["storageType"].Exists ?? false;
            string stVal = "n/a";
            if (hasStorageType)
            {
                stVal = cookware!.Itemstack!.ItemAttributes["storageType"].AsInt(-1).ToString();
            }

            string cookingInfo = SlotSummary(__instance, 3);
            string cookingInfo4 = SlotSummary(__instance, 4);
            string cookingInfo5 = SlotSummary(__instance, 5);
            string cookingInfo6 = SlotSummary(__instance, 6);

            // Counts the non-empty slots among 3 to 6, so filled ranges from 0 to 4; with only
            // slots 3 and 5 occupied it is 2.
            int filled = 0;
            for (int s = 3; s <= 6; s++)
            {
                if (__instance[s]?.Itemstack != null) filled++;
            }

            string line = string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=A_DidModifyItemSlot | invPos=({1},{2},{3}) | subId={4} | modSlot={5} modCode={6} x{7} extracted={8} | slot1_cookware={9} hasStorageType={10} stVal={11} | cookingSlots[3]={12} [4]={13} [5]={14} [6]={15} | filled={16}",
                DateTime.UtcNow,
                __instance.pos.X, __instance.pos.Y, __instance.pos.Z,
                subId, slotId, modCode, modStack, extCode,
                cookCode, hasStorageType ? 1 : 0, stVal,
                cookingInfo, cookingInfo4, cookingInfo5, cookingInfo6,
                filled);
            ShipFirepitCookwareDebugLogPatches.AppendLine(line);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns "-" for an empty or missing slot, otherwise code:size such as "code:3", with "?" in
    /// place of the code when the stack has no collectible code.
    /// </summary>
    private static string SlotSummary(InventorySmelting inv, int slotId)
    {
        var s = inv[slotId];
        if (s?.Itemstack == null) return "-";
        string code = s.Itemstack.Collectible?.Code?.ToString() ?? "?";
        return $"{code}:{s.Itemstack.StackSize}";
    }
}

/// <summary>
/// The non-public setBlockState is targeted by its name string, and the postfix receives the state
/// the firepit was asked to switch to.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(BlockEntityFirepit), "setBlockState")]
public static class ShipFirepitSetBlockStateDebugLogPatch
{
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix(BlockEntityFirepit __instance, string state)
    {
        if (__instance?.Api?.Side != EnumAppSide.Server) return;

        BlockPos pos = __instance.Pos;
        if (pos == null) return;

        int subId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
        if (subId < 1_000_000) return;

        ShipFirepitCookwareDebugLogPatches.EnsureLogFilePath(__instance.Api);
        if (ShipFirepitCookwareDebugLogPatches.LogFilePath == null) return;

        try
        {
            string beBlock = __instance.Block?.Code?.ToString() ?? "<null>";
            // Reads the block back from the world; exchangeSucceeded is 1 only when both blocks
            // are non-null and share an Id, so a null on either side logs 0.
            var actual = __instance.Api.World.BlockAccessor.GetBlock(pos);
            string actualBlock = actual?.Code?.ToString() ?? "<null>";
            bool exchangeSucceeded = __instance.Block != null && actual != null
                && __instance.Block.Id == actual.Id;

            // Starts as true, so a GetChunkAtBlockPos call that throws is logged as a null chunk
            // instead of aborting the whole line.
            bool chunkIsNull = true;
            try
            {
                var chunk = __instance.Api.World.BlockAccessor.GetChunkAtBlockPos(pos);
                chunkIsNull = chunk == null;
            }
            catch { /* best-effort */ }

            string line = string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=B_setBlockState | bePos=({1},{2},{3}) | subId={4} | targetState={5} | beBlock={6} chunkReadback={7} | exchangeSucceeded={8} | dim0_chunk_null={9}",
                DateTime.UtcNow,
                pos.X, pos.Y, pos.Z, subId,
                state, beBlock, actualBlock,
                exchangeSucceeded ? 1 : 0,
                chunkIsNull ? 1 : 0);
            ShipFirepitCookwareDebugLogPatches.AppendLine(line);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// The harmony field doubles as the installed flag: Install does nothing while it is set, and a
/// failed install or an Uninstall clears it so Install can run again.
/// </summary>
public static class ShipFirepitCookwareDebugLogPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.firepitcookwaredebug";
    private static HarmonyLib.Harmony? harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony != null) return;
        try
        {
            harmony = new HarmonyLib.Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipInventorySmeltingDidModifyDebugLogPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipFirepitSetBlockStateDebugLogPatch)).Patch();
            RenteVo.Util.ModLog.Debug(sapi.Logger,
                "[shipwright] firepit-cookware-debug patches installed (diagnostic-only; writes to ModData/rentevo/firepit-cookware-debug.log).");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[shipwright] firepit-cookware-debug patches failed to install: {0}\n{1}", ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        if (harmony == null) return;
        // UnpatchAll with this id removes only the patches registered under it; errors are ignored
        // and the flag is cleared either way.
        try { harmony.UnpatchAll(HarmonyId); }
        catch { }
        harmony = null;
    }
}
