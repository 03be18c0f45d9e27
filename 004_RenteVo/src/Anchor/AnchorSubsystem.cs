/*
 * Static wiring for the Astral Anchor subsystem, holding the server's signature ledger, network
 * registry and signature generator as shared static state. On the common side it registers the
 * AstralAnchor block-entity behavior and attaches it to the chiseled block once assets are
 * finalized. InitServer must run before anything else does work: it creates the three state
 * objects, subscribes to idol activation and deactivation and to save-game load and save, and
 * registers commands. Idol activation binds or reuses a signature, registers the placement and
 * stamps the registry's record back onto the block; deactivation marks the record removed or
 * ruined. DisposeStatic undoes the subscriptions and resets every static back to its default.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Commands;
using RenteVo.Config;
using RenteVo.Idol;
using RenteVo.Systems;
using RenteVo.Util;

#nullable enable

namespace RenteVo.Anchor
{
    /// <summary>Orchestrator for the Astral Anchor foundation subsystem.</summary>
    public static class AnchorSubsystem
    {
        /// <summary>
        /// Set only by InitServer and cleared by DisposeStatic; every event handler reads it into a
        /// local and returns early when it is null.
        /// </summary>
        private static ICoreServerAPI? _sapi;

        /// <summary>
        /// The registry, ledger and generator are created together in InitServer and nulled
        /// together in DisposeStatic; TryBindCore refuses to run unless all three are present.
        /// </summary>
        private static AnchorNetworkRegistry? _registry;
        private static AnchorSignatureLedger? _ledger;
        private static AnchorSignatureGenerator? _generator;

        /// <summary>Session registry. Null until
        /// <see cref="InitServer"/> runs.</summary>
        public static AnchorNetworkRegistry? Registry => _registry;

        /// <summary>The bound-signature ledger. Null until <see cref="InitServer"/> runs.</summary>
        public static AnchorSignatureLedger? Ledger => _ledger;

        #region Common-side

        /// <summary>
        /// Registers the <c>AstralAnchor</c> block-entity behavior type.
        /// </summary>
        public static void InitCommon(ICoreAPI api)
        {
            // The literal here must equal BEBehaviorAnchor.BehaviorName, because OnAssetsFinalize
            // attaches the behavior under that constant and matches existing entries by it.
            api.RegisterBlockEntityBehaviorClass("AstralAnchor", typeof(BEBehaviorAnchor));
        }

        /// <summary>
        /// Attaches the <c>AstralAnchor</c> <see cref="BEBehaviorAnchor"/> behavior to the
        /// <c>game:chiseledblock</c> block. Runs on <c>AssetsFinalize</c>; does nothing if
        /// the behavior is already attached.
        /// </summary>
        public static void OnAssetsFinalize(ICoreAPI api)
        {
            // If the chiseled block cannot be resolved, the method logs a warning and returns, so
            // no anchor behavior exists anywhere this session.
            Block? chiseledbk = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
            if (chiseledbk == null)
            {
                ModLog.Warn(api.Logger,
                    "[anchor] AssetsFinalize: could not resolve game:chiseledblock; "
                    + "anchor behavior not attached.");
                return;
            }
            // A null behavior array is treated as empty, so the block then ends up with a
            // one-element array holding only the anchor behavior.
            BlockEntityBehaviorType[] existing = chiseledbk.BlockEntityBehaviors
                ?? Array.Empty<BlockEntityBehaviorType>();
            foreach (BlockEntityBehaviorType behavior in existing)
            {
                // Null entries are skipped rather than compared, so a sparse array does not stop
                // the duplicate check.
                if (behavior != null && behavior.Name == BEBehaviorAnchor.BehaviorName)
                {
                    return;  // Already attached this session; idempotent.
                }
            }
            // The array is grown by one and the anchor entry appended last; for example two
            // existing behaviors give a length-3 array with the anchor at index 2, keeping the
            // original order intact.
            BlockEntityBehaviorType[] augmented = new BlockEntityBehaviorType[existing.Length + 1];
            Array.Copy(existing, augmented, existing.Length);
            augmented[existing.Length] = new BlockEntityBehaviorType
            {
                Name = BEBehaviorAnchor.BehaviorName,
                properties = null
            };
            chiseledbk.BlockEntityBehaviors = augmented;
            ModLog.Info(api.Logger,
                $"[anchor] Attached {BEBehaviorAnchor.BehaviorName} behavior to "
                + $"{"game:chiseledblock"} (now {augmented.Length} BE behaviors).");
        }

        #endregion

        #region Server-side

        /// <summary>Wire up the foundation's server side.</summary>
        public static void InitServer(ICoreServerAPI sapi, RitualNetwork? net)
        {
            // Throws before any state is created, so a null API leaves the subsystem fully
            // uninitialized.
            _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));

            _ledger = new AnchorSignatureLedger();
            _registry = new AnchorNetworkRegistry();

            // Only the celestial visibility rule (max-altitude gate) is wired.
            _generator = new AnchorSignatureGenerator(
                CelestialGlyphVisibility.ForRegistry(RenteVoModSystem.Config.Anchor.SignatureMinMaxAltitudeDeg),
                new Random());

            // Anchor networking; skipped when no network channel is given.
            net?.RegisterAnchorServerSide(sapi);

            // The delegates are stored in fields so that DisposeStatic can remove the exact
            // instances that were added here.
            _activatedHandler = HandleIdolActivated;
            _deactivatedHandler = HandleIdolDeactivated;
            RitualIdolEvents.OnIdolActivated += _activatedHandler;
            RitualIdolEvents.OnIdolDeactivated += _deactivatedHandler;

            _saveLoadedHandler = LoadFromSave;
            _worldSaveHandler = SaveToSave;
            sapi.Event.SaveGameLoaded += _saveLoadedHandler;
            sapi.Event.GameWorldSave += _worldSaveHandler;

            // Command registration happens after the ledger and registry exist, so commands
            // registered here can read them through the public properties.
            AnchorFoundationCommands.Register(sapi);

            ModLog.Info(sapi.Logger, "[anchor] Foundation initialized (server).");
        }

        // Event handlers stored for symmetric -= in DisposeStatic.
        private static Action<IdolActivatedEventArgs>? _activatedHandler;
        private static Action<IdolDeactivatedEventArgs>? _deactivatedHandler;
        private static Action? _saveLoadedHandler;
        private static Action? _worldSaveHandler;

        /// <summary>Client-side anchor wiring. No-op when <paramref name="net"/> is null.</summary>
        public static void InitClient(ICoreClientAPI capi, RitualNetwork? net)
        {
            net?.RegisterAnchorClientSide(capi);
        }

        /// <summary>Static teardown for tests/reload.</summary>
        public static void DisposeStatic()
        {
            if (_activatedHandler != null)
            {
                RitualIdolEvents.OnIdolActivated -= _activatedHandler;
                _activatedHandler = null;
            }
            if (_deactivatedHandler != null)
            {
                RitualIdolEvents.OnIdolDeactivated -= _deactivatedHandler;
                _deactivatedHandler = null;
            }
            // Save-game handlers can only be removed through the server API, so they are
            // unsubscribed only while _sapi is set, but the stored delegates are cleared either
            // way.
            if (_sapi != null)
            {
                if (_saveLoadedHandler != null) _sapi.Event.SaveGameLoaded -= _saveLoadedHandler;
                if (_worldSaveHandler != null) _sapi.Event.GameWorldSave -= _worldSaveHandler;
            }
            _saveLoadedHandler = null;
            _worldSaveHandler = null;

            // The seam properties are reset to the same defaults as their initializers: an
            // always-energized stub for ley-line energy and null for wounds and echoes.
            AnchorEvents.Reset();
            LeylineEnergy = new AlwaysEnergizedStub();
            Wounds = null;
            Echoes = null;

            _generator = null;
            _registry = null;
            _ledger = null;
            _sapi = null;
        }

        /// <summary>
        /// Stamps (or re-stamps) the binding signature and owner uid on an anchor ItemStack
        /// when it pops off the in-world block. Never throws and never prevents the drop.
        /// </summary>
        public static void TryStampSignatureAtPopOff(ICoreServerAPI sapi, ItemStack stack, BlockPos pos, string playerUid)
        {
            // Null API, stack or position returns silently, leaving the drop unchanged; a null
            // player uid is treated as the empty string throughout.
            if (sapi == null || stack == null || pos == null) return;

            // Latitude comes from the calendar at the block's Z coordinate; the uid passed here
            // also selects which owned anchors feed the glyph pool.
            if (!TryBindCore(sapi.World.Calendar.OnGetLatitude(pos.Z), playerUid ?? "",
                    out string signature, out string reason))
            {
                ModLog.Warn(sapi.Logger,
                    $"[anchor] Pop-off signature binding failed at {pos}: {reason}");
                return;
            }
            // Attributes are written only after a successful bind; on failure the stack drops
            // unmarked.
            stack.Attributes.SetString("anchorSignature", signature);
            stack.Attributes.SetString("anchorOwnerUid", playerUid ?? "");
            ModLog.RitualEvent(sapi.Logger, "anchor-bind", $"signature '{signature}' bound for {playerUid ?? "(nobody)"} at {pos}");
        }

        /// <summary>
        /// The shared on-place / fallback-bind path: generate + burn a signature for a
        /// latitude + owner. The glyph pool is collected from the owner's active anchors
        /// (empty when there is no owner).
        /// </summary>
        public static bool TryBindCore(double latitude, string ownerUid, out string signature, out string reason)
        {
            // Out values are preset so every early return hands back an empty signature and the
            // not-initialized reason; TryGenerate overwrites the reason on its own failures.
            signature = "";
            reason = "anchor foundation not initialized";
            if (_generator == null || _ledger == null || _registry == null)
            {
                return false;
            }

            System.Collections.Generic.HashSet<string> pool;
            // With an owner, the pool comes from that owner's non-destroyed records; with no owner
            // an empty record list is passed, so the pool is whatever CollectGlyphPool builds from
            // nothing.
            if (!string.IsNullOrEmpty(ownerUid))
            {
                System.Collections.Generic.IReadOnlyList<AnchorRecord> ownedRecords =
                    _registry.GetOwnedBy(ownerUid, includeDestroyed: false);
                pool = AnchorSignatureGenerator.CollectGlyphPool(ownedRecords);
            }
            else
            {
                pool = AnchorSignatureGenerator.CollectGlyphPool(System.Array.Empty<AnchorRecord>());
            }

            AnchorConfig cfg = RenteVoModSystem.Config.Anchor;
            // IsBurned is handed to the generator as its taken-check, and the signature is burned
            // only after generation succeeds, so a failed attempt leaves the ledger unchanged.
            if (!_generator.TryGenerate(latitude, pool, cfg,
                    isTaken: _ledger.IsBurned, out signature, out reason))
            {
                return false;
            }
            _ledger.Burn(signature);
            return true;
        }

        /// <summary>
        /// The idol-machinery side: when an anchor-templated idol activates, register the
        /// network placement and stamp the signature/owner/tier/hotspot onto the block.
        /// </summary>
        private static void HandleIdolActivated(IdolActivatedEventArgs args)
        {
            // The static is copied to a local so the rest of the handler works with one reference
            // even if DisposeStatic clears the field.
            ICoreServerAPI? sapi = _sapi;
            if (sapi == null || _registry == null || _ledger == null) return;

            var be = args.Behavior?.Blockentity as BlockEntity;
            // A null Behavior also yields a null block entity here, which is why Behavior can be
            // dereferenced with ! further down.
            if (be == null || args.Pos == null) return;

            BEBehaviorAnchor? anchor = be.GetBehavior<BEBehaviorAnchor>();
            if (anchor == null) return;

            // A block that already carries a signature skips binding and reuses it; only an
            // unsigned anchor goes through the fallback below.
            string signature = anchor.Signature;
            if (string.IsNullOrEmpty(signature))
            {
                // Fallback: the anchor has no signature yet -- generate + burn now so the
                // idol still joins the network.
                IdolTemplate? template = RenteVoModSystem.IdolTemplates?.Get(args.Behavior?.TemplateId ?? "");
                // The fallback runs only for idols whose template resolves and is marked as an
                // anchor; otherwise the idol is not registered at all.
                if (template == null || !template.IsAnchor) return;
                if (!TryBindCore(sapi.World.Calendar.OnGetLatitude(args.Pos.Z), anchor.OwnerUid,
                        out signature, out string bindReason))
                {
                    ModLog.Warn(sapi.Logger,
                        $"[anchor] Fallback binding failed at {args.Pos}: {bindReason}");
                    return;
                }
                ModLog.RitualEvent(sapi.Logger, "anchor-bind", $"fallback-bound '{signature}' at {args.Pos} "
                    + $"(owner '{anchor.OwnerUid}', reason {args.Reason})");
            }
            // The signature reaches the ledger's Burn whether it came from the block or from the
            // fallback bind, which has already burned it once inside TryBindCore.
            _ledger.Burn(signature);

            // The tier comes from the idol's last pop-off tier, not from the block's stored Tier.
            int tier = IdolTiers.TierToLevel(args.Behavior!.LastPopOffTier);
            string hotspotKey = anchor.HotspotKey;
            // When the block has no hotspot key, one is derived from the world seed, the block's X
            // and Z, and the configured ley-line tile size and jitter.
            if (string.IsNullOrEmpty(hotspotKey))
            {
                RitualConfig cfg = RenteVoModSystem.Config;
                hotspotKey = LeyLineSystem.GetHotspotKey(sapi.World.Seed, args.Pos.X, args.Pos.Z,
                    cfg.LeyLineTileSize, cfg.LeyLineJitter);
            }

            // The current calendar TotalDays is passed with the placement, and the record the
            // registry returns is what gets stamped back onto the block below.
            AnchorNetworkRegistry.PlacementOutcome outcome = _registry.RegisterPlacement(
                signature, args.Pos.X, args.Pos.Y, args.Pos.Z,
                anchor.OwnerUid, hotspotKey, tier, sapi.World.Calendar.TotalDays, out AnchorRecord? record);

            switch (outcome)
            {
                case AnchorNetworkRegistry.PlacementOutcome.New:
                    // A New outcome during a load means the block held anchor data the registry
                    // lacked, so it is logged as a divergence instead of a placement.
                    if (args.Reason == IdolActivationReason.Load)
                    {
                        ModLog.Warn(sapi.Logger,
                            $"[anchor] Registry had no record for '{signature}' at {args.Pos} on load -- rebuilt from block (divergence).");
                    }
                    else
                    {
                        ModLog.RitualEvent(sapi.Logger, "anchor-place", $"'{signature}' placed at {args.Pos} "
                        + $"(owner '{record!.OwnerUid}', k={_registry.CountPlaced(record.OwnerUid)})");
                    }
                    break;
                case AnchorNetworkRegistry.PlacementOutcome.Reactivated:
                    ModLog.RitualEvent(sapi.Logger, "anchor-place", $"'{signature}' re-placed at {args.Pos} (reactivated; "
                        + $"k={_registry.CountPlaced(record!.OwnerUid)})");
                    break;
                case AnchorNetworkRegistry.PlacementOutcome.MovedDivergence:
                    ModLog.Warn(sapi.Logger,
                        $"[anchor] Live record for '{signature}' moved to {args.Pos} "
                        + "without a break event -- trusting the newest placement.");
                    break;
                // For Rehydrated, the only step taken is to push the freshly computed tier into
                // the existing record.
                case AnchorNetworkRegistry.PlacementOutcome.Rehydrated:
                    _registry.TryUpdateTier(signature, tier);
                    break;
            }

            // The block is re-stamped only when one of the four fields differs from the record,
            // because StampAnchorData marks the block entity dirty.
            if (anchor.Signature != record!.Signature
                || anchor.OwnerUid != record.OwnerUid
                || anchor.Tier != record.Tier
                || anchor.HotspotKey != record.HotspotKey)
            {
                anchor.StampAnchorData(record.Signature, record.OwnerUid, record.Tier, record.HotspotKey);
            }
        }

        /// <summary>Registry bookkeeping when an anchor-templated idol tears down.</summary>
        private static void HandleIdolDeactivated(IdolDeactivatedEventArgs args)
        {
            ICoreServerAPI? sapi = _sapi;
            if (sapi == null || _registry == null || args.Pos == null) return;

            // Only the Ruined reason counts as destroyed; every other deactivation reason marks
            // the record as removed instead.
            bool destroyed = args.Reason == IdolDeactivationReason.Ruined;
            // The log line is written only when a record actually exists at that position.
            if (_registry.TryMarkDestroyedAt(args.Pos.X, args.Pos.Y, args.Pos.Z, destroyed, out AnchorRecord? marked)
                && marked != null)
            {
                ModLog.RitualEvent(sapi.Logger, "anchor-remove", $"'{marked.Signature}' {(destroyed ? "ruined" : "removed")} at {args.Pos} (owner '{marked.OwnerUid}', "
                    + $"k={_registry.CountPlaced(marked.OwnerUid)}, "
                    + $"k_peak={_registry.PeakSinceClean(marked.OwnerUid)})");
            }
        }

        /// <summary>
        /// Ledger and registry load independently, and either one falls back to a fresh null
        /// snapshot when its envelope fails to load; an exception thrown while loading the ledger
        /// skips the registry load and is only logged.
        /// </summary>
        private static void LoadFromSave()
        {
            ICoreServerAPI? sapi = _sapi;
            if (sapi == null || _ledger == null || _registry == null) return;

            try
            {
                if (SaveEnvelopeIO.TryLoad(sapi, LedgerSaveKey, LedgerSchemaVersion,
                        out AnchorLedgerSnapshot snapshot, out string error))
                {
                    _ledger.LoadSnapshot(snapshot);
                    ModLog.Info(sapi.Logger, $"[anchor] Ledger loaded ({_ledger.Count} signature(s)).");
                }
                else
                {
                    _ledger.LoadSnapshot(null);
                    ModLog.Info(sapi.Logger, "[anchor] Ledger starts fresh: " + error);
                }

                if (SaveEnvelopeIO.TryLoad(sapi, RegistrySaveKey, RegistrySchemaVersion,
                        out AnchorRegistrySnapshot regSnapshot, out string regError))
                {
                    _registry.LoadSnapshot(regSnapshot);
                    ModLog.Info(sapi.Logger, $"[anchor] Registry loaded ({regSnapshot?.Records?.Count ?? 0} record(s)).");
                }
                else
                {
                    _registry.LoadSnapshot(null);
                    ModLog.Info(sapi.Logger, "[anchor] Registry starts fresh: " + regError);
                }
            }
            catch (Exception ex)
            {
                ModLog.Error(sapi.Logger, "[anchor] Load failed non-fatally: " + ex.Message);
            }
        }

        /// <summary>
        /// Both saves are attempted in turn, so a reported ledger failure does not stop the
        /// registry save; only a thrown exception skips what remains.
        /// </summary>
        private static void SaveToSave()
        {
            ICoreServerAPI? sapi = _sapi;
            if (sapi == null || _ledger == null || _registry == null) return;

            try
            {
                if (!SaveEnvelopeIO.TrySave(sapi, LedgerSaveKey, _ledger.ToSnapshot(),
                        LedgerSchemaVersion, out _, out string error))
                {
                    ModLog.Error(sapi.Logger, "[anchor] Ledger save failed: " + error);
                }
                if (!SaveEnvelopeIO.TrySave(sapi, RegistrySaveKey, _registry.ToSnapshot(),
                        RegistrySchemaVersion, out _, out string regError))
                {
                    ModLog.Error(sapi.Logger, "[anchor] Registry save failed: " + regError);
                }
            }
            catch (Exception ex)
            {
                ModLog.Error(sapi.Logger, "[anchor] Save failed non-fatally: " + ex.Message);
            }
        }

        #endregion

        #region Foundation seam properties

        /// <summary>
        /// Ley-line energy source for anchors. Defaults to the <see cref="AlwaysEnergizedStub"/>.
        /// </summary>
        public static ILeylineEnergyView? LeylineEnergy { get; set; } = new AlwaysEnergizedStub();

        /// <summary>Wound provider; default null.</summary>
        public static IWoundLedgerView? Wounds { get; set; }

        /// <summary>Echo provider; default null.</summary>
        public static IEchoLedgerView? Echoes { get; set; }

        /// <summary>Save-game keys for the persisted anchor data plane.</summary>
        private const string LedgerSaveKey = "rentevo:anchorledger";
        /// <summary>
        /// Each schema version is passed to SaveEnvelopeIO on both save and load under its matching
        /// key, so the two calls always use the same value.
        /// </summary>
        private const int LedgerSchemaVersion = 1;
        private const string RegistrySaveKey = "rentevo:anchorregistry";
        private const int RegistrySchemaVersion = 1;

        /// <summary>Public read-only view of the registry.</summary>
        public static IAnchorNetworkView? Network => _registry;

        #endregion
    }
}
