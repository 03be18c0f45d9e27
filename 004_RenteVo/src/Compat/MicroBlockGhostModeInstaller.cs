using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using RenteVo.Idol;

namespace RenteVo.Compat
{
    /// <summary>
    /// Prefix on <see cref="BlockEntityMicroBlock.OnTesselation"/> that, while
    /// ghost mode is on, skips the micro block's tesselation at the ghost
    /// target position and reports it as handled.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.OnTesselation))]
    public static class MicroBlockGhostModePatch
    {
        // Set by Install, cleared by Uninstall; read at OnTesselation entry.
        public static ChiselGuideViewState ViewState;

        // Return false to skip the original method body at the ghosted
        // position. Return true for everything else so vanilla rendering is
        // unaffected.
        [HarmonyPrefix]
        public static bool Prefix(BlockEntityMicroBlock __instance, ref bool __result)
        {
            // Read into a local once, because Uninstall may null the field while this runs.
            ChiselGuideViewState state = ViewState;
            if (state == null) return true;
            if (!state.GhostMode) return true;
            BlockPos ghostTarget = state.GhostTargetPos;
            if (ghostTarget == null) return true;
            BlockPos beAt = __instance.Pos;
            if (beAt == null) return true;
            // Compared by coordinates, because the block entity's position and the target are
            // separate BlockPos objects.
            if (beAt.X != ghostTarget.X) return true;
            if (beAt.Y != ghostTarget.Y) return true;
            if (beAt.Z != ghostTarget.Z) return true;

            // BE is at the ghosted-target position: skip the original
            // OnTesselation and report the tesselation as handled.
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Harmony installer for the ghost-mode prefix. Single patch on
    /// BlockEntityMicroBlock.OnTesselation; marks the affected blocks dirty
    /// when ghost mode or the target position changes so no stale render is
    /// left at the previously-ghosted position.
    /// </summary>
    public static class MicroBlockGhostModeInstaller
    {
        public const string HarmonyId = "rentevo.ghostmode";
        private static Harmony _harmony;

        public static void Install(ICoreClientAPI capi, ChiselGuideViewState state)
        {
            if (_harmony != null) return;
            MicroBlockGhostModePatch.ViewState = state;
            _harmony = new Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(MicroBlockGhostModePatch)).Patch();

            // Mark-dirty path: when ghost mode toggles or the target moves,
            // both the previous and the new target need a re-tesselation.
            BlockPos prevTarget = null;
            // These captured locals persist across Changed events for this Install.
            bool prevGhost = false;
            state.Changed += () =>
            {
                BlockPos newTarget = state.GhostTargetPos;
                bool newGhost = state.GhostMode;
                // When ghost mode was off before and is still off, nothing has to be redrawn.
                bool ghostTransition = prevGhost || newGhost;  // either-direction triggers refresh
                bool targetChanged = !PosEquals(prevTarget, newTarget);

                if (ghostTransition && (prevGhost != newGhost || targetChanged))
                {
                    if (prevTarget != null)
                        capi.World.BlockAccessor.MarkBlockDirty(prevTarget);
                    // Not re-marked when the target is the same position already marked above.
                    if (newTarget != null && !PosEquals(prevTarget, newTarget))
                        capi.World.BlockAccessor.MarkBlockDirty(newTarget);
                }

                // Stored as a copy, so a later in-place change to the state's BlockPos cannot make
                // the comparison see no change.
                prevTarget = newTarget != null ? newTarget.Copy() : null;
                prevGhost = newGhost;
            };
        }

        public static void Uninstall()
        {
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
            // Nulling the view state makes any prefix still running fall through to vanilla
            // rendering.
            MicroBlockGhostModePatch.ViewState = null;
        }

        private static bool PosEquals(BlockPos a, BlockPos b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }
    }
}
