using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Refills a watering can whose right-click lands on a liquid container inside a mini-dim ship.
    /// The target block and block entity are looked up through the mini-dimension's own accessor;
    /// water is drawn from the container's slot, the can's remaining watering time is set from the
    /// amount taken, and a splash sound plays. Anything else falls through to vanilla
    /// BlockWateringCan.OnHeldInteractStart.
    /// </summary>
    [HarmonyPatch(typeof(BlockWateringCan), nameof(BlockWateringCan.OnHeldInteractStart))]
    public static class ShipWateringCanRefillPatch
    {
        private const int MiniDimSubIdThreshold = 1000000;

        /// <summary>
        /// These are set by the installers and read to fetch the mini-dimension for the side that
        /// is running; while one is null, that side falls through to vanilla.
        /// </summary>
        internal static ICoreServerAPI? Sapi;
        internal static ICoreClientAPI? Capi;

        [HarmonyPrefix]
        public static bool Prefix(
            BlockWateringCan __instance,
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel,
            bool firstEvent,
            ref EnumHandHandling handHandling)
        {
            if (blockSel?.Position == null) return true;
            if (byEntity?.World == null) return true;
            if (slot?.Itemstack == null) return true;

            // Sneaking falls through to vanilla.
            if (byEntity.Controls?.ShiftKey == true) return true;

            BlockPos pos = blockSel.Position;
            int worldSubId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // Only mini-dim positions are handled here; positions in the ordinary world stay fully
            // vanilla.
            if (worldSubId < MiniDimSubIdThreshold) return true;

            IMiniDimension? miniDim = null;
            if (byEntity.World.Side == EnumAppSide.Client)
                Capi?.World.MiniDimensions.TryGetValue(worldSubId, out miniDim);
            else
                miniDim = Sapi?.Server.GetMiniDimension(worldSubId);
            if (miniDim == null) return true;

            // Water in the fluid layer of the cell is left to vanilla.
            if (miniDim.GetBlockOrNull(pos.X, pos.InternalY, pos.Z, BlockLayersAccess.Fluid)?.LiquidCode == "water")
                return true;

            if (miniDim.GetBlockOrNull(pos.X, pos.InternalY, pos.Z, BlockLayersAccess.Default) is not BlockLiquidContainerBase liqblock)
                return true;

            BlockEntity be = miniDim.GetBlockEntity(pos);
            // Sealed barrels are left to vanilla so a can never draws from a sealed barrel here.
            if (be is BlockEntityBarrel { Sealed: true }) return true;

            if (be is not BlockEntityContainer bec) return true;

            int slotid = liqblock.GetContainerSlotId(pos);
            // Slot ids outside the inventory range fall through to vanilla instead of throwing.
            if (slotid < 0 || slotid >= bec.Inventory.Count) return true;

            ItemSlot sourceslot = bec.Inventory[slotid];
            ItemStack? owherecontents = sourceslot?.Itemstack;
            // Water in a container is the waterportion item, not a block.
            CollectibleObject? nowherecontents = owherecontents?.Collectible;
            if (nowherecontents?.Code?.Path != "waterportion") return true;

            WaterTightContainableProps? props =
                nowherecontents.Attributes?["waterTightContainerProps"]
                    ?.AsObject<WaterTightContainableProps>(null!, nowherecontents.Code.Domain);

            if (props == null || props.ItemsPerLitre <= 0f) return true;

            // Items per litre decide how many items make up 5 litres; at 100 items per litre,
            // maxTake is 500. If one item is more than 5 litres, maxTake truncates to 0 and
            // vanilla runs.
            int maxTake = (int)(5f * props.ItemsPerLitre);
            if (maxTake <= 0) return true;

            // Take is capped by what the slot holds, so a partly filled container gives a partial
            // refill.
            int take = Math.Min(maxTake, owherecontents!.StackSize);
            if (take <= 0) return true;

            owherecontents.StackSize -= take;
            // An emptied stack is cleared from the slot so no zero-size stack is left behind.
            if (owherecontents.StackSize <= 0) sourceslot!.Itemstack = null;
            sourceslot!.MarkDirty();
            bec.MarkDirty(true);
            // Watering seconds scale with litres taken: take ÷ ItemsPerLitre is litres, so 500
            // items at 100 per litre gives 5 litres and the full CapacitySeconds.
            __instance.SetRemainingWateringSeconds(slot.Itemstack, __instance.CapacitySeconds * (take / props.ItemsPerLitre) / 5f);
            slot.Itemstack.TempAttributes.SetInt("refilled", 1);
            slot.MarkDirty();

            // Water splash sound at the source container.
            IPlayer? splashPlayer = (byEntity is EntityPlayer epp)
                ? byEntity.World.PlayerByUid(epp.PlayerUID) : null;
            byEntity.World.PlaySoundAt(
                new AssetLocation("sounds/block/water"),
                pos, 0.35, splashPlayer, true, 32, 1);

            // PreventDefault together with returning false skips both vanilla's handling and the
            // item's default action.
            handHandling = EnumHandHandling.PreventDefault;
            return false;
        }
    }

    public static class ShipWateringCanRefillPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.wateringcanrefill";
        private static Harmony? serverHarmony;
        private static Harmony? clientHarmony;

        /// <summary>
        /// The API reference is updated even when already patched, so a repeat install refreshes
        /// Sapi without patching twice.
        /// </summary>
        public static void InstallServer(ICoreServerAPI sapi)
        {
            ShipWateringCanRefillPatch.Sapi = sapi;
            if (serverHarmony != null) return;
            serverHarmony = new Harmony(HarmonyId + ".server");
            serverHarmony.CreateClassProcessor(typeof(ShipWateringCanRefillPatch)).Patch();
        }

        public static void InstallClient(ICoreClientAPI capi)
        {
            ShipWateringCanRefillPatch.Capi = capi;
            if (clientHarmony != null) return;
            clientHarmony = new Harmony(HarmonyId + ".client");
            clientHarmony.CreateClassProcessor(typeof(ShipWateringCanRefillPatch)).Patch();
        }

        public static void UninstallServer()
        {
            serverHarmony?.UnpatchAll(HarmonyId + ".server");
            serverHarmony = null;
            ShipWateringCanRefillPatch.Sapi = null;
        }

        public static void UninstallClient()
        {
            clientHarmony?.UnpatchAll(HarmonyId + ".client");
            clientHarmony = null;
            ShipWateringCanRefillPatch.Capi = null;
        }
    }
}
