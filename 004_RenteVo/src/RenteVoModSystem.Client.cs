/*
 * Sets up the client half of the mod at startup. StartClientSide loads per-profile preferences,
 * starts a client memory snapshot scheduler, registers the shared RitualNetwork on the client, and
 * creates and registers HUD dialogs and renderers. It then runs a long list of patch installers
 * and binds hotkeys. Server state arrives as sync packets, and their handlers copy the data into
 * client caches; the clue, idol and spirit-journey handlers record the cache before applying a
 * packet so they can compare old and new state and announce progress in chat. The Grimoire, config
 * and idol-legend dialogs open and close through toggle helpers, and ToggleGrimoire asks the
 * server for fresh syncs on every open.
 */
namespace RenteVo {

    using System;
    using System.Collections.Generic;
    using Vintagestory.API.Common;
    using Vintagestory.API.Client;
    using Vintagestory.API.Config;

    using RenteVo.Systems;
    using RenteVo.Config;
    using RenteVo.Gui;
    using RenteVo.Idol;
    using RenteVo.Totem;
    using RenteVo.Celestial;
    using RenteVo.Shipwright;
    using RenteVo.Compat;
    using RenteVo.Rendering;
    public partial class RenteVoModSystem : ModSystem
    {
        public override void StartClientSide(ICoreClientAPI capi)
        {
            // Runs the base setup first, then wires everything else; most later steps read Config,
            // ClientPrefs or RitualNet, so ClientPrefs and RitualNet must be assigned before the
            // handlers and HUDs below use them.
            base.StartClientSide(capi);
            // Load client-side visual preferences (per profile, not part of
            // the shared server config).
            ClientPrefs = RitualClientPrefs.Load(capi);
            // Client memory snapshot scheduler, independent of the server one.
            try
            {
                // Provider registration and scheduler construction share one try block: if either
                // throws, the error is logged and client startup carries on without periodic
                // client memory logging.
                Diagnostics.MemorySnapshotProviders.RegisterClientSide();
                ClientMemoryScheduler = new Diagnostics.MemorySnapshotScheduler(
                    capi,
                    "client",
                    Config.MemorySnapshotIntervalHours,
                    Config.MemorySnapshotTopN,
                    Config.MemorySnapshotEnabled);
            }
            catch (Exception ex)
            {
                // Only the exception type and message are logged; the stack trace is dropped, and
                // nothing is rethrown.
                Mod.Logger.Error(
                    $"[RenteVo] Client memory snapshot scheduler " +
                    $"failed to start: {ex.GetType().Name}: {ex.Message}. " +
                    $"Periodic [RA:mem] client logging will be unavailable.");
            }

            // Re-register network channel for the client side.
            if (RitualNet == null)
            {
                // An existing RitualNet instance is reused if one is already set; a new one is
                // created only when the field is null, so RitualNet is non-null from here on.
                RitualNet = new RitualNetwork();
            }
            // Client receivers must be registered before any event below is subscribed, because
            // every handler in this method relies on packets arriving through this channel.
            RitualNet.RegisterClientSide(capi);

            // Anchor-contract client receivers.
            Anchor.AnchorSubsystem.InitClient(capi, RitualNet);

            // Register the Ritual Altar HUD.
            hudRitualAltar = new HudRitualAltar(capi, RitualNet);
            // Each HUD is constructed and registered at once, except the blackout and ward-zone
            // overlays, which are built next but registered only after the patch installers
            // further down.
            capi.Gui.RegisterDialog(hudRitualAltar);
            // Unified sanctification HUD.
            hudSanctificationRitual = new HudSanctificationRitual(capi, RitualNet);
            capi.Gui.RegisterDialog(hudSanctificationRitual);

            // Boat-block-grace HUD.
            hudBoatBlockGrace = new HudBoatBlockGrace(capi);
            capi.Gui.RegisterDialog(hudBoatBlockGrace);

            // Oar-rowing HUD.
            hudOarRowing = new HudOarRowing(capi, RitualNet);
            capi.Gui.RegisterDialog(hudOarRowing);

            // Wheel-rudder HUD.
            hudWheelRudder = new HudWheelRudder(capi, RitualNet);
            capi.Gui.RegisterDialog(hudWheelRudder);

            // Blackout overlay; registered with the GUI further down.
            hudBlackoutOverlay = new HudBlackoutOverlay(capi, RitualNet);

            // Ward zone overlay; registered with the GUI further down.
            hudWardZoneOverlay = new HudWardZoneOverlay(capi, RitualNet);

            // Totem buff HUD.
            hudTotemBuffBar = new HudTotemBuffBar(capi, RitualNet);
            capi.Gui.RegisterDialog(hudTotemBuffBar);

            if (RitualNet != null)
            {
                // Reacts only when the packet reports entering a ley-line zone; leaving a zone is
                // ignored. The vignette depends on the client preference, but the particles always
                // spawn on entry.
                RitualNet.LeyLineZoneTransitionReceived += pkt =>
                {
                    if (!pkt.Entered) return;
                    if (ClientPrefs.EnableLeyLineEntryVignette)
                    {
                        // The glow HUD instance is not stored; anything it does must start from
                        // its constructor.
                        new HudLeyLineEntryGlow(capi);
                    }
                    SpawnLeyLineEntryParticles(capi);
                };
            }

            if (RitualNet != null)
            {
                // Each commitment offer either gets an automatic reply or opens a selection
                // dialog, never both.
                RitualNet.CommitmentOfferReceived += offer =>
                {
                    if (ClientPrefs.SuppressIdolSelectionPopups)
                    {
                        // With popups suppressed, the offer's coordinates are echoed straight back
                        // with ChosenTemplateId set to an empty string, and no dialog is shown.
                        RitualNet.SendCommitmentResponse(new TemplateCommitmentResponsePacket
                        {
                            X = offer.X,
                            Y = offer.Y,
                            Z = offer.Z,
                            ChosenTemplateId = ""
                        });
                        return;
                    }
                    // Closes the first open commitment dialog it finds before a new one opens, so
                    // a newer offer replaces an older dialog instead of stacking on top of it.
                    foreach (GuiDialog dialog in capi.Gui.OpenedGuis)
                    {
                        if (dialog is GuiDialogTemplateCommitment existing)
                        {
                            existing.TryClose();
                            break;
                        }
                    }
                    new GuiDialogTemplateCommitment(capi, offer, RitualNet).TryOpen();
                };
            }

            // The chisel guide, its three hotkeys, the ghost-mode installer and the footprint
            // renderer all exist only when this config flag is on; when it is off, ChiselGuide and
            // FootprintGuide stay unassigned by this method.
            if (Config.EnableIdolChiselGuide)
            {
                ChiselGuide = new IdolChiselGuideRenderer(capi, IdolTemplates);
                ChiselGuide.Start();
                // Every change to the guide's view state runs the auto-open check, so the view
                // state acts as the shared hub between the renderer and the legend logic.
                ChiselGuide.ViewState.Changed += () => OnGuideViewStateChangedForAutoOpen(capi);

                capi.Input.RegisterHotKey("rentevo-idollegend",
                    Lang.Get("rentevo:idollegend-hotkey", "Show Idol Legend"),
                    GlKeys.L, HotkeyType.GUIOrOtherControls);
                // Logs each press, then returns false when no template is active, which leaves the
                // key unhandled; otherwise it toggles the legend for the active template.
                capi.Input.SetHotKeyHandler("rentevo-idollegend", _ =>
                {
                    Mod.Logger.Notification("[RenteVo] Idol-legend hotkey pressed; ActiveTemplate="
                        + (ChiselGuide?.ActiveTemplate?.TemplateId ?? "<none>"));
                    if (ChiselGuide?.ActiveTemplate == null) return false;
                    ToggleIdolLegend(capi, ChiselGuide.ActiveTemplate, ChiselGuide.ViewState);
                    return true;
                });
                IdolLegendKeyContentionNotice.Install(capi);

                capi.Input.RegisterHotKey("rentevo-idolslice-up",
                    Lang.Get("rentevo:idolslice-up-hotkey", "Idol guide: slice layer up"),
                    GlKeys.PageUp, HotkeyType.GUIOrOtherControls);
                // Slice shifting needs both an active template and slice mode; the page keys step
                // the slice centre by +1 or -1 layer.
                capi.Input.SetHotKeyHandler("rentevo-idolslice-up", _ =>
                {
                    if (ChiselGuide?.ActiveTemplate == null) return false;
                    if (!ChiselGuide.ViewState.SliceMode) return false;
                    ChiselGuide.ViewState.ShiftSliceCenter(1);
                    return true;
                });

                capi.Input.RegisterHotKey("rentevo-idolslice-down",
                    Lang.Get("rentevo:idolslice-down-hotkey", "Idol guide: slice layer down"),
                    GlKeys.PageDown, HotkeyType.GUIOrOtherControls);
                capi.Input.SetHotKeyHandler("rentevo-idolslice-down", _ =>
                {
                    if (ChiselGuide?.ActiveTemplate == null) return false;
                    if (!ChiselGuide.ViewState.SliceMode) return false;
                    ChiselGuide.ViewState.ShiftSliceCenter(-1);
                    return true;
                });

                // The ghost-mode installer and the footprint renderer get the same ViewState
                // object, so toggles made through one are seen by the other and by the chisel
                // guide.
                MicroBlockGhostModeInstaller.Install(capi, ChiselGuide.ViewState);
                // The footprint toggle is seeded from config before the footprint renderer is
                // created and started.
                ChiselGuide.ViewState.SetFootprintsEnabled(Config.MultiblockFootprintGuideDefaultOn);
                FootprintGuide = new MultiblockFootprintRenderer(capi, MultiblockManifests, IdolTemplates, ChiselGuide.ViewState);
                FootprintGuide.Start();
            }
            // Runs whether or not the chisel guide is enabled, so ChiselGuide is passed as null
            // when the config flag above is off.
            HotbarScrollInterceptInstaller.Install(capi, ChiselGuide);
            PlacementPreview = new RenteVo.Shipwright.Fixtures.DormantPlacementPreviewRenderer(capi);
            PlacementPreview.Start();

            // The two overlays constructed earlier are registered here, after the placement
            // preview has started.
            capi.Gui.RegisterDialog(hudBlackoutOverlay);
            capi.Gui.RegisterDialog(hudWardZoneOverlay);

            GearRenderPatchInstaller.Install(capi);
            // Called right after the gear render patch is installed, on an overlay that is already
            // registered.
            hudWardZoneOverlay.InitLockedGear();

            // Each installer below is a self-contained hook; most take the client API, a few take
            // only the logger or nothing.
            RenteVo.Compat.ChiselSuiteCompatInstaller.Install(capi);
            RenteVo.Compat.ChiselToolModesNullGuardInstaller.Install(capi);
            RenteVo.Shipwright.Patches.RayTraceForSelectionPatchInstaller.Install(capi.Logger);
            RenteVo.Shipwright.Patches.AwakenedOarCarveHideInstaller.Install(capi);
            RenteVo.Shipwright.Patches.AwakenedSailMastHideInstaller.Install(capi);
            RenteVo.Shipwright.Patches.SelectionOutlinePatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.BoatBlockGracePatchInstaller.Install(capi.Logger);
            RenteVo.Shipwright.Patches.ShipPerishRatePatchInstaller.InstallClient(capi);
            RenteVo.Shipwright.Patches.ShipFirepitInvPacketDimFixPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipSendBlockEntityPacketChokepointInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipRenderAnchorSubBlockPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.MiniDimStaleMeshDrawFixInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ChunkyShipInterpolatorCatchupPatch.Install(capi);
            RenteVo.Shipwright.Patches.EntityShapeRendererShipOffsetPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipItemRenderSpinDampenerPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipAudioAnchorPatchInstaller.Install(capi);
            // Binds ship diagnostics to the client API partway through the patch list, between the
            // audio and particle anchor patches.
            RenteVo.Shipwright.Util.ShipDiagnostics.BindClient(capi);
            RenteVo.Shipwright.Patches.ShipParticleAnchorPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipWeatherParticleHeightmapPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipAnimationAnchorPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipBeRendererAnchorE1Installer.Install(capi);
            RenteVo.Shipwright.Patches.ShipBeRendererAnchorE2Installer.Install(capi);
            RenteVo.Shipwright.Patches.ShipBeRendererAnchorE3Installer.Install(capi);
            RenteVo.Shipwright.Patches.ShipBeRendererAnchorE4Installer.Install(capi);
            RenteVo.Shipwright.Patches.ShipBeRendererAnchorE5Installer.Install(capi);
            RenteVo.Shipwright.Patches.ShipMechBlockRendererAnchorInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipMechSubclassPrefixInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipWindmillWindReadPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipMiniDimSoundAnchorInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipBucketFillFromBlockPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipChiselDisplacesLiquidsPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipLiquidFlowGateInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipHelveHammerAnvilLookupInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipMechRegistrationProbeInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipCameraCompensationInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipBeRendererSubBlockTranslateInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipDialogRangeAnchorPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipDoorCollisionPatchClientInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipTrapDoorAudioPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipBlockColorTintPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipSuggestedHVOrientationPatchInstaller.InstallClient();
            RenteVo.Shipwright.Patches.ShipChestPlacementPatchInstaller.InstallClient();
            RenteVo.Shipwright.Patches.ShipClientRelightBoundsExpansionPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipBedSeatPositionPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipSeatableUpdatePassengerSafetyPatch.Install(capi);
            RenteVo.Shipwright.Patches.ShipBedRespawnPatchInstaller.Install(capi);
            RenteVo.Shipwright.Patches.ShipRotateablePlaceablePatchInstaller.InstallClient();
            RenteVo.Shipwright.Patches.ShipInlinePlacementPatchInstaller.InstallClient();
            RenteVo.Shipwright.Patches.ShipWateringCanRefillPatchInstaller.InstallClient(capi);
            RenteVo.Shipwright.Patches.ShipGroundCheckPatchInstaller.InstallClient(capi);
            RenteVo.Shipwright.Patches.ShipBlockAccessorOverloadPatchInstaller.InstallClient();
            RenteVo.Shipwright.Patches.ShipGroundStorageCreateStoragePatchInstaller.InstallClient(capi);
            RenteVo.Shipwright.Util.ClientRenderFrameCounter.Install(capi);

            // A developer key, K by default: it marks a lurch against the second item of the ship
            // event log's active target and echoes the returned text in chat.
            capi.Input.RegisterHotKey("ralurchmark",
                Lang.Get("rentevo:lurchmark-hotkey", "Mark ship lurch (RA dev)"),
                GlKeys.K, HotkeyType.GUIOrOtherControls);
            capi.Input.SetHotKeyHandler("ralurchmark", _ =>
            {
                string feedback = RenteVo.Shipwright.Commands.ShipLurchCommand.MarkLurch(
                    RenteVo.Shipwright.Util.ShipEventLog.ActiveTarget.Item2, null);
                capi.ShowChatMessage(feedback);
                return true;
            });
            // An interval of 0 makes the frame-trace callback run on every client game tick,
            // passing the world's elapsed milliseconds.
            capi.Event.RegisterGameTickListener(dt =>
            {
                RenteVo.Shipwright.Util.ShipRenderFrameTrace.OnClientTick(capi.World, capi.World.ElapsedMilliseconds);
            }, 0);
            // The two client commands read the API through static fields, so they can reach it
            // only after these assignments.
            RenteVo.Shipwright.Commands.ShipPoseDumpClientCommand.Capi = capi;
            RenteVo.Shipwright.Commands.ShipSmoothingInfoCommand.Capi = capi;
            RenteVo.Shipwright.Util.ClientSideRiderCarry.Install(capi);

            greenFlashVfx = new GreenFlashRenderer(capi, RitualNet);
            leylineFogVfx = new LeylineFogRenderer(capi);
            leylineAuroraVfx = new LeylineAuroraRenderer(capi);
            ConstellationRegistry.LoadFromAssets(capi);
            ConstellationPools.LoadFromAssets(capi);
            // The renderer is kept in an instance field and also published through the
            // ConstellationSky property.
            constellationSky = new ConstellationSkyRenderer(capi, RitualNet);
            ConstellationSky = constellationSky;
            astralGuideVfx = new AstralGuideFx(capi, RitualNet);
            cloudMelter = new CloudMelter(capi, RitualNet);
            shipMapHeal = new ShipMapHealSystem(capi, RitualNet);
            astralWitnessFx = new AstralWitnessFx(capi, RitualNet);
            WitnessCache = new ClientWitnessCache(RitualNet);
            PendingAnswers = new ClientPendingAnswers(capi, RitualNet);

            ClueCache = new ClientClueStateCache();
            // Compares clue state before and after each sync. Stages and ids are recorded first,
            // because ApplySync overwrites the cache and the old values would be lost.
            RitualNet.ClueSyncReceived += packet =>
            {
                int previousCount = ClueCache.TotalClueCount;
                var previousStages = new Dictionary<string, int>();
                var previousClueIds = new HashSet<string>();
                foreach (string ritualId in ClueCache.RitualIds)
                {
                    foreach (ClueStateEntry entry in ClueCache.GetCluesForRitual(ritualId))
                    {
                        previousStages[entry.ClueId] = entry.CurrentStage;
                        previousClueIds.Add(entry.ClueId);
                    }
                }

                // After the snapshot, the packet is applied and the new total is read; both counts
                // are needed for the new-clue test below.
                ClueCache.ApplySync(packet);
                int newCount = ClueCache.TotalClueCount;

                // The first sync after login only captures the baseline.
                if (!_clueInitialSyncDone)
                {
                    // The first sync after login only records a baseline, so clues the player
                    // already had are not announced as new when they log in.
                    _clueInitialSyncDone = true;
                    return;
                }

                // Advancement counts only clues that existed before this sync and whose stage
                // rose; clues that are new in this packet have no old stage and are skipped.
                bool advanced = false;
                foreach (string ritualId in ClueCache.RitualIds)
                {
                    foreach (ClueStateEntry entry in ClueCache.GetCluesForRitual(ritualId))
                    {
                        if (previousStages.TryGetValue(entry.ClueId, out int oldStage) && entry.CurrentStage > oldStage)
                        {
                            advanced = true;
                            break;
                        }
                    }
                    if (advanced) break;
                }

                // A new clue takes priority: if the total grew, only the new-clue message is shown
                // and the method returns, even if another clue also advanced. Example: before,
                // clue A is at stage 1 with total 1; after, A is at stage 2 and B is new with
                // total 2, so only the new-clue text appears.
                if (newCount > previousCount)
                {
                    // Finds the ritual of the first clue whose id was not in the old set; if none
                    // is found, newRitualId stays null and the generic text is used.
                    string newRitualId = null;
                    foreach (string ritualId in ClueCache.RitualIds)
                    {
                        foreach (ClueStateEntry entry in ClueCache.GetCluesForRitual(ritualId))
                        {
                            if (!previousClueIds.Contains(entry.ClueId))
                            {
                                newRitualId = entry.RitualId;
                                break;
                            }
                        }
                        if (newRitualId != null) break;
                    }

                    string message;
                    if (!string.IsNullOrEmpty(newRitualId))
                    {
                        string key = "rentevo:notify-new-clue-" + newRitualId;
                        string localized = Lang.Get(key);
                        // A per-ritual text is used only when Lang.Get returns something other
                        // than the key itself; a result equal to the key counts as untranslated
                        // and falls back to the generic line.
                        message = localized != key
                            ? localized
                            : Lang.Get("rentevo:notify-new-clue", "A cryptic diagram stirs your memory... check your Grimoire.");
                    }
                    else
                    {
                        message = Lang.Get("rentevo:notify-new-clue", "A cryptic diagram stirs your memory... check your Grimoire.");
                    }
                    capi.ShowChatMessage(message);
                    return;
                }

                if (advanced)
                {
                    // An advance posts two chat lines and starts the advancement glow; this branch
                    // runs only when the clue count did not grow.
                    capi.ShowChatMessage(Lang.Get("rentevo:notify-clue-advanced",
                        "Something shifts in your understanding... a new layer of the diagram reveals itself."));
                    capi.ShowChatMessage(Lang.Get("rentevo:notify-clue-cooldown",
                        "The knowledge needs time to settle. Further insight will not come for a while."));
                    TriggerClueAdvancementGlow(capi);
                }
            };

            IdolCache = new ClientIdolStateCache();
            // Compares mastery tiers before and after each idol sync and tracks whether any
            // pattern was known before the sync, to choose which chat notices to show.
            RitualNet.IdolSyncReceived += packet =>
            {
                bool hadPatterns = IdolCache.HasAnyKnownPatterns;
                var previousTiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (IdolStateEntry entry in IdolCache.Entries)
                {
                    if (!string.IsNullOrEmpty(entry.TemplateId))
                    {
                        // A missing or empty tier is stored as novice, so templates with no
                        // recorded tier compare as the lowest tier.
                        previousTiers[entry.TemplateId] = string.IsNullOrEmpty(entry.MasteryTier) ? "novice" : entry.MasteryTier;
                    }
                }

                IdolCache.ApplySync(packet);
                bool hasPatterns = IdolCache.HasAnyKnownPatterns;

                // As with clues, the first idol sync only sets the baseline, and nothing is
                // announced for it.
                if (!_idolInitialSyncDone)
                {
                    _idolInitialSyncDone = true;
                    return;
                }

                bool leveledUp = false;
                IReadOnlyList<string> tierOrder = IdolMasteryTracker.GetTierOrder();
                foreach (IdolStateEntry entry in IdolCache.Entries)
                {
                    if (string.IsNullOrEmpty(entry.TemplateId)) continue;

                    string newTier = string.IsNullOrEmpty(entry.MasteryTier) ? "novice" : entry.MasteryTier;
                    // A template seen for the first time in this sync also counts as novice
                    // before. Example: old novice and new adept give a level-up whenever
                    // IndexOfTier puts adept after novice in the tier order.
                    string oldTier = previousTiers.TryGetValue(entry.TemplateId, out string storedTier) ? storedTier : "novice";
                    if (IndexOfTier(tierOrder, newTier) > IndexOfTier(tierOrder, oldTier))
                    {
                        // The display name uses the template's lang key when the template and key
                        // exist; otherwise the raw template id is shown.
                        IdolTemplate template = IdolTemplates.Get(entry.TemplateId);
                        string displayName = template != null && !string.IsNullOrEmpty(template.DisplayNameLangKey)
                            ? Lang.Get(template.DisplayNameLangKey)
                            : entry.TemplateId;
                        string tierName = Lang.Get("rentevo:mastery-tier-" + newTier);
                        // One chat message, optional vignette and particle burst fire for each
                        // template that moved up, so several level-ups in one sync give several
                        // notices.
                        capi.ShowChatMessage(Lang.Get("rentevo:notify-mastery-levelup", displayName, tierName));
                        if (ClientPrefs.EnableMasteryLevelupVignette)
                        {
                            new HudMasteryLevelupGlow(capi);
                        }
                        SpawnMasteryLevelupParticles(capi);
                        leveledUp = true;
                    }
                }

                // Learning a first pattern shows its own notice and returns, skipping the generic
                // update line; level-up notices from the loop above have already been shown by
                // then.
                if (!hadPatterns && hasPatterns)
                {
                    capi.ShowChatMessage(Lang.Get("rentevo:notify-first-pattern",
                        "You have learned an idol pattern! Check the Patterns tab in your Grimoire."));
                    return;
                }
                // The generic growth notice appears only when patterns were already known, nothing
                // leveled up and the Grimoire is closed.
                if (hadPatterns && !leveledUp && !IsGrimoireOpen(capi))
                {
                    capi.ShowChatMessage(Lang.Get("rentevo:notify-idol-update",
                        "Your idol crafting knowledge has grown... check your Grimoire."));
                }
            };
            // The idol sync is requested only after the handler is attached, so the reply is
            // handled and becomes the baseline.
            RitualNet?.RequestIdolSync();

            ResonanceCache = new ClientResonanceCache();
            // Resonance, shipyard survey, clue survey and totem mastery syncs are copied straight
            // into their caches and produce no notices.
            RitualNet.ResonanceSyncReceived += packet => ResonanceCache.ApplySync(packet);

            ShipyardSurveyCache = new ClientShipyardSurveyCache();
            RitualNet.ShipyardSurveyReceived += packet => ShipyardSurveyCache.ApplySync(packet);

            ClueSurveyCache = new ClientClueSurveyCache();
            RitualNet.ClueSurveyReceived += packet => ClueSurveyCache.ApplySync(packet);

            JourneyCache = new ClientSpiritJourneyCache();
            // Hint tiers are recorded per totem type, case-insensitively, before the packet is
            // applied, so raised tiers can be detected.
            RitualNet.JourneySyncReceived += packet =>
            {
                var previousHintTiers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (SpiritJourneyEntry entry in JourneyCache.AllEntries)
                {
                    previousHintTiers[entry.TotemTypeId] = entry.HintTier;
                }

                JourneyCache.ApplySync(packet);

                // An empty snapshot means there was no earlier data, so that sync is absorbed
                // silently and works as the journey baseline.
                if (previousHintTiers.Count > 0)
                {
                    foreach (SpiritJourneyEntry entry in JourneyCache.AllEntries)
                    {
                        if (previousHintTiers.TryGetValue(entry.TotemTypeId, out int oldTier) && entry.HintTier > oldTier)
                        {
                            // At most one hint notice is posted per sync, because the handler
                            // returns after the first raised tier.
                            capi.ShowChatMessage(Lang.Get("rentevo:notify-hint-revealed",
                                "Something stirs at the edge of your awareness... check your Grimoire."));
                            return;
                        }
                    }
                }
            };

            TotemMasteryCache = new ClientTotemMasteryCache();
            RitualNet.TotemMasterySyncReceived += packet => TotemMasteryCache.ApplySync(packet);

            capi.Input.RegisterHotKey("rentevo-grimoire",
                Lang.Get("rentevo:grimoire-hotkey", "Open Ritual Grimoire"),
                GlKeys.G, HotkeyType.GUIOrOtherControls);
            // The Grimoire key does nothing and returns false until at least one clue is known;
            // the HUD icon below calls ToggleGrimoire without this check.
            capi.Input.SetHotKeyHandler("rentevo-grimoire", _ =>
            {
                if (ClueCache == null || !ClueCache.HasAnyClues) return false;
                ToggleGrimoire(capi);
                return true;
            });

            // Registered with GlKeys.Unknown, so the settings key has no default binding; the
            // escape-menu button installed below offers another way to open settings.
            capi.Input.RegisterHotKey("rentevo-config",
                Lang.Get("rentevo:config-hotkey", "RenteVo Settings"),
                GlKeys.Unknown, HotkeyType.CharacterControls);
            capi.Input.SetHotKeyHandler("rentevo-config", _ =>
            {
                ToggleConfigDialog(capi);
                return true;
            });
            EscapeMenuConfigButtonInstaller.Install(capi);
            GrimoireVtml.Install(capi);

            // Always-on persistent HUD button.
            hudGrimoireIcon = new HudGrimoireIcon(capi, ClueCache, IdolCache, () => ToggleGrimoire(capi));
            // The icon gets the clue and idol caches plus a callback to ToggleGrimoire, so
            // clicking it takes the same path as the hotkey.
            capi.Gui.RegisterDialog(hudGrimoireIcon);

            if (Config.WaypointIconReloadHealEnabled)
            {
                WaypointIconReloadHeal.Install(capi);
            }

            if (Config.ForceTextureReloadOnJoin)
            {
                // The listener id is set after registration but read inside the callback; that
                // works because the callback first runs 2000 ms later, when the id is already
                // assigned.
                long listenerId = 0L;
                listenerId = capi.Event.RegisterGameTickListener(dt =>
                {
                    // The listener unregisters itself on its first call, so the texture reload
                    // runs only once per join.
                    capi.Event.UnregisterGameTickListener(listenerId);
                    // Reloading needs the concrete ClientMain; if capi.World is some other type, a
                    // warning is logged and nothing is reloaded.
                    if (capi.World is Vintagestory.Client.NoObf.ClientMain clientMain)
                    {
                        clientMain.ReloadTextures();
                        Mod.Logger.Notification("[RenteVo] ForceTextureReloadOnJoin: texture atlases re-uploaded (asset registry untouched).");
                        return;
                    }
                    Mod.Logger.Warning("[RenteVo] ForceTextureReloadOnJoin: could not cast capi.World to ClientMain; reload skipped.");
                }, 2000);
            }

            Mod.Logger.Notification("[RenteVo] Client-side loaded (HUD wired, Grimoire ready, Phase 5 Part C).");
        }

        /// <summary>
        /// Scans the open GUIs for any Grimoire dialog; the idol sync handler uses it to skip the
        /// generic notice while the Grimoire is on screen.
        /// </summary>
        private static bool IsGrimoireOpen(ICoreClientAPI capi)
        {
            foreach (GuiDialog dialog in capi.Gui.OpenedGuis)
            {
                if (dialog is GuiDialogGrimoire) return true;
            }
            return false;
        }

        /// <summary>
        /// Closes the Grimoire if it is open. Otherwise it asks the server for clue, idol, journey
        /// and totem-mastery syncs and opens the dialog at once; replies arrive later through the
        /// sync handlers and update the caches the dialog holds.
        /// </summary>
        private void ToggleGrimoire(ICoreClientAPI capi)
        {
            if (grimoireDialog != null && grimoireDialog.IsOpened())
            {
                grimoireDialog.TryClose();
                return;
            }

            RitualNet?.RequestClueSync();
            RitualNet?.RequestIdolSync();
            RitualNet?.RequestJourneySync();
            RitualNet?.RequestTotemMasterySync();

            // Opening needs both the clue and idol caches; if either is null, the sync requests
            // have still gone out but no dialog opens.
            if (ClueCache == null || IdolCache == null) return;

            // Marks current clue and idol state as seen each time the Grimoire opens.
            ClueCache.MarkSeen();
            IdolCache.MarkSeen();

            // The dialog is built once and reused; the cache objects passed in at that moment are
            // the ones it keeps.
            if (grimoireDialog == null)
            {
                grimoireDialog = new GuiDialogGrimoire(capi, ClueCache, ScrollClues, IdolCache, IdolTemplates,
                    ResonanceCache, JourneyCache, TotemMasteryCache, WitnessCache);
            }
            grimoireDialog.TryOpen();
        }

        // Shared by the hotkey, the escape-menu button and the HUD cog so all
        // open paths use the same dialog instance.
        public static void ToggleConfigDialog(ICoreClientAPI capi)
        {
            // A null API is ignored. An open instance is closed; otherwise the single instance is
            // created on first use and opened.
            if (capi == null) return;

            if (ConfigDialogInstance != null && ConfigDialogInstance.IsOpened())
            {
                ConfigDialogInstance.TryClose();
                return;
            }
            if (ConfigDialogInstance == null)
            {
                ConfigDialogInstance = new GuiDialogRitualConfig(capi);
            }
            ConfigDialogInstance.TryOpen();
        }

        /// <summary>
        /// Toggles by searching open GUIs instead of keeping a field: the first open legend found
        /// is closed, and otherwise a new legend is built for the given template and view state.
        /// </summary>
        private static void ToggleIdolLegend(ICoreClientAPI capi, IdolTemplate template, ChiselGuideViewState viewState)
        {
            foreach (GuiDialog dialog in capi.Gui.OpenedGuis)
            {
                if (dialog is GuiDialogIdolLegend legend)
                {
                    legend.TryClose();
                    return;
                }
            }
            new GuiDialogIdolLegend(capi, template, viewState).TryOpen();
        }
    }
}
