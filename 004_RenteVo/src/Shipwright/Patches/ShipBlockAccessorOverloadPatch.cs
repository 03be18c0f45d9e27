using System;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// BlockAccessorBase BlockPos-overload dim-flag fix.
    ///
    /// Vanilla block entities on a mini-dim ship keep BlockPos references
    /// whose X / Z lie in the sub-dimension band, while pos.dimension can
    /// still read 0. Calls through the BlockPos overloads then address
    /// dim-0 instead of the ship.
    ///
    /// The fix prefixes these BlockPos overloads on BlockAccessorBase:
    ///
    ///   * SetBlock(int, BlockPos) -- mold clear (Cat. 3/4) and skep pop (Cat. 11)
    ///   * GetBlock(BlockPos)      -- post-clear re-read
    ///   * GetBlockEntity(BlockPos) -- BE lookups such as door pairing
    ///                                  (patched via reflection at install time)
    ///   * TriggerNeighbourBlockUpdate(BlockPos) and
    ///     RemoveBlockLight(byte[], BlockPos) -- ground-storage pickup / place
    ///
    /// Each prefix: if Dimensions.SubDimensionIdForPos(pos.X, pos.Z) is
    /// &gt;= 1000000 and pos.dimension is not already 1, set pos.dimension = 1.
    /// The prefixes return nothing and let vanilla continue with the corrected
    /// dim flag.
    ///
    /// WalkBlocks is the exception: for mini-dim corners it walks the ship's
    /// own block accessor and skips vanilla.
    ///
    /// Hot-path note: the prefix is a single XZ computation plus a branch, no
    /// allocations.
    /// </summary>
    [HarmonyPatch]
    public static class ShipBlockAccessorOverloadPatches
    {
        /// <summary>
        /// This is null if the private field is absent. WalkBlocks then always defers to vanilla
        /// instead of throwing on every call.
        /// </summary>
        private static readonly FieldInfo? WorldAccessorField =
            AccessTools.Field(typeof(BlockAccessorBase), "worldAccessor");

        /// <summary>
        /// Ever-increasing count of WalkBlocks prefix throws, for post-hoc
        /// diagnosis. Not a budget -- the warning is budgeted separately on
        /// <see cref="WalkBlocksThrewBudget"/>.
        /// </summary>
        public static long Diag_WalkBlocksThrew;

        /// <summary>
        /// This allows three full traces before the announce line. After that, throws are only
        /// counted.
        /// </summary>
        private static readonly LogBudget WalkBlocksThrewBudget = new LogBudget(3, 0L);

        /// <summary>Normalize pos.dimension to 1 for mini-dim-band coordinates.</summary>
        private static void MaybeFixDimFlag(BlockPos? pos)
        {
            // A null pos passes through untouched, so vanilla applies its own null handling.
            if (pos is null) return;

            // Cheap first check: XZ. If pos falls outside the
            // sub-dim band, this call is a vanilla op -- skip.
            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // Sub-dimension ids below 1000000 are ordinary world positions and must keep whatever
            // dimension they carry.
            if (subDimId < 1000000) return;

            // pos falls in the mini-dim band; ensure dim flag is 1.
            if (pos.dimension == 1) return; // already correct

            // This mutates the caller's BlockPos in place. The caller keeps the corrected flag
            // after the call returns, and that is what later calls on the same pos depend on.
            pos.dimension = 1;
        }

        /// <summary>SetBlock(int blockId, BlockPos pos) -- Cat. 11 skep-pop and Cat. 3 mold-clear write path.</summary>
        [HarmonyPatch(typeof(BlockAccessorBase), "SetBlock", new Type[] { typeof(int), typeof(BlockPos) })]
        [HarmonyPrefix]
        public static void Prefix_SetBlock_2arg(int blockId, BlockPos pos)
        {
            MaybeFixDimFlag(pos);
        }

        /// <summary>GetBlock(BlockPos pos) -- post-clear re-read path.</summary>
        [HarmonyPatch(typeof(BlockAccessorBase), "GetBlock", new Type[] { typeof(BlockPos) })]
        [HarmonyPrefix]
        public static void Prefix_GetBlock_BlockPos(BlockPos pos)
        {
            MaybeFixDimFlag(pos);
        }

        /// <summary>
        /// WalkBlocks(BlockPos minPos, BlockPos maxPos, Action&lt;Block,x,y,z&gt;, bool centerOrder).
        /// The base implementation walks the accessor's own chunks. When the
        /// corners lie on a registered mini-dim ship, the blocks are fetched
        /// from the ship's own block accessor instead and vanilla is skipped.
        /// </summary>
        [HarmonyPatch(typeof(BlockAccessorBase), "WalkBlocks", new Type[] { typeof(BlockPos), typeof(BlockPos), typeof(Action<Block, int, int, int>), typeof(bool) })]
        [HarmonyPrefix]
        public static bool Prefix_WalkBlocks(BlockAccessorBase __instance, BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder)
        {
            // Both corners are normalised first, so the dimension test below sees the corrected
            // flags.
            MaybeFixDimFlag(minPos);
            MaybeFixDimFlag(maxPos);
            // This check comes after MaybeFixDimFlag, which tolerates null, so a null corner still
            // reaches vanilla unchanged.
            if (minPos is null || maxPos is null) return true;

            // Skip the bypass if neither corner is on a mini-dim. Vanilla continues.
            if (minPos.dimension == 0 && maxPos.dimension == 0) return true;
            // Only the plain Y/Z/X order is reimplemented below. Any other walk order stays with
            // vanilla.
            if (centerOrder)
            {
                // centerOrder path is rare on the BE-tick-listener route; it is
                // left to vanilla.
                return true;
            }

            if (WorldAccessorField is null) return true;

            try
            {
                var wa = WorldAccessorField.GetValue(__instance) as IWorldAccessor;
                if (wa is null) return true;
                // The ship is resolved from minPos alone, so both corners are assumed to lie on
                // the same sub-dimension.
                int subDimId = Dimensions.SubDimensionIdForPos(minPos.X, minPos.Z);
                if (!BlockPosShipResolver.TryGetShipBySubDimId(wa, subDimId, out var ship) || ship?.Dimension is null)
                {
                    // No ship registered for this sub-dim -- vanilla walk is correct.
                    return true;
                }

                var miniAccessor = ship.Dimension;
                // The corners may arrive in either order. Taking min and max gives an inclusive
                // box, for example X 5..3 walks 3, 4, 5.
                int minX = Math.Min(minPos.X, maxPos.X), maxX = Math.Max(minPos.X, maxPos.X);
                int minY = Math.Min(minPos.Y, maxPos.Y), maxY = Math.Max(minPos.Y, maxPos.Y);
                int minZ = Math.Min(minPos.Z, maxPos.Z), maxZ = Math.Max(minPos.Z, maxPos.Z);
                // This uses minPos's dimension. After the fix above it is 1, giving a Y shift of
                // 32768, so yy = 70 reads internal Y 32838.
                int dyOfs = minPos.dimension * 32768;

                for (int yy = minY; yy <= maxY; yy++)
                {
                    int yWithDim = yy + dyOfs;
                    for (int zz = minZ; zz <= maxZ; zz++)
                    {
                        for (int xx = minX; xx <= maxX; xx++)
                        {
                            // Fetch via the mini-dim's own BlockAccessor. Its
                            // chunk index uses (x, y + 32768*dim, z) coords;
                            // ours is (x, yy, z). Apply the dim shift to bridge.
                            Block b = miniAccessor.GetBlock(xx, yWithDim, zz);
                            // Null blocks are skipped, so the callback only ever sees real blocks,
                            // with the caller-space yy rather than the shifted Y.
                            if (b is not null)
                            {
                                onBlock!(b, xx, yy, zz);
                            }
                        }
                    }
                }

                // Skip the base walk -- we did the work directly above.
                return false;
            }
            catch (Exception ex)
            {
                // This nested guard keeps a failure in logging from escaping the catch and
                // skipping the vanilla fallback.
                try
                {
                    Diag_WalkBlocksThrew++;
                    // The logger comes from the same worldAccessor field the
                    // early return read. This prefix runs from chunk- and
                    // block-entity tick listeners, so an unbounded warning
                    // here would flood the log at listener cadence.
                    var log = (WorldAccessorField?.GetValue(__instance) as IWorldAccessor)?.Logger;
                    if (log is not null)
                    {
                        // Emit logs a full trace. Announce logs once when the budget runs out. Any
                        // other verdict stays silent and leaves only the counter.
                        switch (WalkBlocksThrewBudget.Next())
                        {
                            case LogVerdict.Emit:
                                log.Warning("[RA:ship/walkblocks] mini-dim re-impl threw: {0}", ex);
                                break;
                            case LogVerdict.Announce:
                                log.Warning(
                                    "[RA:ship/walkblocks] throw budget of {0} traces spent; further " +
                                    "throws are counted only in Diag_WalkBlocksThrew. This prefix runs " +
                                    "from block-entity tick listeners, so a repeating throw is " +
                                    "per-BE-per-tick -- the traces above already show the single cause.",
                                    WalkBlocksThrewBudget.Budget);
                                break;
                        }
                    }
                }
                catch
                {
                    // Diagnostics must never keep the walk from falling back to vanilla.
                }
            }

            // Fall through to vanilla on prefix error, so a render-thread walk
            // failure never blanks the minimap entirely.
            return true;
        }

        /// <summary>TriggerNeighbourBlockUpdate(BlockPos pos) -- the neighbour-broadcast fired after a ground-storage slot change.</summary>
        [HarmonyPatch(typeof(BlockAccessorBase), "TriggerNeighbourBlockUpdate", new Type[] { typeof(BlockPos) })]
        [HarmonyPrefix]
        public static void Prefix_TriggerNeighbourBlockUpdate_BlockPos(BlockPos pos)
        {
            MaybeFixDimFlag(pos);
        }

        /// <summary>RemoveBlockLight(byte[] oldLightHsv, BlockPos pos) -- removal of the old stack's light.</summary>
        [HarmonyPatch(typeof(BlockAccessorBase), "RemoveBlockLight", new Type[] { typeof(byte[]), typeof(BlockPos) })]
        [HarmonyPrefix]
        public static void Prefix_RemoveBlockLight_BlockPos(byte[] oldLightHsv, BlockPos pos)
        {
            MaybeFixDimFlag(pos);
        }

        /// <summary>
        /// Prefix for the non-generic GetBlockEntity(BlockPos). The method is
        /// resolved via <see cref="GetBlockEntityNonGenericMethod"/> and
        /// patched explicitly at install time, because an attribute lookup
        /// cannot tell it apart from the generic overload.
        /// </summary>
        public static void Prefix_GetBlockEntity_BlockPos(BlockPos position)
        {
            MaybeFixDimFlag(position);
        }

        /// <summary>
        /// Reflection helper for the non-generic GetBlockEntity method.
        /// Used at install time to resolve the MethodInfo to patch.
        /// </summary>
        internal static MethodInfo? GetBlockEntityNonGenericMethod()
        {
            // Find method with signature: BlockEntity GetBlockEntity(BlockPos),
            // skipping the generic GetBlockEntity<T>(BlockPos) overload.
            var methods = typeof(BlockAccessorBase).GetMethods(BindingFlags.Public | BindingFlags.Instance);
            // Array.Find returns null when nothing matches, and the installers treat null as "skip
            // this patch and warn".
            return Array.Find(methods, m =>
                m.Name == "GetBlockEntity"
                && !m.IsGenericMethod
                && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType == typeof(BlockPos));
        }
    }

    /// <summary>
    /// Install / uninstall managing the BlockPos-overload dim-flag fix for
    /// mini-dim ships. The server and the client each get their own Harmony
    /// instance.
    /// </summary>
    public static class ShipBlockAccessorOverloadPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.blockaccessoroverload";
        private static Harmony? harmony;
        private static Harmony? clientHarmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // Install is idempotent, and the client side tracks its own instance separately.
            if (harmony is not null) return;

            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipBlockAccessorOverloadPatches)).Patch();

                // GetBlockEntity(BlockPos) -- non-generic instance method on
                // BlockAccessorBase. Resolve via reflection and patch with a
                // prefix only.
                var gbeNonGeneric = ShipBlockAccessorOverloadPatches.GetBlockEntityNonGenericMethod();
                // The attribute-driven patches above stay installed even if this lookup fails.
                // Only the block-entity lookup fix is lost.
                if (gbeNonGeneric is not null)
                {
                    harmony.Patch(gbeNonGeneric,
                        prefix: new HarmonyMethod(typeof(ShipBlockAccessorOverloadPatches),
                            nameof(ShipBlockAccessorOverloadPatches.Prefix_GetBlockEntity_BlockPos)));
                }
                else
                {
                    sapi.Logger.Warning(
                        "[shipwright] M5.11-J: BlockAccessorBase.GetBlockEntity(BlockPos) could not be " +
                        "resolved via reflection. Door pairing on dim-1 will continue to fail until " +
                        "the surface change is patched.");
                }

                sapi.Logger.Notification(
                    "[shipwright] BlockAccessor BlockPos-overload dim-fix installed " +
                    "(M5.11-D + M5.11-J + M5.11-K): SetBlock(int, BlockPos), " +
                    "GetBlock(BlockPos), GetBlockEntity(BlockPos), " +
                    "TriggerNeighbourBlockUpdate(BlockPos), and " +
                    "RemoveBlockLight(byte[], BlockPos) on BlockAccessorBase now " +
                    "coerce pos.dimension to 1 when the XZ coord falls in the " +
                    "FirstId+ mini-dim range. Closes the mold clear-step (Cat. 3/4), " +
                    "the skep-pop read+write (Cat. 11), the door-pairing BE lookup " +
                    "(Cat. 1 / 14), and the ground-storage pickup/place " +
                    "neighbour-broadcast + light-removal chain (Cat. 1 ground-storage / " +
                    "Cat. 2 piles).");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright] BlockAccessor overload patch failed to install: {0}\n" +
                    "Mini-dim BE writes via the BlockPos overload of SetBlock will continue to silently " +
                    "no-op (mold doesn't clear, skep doesn't pop). Other Shipwright features unaffected.\n{1}",
                    ex.Message,
                    ex.StackTrace);
                // Nulling the field allows a retry. Patches that were applied before the throw
                // remain until Uninstall.
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }

        /// <summary>
        /// CLIENT-side install. Must be called when the client loads; the
        /// prefixes are on BlockAccessorBase which both sides share. The
        /// Harmony instance is separate from the server patch.
        /// </summary>
        public static void InstallClient()
        {
            if (clientHarmony is not null) return;

            try
            {
                // A distinct id keeps server and client unpatching independent of each other.
                clientHarmony = new Harmony("rentevo.shipwright.blockaccessoroverload.client");
                clientHarmony.CreateClassProcessor(typeof(ShipBlockAccessorOverloadPatches)).Patch();

                // Client also needs the GetBlockEntity(BlockPos) patch.
                var gbeNonGeneric = ShipBlockAccessorOverloadPatches.GetBlockEntityNonGenericMethod();
                if (gbeNonGeneric is not null)
                {
                    clientHarmony.Patch(gbeNonGeneric,
                        prefix: new HarmonyMethod(typeof(ShipBlockAccessorOverloadPatches),
                            nameof(ShipBlockAccessorOverloadPatches.Prefix_GetBlockEntity_BlockPos)));
                }
            }
            catch (Exception)
            {
                // Client install failures are swallowed without logging, so nothing is reported
                // when the client fix is missing.
                clientHarmony = null;
            }
        }

        public static void UninstallClient()
        {
            clientHarmony?.UnpatchAll("rentevo.shipwright.blockaccessoroverload.client");
            clientHarmony = null;
        }
    }
}
