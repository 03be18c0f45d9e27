/*
 * Runs the server-side handling for chiseled micro blocks that are being carved into idols. Block
 * breaks are handled at once, while block uses are collected into a dirty set with the player who
 * used them. A 200 ms tick snapshots that set and sends each position down one path, chosen by its
 * behaviours: a neighbour cascade re-check, multiblock segment locking and step tracking, idol
 * tier auto-advance or ruin detection, or a commitment offer sent to the player. The player's
 * reply comes back through HandleCommitmentResponse, which records a dismissal or binds the block
 * to a single template or to a multiblock manifest segment. Pop-off builds an idol item stack from
 * the block's ids and voxels, removes the block, and gives the stack to the player or drops it.
 * Start must run before any work happens, and Dispose removes what Start added and drops pending
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Gui;
using RenteVo.Systems;
using RenteVo.Totem;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Idol
{
    /// <summary>
    /// Apart from the injected API, template registry and network channel, its mutable state is
    /// only the pending dirty queue with its player attribution, the per-site log budgets and the
    /// diagnostic counters; everything else is read from block entity behaviours when a position is
    /// processed.
    /// </summary>
    public class IdolPopOffHandler : IDisposable
    {
        private readonly ICoreServerAPI _sapi;
        private readonly IdolTemplateRegistry _registry;
        /// <summary>
        /// Used only to send commitment offers to a player.
        /// </summary>
        private readonly RitualNetwork _ritualNet;

        // Callback exceptions are swallowed so a fault at one chisel
        // position can't jam the whole per-position queue. Every swallowed
        // throw is logged through a per-site budget and counted here.
        public long Diag_PopOffTickThrows;
        /// <summary>
        /// Shared by both cascade call sites, the neighbour re-check and the step-4 trigger, while
        /// each site keeps its own log budget.
        /// </summary>
        public long Diag_CascadeThrows;

        /// <summary>
        /// Id returned by RegisterGameTickListener in Start; Dispose needs it to unregister the
        /// tick.
        /// </summary>
        private long _tickListenerId;

        /// <summary>
        /// Joins a manifest id and a segment id into one offer id, e.g. manifest "m" and segment
        /// "s" give "m::s"; TryParseSegmentOfferId splits at its first occurrence.
        /// </summary>
        private const string SegmentOfferSeparator = "::";

        /// <summary>
        /// The budget decides on each call. Emit writes the detail, Announce writes a single notice
        /// that the budget is spent, and any other verdict writes nothing. The callers increment
        /// the diagnostic counters themselves, so counting goes on after logging stops.
        /// </summary>
        private void LogSwallowedThrow(LogBudget budget, string tag, string detail)
        {
            switch (budget.Next())
            {
                case LogVerdict.Emit:
                    _sapi.Logger.Error($"[RenteVo][RA:idol/{tag}] {detail}");
                    break;
                // Written once when the budget runs out, so the log says why the errors stop
                // appearing while the counters keep rising.
                case LogVerdict.Announce:
                    _sapi.Logger.Error(
                        $"[RenteVo][RA:idol/{tag}] throw budget of " +
                        $"{budget.Budget} lines spent; this path runs once per dirty chisel " +
                        $"position, so a systematic fault would repeat on every tick. Further " +
                        $"throws are counted only in Diag_PopOffTickThrows / Diag_CascadeThrows.");
                    break;
            }
        }

        // Dirty positions accumulate between ticks so each position is
        // processed once per tick, not once per BlockUsed event.
        private readonly HashSet<BlockPos> _dirtyPositions = new HashSet<BlockPos>();

        // Per-site catch budgets, so a hot site can't exhaust the cap of the others.
        private readonly LogBudget _tickThrowBudget = new LogBudget(3, 0L);
        /// <summary>
        /// Covers throws from the neighbour walk in WalkAdjacentForCascadeReCheck.
        /// </summary>
        private readonly LogBudget _cascadeRecheckThrowBudget = new LogBudget(3, 0L);
        /// <summary>
        /// Covers throws from the step-4 trigger in ProcessDirtyMultiblockBlock.
        /// </summary>
        private readonly LogBudget _cascadeTriggerThrowBudget = new LogBudget(3, 0L);

        // Per-position player attribution captured when a position is queued.
        private readonly Dictionary<BlockPos, string> _dirtyPlayerMap = new Dictionary<BlockPos, string>();

        /// <summary>
        /// Only stores the dependencies; no event is subscribed and no tick runs until Start is
        /// called.
        /// </summary>
        public IdolPopOffHandler(ICoreServerAPI sapi, IdolTemplateRegistry registry, RitualNetwork ritualNet)
        {
            _sapi = sapi;
            _registry = registry;
            _ritualNet = ritualNet;
        }

        /// <summary>
        /// Meant to be called once per instance: each call adds another pair of event subscriptions
        /// and another tick listener, which would make every position be processed more than once.
        /// </summary>
        public void Start()
        {
            _sapi.Event.BreakBlock += OnBreakBlock;
            _sapi.Event.DidUseBlock += OnDidUseBlock;
            _tickListenerId = _sapi.Event.RegisterGameTickListener(OnTick, 200);
        }

        /// <summary>
        /// Undoes exactly what Start registered.
        /// </summary>
        public void Dispose()
        {
            _sapi.Event.BreakBlock -= OnBreakBlock;
            _sapi.Event.DidUseBlock -= OnDidUseBlock;
            _sapi.Event.UnregisterGameTickListener(_tickListenerId);
            // Pending positions are discarded rather than processed.
            _dirtyPositions.Clear();
            _dirtyPlayerMap.Clear();
        }

        /// <summary>
        /// Public hook for external systems to queue a position for
        /// processing on the next tick without going through the
        /// DidUseBlock path.
        /// </summary>
        public void MarkPositionDirty(BlockPos pos, string? playerUid)
        {
            // A null position is ignored, so callers need no guard of their own.
            if (pos == null) return;

            // BlockPos is mutable and is used as a hash-set and dictionary key, so a copy is
            // stored; if the caller later changed its own instance, the stored key would not
            // change with it.
            var copy = pos.Copy();
            _dirtyPositions.Add(copy);
            // A null or empty uid leaves any attribution already queued for the same position in
            // place, so the most recent non-empty uid is the one used.
            if (!string.IsNullOrEmpty(playerUid))
            {
                _dirtyPlayerMap[copy] = playerUid;
            }
        }

        // --- Event handlers ---

        private void OnBreakBlock(IServerPlayer byPlayer, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling)
        {
            // Breaks are handled right away instead of being queued, because handling is a ref
            // parameter that only has effect during this event. Only micro blocks with voxel
            // content and a committed idol behaviour are intercepted; every other block breaks
            // normally.
            if (blockSel?.Position == null) return;

            // Registry may be empty on clients or before init
            if (_registry.Count == 0) return;

            // Reads the block entity that is still present at break time; its voxels and ids are
            // what a pop-off packs into the item.
            var be = _sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position);
            if (!(be is BlockEntityMicroBlock beMicro)) return;

            var cuboids = beMicro.VoxelCuboids;
            if (cuboids == null || cuboids.Count == 0) return;

            // A missing idol behaviour, or one that is not yet a committed idol, leaves the break
            // untouched.
            var bem = be.GetBehavior<BEBehaviorIdolTier>();
            if (bem != null && bem.IsRitualIdol)
            {
                // The bool result is not used here; the outcome shows only through handling and
                // through any pop-off that was done.
                TryBreakPopV3(blockSel.Position, beMicro, bem, byPlayer, ref handling);
                return;
            }
        }

        private void OnDidUseBlock(IServerPlayer byPlayer, BlockSelection blockSel)
        {
            // Null selections are ignored.
            if (blockSel?.Position == null) return;

            var be = _sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position);
            // Any micro block is queued, whatever its behaviours; the registry check and the
            // routing wait until OnTick.
            if (!(be is BlockEntityMicroBlock)) return;

            // Queue for processing on next tick
            _dirtyPositions.Add(blockSel.Position.Copy());
            // A second copy serves as the map key, and lookups later match the set entry by
            // position value. Several uses before the next tick leave one set entry, with the uid
            // of the last player who used the block.
            _dirtyPlayerMap[blockSel.Position.Copy()] = byPlayer.PlayerUID;
        }

        private void OnTick(float deltaTime)
        {
            // The empty queue is the common case and returns before any allocation. When the
            // registry is empty the method also returns before clearing, so queued positions wait
            // until templates are loaded.
            if (_dirtyPositions.Count == 0) return;

            // Registry may be empty on clients or before init
            if (_registry.Count == 0) return;

            // Snapshot then clear so events that land during processing
            // queue for the next tick.
            var toProcess = _dirtyPositions.ToList();
            // The map is copied because the original is cleared on the next lines while the copy
            // is still read during processing; handlers that run during processing add to the
            // fresh, empty collections.
            var toProcessPlayerMap = new Dictionary<BlockPos, string>(_dirtyPlayerMap);
            _dirtyPositions.Clear();
            _dirtyPlayerMap.Clear();

            // Each position is processed at most once per tick, in the set's enumeration order.
            foreach (var pos in toProcess)
            {
                try
                {
                    // The snapshot map is passed so attribution stays tied to this batch.
                    ProcessDirtyBlock(pos, toProcessPlayerMap);
                }
                catch (Exception ex)
                {
                    // A bad position must not kill the rest of the tick's
                    // dirty list.
                    Diag_PopOffTickThrows++;
                    // The counter and the log call are the only record of the failure; the
                    // position is not queued again, so it is retried only when a new event marks
                    // it.
                    LogSwallowedThrow(_tickThrowBudget, "popoff-tick", $"error at {pos}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Order matters. For any micro block the neighbour cascade re-check runs first. Then
        /// placed assembly members stop, committed multiblock cells go to segment matching,
        /// committed idols go to tier advance and ruin checks, and all remaining blocks get a
        /// commitment check. The entity is read again because the block may have changed or gone
        /// since it was queued.
        /// </summary>
        private void ProcessDirtyBlock(BlockPos pos, Dictionary<BlockPos, string> playerMap)
        {
            var be = _sapi.World.BlockAccessor.GetBlockEntity(pos);
            if (!(be is BlockEntityMicroBlock beMicro)) return;

            // With no attribution, playerUid stays null; later paths then skip player messages,
            // offers and mastery.
            playerMap.TryGetValue(pos, out var playerUid);

            // A chisel next to a completed assembly re-checks its cascade.
            WalkAdjacentForCascadeReCheck(pos, playerUid);

            // Placed dormant/awakened members never get a new commitment.
            var dormantMember = be.GetBehavior<BEBehaviorDormantMultiblockMember>();
            // These cells stop only after the neighbour re-check above, so a member still triggers
            // its neighbours' cascade.
            if (dormantMember != null && dormantMember.IsMember)
            {
                return;
            }

            var multiBeh = be.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            // Multiblock cells are checked before the idol behaviour, so a block carrying both
            // behaviours is treated as a multiblock cell.
            if (multiBeh != null && multiBeh.IsCommitted)
            {
                ProcessDirtyMultiblockBlock(pos, beMicro, multiBeh, playerUid);
                return;
            }

            // Committed idols go to the auto-advance / ruin detection path.
            var v3Behavior = be.GetBehavior<BEBehaviorIdolTier>();
            // A committed idol never reaches the commitment offer.
            if (v3Behavior != null && v3Behavior.IsRitualIdol)
            {
                ProcessDirtyBlockV3(pos, beMicro, v3Behavior, playerUid);
                return;
            }

            // Commitment detection for fresh idols
            CheckAndOfferCommitment(pos, beMicro, v3Behavior, playerUid);
        }

        /// <summary>
        /// Looks at the six face neighbours. Each neighbour holding a multiblock cell with
        /// IsW4Complete set triggers the cascade dispatcher at that neighbour's position. The
        /// player may be null when no uid was recorded.
        /// </summary>
        private void WalkAdjacentForCascadeReCheck(BlockPos pos, string? playerUid)
        {
            var player = ResolvePlayer(playerUid);
            if (RenteVoModSystem.MultiblockManifests == null) return;

            // One position object is reused for every face, so the dispatcher gets a Copy;
            // otherwise it would keep an instance that the next iteration overwrites.
            var neighbour = new BlockPos(0, 0, 0, pos.dimension);
            foreach (var face in BlockFacing.ALLFACES)
            {
                neighbour.Set(pos.X + face.Normali.X, pos.Y + face.Normali.Y, pos.Z + face.Normali.Z);
                neighbour.dimension = pos.dimension;
                var neighbourBeh = _sapi.World.BlockAccessor.GetBlockEntity(neighbour)
                    ?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
                // Neighbours without the multiblock behaviour, or not marked complete, are skipped
                // quietly.
                if (neighbourBeh == null || !neighbourBeh.IsW4Complete) continue;

                try
                {
                    // Each complete neighbour triggers its own call, so a block touching two
                    // complete cells triggers the dispatcher twice.
                    MultiblockCascadeDispatcher.OnTrigger(_sapi, neighbour.Copy(), player);
                }
                catch (Exception ex)
                {
                    // A throw for one neighbour does not stop the walk over the remaining faces.
                    Diag_CascadeThrows++;
                    LogSwallowedThrow(_cascadeRecheckThrowBudget, "cascade-recheck",
                        $"T3 cascade re-check at {neighbour} (from dirty pos {pos}) " +
                        $"threw: {ex.Message}");
                }
            }
        }

        // ---- Multiblock dispatch -----------------------------------
        //
        // Process order, by current commitment state:
        //     segment id empty -> match against any segment; a match
        //                         binds segment, rotation and step
        //     rotation < 0     -> match pre-lock for the saved segment
        //                         (rotation resolution)
        //     otherwise        -> match post-lock for the saved segment
        //                         and rotation
        // Step 4 hands off to the cascade dispatcher.

        private void ProcessDirtyMultiblockBlock(BlockPos pos, BlockEntityMicroBlock beMicro,
                                                  BEBehaviorMultiblockSubcomponent multiBeh, string? playerUid)
        {
            // Runs one of three matches, chosen by how much of the commitment is already locked,
            // and writes back only the fields that match is allowed to change. It marks the entity
            // dirty only when something changed, and then triggers the cascade whenever the stored
            // step is 4.
            var mfReg = RenteVoModSystem.MultiblockManifests;
            if (mfReg == null) return;

            var manifest = mfReg.Get(multiBeh.MultiblockTemplateId);
            // A cell whose manifest id is unknown is logged at debug level and left as it is, so
            // it is logged again each time the block is used.
            if (manifest == null)
            {
                ModLog.Debug(_sapi.Logger,
                    $"Multiblock block at {pos} references " +
                    $"missing manifest '{multiBeh.MultiblockTemplateId}'.");
                return;
            }

            var cuboids = beMicro.VoxelCuboids;
            // Null cuboids stop here, but an empty list still goes to the matcher.
            if (cuboids == null) return;

            // An empty segment id means the commitment is still a bare manifest, as written by the
            // no-segment path of HandleMultiblockCommitment.
            bool weStillNeedSegment = string.IsNullOrEmpty(multiBeh.MultiblockSubcomponentId);
            // A segment can be set while rotation is still -1, e.g. when no player entity was
            // available to face at commit time.
            bool weStillNeedRotation = multiBeh.Rotation < 0;
            MultiblockMatchResult result;
            if (weStillNeedSegment)
            {
                // A null segment filter lets the matcher try every segment of the manifest.
                result = MultiblockSubcomponentMatcher.MatchPreLock(
                    cuboids, manifest, _registry, null);
            }
            else if (weStillNeedRotation)
            {
                result = MultiblockSubcomponentMatcher.MatchPreLock(
                    cuboids, manifest, _registry,
                    multiBeh.MultiblockSubcomponentId);
            }
            else
            {
                // Segment-preserving: never swaps piece shapes.
                result = MultiblockSubcomponentMatcher.MatchPostLock(
                    cuboids, manifest, _registry,
                    multiBeh.MultiblockSubcomponentId,
                    multiBeh.Rotation);
            }

            // Tracks whether any behaviour field changed, so the entity is marked dirty only when
            // there is something to sync.
            bool behaviorDirty = false;
            if (weStillNeedSegment)
            {
                // With no match the cell stays unlocked, and it is tried again the next time the
                // block is used.
                if (result.HasMatch)
                {
                    multiBeh.MultiblockSubcomponentId = result.SubcomponentId;
                    multiBeh.Rotation = result.Rotation;
                    multiBeh.WireframeStep = result.WireframeStep;
                    behaviorDirty = true;
                    ModLog.Debug(_sapi.Logger,
                        $"Multiblock W1-lock at {pos}: " +
                        $"sub='{result.SubcomponentId}' rotation={result.Rotation} " +
                        $"step={result.WireframeStep} player={playerUid ?? "?"}");
                }
            }
            else if (weStillNeedRotation)
            {
                if (result.HasMatch)
                {
                    // The saved segment is kept; only rotation and step are taken from the match.
                    multiBeh.Rotation = result.Rotation;
                    multiBeh.WireframeStep = result.WireframeStep;
                    behaviorDirty = true;
                    ModLog.Debug(_sapi.Logger,
                        $"Multiblock rotation-lock at {pos}: " +
                        $"sub='{multiBeh.MultiblockSubcomponentId}' " +
                        $"rotation={result.Rotation} step={result.WireframeStep} " +
                        $"player={playerUid ?? "?"}");
                }
            }
            else
            {
                // Locked, committed: advance to matched step (or idle).
                if (multiBeh.WireframeStep != result.WireframeStep)
                {
                    // The step can move down as well as up, e.g. from 3 back to 2 after voxels are
                    // carved away; the log word follows the direction.
                    int oldStep = multiBeh.WireframeStep;
                    multiBeh.WireframeStep = result.WireframeStep;
                    behaviorDirty = true;

                    string advanceVerb = result.WireframeStep > oldStep
                        ? "advanced" : "rewound";
                    ModLog.Debug(_sapi.Logger,
                        $"Multiblock {advanceVerb} at {pos}: " +
                        $"step {oldStep} -> {result.WireframeStep} " +
                        $"(sub='{multiBeh.MultiblockSubcomponentId}' " +
                        $"rotation={multiBeh.Rotation})");
                }
            }

            if (behaviorDirty)
            {
                // Passing true asks clients to redraw, so the new lock state and wireframe step
                // appear for players.
                beMicro.MarkDirty(true);
            }

            // Step 4: hand off to the cascade dispatcher.
            if (multiBeh.WireframeStep == 4)
            {
                // The check reads the stored step, not the result of this tick, so a cell already
                // at step 4 triggers the dispatcher again every time the position is processed.
                var player = ResolvePlayer(playerUid);
                try
                {
                    MultiblockCascadeDispatcher.OnTrigger(_sapi, pos, player);
                }
                catch (Exception ex)
                {
                    // The throw is counted in the same counter as the neighbour re-check, but
                    // logged through this site's own budget.
                    Diag_CascadeThrows++;
                    LogSwallowedThrow(_cascadeTriggerThrowBudget, "cascade-trigger",
                        $"MultiblockCascadeDispatcher.OnTrigger threw at {pos}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Centres both effects on the block. The anvil sound plays with randomised pitch, a range
        /// of 32 and a volume of 0.8, and cube particles start in a 0.6-block box around the centre
        /// with a mostly upward velocity of 0.3 to 1.0.
        /// </summary>
        private void PlayPopOffEffects(BlockPos pos)
        {
            var center = pos.ToVec3d().Add(0.5, 0.5, 0.5);
            _sapi.World.PlaySoundAt(
                new AssetLocation("game", "sounds/block/anvil-hit1"),
                center.X, center.Y, center.Z, null, true, 32f, 0.8f
            );

            var particles = new SimpleParticleProperties(
                20, 40,
                ColorUtil.ToRgba(255, 200, 200, 255),
                new Vec3d(center.X - 0.3, center.Y - 0.3, center.Z - 0.3),
                new Vec3d(center.X + 0.3, center.Y + 0.3, center.Z + 0.3),
                new Vec3f(-0.5f, 0.3f, -0.5f),
                new Vec3f(0.5f, 1.0f, 0.5f),
                1f, 0.3f, 0.1f, 0.3f,
                EnumParticleModel.Cube
            );
            _sapi.World.SpawnParticles(particles);
        }

        // --- Commitment detection ---

        private void CheckAndOfferCommitment(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier? behavior, string? playerUid)
        {
            // An offer needs an idol behaviour, a player uid, voxel content and at least one
            // resolvable material; if any is missing the method returns quietly.
            if (behavior == null) return;
            if (string.IsNullOrEmpty(playerUid)) return;

            var cuboids = beMicro.VoxelCuboids;
            if (cuboids == null || cuboids.Count == 0) return;

            // Extract material content
            var presentMaterials = GetMaterialBlockCodes(beMicro);
            // Material codes come from the micro block's block ids, so a carving made only of ids
            // the world cannot resolve has nothing to match.
            if (presentMaterials.Count == 0) return;

            // Skip if the player has dismissed THIS exact block set.
            int materialsHash = BEBehaviorIdolTier.ComputeMaterialsHash(beMicro.BlockIds);
            // A stored hash of zero means nothing was dismissed. Any other stored hash that equals
            // the current one means the player closed an offer for this same block set, so it is
            // not sent again for every use of the block.
            if (behavior.DismissedMaterialsHash != 0 && behavior.DismissedMaterialsHash == materialsHash)
            {
                return;
            }

            var player = ResolvePlayer(playerUid);
            if (player == null) return;

            // With the gate turned off, knowledgeSource stays null and every check that depends on
            // it below is skipped, so all templates and all segments count as known.
            IPatternKnowledgeSource? knowledgeSource = RenteVoModSystem.Config.EnforceIdolKnowledgeGate
                ? new ServerPatternKnowledgeSource(player, _sapi.World.Calendar.TotalHours)
                : null;

            var qualifying = new List<string>();
            var qualifyingNames = new List<string>();
            var manifests = RenteVoModSystem.MultiblockManifests;

            // Lazily evaluate gem-site eligibility — only paid for when a
            // qualifying gated template actually needs it.
            bool? gemSiteEligible = null;
            // Caches the result in the captured nullable, so the site check and its verbose log
            // run at most once per call, and only if a gem-site template gets that far.
            bool GemSiteEligible()
            {
                if (gemSiteEligible == null)
                {
                    gemSiteEligible = GemCarvingSite.IsEligible(_sapi, pos, out var why);
                    ModLog.Verbose(_sapi.Logger, $"[RenteVo] gem-site {pos}: " +
                        $"{(gemSiteEligible.Value ? "ELIGIBLE" : "blocked")} -- {why}");
                }
                return gemSiteEligible.Value;
            }

            foreach (var kvp in _registry.AllTemplates)
            {
                var template = kvp.Value;

                // The material check comes first, since it is the cheapest filter and rules out
                // most templates.
                if (!IdolValidator.MaterialsPresent(template.RequiredMaterials, presentMaterials)) continue;

                // Templates belonging to a manifest are offered through the manifest below.
                if (manifests?.GetManifestByTemplateId(template.TemplateId) != null)
                    continue;

                // Gem-site templates are filtered only by the site check; the knowledge check in
                // the else branch does not apply to them.
                if (template.RequiresGemCarvingSite)
                {
                    if (!GemSiteEligible())
                        continue;
                }
                else if (knowledgeSource != null &&
                    !GrimoireVisibilityPredicates.ShouldShowPatternRow(template.TemplateId, knowledgeSource))
                {
                    // Templates the player doesn't know about yet are excluded.
                    continue;
                }

                // The display name falls back to the raw template id when no translation exists.
                string displayName = Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
                qualifying.Add(template.TemplateId);
                qualifyingNames.Add(displayName);
            }

            // Also offer multiblock manifests whose unlocked subcomponents'
            // materials match the present blob.
            if (manifests != null)
            {
                // A manifest is offered once, under its bare id, if any of its first
                // unlockedSegmentCount subcomponents has all its materials present. For example,
                // with 4 segments and 2 unlocked, only segments 0 and 1 are tried. Choosing that
                // bare id later sends HandleCommitmentResponse into segment inference.
                foreach (var kvp in manifests.AllManifests)
                {
                    var manifest = kvp.Value;
                    if (knowledgeSource != null &&
                        !GrimoireVisibilityPredicates.ShouldShowPatternRow(manifest.MultiblockId, knowledgeSource))
                    {
                        continue;
                    }

                    int unlockedSegmentCount = knowledgeSource != null
                        ? GrimoireVisibilityPredicates.UnlockedSegmentCount(
                            knowledgeSource, manifest.MultiblockId, manifest.Subcomponents.Count)
                        : manifest.Subcomponents.Count;

                    bool manifestMatchedAnySub = false;
                    for (int i = 0; i < manifest.Subcomponents.Count && i < unlockedSegmentCount; i++)
                    {
                        var sub = manifest.Subcomponents[i];
                        var subTemplate = _registry.Get(sub.TemplateId);
                        if (subTemplate != null &&
                            IdolValidator.MaterialsPresent(subTemplate.RequiredMaterials, presentMaterials))
                        {
                            manifestMatchedAnySub = true;
                            break;
                        }
                    }

                    if (manifestMatchedAnySub)
                    {
                        string offerName = Lang.GetIfExists(manifest.DisplayNameLangKey) ?? manifest.MultiblockId;
                        qualifying.Add(manifest.MultiblockId);
                        qualifyingNames.Add(offerName);
                    }
                }
            }

            // Nothing is sent when no template or manifest qualifies, so the player sees no empty
            // offer.
            if (qualifying.Count == 0) return;

            // Ids and display names are parallel arrays: index i of one matches index i of the
            // other.
            var packet = new TemplateCommitmentOfferPacket
            {
                X = pos.X,
                Y = pos.Y,
                Z = pos.Z,
                TemplateIds = qualifying.ToArray(),
                DisplayNames = qualifyingNames.ToArray(),
            };

            // This runs each time the position is processed while the block stays uncommitted and
            // undismissed, so the same offer can reach the player more than once.
            _ritualNet.SendCommitmentOffer(player, packet);
            ModLog.Debug(_sapi.Logger, $"Commitment offer sent to {playerUid} " +
                $"at {pos}: {qualifying.Count} qualifying template(s)");
        }

        /// <summary>
        /// Builds the combined id that TryParseSegmentOfferId takes apart.
        /// </summary>
        private static string BuildSegmentOfferId(string manifestId, string subId)
            => manifestId + SegmentOfferSeparator + subId;

        /// <summary>
        /// Splits at the first "::" using ordinal comparison; e.g. "a::b::c" gives manifest "a" and
        /// segment "b::c". A null or empty id, a missing separator, or an empty side returns false.
        /// In the last case the out values still hold the split parts, so callers must check the
        /// result.
        /// </summary>
        private static bool TryParseSegmentOfferId(string offerId, out string manifestId, out string subId)
        {
            manifestId = "";
            subId = "";
            if (string.IsNullOrEmpty(offerId)) return false;

            int separatorIndex = offerId.IndexOf(SegmentOfferSeparator, StringComparison.Ordinal);
            if (separatorIndex < 0) return false;

            manifestId = offerId.Substring(0, separatorIndex);
            subId = offerId.Substring(separatorIndex + SegmentOfferSeparator.Length);
            return manifestId.Length > 0 && subId.Length > 0;
        }

        /// <summary>
        /// Passes straight through to MultiblockFacing.
        /// </summary>
        private static string QuadrantLabel(MultiblockManifest manifest, MultiblockSubcomponentSpec sub)
            => MultiblockFacing.QuadrantLabel(manifest, sub);

        /// <summary>
        /// When an adjacent cell of the same manifest already carries a
        /// rotation, reuse it. Returns -1 when no such neighbour exists.
        /// </summary>
        private int FindAdjacentSiblingRotation(MultiblockManifest manifest, BlockPos pos)
        {
            // Faces are tried in BlockFacing.ALLFACES order, and the first qualifying neighbour
            // decides the rotation.
            foreach (var f in BlockFacing.ALLFACES)
            {
                var n = _sapi.World.BlockAccessor
                    .GetBlockEntity(pos.AddCopy(f))?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
                // The neighbour does not have to be committed; it only needs this manifest's id,
                // compared case-insensitively, and a rotation of 0 or more.
                if (n != null && n.Rotation >= 0
                    && string.Equals(n.MultiblockTemplateId, manifest.MultiblockId,
                                     System.StringComparison.OrdinalIgnoreCase))
                {
                    return n.Rotation;
                }
            }
            return -1;
        }

        /// <summary>
        /// Default-segment inference for a commitment that arrived without
        /// a segment: first the segment whose position lines up with a
        /// committed neighbour, then the first unlocked segment whose
        /// materials are present. Returns "" when none qualifies.
        /// </summary>
        private string InferDefaultSegment(
            MultiblockManifest manifest, BlockPos pos, IServerPlayer player, BlockEntityMicroBlock beMicro)
        {
            // A player cannot commit a segment they haven't unlocked.
            int unlockedSegmentCount = manifest.Subcomponents.Count;
            // With the gate turned off, every segment counts as unlocked.
            if (RenteVoModSystem.Config.EnforceIdolKnowledgeGate)
            {
                var source = new ServerPatternKnowledgeSource(
                    player, _sapi.World.Calendar.TotalHours);
                unlockedSegmentCount = GrimoireVisibilityPredicates
                    .UnlockedSegmentCount(source, manifest.MultiblockId,
                        manifest.Subcomponents.Count);
            }
            // No unlocked segments means nothing can be inferred, so the empty id is returned.
            if (unlockedSegmentCount <= 0) return "";

            // Read once and reused by both passes below.
            var presentMaterials = GetMaterialBlockCodes(beMicro);
            // First pass: for each committed face neighbour of the same manifest that has a locked
            // rotation, work out where each other unlocked segment would sit relative to it, and
            // pick one that lands exactly on pos.
            foreach (var f in BlockFacing.ALLFACES)
            {
                var adjPos = pos.AddCopy(f);
                var adjBeh = _sapi.World.BlockAccessor.GetBlockEntity(adjPos)
                    ?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
                if (adjBeh == null || !adjBeh.IsCommitted
                    || adjBeh.Rotation < 0
                    || !string.Equals(adjBeh.MultiblockTemplateId, manifest.MultiblockId,
                                      System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var adjSub = manifest.GetSubcomponent(adjBeh.MultiblockSubcomponentId);
                if (adjSub == null) continue;
                // The neighbour's own canonical offset, turned into world space with its rotation,
                // gives the origin that the candidates are measured from.
                var (adjDx, adjDz) = MultiblockIdolValidator.CanonicalOffsetToWorld(
                    adjSub.Dx, adjSub.Dz, adjBeh.Rotation);
                for (int i = 0; i < manifest.Subcomponents.Count && i < unlockedSegmentCount; i++)
                {
                    var candidate = manifest.Subcomponents[i];
                    if (candidate == adjSub) continue;
                    var (tdx, tdz) = MultiblockIdolValidator.CanonicalOffsetToWorld(
                        candidate.Dx, candidate.Dz, adjBeh.Rotation);
                    // The target is the neighbour's position plus the difference of the two
                    // rotated offsets; Y uses the unrotated Dy difference. For example, a
                    // neighbour at x=10 with rotated dx 0 and a candidate with rotated dx 1 give
                    // tx=11, so the candidate fits only if pos.X is 11.
                    int tx = adjPos.X + (tdx - adjDx);
                    int ty = adjPos.Y + (candidate.Dy - adjSub.Dy);
                    int tz = adjPos.Z + (tdz - adjDz);
                    if (tx != pos.X || ty != pos.Y || tz != pos.Z) continue;
                    // A candidate for which FindClaimConflict reports a conflict at this position
                    // and rotation is skipped, and the next one is tried.
                    if (MultiblockSegmentPickService.FindClaimConflict(
                        _sapi.World, manifest, pos, adjBeh.Rotation, candidate) != null)
                        continue;
                    var candidatePattern = _registry.Get(candidate.TemplateId);
                    if (candidatePattern != null &&
                        IdolValidator.MaterialsPresent(candidatePattern.RequiredMaterials, presentMaterials))
                    {
                        return candidate.Id;
                    }
                }
            }

            // Fallback: the first unlocked segment in manifest order whose materials are present,
            // whatever its position.
            for (int i = 0; i < manifest.Subcomponents.Count && i < unlockedSegmentCount; i++)
            {
                var candidate = manifest.Subcomponents[i];
                var candidatePattern = _registry.Get(candidate.TemplateId);
                if (candidatePattern != null &&
                    IdolValidator.MaterialsPresent(candidatePattern.RequiredMaterials, presentMaterials))
                {
                    return candidate.Id;
                }
            }

            // No candidate qualified; the caller then goes on with no segment.
            return "";
        }

        // --- Handle player's commitment response ---

        public void HandleCommitmentResponse(IServerPlayer player, TemplateCommitmentResponsePacket response)
        {
            // Handles a client's reply to an offer. The position is rebuilt from the packet, so
            // every check below reads the block's current state instead of trusting what was true
            // when the offer was sent.
            if (player == null || response == null) return;

            var pos = new BlockPos(response.X, response.Y, response.Z);
            var be = _sapi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityMicroBlock;
            if (be == null) return;

            var behavior = be.GetBehavior<BEBehaviorIdolTier>();
            if (behavior == null) return;

            // Already a committed idol.
            if (behavior.IsRitualIdol) return;

            // Refuse commitment for cells that are dormant/awakened members
            // of a placed assembly, e.g. a response from a stale session.
            var memberCheck = be.GetBehavior<BEBehaviorDormantMultiblockMember>();
            // Checked before the dismissal branch, so a reply for a member cell changes nothing at
            // all, not even the dismissal hash.
            if (memberCheck != null && memberCheck.IsMember)
            {
                ModLog.Debug(_sapi.Logger,
                    $"Commitment response at {pos} ignored: cell belongs to a " +
                    $"placed dormant/awakened assembly (player={player.PlayerUID})");
                return;
            }

            // Empty templateId = player dismissed; record the block-set hash so the
            // offer doesn't pop up again until the block changes.
            if (string.IsNullOrEmpty(response.ChosenTemplateId))
            {
                // The hash is taken from the current block ids, so changing any material changes
                // the hash, and the next commitment check offers again.
                int currentHash = BEBehaviorIdolTier.ComputeMaterialsHash(be.BlockIds);
                behavior.DismissedMaterialsHash = currentHash;
                be.MarkDirty(true);
                ModLog.Debug(_sapi.Logger,
                    $"Commitment dismissed at {pos} " +
                    $"by {player.PlayerUID}, hash={currentHash}");
                return;
            }

            // Multiblock dispatch: "manifest::segment" ids name a segment,
            // bare manifest ids leave the segment to inference.
            var mfgReg = RenteVoModSystem.MultiblockManifests;
            // A segment-qualified id is tried first. If its manifest is unknown, the whole string
            // falls through to the bare-manifest lookup and then to the template registry.
            if (TryParseSegmentOfferId(response.ChosenTemplateId,
                                       out string multiManifestId,
                                       out string multiSubId))
            {
                var manifest = mfgReg?.Get(multiManifestId);
                if (manifest != null)
                {
                    HandleMultiblockCommitment(player, response, pos, be, behavior, manifest, multiSubId);
                    return;
                }
            }
            // A bare manifest id commits with an empty segment, which leads to
            // InferDefaultSegment.
            var manifestForBare = mfgReg?.Get(response.ChosenTemplateId);
            if (manifestForBare != null)
            {
                HandleMultiblockCommitment(player, response, pos, be, behavior, manifestForBare, "");
                return;
            }

            // Neither a manifest nor a template matched; the reply is logged and dropped.
            var template = _registry.Get(response.ChosenTemplateId);
            if (template == null)
            {
                _sapi.Logger.Warning(
                    $"[RenteVo] Commitment response referenced unknown " +
                    $"template '{response.ChosenTemplateId}' at {pos}");
                return;
            }

            // Re-validate: the materials may have changed since the offer was sent
            var presentMaterials = GetMaterialBlockCodes(be);
            // If the materials no longer qualify, the block stays uncommitted, and the next
            // processing of the position may send a new offer.
            if (!IdolValidator.MaterialsPresent(template.RequiredMaterials, presentMaterials))
            {
                ModLog.Warn(_sapi.Logger,
                    $"Commitment for '{response.ChosenTemplateId}' " +
                    $"at {pos} REJECTED: materials no longer qualify " +
                    $"(player={player.PlayerUID})");
                return;
            }

            // Setting TemplateId is what the later IsRuritual checks rely on to send this block
            // down the tier advance path. The next tick then goes to ProcessDirtyBlockV3.
            behavior.TemplateId = template.TemplateId;
            // Clear any prior dismissal marker — the player just actively chose this template.
            behavior.DismissedMaterialsHash = 0;
            // Marked dirty before the rename below; the name change itself is not followed by
            // another MarkDirty.
            be.MarkDirty(true);

            // Update block name to show the committed idol
            string displayName = Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
            be.BlockName = displayName + " (in progress)";

            ModLog.Debug(_sapi.Logger,
                $"Commitment ACCEPTED at {pos}: " +
                $"template={template.TemplateId}, player={player.PlayerUID}");

            // The player is told in the general chat group, the same channel used by every
            // notification in this handler.
            player.SendMessage(
                GlobalConstants.GeneralChatGroup,
                "You commit to sculpting: " + displayName,
                EnumChatType.Notification
            );
        }

        private void HandleMultiblockCommitment(
            IServerPlayer player,
            TemplateCommitmentResponsePacket response,
            BlockPos pos,
            BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier singleBlockBehavior,
            MultiblockManifest manifest,
            string? chosenSubcomponentId)
        {
            // Order: behaviour present, not yet committed, segment resolved (inferred when
            // absent), segment known and unlocked, materials valid; only then are template id,
            // segment, rotation and step written. A rejection at any step leaves the block
            // unchanged.
            var multiBehavior = beMicro.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            if (multiBehavior == null)
            {
                _sapi.Logger.Warning(
                    $"[RenteVo] Multiblock commit at {pos} failed: " +
                    $"BEBehaviorMultiblockSubcomponent not attached.");
                return;
            }

            // Once committed, a block is never re-committed.
            if (multiBehavior.IsCommitted)
                return;

            // Without a segment qualifier, infer the default segment before
            // materials validation.
            bool guessed = false;
            // Inference runs only when the reply named no segment; guessed records whether it
            // found one, which changes the chat text later.
            if (string.IsNullOrEmpty(chosenSubcomponentId))
            {
                chosenSubcomponentId = InferDefaultSegment(manifest, pos, player, beMicro);
                guessed = !string.IsNullOrEmpty(chosenSubcomponentId);
            }

            // An empty segment after inference leaves sub null, which means the no-segment path
            // rather than a rejection; only a named segment the manifest does not have is
            // rejected.
            var sub = string.IsNullOrEmpty(chosenSubcomponentId)
                ? null
                : manifest.GetSubcomponent(chosenSubcomponentId);
            if (!string.IsNullOrEmpty(chosenSubcomponentId) && sub == null)
            {
                ModLog.Warn(_sapi.Logger,
                    $"Multiblock commitment for '{manifest.MultiblockId}' at {pos} " +
                    $"REJECTED: unknown segment '{chosenSubcomponentId}' " +
                    $"(player={player.PlayerUID})");
                return;
            }

            // Knowledge-gate enforcement: only the first N unlocked segments
            // in manifest order may commit.
            if (sub != null && RenteVoModSystem.Config.EnforceIdolKnowledgeGate)
            {
                var source = new ServerPatternKnowledgeSource(
                    player, _sapi.World.Calendar.TotalHours);
                // Counted the same way as in InferDefaultSegment, so an explicit choice and an
                // inferred one obey the same limit.
                int unlockedCount = GrimoireVisibilityPredicates
                    .UnlockedSegmentCount(source, manifest.MultiblockId,
                        manifest.Subcomponents.Count);
                // Find the manifest index of this subcomponent.
                int segmentManifestIndex = -1;
                for (int i = 0; i < manifest.Subcomponents.Count; i++)
                {
                    if (manifest.Subcomponents[i] == sub)
                    {
                        segmentManifestIndex = i;
                        break;
                    }
                }
                // Segments unlock in manifest order, so with 2 unlocked, indices 0 and 1 pass and
                // index 2 is rejected; -1 cannot occur for a sub taken from this manifest but is
                // rejected as well.
                if (segmentManifestIndex < 0 || segmentManifestIndex >= unlockedCount)
                {
                    ModLog.Warn(_sapi.Logger,
                        $"Multiblock commitment for '{manifest.MultiblockId}' at {pos} " +
                        $"REJECTED: segment '{chosenSubcomponentId}' not yet unlocked " +
                        $"(index={segmentManifestIndex}, unlocked={unlockedCount}, " +
                        $"player={player.PlayerUID})");
                    return;
                }
            }

            var presentMaterials = GetMaterialBlockCodes(beMicro);
            bool materialsValid;
            // A named segment must have its own template's materials present.
            if (sub != null)
            {
                var template = _registry.Get(sub.TemplateId);
                materialsValid = template != null &&
                                 IdolValidator.MaterialsPresent(template.RequiredMaterials, presentMaterials);
            }
            else
            {
                // Without a segment, any subcomponent in the manifest qualifies, and no unlock
                // limit is applied to this check.
                materialsValid = false;
                foreach (var candidateSub in manifest.Subcomponents)
                {
                    var template = _registry.Get(candidateSub.TemplateId);
                    if (template != null &&
                        IdolValidator.MaterialsPresent(template.RequiredMaterials, presentMaterials))
                    {
                        materialsValid = true;
                        break;
                    }
                }
            }

            if (!materialsValid)
            {
                ModLog.Warn(_sapi.Logger,
                    $"Multiblock commitment for '{manifest.MultiblockId}' " +
                    $"at {pos} REJECTED: materials no longer qualify " +
                    $"(player={player.PlayerUID})");
                return;
            }

            // From here on the cell counts as committed, which blocks any later commitment through
            // the IsCommitted check above.
            multiBehavior.MultiblockTemplateId = manifest.MultiblockId;
            multiBehavior.MultiblockSubcomponentId = chosenSubcomponentId ?? "";

            // Rotation: inherit from a committed neighbour, else face the player.
            bool inheritedRotation = false;
            // Rotation is resolved only when a segment is known; a bare commitment leaves it for
            // the pre-lock match.
            if (sub != null)
            {
                int siblingRot = FindAdjacentSiblingRotation(manifest, pos);
                if (siblingRot >= 0)
                {
                    multiBehavior.Rotation = siblingRot;
                    inheritedRotation = true;
                }
                else if (player.Entity != null)
                {
                    // The offset from the block centre to the player's position picks a cardinal
                    // direction, which is turned into the rotation that points the helm toward
                    // that direction.
                    var facing = MultiblockFacing.CardinalFromOffset(
                        player.Entity.Pos.X - (pos.X + 0.5),
                        player.Entity.Pos.Z - (pos.Z + 0.5));
                    multiBehavior.Rotation = MultiblockFacing.RotationForHelmToward(facing);
                }
                else
                {
                    // With no player entity, -1 is stored, so the next tick's rotation-lock branch
                    // in ProcessDirtyMultiblockBlock resolves it from the carving.
                    multiBehavior.Rotation = -1;
                }
            }
            else
            {
                // -1, together with the empty segment written above, sends the next tick into the
                // match against any segment.
                multiBehavior.Rotation = -1;
            }
            // Steps start from 0 for a fresh commitment.
            multiBehavior.WireframeStep = 0;
            multiBehavior.HighestWireframeStepReached = 0;

            // The dismissal marker on the idol behaviour is cleared, as it is in the
            // single-template path.
            singleBlockBehavior.DismissedMaterialsHash = 0;
            beMicro.MarkDirty(true);

            string displayName = Lang.GetIfExists(manifest.DisplayNameLangKey) ?? manifest.MultiblockId;
            if (sub != null)
            {
                string segmentWord = MultiblockSegmentNames.SegmentWord(manifest, sub);
                string segmentWordFull = MultiblockSegmentNames.SegmentWordWithPosition(manifest, sub);
                // The short segment word goes into the block name, while the chat message below
                // uses the longer word with its position.
                beMicro.BlockName = displayName + " — " + segmentWord + " (in progress)";
                ModLog.Debug(_sapi.Logger,
                    $"Multiblock commit ACCEPTED at {pos}: " +
                    $"manifest={manifest.MultiblockId}, segment={sub.Id} " +
                    $"({segmentWord}), guessed={guessed}, " +
                    $"player={player.PlayerUID}");

                string facingNote = inheritedRotation
                    ? "It matches the facing of the piece beside it"
                    : "It faces you now";
                // The note is added only when the segment text contains "port" or "starboard",
                // compared by case-sensitive substring match.
                string portNote = segmentWordFull.Contains("port") || segmentWordFull.Contains("starboard")
                    ? " (Port is your left as you stand at the helm.)"
                    : "";
                // The guessed wording tells the player the segment was picked for them and how to
                // change it.
                string chatMsg = guessed
                    ? $"You commit to sculpting: {displayName}. This block is set " +
                      $"as the {segmentWordFull} — open the Idol Guide and click " +
                      $"a cell on the segment diagram if you meant a different " +
                      $"piece. {facingNote} — follow the wireframe, or scroll " +
                      $"on it to turn the whole piece.{portNote}"
                    : $"You commit to sculpting the {segmentWordFull} of: {displayName}. {facingNote} — follow the wireframe, or " +
                      $"scroll on it to turn the whole piece.{portNote}";
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    chatMsg,
                    EnumChatType.Notification
                );
                return;
            }

            // The segment is left empty, so the next time the position is processed, matching is
            // tried against any segment of the manifest.
            beMicro.BlockName = displayName + " (in progress, awaiting subcomponent lock)";
            ModLog.Debug(_sapi.Logger,
                $"Multiblock commit ACCEPTED at {pos}: " +
                $"manifest={manifest.MultiblockId} (legacy umbrella, no " +
                $"segment), player={player.PlayerUID}");
            player.SendMessage(
                GlobalConstants.GeneralChatGroup,
                $"You commit to sculpting: {displayName}. " +
                $"The form is not yet specified — chisel toward any quarter's " +
                $"first wireframe to begin.",
                EnumChatType.Notification
            );
        }

        /// <summary>
        /// Collects one full code per distinct block id, in domain:path form from AssetLocation's
        /// ToString, into a case-insensitive set. Ids the world cannot resolve are skipped, and a
        /// null id array gives an empty set.
        /// </summary>
        private HashSet<string> GetMaterialBlockCodes(BlockEntityMicroBlock beMicro)
        {
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (beMicro.BlockIds == null) return codes;

            foreach (int blockId in beMicro.BlockIds)
            {
                var block = _sapi.World.GetBlock(blockId);
                if (block != null) codes.Add(block.Code.ToString());
            }
            return codes;
        }

        /// <summary>
        /// Returns null when the player is not online or the template is unknown; otherwise it
        /// records the pop-off and logs the new count and any tier change.
        /// </summary>
        private System.Nullable<IdolMasteryTracker.RecordResult> TrackMasteryPopOff(
            string playerUid, string templateId, string qualityTier)
        {
            var player = ResolvePlayer(playerUid);
            if (player == null) return null;

            var template = _registry.Get(templateId);
            if (template == null) return null;

            var result = IdolMasteryTracker.RecordPopOff(player, templateId, qualityTier, template);
            ModLog.RitualEvent(_sapi.Logger, "mastery-recorded",
                $"player={playerUid}, template={templateId}, tier={qualityTier}, " +
                $"newCount={result.NewCount}, " +
                $"tier {result.TierBefore} -> {result.TierAfter}");
            return result;
        }

        /// <summary>
        /// Returns null for an empty uid, or when the world gives back nothing that is a server
        /// player.
        /// </summary>
        private IServerPlayer? ResolvePlayer(string? playerUid)
        {
            if (string.IsNullOrEmpty(playerUid)) return null;
            return _sapi.World.PlayerByUid(playerUid) as IServerPlayer;
        }

        /// <summary>
        /// Auto-advance path. Two cases:
        /// 1. Player just chiseled cuboids matching the NEXT tier up from the last-popped tier.
        ///    → Auto-advance: pop off the higher-tier idol item (or activate a component in place).
        /// 2. Player chiseled a previously-popped idol so its similarity drops below the
        ///    template's ruin threshold.
        ///    → Ruin detection: mark the block entity as ruined.
        /// </summary>
        private void ProcessDirtyBlockV3(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier behavior, string? playerUid)
        {
            // An unknown template, empty voxels or a ruined idol stop here, so a ruined block is
            // never advanced again.
            var template = _registry.Get(behavior.TemplateId);
            if (template == null) return;

            var cuboids = beMicro.VoxelCuboids;
            if (cuboids == null || cuboids.Count == 0) return;

            // Already ruined — nothing to do
            if (behavior.IsRuined) return;

            // Corner totems have their own tier ladder.
            if (ShipyardCornerTotemPolicy.IsCornerTotem(template.TemplateId))
            {
                // Corner totems leave this method here and never reach the general next-tier check
                // below.
                ProcessCornerTotemDirty(pos, beMicro, behavior, template, playerUid);
                return;
            }

            // Check for next-tier-up match first (auto-advance)
            string? nextTier = IdolValidator.GetNextTierUp(behavior.LastPopOffTier);
            // A null next tier skips straight to ruin detection.
            if (nextTier != null)
            {
                var nextCuboids = template.GetCanonicalVoxelsForTier(nextTier);
                var result = IdolValidator.CheckNextTier(cuboids, nextCuboids);

                // Only an exact match with the next tier's canonical voxels counts; the best
                // rotation is logged only.
                if (result.IsExactMatch)
                {
                    ModLog.RitualEvent(_sapi.Logger, "idol-advance",
                        $"v3 advance pop-off at {pos}: " +
                        $"template={template.TemplateId}, {behavior.LastPopOffTier ?? "(none)"} -> {nextTier}, " +
                        $"rotation={result.BestRotation}");

                    // Components stay in the world as blocks; every other template pops off into
                    // an item.
                    if (template.IsComponent)
                    {
                        ActivateComponentInPlace(
                            pos, beMicro, behavior, template,
                            nextTier, playerUid);
                    }
                    else
                    {
                        // Passes true, so an auto-advance awards mastery unless
                        // ExecutePopOffAtTier turns it off for battle totems.
                        ExecutePopOffAtTier(
                            pos, beMicro,
                            template, nextTier, playerUid, true);
                    }
                    return;
                }
            }

            // Check for ruin (compare against last-popped tier's geometry)
            if (!string.IsNullOrEmpty(behavior.LastPopOffTier))
            {
                // Ruin is checked only once a tier has been popped, by comparing similarity to
                // that tier's canonical voxels with the template's threshold. An advance match
                // above returns first, so it is never counted as ruin.
                var refCuboids = template.GetCanonicalVoxelsForTier(behavior.LastPopOffTier);
                var ruin = IdolValidator.CheckRuinThreshold(cuboids, refCuboids, template.GetRuinThreshold());
                if (ruin.IsRuined)
                {
                    ConvertToRuinedIdol(pos, beMicro, behavior, template, playerUid,
                        ruin.Similarity, ruin.RuinThreshold);
                }
            }
        }

        // Corner totems advance in place through their tiers; only the
        // master tier pops off an item.
        private void ProcessCornerTotemDirty(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier behavior, IdolTemplate template, string? playerUid)
        {
            // Unlike the general path, this one needs an online player, because the reachable
            // tiers depend on that player's unlocked knowledge whatever the gate config says.
            var player = ResolvePlayer(playerUid);
            if (player == null) return;

            // Highest tier the player has unlocked — the ceiling for detection.
            string? reachableTier = ShipyardCornerTotemPolicy.HighestUnlockedTier(
                new ServerPatternKnowledgeSource(player, _sapi.World.Calendar.TotalHours));
            if (reachableTier == null) return; // nothing unlocked yet

            // The numeric rank of the highest unlocked tier, used to skip tiers above it.
            int reachableRank = ShipyardCornerTotemPolicy.TierIndex(reachableTier);

            var cuboids = beMicro.VoxelCuboids;
            if (cuboids == null || cuboids.Count == 0) return;

            // Tiers are tried highest first and only up to the reachable rank, so the first exact
            // match is the highest tier the carving meets. Tiers above that rank are skipped even
            // when the voxels match.
            foreach (var tier in ShipyardCornerTotemPolicy.TiersHighestFirst)
            {
                if (ShipyardCornerTotemPolicy.TierIndex(tier) > reachableRank) continue;

                uint[] canonical = template.GetCanonicalVoxelsForTier(tier);
                var check = IdolValidator.CheckNextTier(cuboids, canonical);
                if (!check.IsExactMatch) continue;

                // Master pops off without awarding mastery (the last argument is false).
                if (string.Equals(tier, "master", StringComparison.OrdinalIgnoreCase))
                {
                    ModLog.RitualEvent(_sapi.Logger, "idol-advance",
                        $"corner-totem MASTER pop-off at {pos} (the single " +
                        $"pop-off event, lock §2e), rotation={check.BestRotation}");
                    ExecutePopOffAtTier(pos, beMicro, template, tier, playerUid, false);
                    return;
                }

                // Matching the tier already stamped does nothing, so repeated processing of the
                // same carving does not resend the message.
                if (!string.Equals(behavior.LastPopOffTier, tier, StringComparison.OrdinalIgnoreCase))
                {
                    AdvanceCornerTotemTierInPlace(pos, beMicro, behavior, template, tier, player);
                }
                // Any lower match ends the search, so the ruin check below runs only when no
                // reachable tier matched.
                return;
            }

            // No canonical match at any reachable tier: ruin detection.
            if (!string.IsNullOrEmpty(behavior.LastPopOffTier))
            {
                // Measured against the stamped tier, the same way as the general path.
                uint[] referenceCuboids = template.GetCanonicalVoxelsForTier(behavior.LastPopOffTier);
                var ruin = IdolValidator.CheckRuinThreshold(cuboids, referenceCuboids, template.GetRuinThreshold());
                if (ruin.IsRuined)
                {
                    ConvertToRuinedIdol(pos, beMicro, behavior, template, playerUid,
                        ruin.Similarity, ruin.RuinThreshold);
                }
            }
        }

        private void AdvanceCornerTotemTierInPlace(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier behavior, IdolTemplate template, string tier, IServerPlayer player)
        {
            // The tier is stored in LastPopOffTier even though no item is made, so later ticks and
            // the ruin check compare against it.
            behavior.LastPopOffTier = tier;
            string displayName = Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
            // Capitalises the first letter, e.g. "novice" becomes "Novice"; the tier must not be
            // empty.
            string tierWord = char.ToUpperInvariant(tier[0]) + tier.Substring(1);
            beMicro.BlockName = tierWord + " " + displayName + " (unfinished)";
            beMicro.MarkDirty(true);

            // The stage is TierIndex plus one, shown out of a fixed 4; e.g. index 2 shows "3/4".
            int stage = ShipyardCornerTotemPolicy.TierIndex(tier) + 1;
            player.SendMessage(
                GlobalConstants.GeneralChatGroup,
                $"The {displayName}'s pattern deepens... ({stage}/4 — it pops " +
                $"free only when the final form is complete)",
                EnumChatType.Notification
            );
            ModLog.RitualEvent(_sapi.Logger, "idol-advance",
                $"corner-totem in-place advance at {pos}: -> {tier} " +
                $"(master-only pop-off, lock §2e; no item spawned)");
        }

        private void ConvertToRuinedIdol(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier behavior, IdolTemplate template, string? playerUid,
            float similarity, float threshold)
        {
            // Only sets the flag and renames the block; the voxels stay. The flag stops all later
            // processing in ProcessDirtyBlockV3, and on breaking it leads TryBreakPopV3 to let the
            // normal drop happen.
            behavior.IsRuined = true;
            string displayName = Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
            beMicro.BlockName = "Ruined " + displayName;
            beMicro.MarkDirty(true);

            // The player is told only when one can be resolved; the conversion itself does not
            // need a player.
            var player = ResolvePlayer(playerUid);
            if (player != null)
            {
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    "Your sculpt has broken down... (Ruined Idol -- materials lost, mastery preserved)",
                    EnumChatType.Notification
                );
            }

            ModLog.Debug(_sapi.Logger,
                $"v3 ruin CONVERSION at {pos}: " +
                $"template={template.TemplateId}, " +
                $"placedTier={behavior.LastPopOffTier}, " +
                $"similarity={similarity:F3}, threshold={threshold:F2}");
        }

        private bool TryBreakPopV3(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier behavior, IServerPlayer byPlayer, ref EnumHandling handling)
        {
            // Returns false when nothing idol-specific applies. Handling is set to PreventDefault
            // only when an item is popped, so every other outcome, including a true result, keeps
            // the normal drop.
            var template = _registry.Get(behavior.TemplateId);
            if (template == null) return false;

            var cuboids = beMicro.VoxelCuboids;
            if (cuboids == null || cuboids.Count == 0) return false;

            // Ruined idols break through the vanilla chiseled-block drop.
            if (behavior.IsRuined)
            {
                ModLog.RitualEvent(_sapi.Logger, "idol-ruined-break",
                    $"v3 break on ruined idol at {pos}: " +
                    $"template={template.TemplateId}, letting vanilla " +
                    $"chiseled-block drop handle the decorative pickup.");
                // Returns true but leaves handling alone, so the normal chiseled drop still
                // happens.
                return true;
            }

            if (ShipyardCornerTotemPolicy.IsCornerTotem(template.TemplateId))
            {
                return TryBreakCornerTotem(pos, beMicro, behavior, template, byPlayer, ref handling);
            }

            // Breaking pops at the next tier when the carving already matches it, and otherwise at
            // the last popped tier. For example, a block whose carving matches the next tier pops
            // that tier with isAdvance true.
            string tier = behavior.LastPopOffTier ?? "novice";
            bool isAdvance = false;
            string? nextTier = IdolValidator.GetNextTierUp(behavior.LastPopOffTier);
            if (nextTier != null)
            {
                var nextCuboids = template.GetCanonicalVoxelsForTier(nextTier);
                if (IdolValidator.CheckNextTier(cuboids, nextCuboids).IsExactMatch)
                {
                    tier = nextTier;
                    isAdvance = true;
                }
            }

            // No tier's geometry was ever matched: the vanilla chiseled drop applies.
            if (string.IsNullOrEmpty(behavior.LastPopOffTier) && !isAdvance) return false;

            ModLog.RitualEvent(_sapi.Logger, "idol-break-pop",
                $"v3 break-pop at {pos}: " +
                $"template={template.TemplateId}, tier={tier}, " +
                $"isAdvance={isAdvance}");
            // The default break is suppressed because ExecutePopOffAtTier removes the block and
            // hands out the idol item itself. Passing isAdvance as awardMastery means only a break
            // that completes a new tier awards mastery; picking up an already popped tier awards
            // none.
            handling = EnumHandling.PreventDefault;
            ExecutePopOffAtTier(pos, beMicro, template, tier, byPlayer.PlayerUID, isAdvance);
            return true;
        }

        private bool TryBreakCornerTotem(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier behavior, IdolTemplate template, IServerPlayer byPlayer, ref EnumHandling handling)
        {
            // Three outcomes. A totem not yet stamped master, whose carving now matches master and
            // whose master tier the breaker has unlocked, pops as master. Any other totem not
            // stamped master breaks normally with a message. A totem already stamped master pops
            // again as master.
            if (!string.Equals(behavior.LastPopOffTier, "master", StringComparison.OrdinalIgnoreCase))
            {
                var source = new ServerPatternKnowledgeSource(byPlayer, _sapi.World.Calendar.TotalHours);
                // The unlock is checked against the breaker, who may not be the player who carved
                // the totem.
                if (ShipyardCornerTotemPolicy.TierIsUnlocked(source, "master"))
                {
                    var cuboids = beMicro.VoxelCuboids;
                    uint[] masterCuboids = template.GetCanonicalVoxelsForTier("master");
                    if (IdolValidator.CheckNextTier(cuboids, masterCuboids).IsExactMatch)
                    {
                        handling = EnumHandling.PreventDefault;
                        ModLog.RitualEvent(_sapi.Logger, "idol-break-pop",
                            $"corner-totem break-advance to MASTER at {pos} " +
                            $"(the single pop-off event, lock §2e)");
                        ExecutePopOffAtTier(pos, beMicro, template, "master", byPlayer.PlayerUID, false);
                        return true;
                    }
                }

                // Below master the vanilla chiseled drop applies.
                ModLog.RitualEvent(_sapi.Logger, "idol-break",
                    $"mid-progress corner-totem broken at {pos} " +
                    $"(stamp={behavior.LastPopOffTier ?? "(none)"}): vanilla " +
                    $"chiseled drop, no idol item below master (lock §2e)");
                byPlayer.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    "The unfinished idol comes loose — the carving survives, but it holds no power until its final form is complete.",
                    EnumChatType.Notification
                );
                // Returns true without PreventDefault, so the normal chiseled drop gives the
                // player the carving.
                return true;
            }

            handling = EnumHandling.PreventDefault;
            ModLog.RitualEvent(_sapi.Logger, "idol-break-pop",
                $"corner-totem master pickup at {pos} (placed-idol round-trip)");
            // Picking up a placed master totem goes through the same pop-off, again without
            // awarding mastery.
            ExecutePopOffAtTier(pos, beMicro, template, "master", byPlayer.PlayerUID, false);
            return true;
        }

        private void ExecutePopOffAtTier(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            IdolTemplate template, string qualityTier, string? playerUid, bool awardMastery = true)
        {
            // Block ids and voxels are copied before SetBlock below removes the block entity, so
            // the stack keeps the carving's data.
            int[] blockIds = beMicro.BlockIds != null ? (int[])beMicro.BlockIds.Clone() : Array.Empty<int>();
            uint[] cuboids = beMicro.VoxelCuboids != null ? beMicro.VoxelCuboids.ToArray() : Array.Empty<uint>();
            // Builds a stack of quantity 1 from the template, tier and copied carving data.
            var stack = IdolItem.CreateIdolStack(_sapi, template, qualityTier, blockIds, 1, cuboids);

            // Attributes from the block's behaviours are written onto the stack here, while the
            // block entity still exists.
            if (stack != null && template.IsBattleTotem)
            {
                var totem = beMicro.GetBehavior<BEBehaviorTotem>();
                if (totem != null && totem.IsTotem)
                {
                    stack.Attributes.SetFloat("totemCharge", totem.Charge);
                }
            }

            // The charge flag is carried over only for this one template id, matched by exact
            // string.
            if (stack != null && template.TemplateId == "shipyard-corner-totem")
            {
                var charge = beMicro.GetBehavior<BEBehaviorShipwrightIdolCharge>();
                if (charge != null)
                {
                    stack.Attributes.SetBool("shipyardCharged", charge.IsCharged);
                }
            }

            // The anchor signature is stamped while the block is still in place at pos.
            if (stack != null && template.IsAnchor)
            {
                RenteVo.Anchor.AnchorSubsystem.TryStampSignatureAtPopOff(_sapi, stack, pos, playerUid);
            }

            // With a null stack the block stays where it is and nothing is given, so the carving
            // is not lost.
            if (stack == null)
            {
                _sapi.Logger.Warning("[RenteVo] v3 pop-off failed to create idol stack - is the idol item type registered?");
                return;
            }

            // Battle totems never award mastery, whatever the caller passed.
            if (template.IsBattleTotem)
            {
                awardMastery = false;
            }

            // Id 0 is air, so this removes the block and its entity; the effects then play at the
            // now empty position.
            _sapi.World.BlockAccessor.SetBlock(0, pos);
            PlayPopOffEffects(pos);

            var player = ResolvePlayer(playerUid);
            if (player != null)
            {
                // If the inventory cannot take the stack, it is dropped at the block centre
                // instead.
                if (!player.InventoryManager.TryGiveItemstack(stack, false))
                {
                    _sapi.World.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }

                if (awardMastery)
                {
                    // playerUid cannot be null here, since ResolvePlayer returned a player for it.
                    var mastery = TrackMasteryPopOff(playerUid!, template.TemplateId, qualityTier);
                    string toast = ChoosePopOffToast(qualityTier, mastery);
                    player.SendMessage(GlobalConstants.GeneralChatGroup, toast, EnumChatType.Notification);
                }
            }
            else
            {
                // With no resolvable player the item is always dropped in the world, and no
                // mastery is recorded.
                _sapi.World.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
        }

        private void ActivateComponentInPlace(
            BlockPos pos, BlockEntityMicroBlock beMicro,
            BEBehaviorIdolTier behavior, IdolTemplate template,
            string qualityTier, string? playerUid)
        {
            // Unlike a pop-off, the block stays and no item or mastery is produced; only the tier
            // stamp, the name and the effects change.
            behavior.LastPopOffTier = qualityTier;
            string displayName = Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
            beMicro.BlockName = displayName;
            beMicro.MarkDirty(true);

            PlayPopOffEffects(pos);

            // The message is skipped when no player resolves, while the event log line below is
            // always written.
            var player = ResolvePlayer(playerUid);
            if (player != null)
            {
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    "The " + displayName + " takes shape. Place it on a ley line to begin.",
                    EnumChatType.Notification
                );
            }

            _sapi.Logger.Event($"[RenteVo] Component activated in-place at {pos}: " +
                $"template={template.TemplateId}, tier={qualityTier}");
        }

        private static string ChoosePopOffToast(
            string qualityTier, System.Nullable<IdolMasteryTracker.RecordResult> masteryResult)
        {
            // Master pop-offs pick a message by whether the mastery tier is now elder; other tiers
            // pick one by whether the mastery tier advanced. A null result picks the no-elder or
            // no-advance message.
            string key;
            if (string.Equals(qualityTier, "master", StringComparison.OrdinalIgnoreCase))
            {
                key = masteryResult.HasValue &&
                      string.Equals(masteryResult.Value.TierAfter, "elder", StringComparison.OrdinalIgnoreCase)
                    ? "rentevo:popoff-master-elder"
                    : "rentevo:popoff-master-no-elder";
            }
            else
            {
                key = masteryResult.HasValue && masteryResult.Value.Advanced
                    ? "rentevo:popoff-sub-master-advance"
                    : "rentevo:popoff-sub-master-no-advance";
            }
            // The key includes its domain prefix, so it is looked up in this mod's language
            // entries.
            return Lang.Get(key);
        }
    }
}
