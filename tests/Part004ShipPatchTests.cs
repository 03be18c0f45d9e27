// Part 004 Shipwright patches (second half): the start installs them and each finds its target in the stand-in.
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class Part004ShipPatchTests
    {
        static int Patches(System.Type t, string name)
        {
            var info = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(t, name));
            return info == null ? 0 : info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count;
        }

        [Fact]
        public void TheStartInstallsTheShipPatchesOnTheirTargets()
        {
            var h = new TestHost("004");
            Assert.DoesNotContain("install failed", h.All);
            Assert.DoesNotContain("failed to install", h.All);
            Assert.True(Patches(typeof(BlockEntityGroundStorage), "OnPlayerInteractStart") > 0);
            Assert.True(Patches(typeof(InventoryBase), "GetTransitionSpeedMul") > 0);
            Assert.True(Patches(typeof(BlockEntityBeehive), "OnScanForEmptySkep") > 0);
            Assert.True(Patches(typeof(ForgeContentsRenderer), "OnRenderFrame") > 1);
            Assert.True(Patches(typeof(BEBehaviorTrapDoor), "ToggleDoorState") > 1);
            Assert.True(Patches(typeof(BlockSign), "TryPlaceBlock") > 0);
        }
    }
}
