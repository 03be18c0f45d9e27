// Part 004 Compat and Shipwright: the Harmony installers in the build patch the stand-in and the
// events they raise reach their subscribers; the mini-dimension hull model the ship physics reads.
using System;
using System.Linq;
using RenteVo.Compat;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class Part004ShipwrightTests
    {
        [Fact]
        public void CompatInstallersPatchTheStandInAndUninstall()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            // The start sets the config before it installs the patches.
            typeof(RenteVo.RenteVoModSystem).GetProperty("Config")!.SetValue(null, RenteVo.RenteVoModSystem.Config ?? new RenteVo.Config.RitualConfig());
            Action[] install = { () => ShipwrightClueEventPatchesInstaller.Install(sapi), () => ShipwrightSanctificationEventPatchesInstaller.Install(sapi.Logger),
                CraftingCompleteInstaller.Install, DamageSurvivedInstaller.Install, () => StabilityPenaltyInstaller.Install(sapi),
                () => TranslocatorTeleportInstaller.Install(sapi), () => BowShotInstaller.Install(sapi.Logger), () => MeleeHitInstaller.Install(sapi.Logger),
                () => WoodMiningSpeedInstaller.Install(sapi.Logger) };
            Action[] uninstall = { ShipwrightClueEventPatchesInstaller.Uninstall, ShipwrightSanctificationEventPatchesInstaller.Uninstall,
                CraftingCompleteInstaller.Uninstall, DamageSurvivedInstaller.Uninstall, StabilityPenaltyInstaller.Uninstall,
                TranslocatorTeleportInstaller.Uninstall, BowShotInstaller.Uninstall, MeleeHitInstaller.Uninstall, WoodMiningSpeedInstaller.Uninstall };
            foreach (var a in install) a();
            Assert.DoesNotContain("FAILED", h.All);
            Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(typeof(BlockBed).GetMethod("OnBlockInteractStart"))!.Postfixes);
            foreach (var a in uninstall) a();
            Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(typeof(BlockBed).GetMethod("OnBlockInteractStart"))!.Postfixes);
        }

        [Fact]
        public void BedSleepAndAnvilCraftReachTheirSubscribers()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            BlockPos slept = null; ItemStack crafted = null;
            Action<IServerPlayer, BlockPos> onBed = (p, pos) => slept = pos;
            Action<IServerPlayer, ItemStack> onCraft = (p, s) => crafted = s;
            BedMountPatch.OnBedSleep += onBed; AnvilCheckIfFinishedPatch.OnAnvilCraftComplete += onCraft;
            BedMountInstaller.Install(); CraftingCompleteInstaller.Install();
            try
            {
                new BlockBed().OnBlockInteractStart(sapi.World, h.Session.ServerPlayer, new BlockSelection { Position = new BlockPos(1, 111, 2) });
                var output = new ItemStack(sapi.World.GetBlock(0));
                var anvil = new BlockEntityAnvil { Api = sapi, Pos = new BlockPos(0, 111, 0), SelectedRecipeId = 3,
                    SelectedRecipe = new SmithingRecipe { Output = new JsonItemStack { ResolvedItemstack = output } } };
                anvil.CheckIfFinished(h.Session.ServerPlayer);
                Assert.Equal(new BlockPos(1, 111, 2), slept);
                Assert.NotNull(crafted);
            }
            finally
            {
                BedMountInstaller.Uninstall(); CraftingCompleteInstaller.Uninstall();
                BedMountPatch.OnBedSleep -= onBed; AnvilCheckIfFinishedPatch.OnAnvilCraftComplete -= onCraft;
            }
        }
    }
}
