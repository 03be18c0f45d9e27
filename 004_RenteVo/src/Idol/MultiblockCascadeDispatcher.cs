using System;
using System.Collections.Generic;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// Dispatcher for a local recipe event (core-block interact, or a bypass
    /// fire) when the multiblock pipeline replaces the per-component
    /// single-block pop-off.
    ///
    /// Responsibility is narrow on purpose:
    ///   • FORMATION GATE — TryValidate the geometric completeness of the
    ///     multiblock. An incomplete multiblock never pops off via cascade.
    ///   • STORED-RESULT GUARD — even when the structure IS complete, refuse
    ///     the pop-off if the subcomponents carry a stale or conflicting stamp,
    ///     unless the geometric rescue can re-stamp them from the built shape.
    ///   • CASCADE — break every member block, roll up the per-cell data, spawn
    ///     the typed dormant item, play centralized cascade audio/visual FX.
    /// </summary>
    public static class MultiblockCascadeDispatcher
    {
        /// <summary>
        /// Top-level entry point for every recipe-fire site that the multiblock
        /// pipeline supersedes. On a successful validation, runs
        /// FireMultiblockPopOff. On a partial structure, exits without a
        /// pop-off; once the multiblock is complete, the whole multiblock pops
        /// off in one cascade.
        /// </summary>
        public static void OnTrigger(
            ICoreServerAPI sapi,
            BlockPos triggerPos,
            IServerPlayer? triggeringPlayer)
        {
            // Both guards return silently, so a call made before the mod system has built its
            // manifest registry is a no-op rather than an error.
            if (sapi == null || triggerPos == null) return;

            MultiblockManifestRegistry? manifests = RenteVoModSystem.MultiblockManifests;
            if (manifests == null) return;

            // Validation runs on every trigger, so a partial structure is simply re-checked at the
            // next interact and nothing is cached between calls.
            MultiblockValidationResult validation = MultiblockIdolValidator.TryValidate(
                sapi.World, triggerPos, manifests);
            if (!validation.IsValid)
            {
                // GEOMETRIC SELF-HEAL: a COMPLETE structure whose subcomponents
                // carry stale/wrong stamps is NOT refused forever — the shape is
                // unambiguous and the structural reality wins. On success every
                // cell is re-stamped from the shape and the pop-off fires normally.
                MultiblockValidationResult? rescued = TryGeometricRescue(sapi, triggerPos, validation);
                // A non-null rescue result has already rewritten every cell's stamps, so it is
                // fired directly instead of being validated again.
                if (rescued != null)
                {
                    FireMultiblockPopOff(sapi, rescued.Value, triggeringPlayer);
                    return;
                }

                // DEFINITIVE refusals: rotation mismatch, unknown template id,
                // template-id disagreement across the built structure, or
                // a slot that isn't in the manifest.
                // ONE refusal log per (world anchor, status) per process —
                // this path is per-interact/per-tick so logging every refusal
                // spams the console into unreadability.
                if (validation.Status == MultiblockValidationStatus.RotationMismatch
                    || validation.Status == MultiblockValidationStatus.WrongSubcomponent
                    || validation.Status == MultiblockValidationStatus.WrongTemplate
                    || validation.Status == MultiblockValidationStatus.UnknownManifest
                    || validation.Status == MultiblockValidationStatus.UnknownSubcomponent)
                {
                    // The dedup key prefers the anchor, so interacting with different pieces of
                    // the same structure still yields one warning per status.
                    BlockPos key = validation.AnchorPos ?? triggerPos;
                    if (ShouldWarnOnce(key, validation.Status))
                    {
                        sapi.Logger.Warning(
                            "[RenteVo] Multiblock cascade at {0} REFUSED: {1} -- {2}. (Run /ra idol multiblock check while looking at a piece for the full per-slot report.)",
                            triggerPos, validation.Status, validation.FailureDetail);
                        // The return sits inside the once-only branch; a repeat refusal that was
                        // already warned falls through to the debug log below.
                        return;
                    }
                }
                // NotACandidate is the common no-op path and stays silent.
                // Everything else goes to the debug log only.
                if (validation.Status != MultiblockValidationStatus.NotACandidate)
                {
                    ModLog.Debug(sapi.Logger,
                        $"Cascade trigger at {triggerPos} did NOT " +
                        $"fire pop-off: {validation.Status} -- {validation.FailureDetail}");
                }
                return;
            }

            FireMultiblockPopOff(sapi, validation, triggeringPlayer);
        }

        /// <summary>
        /// Geometric self-heal. Returns a VALID result (after re-stamping every
        /// cell from its position within the currently-built shape) when the
        /// structure is geometrically complete at some rotation but the
        /// subcomponents carry stale or conflicting stamps; null when the shape
        /// doesn't match any arrangement (then the structure is genuinely
        /// invalid and the definitive refusal stands).
        /// </summary>
        private static MultiblockValidationResult? TryGeometricRescue(
            ICoreServerAPI sapi,
            BlockPos triggerPos,
            MultiblockValidationResult storedResult)
        {
            // Only the five stamp-level refusals are eligible for rescue; any other status, such
            // as a missing block, means the shape itself is incomplete and no re-stamp can help.
            if (storedResult.Status != MultiblockValidationStatus.RotationMismatch
                && storedResult.Status != MultiblockValidationStatus.WrongTemplate
                && storedResult.Status != MultiblockValidationStatus.WrongSubcomponent
                && storedResult.Status != MultiblockValidationStatus.UnknownManifest
                && storedResult.Status != MultiblockValidationStatus.UnknownSubcomponent)
            {
                return null;
            }

            MultiblockManifest? manifest = storedResult.Manifest;
            IdolTemplateRegistry? roster = RenteVoModSystem.IdolTemplates;
            if (manifest == null || roster == null) return null;

            // The trigger block's stored rotation is only a starting hint for the search; a
            // negative value counts as unset, and the mask keeps the hint within 0..3.
            int storedRot = 0;
            BEBehaviorMultiblockSubcomponent? triggerBh =
                sapi.World.BlockAccessor.GetBlockEntity(triggerPos)?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            if (triggerBh != null && triggerBh.Rotation >= 0) storedRot = triggerBh.Rotation & 3;

            GeometricArrangement? match = MultiblockIdolValidator.TryFindGeometricArrangement(
                sapi.World, triggerPos, manifest, roster, storedRot);
            if (match == null) return null;

            // Re-stamp every cell from its shape position.
            List<MultiblockValidationSlot> healedSlots =
                new List<MultiblockValidationSlot>(match.Slots.Count);
            // Stamps are written cell by cell, so an abort partway through leaves the earlier
            // cells already re-stamped; the next evaluation still starts from the built shape.
            foreach ((MultiblockSubcomponentSpec spec, BlockPos worldPos) in match.Slots)
            {
                BEBehaviorMultiblockSubcomponent? bh =
                    sapi.World.BlockAccessor.GetBlockEntity(worldPos)?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
                if (bh == null)
                {
                    // Raced an unload/replace — abort pop-off entirely; the
                    // next interact/engine pass re-evaluates with loaded caps.
                    sapi.Logger.Warning(
                        "[RenteVo] Geometric rescue at {0} aborted: slot {1} at {2} has no subcomponent behavior (chunk unload mid-rescue?).",
                        triggerPos, spec.Id, worldPos);
                    return null;
                }
                bh.MultiblockTemplateId = manifest.MultiblockId;
                bh.MultiblockSubcomponentId = spec.Id;
                bh.Rotation = match.Rotation;
                // Every healed cell has its wireframe step set to 4, the same value on every cell.
                bh.WireframeStep = 4;
                // Persist the healed stamps.
                bh.Blockentity?.MarkDirty(true);
                healedSlots.Add(new MultiblockValidationSlot(spec, worldPos, bh));
            }

            sapi.Logger.Notification(
                "[RenteVo] Multiblock geometric self-heal at {0}: the built '{1}' is complete at rotation {2} though stored state said {3} ({4}). Stamps healed from shape; firing pop-off.",
                triggerPos, manifest.MultiblockId, match.Rotation, storedResult.Status,
                storedResult.FailureDetail ?? "no detail");

            // The anchor comes from the matched arrangement, not from the trigger position, so
            // item spawn and FX centre on the real structure origin.
            return new MultiblockValidationResult(
                MultiblockValidationStatus.Valid,
                manifest,
                match.AnchorPos,
                healedSlots,
                null);
        }

        /// <summary>
        /// Dedup key for the one-time refusal diagnostic. Process-lifetime
        /// static set — a restart re-logs; a stale suppression is the lesser
        /// evil vs. every per-tick/interact refusal spamming the log.
        /// </summary>
        private static readonly HashSet<(int, int, int, MultiblockValidationStatus)> _warnedRefusals
            = new HashSet<(int, int, int, MultiblockValidationStatus)>();

        private static bool ShouldWarnOnce(BlockPos pos, MultiblockValidationStatus status)
        {
            // Refusals with no position cannot be deduplicated, so they are logged every time.
            if (pos == null) return true; // can't dedup; never silently swallow a refusal
            // HashSet.Add returns false for a key already present, so each (position, status) pair
            // warns only once per process and the set only ever grows.
            return _warnedRefusals.Add((pos.X, pos.Y, pos.Z, status));
        }

        /// <summary>
        /// Runs the pop-off cascade for a validated multiblock.
        /// sapi is taken explicitly so the cascade can sweep every member
        /// block of the structure.
        /// </summary>
        public static void FireMultiblockPopOff(
            ICoreServerAPI sapi,
            MultiblockValidationResult result,
            IServerPlayer? triggeringPlayer)
        {
            if (sapi == null) return;
            if (result.Manifest == null || result.Slots == null
                || result.AnchorPos == null)
            {
                sapi.Logger.Warning(
                    "[RenteVo] FireMultiblockPopOff called with incomplete result struct; aborting.");
                return;
            }

            MultiblockManifest manifest = result.Manifest;
            BlockPos anchorPos = result.AnchorPos;

            // Positions are copied out before any block is removed, because the sweep and the FX
            // below still need them after the world has changed.
            List<BlockPos> blockPositions = new List<BlockPos>(result.Slots.Count);
            foreach (MultiblockValidationSlot slot in result.Slots)
            {
                blockPositions.Add(slot.WorldPos);
            }

            // Roll up every validated cell's data into the segments that are
            // stashed on the dormant item. Cells without data contribute nothing.
            List<DormantSegment> prefilledSegments =
                new List<DormantSegment>(result.Slots.Count);
            // Cell data is read before the blocks are broken; once SetBlock(0) runs the block
            // entities holding that data are gone.
            foreach (MultiblockValidationSlot slot in result.Slots)
            {
                DormantSegment? seg = DormantAssemblyData.ReadCell(
                    sapi.World, anchorPos, slot.WorldPos, slot.Spec.Id);
                if (seg == null) continue;

                prefilledSegments.Add(seg);
            }

            // 1) Break every member block via the world. No item drop
            //    — subs are falling away and we're replacing them with the
            //    single typed multiblock item.
            foreach (BlockPos pos in blockPositions)
            {
                // Block id 0 replaces the block directly, so no break handlers run and nothing
                // drops; the single dormant item is the only output.
                sapi.World.BlockAccessor.SetBlock(0, pos);
            }

            // 2) Resolve + spawn the typed multiblock item.
            ItemStack? dormantStack = ResolveDormantItem(sapi, manifest, prefilledSegments);
            if (dormantStack != null)
            {
                // Give the item to the triggering player; drop it at the anchor otherwise.
                bool ok = triggeringPlayer != null
                    && triggeringPlayer.InventoryManager.TryGiveItemstack(dormantStack, false);
                if (!ok)
                {
                    // The +0.5 offsets place the drop at the centre of the anchor block; anchor
                    // (10,64,-3) gives (10.5,64.5,-2.5).
                    Vec3d spawnPos = new Vec3d(
                        anchorPos.X + 0.5, anchorPos.Y + 0.5, anchorPos.Z + 0.5);
                    sapi.World.SpawnItemEntity(dormantStack, spawnPos);
                }
            }
            else
            {
                // Asset wiring gap. The cascade must still succeed — blocks
                // already broken — but we surface the path so the missing
                // item file can be shipped.
                sapi.Logger.Warning(string.Concat(
                    "[RenteVo] Multiblock pop-off at ", anchorPos, ": ",
                    "manifest '", manifest.MultiblockId, "' Dormant item code ",
                    "'", manifest.DormantItemCode, "' did not resolve to a ",
                    "registered block. Blocks broken, FX played, no item spawned. ",
                    "Register the block in assets/rentevo/blocktypes/ ",
                    "to complete the pipeline."));
            }

            // 3) Centralized cascade audio/visual. Anvil hit + burst per
            //    broken block position.
            PlayCascadePopOffEffects(sapi, blockPositions, anchorPos);

            // 4) Success log so console diagnostics show the cascade
            //    terminated cleanly.
            if (RenteVoModSystem.Config.VerboseLogging
                || dormantStack != null)
            {
                string playerName = triggeringPlayer?.PlayerName ?? "<unknown>";
                sapi.Logger.Notification(string.Concat(
                    "[RenteVo] Multiblock pop-off FIRED at ", anchorPos, ": ",
                    "manifest='", manifest.MultiblockId, "', ",
                    "item=", dormantStack?.Collectible?.Code?.ToString() ?? "(none)", ", ",
                    "player=", playerName));
            }

            // 5) Player feedback through the standard chat send path. The
            //    localized name comes from DisplayNameLangKey, falling back to
            //    the manifest id.
            if (triggeringPlayer != null && dormantStack != null)
            {
                string localizedName = Vintagestory.API.Config.Lang.GetIfExists(
                    manifest.DisplayNameLangKey) ?? manifest.MultiblockId;
                triggeringPlayer.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    $"The {localizedName} pops off into your hands — dormant, awaiting the Sanctification Ritual.",
                    EnumChatType.Notification);
            }

            // Mark the player's idol as popped off and push the state to the
            // client.
            if (triggeringPlayer != null)
            {
                // Popped state and the client push are recorded whenever a player triggered the
                // cascade, even when no item resolved.
                MultiblockPopOffTracker.MarkPopped(
                    triggeringPlayer, manifest.MultiblockId);
                RenteVoModSystem.PushIdolStateToPlayer(triggeringPlayer);
            }
        }

        /// <summary>
        /// Resolves the manifest's DormantItemCode asset and stamps the
        /// multiblock persistence attributes on a fresh ItemStack.
        /// </summary>
        private static ItemStack? ResolveDormantItem(
            ICoreServerAPI sapi,
            MultiblockManifest manifest,
            IReadOnlyList<DormantSegment> segments)
        {
            if (string.IsNullOrEmpty(manifest.DormantItemCode)) return null;

            AssetLocation? loc = new AssetLocation(manifest.DormantItemCode);
            // The dormant item is looked up as a block, so the code must name a registered block;
            // an item-only code resolves to null here.
            Block? block = sapi.World.GetBlock(loc);
            if (block == null) return null;

            ItemStack stack = new ItemStack(block, 1);
            stack.Attributes.SetString("multiblockTemplateId", manifest.MultiblockId);
            stack.Attributes.SetString("multiblockState", "dormant");

            // Persistence stash — store ALL segments, when there are any.
            if (segments != null && segments.Count > 0)
            {
                DormantAssemblyData.Stash(stack, segments);
            }

            return stack;
        }

        /// <summary>
        /// Cascade SFX + particle burst per broken block. Centralized here
        /// (cascade context) rather than at each call site.
        /// </summary>
        private static void PlayCascadePopOffEffects(
            ICoreServerAPI sapi,
            List<BlockPos> blockPositions,
            BlockPos anchorPos)
        {
            Vec3d anchorVec = new Vec3d(
                anchorPos.X + 0.5, anchorPos.Y + 0.5, anchorPos.Z + 0.5);

            // Single anvil-hit beat at the cascade center.
            AssetLocation soundLoc = new AssetLocation("game", "sounds/block/anvil-hit1");
            // There is one sound for the whole cascade, at the anchor, so a large structure does
            // not stack many copies of the sound.
            sapi.World.PlaySoundAt(
                soundLoc,
                anchorVec.X, anchorVec.Y, anchorVec.Z,
                null, randomizePitch: true, range: 32f, volume: 1f);

            // Per-block particle burst — sparks fill the multiblock
            // footprint as a single coherent transition.
            foreach (BlockPos pos in blockPositions)
            {
                Vec3d blockVec = new Vec3d(
                    pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);

                // A new burst is built for each block, because the particle properties carry the
                // spawn box; ±0.3 keeps the sparks inside each block cell.
                SimpleParticleProperties burst = new SimpleParticleProperties(
                    minQuantity: 15f,
                    maxQuantity: 25f,
                    color: ColorUtil.ToRgba(255, 240, 180, 110),
                    minPos: new Vec3d(
                        blockVec.X - 0.3, blockVec.Y - 0.3, blockVec.Z - 0.3),
                    maxPos: new Vec3d(
                        blockVec.X + 0.3, blockVec.Y + 0.3, blockVec.Z + 0.3),
                    minVelocity: new Vec3f(-0.6f, 0.4f, -0.6f),
                    maxVelocity: new Vec3f(0.6f, 1.2f, 0.6f),
                    lifeLength: 1.2f,
                    gravityEffect: 0.25f,
                    minSize: 0.12f,
                    maxSize: 0.3f,
                    model: EnumParticleModel.Cube);

                sapi.World.SpawnParticles(burst);
            }
        }
    }
}
