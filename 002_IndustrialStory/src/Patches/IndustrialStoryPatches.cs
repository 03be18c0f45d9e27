/*
 * Registers every Harmony patch in this assembly, keeps the server API in a static field, loads
 * apparatus recipes on the server once assets are loaded, and removes the patches when the mod
 * system is disposed.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using IndustrialStory.Patches;

namespace IndustrialStory.Patches
{
    public class IndustrialStoryPatches : ModSystem
    {
        private static Harmony _patcher;
        public static ICoreServerAPI _api;

        public override void StartServerSide(ICoreServerAPI api)
        {
            _api = api;
        }

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            // The patcher is static, so patches are applied only once per process even when Start
            // runs for both sides.
            if (_patcher == null)
            {
                _patcher = new Harmony(Mod.Info.ModID);
                _patcher.PatchAll(typeof(IndustrialStoryPatches).Assembly); // Our code
            }
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            // Apparatus recipes are loaded on the server side only.
            if (api.Side != EnumAppSide.Server) return;
            ApparatusRecipeSystem.LoadRecipes(api);
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
        }

        public override void Dispose()
        {
            // Unpatching by mod ID and then nulling the patcher lets a later Start patch again.
            _patcher?.UnpatchAll(Mod.Info.ModID);
            _patcher = null;
            base.Dispose();
        }

    }
}
