using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Idol;

namespace RenteVo.Commands
{
    /// <summary>
    /// Dev-tooling commands for the multi-block Idol system.
    ///
    /// Handlers:
    ///
    ///   /ra idol multiblock check
    ///     Runs the validator against the targeted chiseled block and reports the result.
    ///
    ///   /ra idol multiblock force-commit &lt;multiblockId&gt;
    ///     Rewrites the targeted block's baked sub-component fields from its actual voxels.
    ///
    ///   /ra idol multiblock state
    ///     Dumps the loaded MultiblockManifestRegistry contents. Useful for verifying the
    ///     pipeline wires up correctly when the existing /ra idol list command shows nothing
    ///     (the manifests don't appear there by design — they self-publish via
    ///     EnigmaPublicationRegistry, picked up by the Patterns tab, and are not in the
    ///     legacy multi-recipe pool registry).
    /// </summary>
    public static class IdolMultiblockCommands
    {
        /// <summary>
        /// /ra idol multiblock check
        ///
        /// Dev tool. Player must look at a chiseled block carrying a candidate W_K sub-component.
        /// Runs the validator and reports the result. Doesn't modify any state.
        /// </summary>
        public static TextCommandResult HandleMultiblockCheck(TextCommandCallingArgs args)
        {
            // The API is reached through the caller's entity, so a caller without an entity gets
            // this error, even in the state handler, which never uses the player.
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error("Server API unavailable.");

            // The target comes from the player's current block selection, so a non-player caller
            // has nothing to aim at.
            IServerPlayer sp = args.Caller.Player as IServerPlayer;
            if (sp == null) return TextCommandResult.Error("Must be run by a player.");

            BlockSelection sel = sp.CurrentBlockSelection;
            // An empty selection, or a selection without a position, stops here before the
            // registry is consulted.
            if (sel?.Position == null)
            {
                return TextCommandResult.Error("Look at the chiseled block you want to check.");
            }

            MultiblockManifestRegistry registry = RenteVoModSystem.MultiblockManifests;
            if (registry == null)
            {
                return TextCommandResult.Error("Multiblock manifest registry not initialized (server still booting?).");
            }

            // Every failure mode is carried in the result rather than thrown, so the report below
            // always gets built and each field is printed only when it is populated.
            MultiblockValidationResult result = MultiblockIdolValidator.TryValidate(
                sapi.World,
                sel.Position,
                registry);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"/ra idol multiblock check @ ({sel.Position.X}, {sel.Position.Y}, {sel.Position.Z})");
            sb.AppendLine($"  Status: {result.Status}");
            if (result.Manifest != null)
            {
                sb.AppendLine($"  Manifest: {result.Manifest.MultiblockId} " +
                              $"({result.Manifest.Subcomponents.Count} subcomponents)");
            }
            if (result.AnchorPos != null)
            {
                sb.AppendLine($"  Anchor position: ({result.AnchorPos.X}, {result.AnchorPos.Y}, {result.AnchorPos.Z})");
            }
            // A partial slot list is still printed on failure, which shows how far the strict pass
            // got before it refused.
            if (result.Slots != null && result.Slots.Count > 0)
            {
                sb.AppendLine($"  Slots validated so far ({result.Slots.Count}):");
                foreach (MultiblockValidationSlot slot in result.Slots)
                {
                    sb.AppendLine($"    {slot.Spec.Id} at " +
                                  $"({slot.WorldPos.X}, {slot.WorldPos.Y}, {slot.WorldPos.Z}) " +
                                  $"rotation={slot.Behavior.Rotation}");
                }
            }
            // The failure detail is shown only for invalid results, so a leftover detail string on
            // a valid result never reaches the report.
            if (!result.IsValid && !string.IsNullOrEmpty(result.FailureDetail))
            {
                sb.AppendLine($"  Failure detail: {result.FailureDetail}");
            }

            // ---------------------------------------------------------------
            // Geometric scan. When the strict-ID path
            // refused (e.g. recovery scenario where canonicals changed and
            // some blocks are stale), run a wider geometric completion check
            // that says "here's the finished arrangement these built blocks
            // form, independent of their current baked behaviors". Reporting
            // only -- this does NOT mutate any behaviors.
            // ---------------------------------------------------------------
            if (!result.IsValid && result.Manifest != null
                && RenteVoModSystem.IdolTemplates != null)
            {
                GeometricArrangement arrangement = MultiblockIdolValidator.TryFindGeometricArrangement(
                    sapi.World,
                    sel.Position,
                    result.Manifest,
                    RenteVoModSystem.IdolTemplates);
                if (arrangement != null)
                {
                    sb.AppendLine(
                        $"  Geometric scan: the built pieces DO form " +
                        $"'{result.Manifest.MultiblockId}' at rotation {arrangement.Rotation} " +
                        $"(anchor ({arrangement.AnchorPos.X}, {arrangement.AnchorPos.Y}, {arrangement.AnchorPos.Z})). " +
                        $"Chisel-poke any piece: the cascade will self-heal the stamps and fire the pop-off.");
                }
                else
                {
                    sb.AppendLine(
                        $"  Geometric scan: no complete finished arrangement found around this " +
                        $"block at any rotation -- the refusal above reflects the physical build.");
                }
            }

            // Check never calls the cascade dispatcher, even on a valid result. The only side
            // effect of this handler is the server-log dump.
            if (result.IsValid)
            {
                // Don't also auto-pop on a check -- they may have been mid-inspection. They
                // can just chisel-poke to trigger.
                sb.AppendLine("  -> READY TO POP (cascade dispatcher would fire pop-off if Phase D were wired)");
            }

            // Only the check handler copies its report to the server log. Force-commit and state
            // return their text to the caller only.
            CommandLogHelper.DumpToServerLog(sapi, "idol/multiblock/check", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        /// <summary>
        /// /ra idol multiblock force-commit &lt;multiblockId&gt;
        ///
        /// Dev-utility — bypasses the strict ID-compare path. Reads the targeted
        /// BlockEntityMicroBlock's voxel cuboids, runs
        /// <see cref="MultiblockSubcomponentMatcher.MatchPreLock"/> against the named
        /// multiblock manifest, and on success writes the matched W_K fields into the
        /// block's BEBehaviorMultiblockSubcomponent, then triggers a cascade dispatch
        /// if the validator accepts the result.
        ///
        /// Why this exists: the strict ID-compare path computes sub-component IDs at
        /// unchisel-time (when voxels are still being manipulated) and stamps them
        /// onto the behavior EARLY. If the voxels change afterward, or if the stamp
        /// isn't applied correctly on certain placements, the baked ID drifts.
        /// This command bypasses the stamping step and rewrites
        /// the baked fields authoritatively from the actual voxels.
        ///
        /// Use case: when /ra idol multiblock check reports "M-06 ... missing
        /// NW_AN" for a config that visually matches the M-06 design, this lets
        /// you repair the baked state by hand. Once the bake is repaired, every
        /// subsequent /multiblock check should succeed end-to-end (given the
        /// other three W_K positions are already properly baked).
        ///
        /// Subsequent passive cascade hooks (OnBlockChanged, OnTrigger) will
        /// re-trigger the cascade whenever the player edits voxels -- so any
        /// small repair (e.g. chisel-poking one voxel to break the reference)
        /// will force-trigger a fresh match attempt and pop the multiblock
        /// automatically when the pattern lines back up.
        /// </summary>
        public static TextCommandResult HandleForceCommit(TextCommandCallingArgs args)
        {
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error("Server API unavailable.");

            IServerPlayer sp = args.Caller.Player as IServerPlayer;
            if (sp == null) return TextCommandResult.Error("Must be run by a player.");

            // A missing argument comes back as null and is coalesced to an empty string. The
            // whitespace test then catches both the missing and the blank case and returns the
            // usage text.
            string multiblockIdArg = args[0] as string ?? "";
            if (string.IsNullOrWhiteSpace(multiblockIdArg))
            {
                return TextCommandResult.Error(
                    "Usage: /ra idol multiblock force-commit <multiblockId>");
            }

            MultiblockManifestRegistry manifestRegistry = RenteVoModSystem.MultiblockManifests;
            if (manifestRegistry == null)
            {
                return TextCommandResult.Error("Multiblock manifest registry not initialized.");
            }

            MultiblockManifest manifest = manifestRegistry.Get(multiblockIdArg);
            if (manifest == null)
            {
                // The known keys are listed to help correct a typo. With an empty registry the
                // list after "Known:" is simply blank.
                return TextCommandResult.Error(
                    $"No manifest registered for '{multiblockIdArg}'. " +
                    $"Known: {string.Join(", ", manifestRegistry.AllManifests.Keys)}");
            }

            // Target block — the one we're authoring the bake on (the W_K sub-component).
            BlockSelection sel = sp.CurrentBlockSelection;
            if (sel?.Position == null)
            {
                return TextCommandResult.Error(
                    "Look at the chiseled block you want to force-commit.");
            }

            BlockPos targetPos = sel.Position;
            IBlockAccessor ba = sapi.World.BlockAccessor;
            // Any position without a block entity, or with a block entity that is not a
            // microblock, falls through to the same error.
            BlockEntity replaceBe = ba.GetBlockEntity(targetPos);
            BlockEntityMicroBlock bemb = replaceBe as BlockEntityMicroBlock;
            if (bemb == null)
            {
                return TextCommandResult.Error(
                    $"Targeted block is not a chiseled microblock (BlockEntityMicroBlock).");
            }

            // A microblock without this behavior has nowhere to hold the baked fields, so the
            // command stops before any write.
            BEBehaviorMultiblockSubcomponent behavior = bemb.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            if (behavior == null)
            {
                return TextCommandResult.Error(
                    $"BEBehaviorMultiblockSubcomponent not attached to this block. " +
                    $"(The behavior auto-attaches to game:chiseledblock at AssetsFinalize -- " +
                    $"if it's missing, either the block isn't game:chiseledblock or AssetsFinalize " +
                    $"hasn't run yet.)");
            }

            IdolTemplateRegistry templates = RenteVoModSystem.IdolTemplates;
            if (templates == null)
            {
                return TextCommandResult.Error("IdolTemplateRegistry not initialized.");
            }

            // The match reads only the voxel cuboids and ignores the behavior's current stamps. A
            // stale or wrong prior stamp therefore cannot bias which sub-component or rotation is
            // chosen.
            MultiblockMatchResult match = MultiblockSubcomponentMatcher.MatchPreLock(
                bemb.VoxelCuboids,
                manifest,
                templates);

            if (!match.HasMatch)
            {
                return TextCommandResult.Error(
                    $"No subcomponent W_K of '{manifest.MultiblockId}' " +
                    $"matches the targeted block's voxels at any rotation. " +
                    $"Check: (a) the block's sculpt actually matches one of " +
                    $"the per-tier canonicals for some segment, " +
                    $"(b) the manifest ID is correct, (c) the segments' " +
                    $"IdolTemplates are registered (see /ra idol templates).");
            }

            // Capture the prior baked state so the operator can see what we
            // overwrote (useful for diagnosing drift).
            bool priorWasUncommitted = !behavior.IsCommitted;
            // These four reads must stay above the writes below. Moving them after would make the
            // RE-STAMPED line report the new values instead of the overwritten ones.
            string priorTemplateId = behavior.MultiblockTemplateId;
            string priorSubId = behavior.MultiblockSubcomponentId;
            int priorRotation = behavior.Rotation;
            int priorStep = behavior.WireframeStep;

            // Authoritative write using same-commit-for-all-fields rule:
            // all four baked fields set together so
            // IsCommitted flips true atomically.
            behavior.MultiblockTemplateId = manifest.MultiblockId;
            behavior.MultiblockSubcomponentId = match.SubcomponentId;
            behavior.Rotation = match.Rotation;
            behavior.WireframeStep = match.WireframeStep;
            // Without marking the block entity dirty, the rewritten fields are not saved with the
            // chunk or sent to clients, and the validator call below would be the only thing that
            // saw them.
            bemb.MarkDirty(true);

            // Capture the validator's verdict so the operator can see WHY the
            // cascade accepted/refused after the force-commit, not just THAT it did.
            MultiblockValidationResult postCascade = MultiblockIdolValidator.TryValidate(
                sapi.World, targetPos, manifestRegistry);
            // Dispatch runs only when the validator accepts the new stamp. On refusal the
            // rewritten fields stay on the block and nothing else is touched, so a later chisel
            // edit or another force-commit can still complete the build.
            if (postCascade.IsValid)
            {
                MultiblockCascadeDispatcher.OnTrigger(sapi, targetPos, sp);
            }

            // Report back.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"/ra idol multiblock force-commit @ " +
                          $"({targetPos.X}, {targetPos.Y}, {targetPos.Z})");
            sb.AppendLine($"  Manifest: {manifest.MultiblockId}");
            sb.AppendLine($"  Matched: {match.SubcomponentId} " +
                          $"rotation={match.Rotation} wireframeStep={match.WireframeStep} " +
                          $"({TierForStep(match.WireframeStep)})");
            if (priorWasUncommitted)
            {
                sb.AppendLine($"  STAMPED: block transitioned from uncommitted to committed state.");
            }
            else
            {
                sb.AppendLine(
                    $"  RE-STAMPED: prior state was " +
                    $"sub='{priorSubId}' rotation={priorRotation} step={priorStep} " +
                    $"(template='{priorTemplateId}').");
            }
            sb.AppendLine($"  Cascade attempt: {postCascade.Status}");
            if (!postCascade.IsValid && !string.IsNullOrEmpty(postCascade.FailureDetail))
            {
                sb.AppendLine($"    Detail: {postCascade.FailureDetail}");
            }
            if (postCascade.IsValid)
            {
                sb.AppendLine($"  -> POP-OFF FIRED (four blocks consumed, Dormant item spawned).");
            }

            return TextCommandResult.Success(sb.ToString());
        }

        /// <summary>
        /// Steps 1 to 4 map to the four tiers. Any other value, including 0, is reported as
        /// "unmatched" rather than throwing.
        /// </summary>
        private static string TierForStep(int step) => step switch
        {
            1 => "novice (W1)",
            2 => "practiced (W2)",
            3 => "skilled (W3)",
            4 => "master (W4)",
            _ => "unmatched",
        };

        /// <summary>
        /// /ra idol multiblock state
        /// Lists every manifest currently in MultiblockManifestRegistry. If the registry is null
        /// the assets-loaded pipeline didn't run (or the ModSystem isn't wired up).
        ///
        /// If count> 0 but the Patterns tab is empty, the visibility predicate isn't firing —
        /// see CodexPatternsBuilder.CollectUnifiedPatterns step 2's multiblock loop.
        /// </summary>
        public static TextCommandResult HandleMultiblockState(TextCommandCallingArgs args)
        {
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error("Server API unavailable.");

            MultiblockManifestRegistry registry = RenteVoModSystem.MultiblockManifests;
            if (registry == null)
            {
                return TextCommandResult.Error(
                    "MultiblockManifestRegistry is null. AssetsLoaded hasn't run yet, or RenteVoModSystem failed to initialize.");
            }

            StringBuilder sb = new StringBuilder();
            int count = registry.AllManifests.Count;
            sb.AppendLine($"/ra idol multiblock state");
            sb.AppendLine($"  Manifests registered: {count}");
            // An empty registry returns early with likely causes instead of printing an empty
            // manifest section.
            if (count == 0)
            {
                sb.AppendLine("  (empty registry)");
                sb.AppendLine("  Likely causes: no JSON files at " +
                              "assets/rentevo/config/idoltemplates/multiblock/, or every file failed to parse " +
                              "(check server-main.log for MultiblockManifestParseException entries).");
                return TextCommandResult.Success(sb.ToString());
            }

            // Manifests print in the registry dictionary's enumeration order, not sorted by ID.
            foreach (var kv in registry.AllManifests)
            {
                MultiblockManifest m = kv.Value;
                sb.AppendLine($"  {m.MultiblockId}");
                sb.AppendLine($"    DisplayNameLangKey: {m.DisplayNameLangKey}");
                sb.AppendLine($"    AnchorSubcomponentId: {m.AnchorSubcomponentId}");
                sb.AppendLine($"    DormantItemCode: {m.DormantItemCode}");
                sb.AppendLine($"    Subcomponents ({m.Subcomponents.Count}):");
                foreach (MultiblockSubcomponentSpec s in m.Subcomponents)
                {
                    // Offsets are printed as stored in the spec, before any rotation is applied.
                    sb.AppendLine($"      {s.Id} -> {s.TemplateId} " +
                                  $"at ({s.Dx}, {s.Dy}, {s.Dz})");
                }
            }

            sb.AppendLine();
            sb.AppendLine("Patterns-tab visibility note: each manifest's row only renders when " +
                          "the matching clue ritualId has any clue with currentStage > 0. Run " +
                          "/ra clueprogress to verify your clue advancement state for each " +
                          "ritualId above.");

            return TextCommandResult.Success(sb.ToString());
        }
    }
}
