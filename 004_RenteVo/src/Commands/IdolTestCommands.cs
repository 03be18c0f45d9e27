/*
 * Registers the dev-only "/ra idol" admin test command tree on the server. Register takes the
 * server API, returns at once unless the mod config has DevMode on, and otherwise builds a nested
 * subcommand tree under the shared "ra" root with the chat command builder. Each leaf declares its
 * arguments through the parser shorthand. It hands execution to a static handler in a sibling
 * command class, wrapped by CommandFeedback.Wrap with a label string. The groups cover pattern
 * knowledge, placement and validation, scoring, ritual setup, mastery overrides, template capture,
 * multiblock diagnostics, zones, glow and ward FX.
 */
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Cross-cutting admin commands for idol patterns, idol diagnostics, ward-plane FX
    /// testing, and zone inspection. Only registered when dev mode is enabled.
    /// </summary>
    public static class IdolTestCommands
    {
        /// <summary>
        /// Builds the whole "/ra idol" tree in one builder chain and does no idol work itself. It
        /// only wires names, descriptions, argument parsers and wrapped handlers, and the handlers
        /// run later when a player invokes a subcommand. When DevMode is false nothing here is
        /// registered, so on such a server the idol subcommands are absent rather than refused.
        /// </summary>
        public static void Register(ICoreServerAPI sapi)
        {
            // DevMode is read only here, when Register runs. Flipping it afterwards neither adds
            // nor removes these commands unless Register is called again. Returning early also
            // skips the notification logged at the end.
            if (!RenteVoModSystem.Config.DevMode) return;

            // Short alias for the argument parser factory used by every WithArgs call below. Word
            // and Int create required arguments. The Optional variants may be omitted and then
            // fall back to the value given as their second argument: count 1 for give, rotation 0
            // for placeshape, radius 30 for cleanglow, missing 0 for prep. The OptionalWord
            // arguments are given no default here.
            var ap = sapi.ChatCommands.Parsers;

            // GetOrCreate reuses an existing "ra" root if one was already created, so this tree is
            // added beside any other /ra subcommands instead of replacing the root. The gamemode
            // privilege is attached to that shared root node, not to the idol node. The builder
            // works as a stack: each BeginSubCommand descends into a new node and each
            // EndSubCommand returns to its parent, so the calls must stay balanced. The final
            // EndSubCommand closes "idol". Mastery, multiblock and wardfx are group nodes holding
            // only children, while autochisel has its own dry-run handler plus an execute child.
            sapi.ChatCommands.GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)

                .BeginSubCommand("idol")
                    .WithDescription("Idol system test commands.")

                    // ===== PATTERNS =====
                    .BeginSubCommand("templates")
                        .WithDescription("List all registered idol templates with details.")
                        .HandleWith(CommandFeedback.Wrap(IdolPatternCommands.HandleListTemplates, "idol/list"))
                    .EndSubCommand()

                    .BeginSubCommand("grant")
                        .WithDescription("Grant an idol pattern to yourself. Use 'all' for all patterns.")
                        .WithArgs(ap.OptionalWord("templateId"))
                        .HandleWith(CommandFeedback.Wrap(IdolPatternCommands.HandleGrantPattern, "idol/grantpattern"))
                    .EndSubCommand()

                    .BeginSubCommand("revoke")
                        .WithDescription("Revoke all idol pattern knowledge from yourself.")
                        .HandleWith(CommandFeedback.Wrap(IdolPatternCommands.HandleRevokePatterns, "idol/revokepatterns"))
                    .EndSubCommand()

                    .BeginSubCommand("offercheck")
                        .WithDescription("Explain why the targeted chiseled block would / would not fire the commitment popup (per-gate verdicts incl. exact missing materials), then re-arm the trigger.")
                        .HandleWith(CommandFeedback.Wrap(IdolPatternCommands.HandleOfferCheck, "idol/offercheck"))
                    .EndSubCommand()

                    .BeginSubCommand("give")
                        .WithDescription("Give yourself an idol item. Args: [templateId] [quality] [count]")
                        .WithArgs(ap.OptionalWord("templateId"), ap.OptionalWord("quality"), ap.OptionalInt("count", 1))
                        .HandleWith(CommandFeedback.Wrap(IdolInventoryCommands.HandleGiveIdol, "idol/give"))
                    .EndSubCommand()

                    // ===== PLACEMENT & VALIDATION =====
                    .BeginSubCommand("validate")
                        .WithDescription("Validate the chiseled block you're looking at against all templates.")
                        .HandleWith(CommandFeedback.Wrap(IdolPlacementCommands.HandleValidateTarget, "idol/validate"))
                    .EndSubCommand()

                    .BeginSubCommand("checkplacement")
                        .WithDescription("Check idol placement around where you're standing.")
                        .WithArgs(ap.OptionalWord("templateId"))
                        .HandleWith(CommandFeedback.Wrap(IdolPlacementCommands.HandleCheckPlacement, "idol/checkplacement"))
                    .EndSubCommand()

                    .BeginSubCommand("checkformation")
                        .WithDescription("Run the template's FormationSpec detector on the idol block you're looking at.")
                        .HandleWith(CommandFeedback.Wrap(IdolPlacementCommands.HandleCheckFormation, "idol/checkformation"))
                    .EndSubCommand()

                    .BeginSubCommand("formation")
                        .WithDescription("Place a 4-idol formation around you. Args: <templateId> <tier> <side> [yOffset]")
                        .WithArgs(ap.Word("templateId"), ap.Word("tier"), ap.Int("side"), ap.OptionalInt("yOffset", 0))
                        .HandleWith(CommandFeedback.Wrap(IdolPlacementCommands.HandleFormation, "idol/formation"))
                    .EndSubCommand()

                    .BeginSubCommand("placeshape")
                        .WithDescription("Place an idol template shape as a chiseled block at your target. Optional 3rd arg rotation (0..3, default 0) rotates the canonical voxels 0/90/180/270 deg CW around Y -- needed for multiblock authoring where you want to mirror the canonical layout.")
                        .WithArgs(ap.OptionalWord("templateId"), ap.OptionalWord("quality"), ap.OptionalInt("rotation", 0))
                        .HandleWith(CommandFeedback.Wrap(IdolPlacementCommands.HandlePlaceShape, "idol/placeshape"))
                    .EndSubCommand()

                    // ===== DEBUG / SCORE =====
                    .BeginSubCommand("score")
                        .WithDescription("Show the match score of the targeted chiseled block against a template.")
                        .WithArgs(ap.OptionalWord("templateId"))
                        .HandleWith(CommandFeedback.Wrap(IdolPlacementCommands.HandleShowScore, "idol/showscore"))
                    .EndSubCommand()

                    .BeginSubCommand("debug")
                        .WithDescription("Dump detailed voxel debug info for the targeted block.")
                        .HandleWith(CommandFeedback.Wrap(IdolGuideCommands.HandleDebugVoxels, "idol/debugvoxels"))
                    .EndSubCommand()

                    // ===== FORMATION / RITUAL =====
                    .BeginSubCommand("stage2")
                        .WithDescription("Try to complete Madness Consecration Stage 2 at the targeted block.")
                        .HandleWith(CommandFeedback.Wrap(IdolCaptureCommands.HandleStage2, "idol/stage2"))
                    .EndSubCommand()

                    .BeginSubCommand("setup")
                        .WithDescription("Full Stage 2 test setup: place focus + 4 idols at cardinal positions.")
                        .WithArgs(ap.OptionalWord("quality"))
                        .HandleWith(CommandFeedback.Wrap(IdolInventoryCommands.HandleFullSetup, "idol/fullsetup"))
                    .EndSubCommand()

                    .BeginSubCommand("materials")
                        .WithDescription("Give yourself a chisel + the raw materials needed to sculpt a specific idol.")
                        .WithArgs(ap.OptionalWord("templateId"), ap.OptionalInt("count", 0))
                        .HandleWith(CommandFeedback.Wrap(IdolInventoryCommands.HandleGiveMaterials, "idol/givemats"))
                    .EndSubCommand()

                    // ===== INSPECTION =====
                    .BeginSubCommand("guide")
                        .WithDescription("Diagnose why the chisel guide overlay is / isn't showing at the targeted block.")
                        .HandleWith(CommandFeedback.Wrap(IdolGuideCommands.HandleGuideDiagnose, "idol/guidediag"))
                    .EndSubCommand()

                    .BeginSubCommand("analyze")
                        .WithDescription("Report per-tier CheckNextTier / CheckRuinThreshold results for the targeted chiseled block.")
                        .WithArgs(ap.OptionalWord("templateId"))
                        .HandleWith(CommandFeedback.Wrap(IdolAnalyzeCommands.HandleAnalyze, "idol/analyze"))
                    .EndSubCommand()

                    // ===== SHIPWRIGHT =====
                    .BeginSubCommand("chargecorners")
                        .WithDescription("Flip all placed Shipwright corner totems within [radius] to charged.")
                        .WithArgs(ap.OptionalInt("radius", 0))
                        .HandleWith(CommandFeedback.Wrap(IdolChargeCommand.HandleChargeCorners, "idol/chargecorners"))
                    .EndSubCommand()

                    // ===== AUTO-CHISEL (DEV DEBUG) =====
                    .BeginSubCommand("autochisel")
                        .WithDescription("Diagnose all auto-chisel gates for the targeted idol block (dry-run).")
                        .HandleWith(CommandFeedback.Wrap(IdolAutoChiselDebugCommands.HandleDiagnose, "idol/autochisel"))
                        .BeginSubCommand("execute")
                            .WithDescription("Run auto-chisel against the targeted block, bypassing the GUI button.")
                            .HandleWith(CommandFeedback.Wrap(IdolAutoChiselDebugCommands.HandleExecute, "idol/autochisel/execute"))
                        .EndSubCommand()
                    .EndSubCommand()

                    // ===== PREP: place a chiseled block missing N voxels =====
                    .BeginSubCommand("prep")
                        .WithDescription("Place a chiseled block at your target that is canonical-minus-N voxels for a tier, primed for a single-chisel pop-off.")
                        .WithArgs(ap.OptionalWord("templateId"), ap.OptionalWord("tier"), ap.OptionalInt("missing", 0))
                        .HandleWith(CommandFeedback.Wrap(IdolPrepCommands.HandlePrep, "idol/prep"))
                    .EndSubCommand()

                    // ===== RUINED STATE (DEV) =====
                    .BeginSubCommand("ruin")
                        .WithDescription("Force IsRuined=true on the targeted RA idol chiseled block (dev-only).")
                        .HandleWith(CommandFeedback.Wrap(IdolRuinCommands.HandleRuin, "idol/ruin"))
                    .EndSubCommand()
                    .BeginSubCommand("unruin")
                        .WithDescription("Clear IsRuined on the targeted RA idol chiseled block (dev-only escape hatch).")
                        .HandleWith(CommandFeedback.Wrap(IdolRuinCommands.HandleUnruin, "idol/unruin"))
                    .EndSubCommand()

                    // ===== MASTERY OVERRIDE =====
                    .BeginSubCommand("mastery")
                        .WithDescription("Inspect or override per-template mastery progression.")
                        .BeginSubCommand("show")
                            .WithDescription("Show mastery tier and pop-off counters. Args: [templateId]")
                            .WithArgs(ap.OptionalWord("templateId"))
                            .HandleWith(CommandFeedback.Wrap(IdolMasteryCommands.HandleMasteryShow, "idol/mastery/show"))
                        .EndSubCommand()
                        .BeginSubCommand("set")
                            .WithDescription("Force mastery tier. Args: <tier> [templateId]")
                            .WithArgs(ap.Word("tier"), ap.OptionalWord("templateId"))
                            .HandleWith(CommandFeedback.Wrap(IdolMasteryCommands.HandleMasterySet, "idol/mastery/set"))
                        .EndSubCommand()
                        .BeginSubCommand("jump")
                            .WithDescription("Set tier AND sync pop-off counters. Args: <tier> [templateId]")
                            .WithArgs(ap.Word("tier"), ap.OptionalWord("templateId"))
                            .HandleWith(CommandFeedback.Wrap(IdolMasteryCommands.HandleMasteryJump, "idol/mastery/jump"))
                        .EndSubCommand()
                        .BeginSubCommand("reset")
                            .WithDescription("Reset mastery tier and counters for all templates.")
                            .HandleWith(CommandFeedback.Wrap(IdolMasteryCommands.HandleMasteryReset, "idol/mastery/reset"))
                        .EndSubCommand()
                    .EndSubCommand()

                    // ===== CAPTURE CHISELED BLOCK =====
                    .BeginSubCommand("capture")
                        .WithDescription("Capture the targeted chiseled block as the given tier's canonical shape. One capture = one tier; other tiers are preserved.")
                        .WithArgs(ap.Word("templateId"), ap.Word("tier"))
                        .HandleWith(CommandFeedback.Wrap(IdolCaptureCommands.HandleCaptureTemplate, "idol/capture"))
                    .EndSubCommand()

                    // Mirror an already-captured template's voxels along X/Y/Z. Lets multiblock
                    // idol authors fix "one side of my multiblock has reversed orientation" without
                    // re-sculpting.
                    .BeginSubCommand("mirror-capture")
                        .WithDescription("Mirror an already-captured template's voxels along X/Y/Z. Fixes multiblock segments that were chiseled from the opposite side of the multiblock plane without requiring a re-sculpt.")
                        .WithArgs(ap.Word("templateId"), ap.Word("axis"))
                        .HandleWith(CommandFeedback.Wrap(IdolCaptureCommands.HandleMirrorCapture, "idol/mirror-capture"))
                    .EndSubCommand()

                    // Multiblock author flow: capture the targeted chiseled block as one
                    // wireframe snapshot of a multiblock subcomponent. Composes the storage
                    // template id {templateId}-{subcomponentId} and maps step (1..4) to the
                    // novice/practiced/skilled/master tier slot.
                    .BeginSubCommand("capture-multi")
                        .WithDescription("Capture the targeted chiseled block as a multiblock subcomponent's wireframe-step snapshot. Composes {templateId}-{subcomponentId} as the synthetic template id and maps step 1-4 to the novice/practiced/skilled/master tier slots.")
                        .WithArgs(ap.Word("templateId"), ap.Word("subcomponentId"), ap.Int("step"))
                        .HandleWith(CommandFeedback.Wrap(IdolCaptureMultiCommands.HandleCaptureMulti, "idol/capture-multi"))
                    .EndSubCommand()

                    // ===== MULTIBLOCK DIAGNOSTICS (DEV) =====
                    .BeginSubCommand("multiblock")
                        .BeginSubCommand("check")
                            .WithDescription("Run the multiblock validator against the targeted chiseled block. Prints anchor pos, all expected slot positions, and the validation result (Valid / NotACandidate / one of seven failure modes with details).")
                            .HandleWith(CommandFeedback.Wrap(IdolMultiblockCommands.HandleMultiblockCheck, "idol/multiblock/check"))
                        .EndSubCommand()

                        .BeginSubCommand("force-commit")
                            .WithDescription("Stamp the targeted chiseled block's multiblock state by running the pre-lock matcher against the given manifest, then attempt to fire the cascade. Pops off the multiblock if all four sibling blocks are at W4 by stamp-end.")
                            .WithArgs(ap.Word("multiblockId"))
                            .HandleWith(CommandFeedback.Wrap(IdolMultiblockCommands.HandleForceCommit, "idol/multiblock/force-commit"))
                        .EndSubCommand()

                        .BeginSubCommand("state")
                            .WithDescription("Dump the MultiblockManifestRegistry contents (every registered manifest with subcomponents + offsets). Useful when a multiblock idol's Patterns-tab row isn't appearing -- confirms the manifest loaded successfully.")
                            .HandleWith(CommandFeedback.Wrap(IdolMultiblockCommands.HandleMultiblockState, "idol/multiblock/state"))
                        .EndSubCommand()
                    .EndSubCommand()

                    // ===== ZONE DEBUG =====
                    .BeginSubCommand("zones")
                        .WithDescription("List every registered ward zone with geometry + grace status.")
                        .HandleWith(CommandFeedback.Wrap(IdolZonesCommands.HandleZones, "idol/zones"))
                    .EndSubCommand()

                    // ===== GLOW DEBUG =====
                    .BeginSubCommand("debugglow")
                        .WithDescription("Inspect the full glow pipeline for the targeted idol block.")
                        .HandleWith(CommandFeedback.Wrap(IdolGlowDebugCommands.HandleDebugGlow, "idol/debugglow"))
                    .EndSubCommand()

                    .BeginSubCommand("cleanglow")
                        .WithDescription("Remove stale idol glow in a radius around you (default 30).")
                        .WithArgs(ap.OptionalInt("radius", 30))
                        .HandleWith(CommandFeedback.Wrap(IdolGlowDebugCommands.HandleCleanGlow, "idol/cleanglow"))
                    .EndSubCommand()

                    // ===== LIGHT PROBE =====
                    .BeginSubCommand("probelight")
                        .WithDescription("Read server-side light values at the aimed block.")
                        .HandleWith(CommandFeedback.Wrap(IdolGlowDebugCommands.HandleProbeLight, "idol/probelight"))
                    .EndSubCommand()

                    // ===== WARD-ZONE FX TEST =====
                    // Fires a synthetic Enter + Exit event pair for the calling player.
                    // Used to iterate on FX assets without having to physically enter +
                    // exit a ward plane.
                    .BeginSubCommand("wardfx")
                        .WithDescription("Ward-zone FX test hooks.")
                        .BeginSubCommand("test")
                            .WithDescription("Fire a synthetic Enter/Exit event pair at your feet to exercise the ward FX path.")
                            .HandleWith(CommandFeedback.Wrap(IdolWardFxCommands.HandleWardFxTest, "idol/wardfx/test"))
                        .EndSubCommand()
                    .EndSubCommand()

                .EndSubCommand();

            // Reached only after the whole chain above has been built, because the DevMode check
            // returns earlier. An entry here in the server log confirms the idol test tree exists.
            sapi.Logger.Notification("[RenteVo] Idol test commands registered under /ra idol.");
        }
    }
}
