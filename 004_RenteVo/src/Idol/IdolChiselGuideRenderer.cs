using System;
using System.Collections.Generic;
using RenteVo.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Idol;

/// <summary>
/// Renders the chisel guide wireframe overlay. While the player holds a chisel and
/// looks at a microblock that is an IDOL whose template is known and whose next tier
/// is unlocked, the block's missing next-tier voxels are drawn as line cubes in
/// per-material colors, with excess or wrong-material voxels in red.
/// @see IdolValidator.ExpandCuboids for bitmap construction.
/// </summary>
public class IdolChiselGuideRenderer : IRenderer, IDisposable
{
    private const float MAX_RENDER_DISTANCE = 8f;
    private const int NUM_ONION_SHELLS = 8;
    private const int ONION_GHOST_ALPHA = 25;

    private readonly ICoreClientAPI _capi;
    private readonly IdolTemplateRegistry _registry;

    private BlockPos _activePos;
    private IdolTemplate _activeTemplate;
    private int _activeBestRotation;
    private string _activeTargetTier;

    private int _lastVoxelHash;
    private int _lastViewStateVersion;
    private string _lastTargetTier;
    private int _lastHalfSplitAxis;
    private bool _lastHalfSplitPositive;
    private MeshRef _meshRef;

    private BlockPos _lastDiagPos;
    private string _lastDiagReason;

    private IdolTemplate _colorAssignmentTemplate;
    private Dictionary<string, int> _colorAssignment;

    private readonly Matrixf _modelMat = new Matrixf();
    private readonly Vec4f _outlineColorMul = new Vec4f(1f, 1f, 1f, 1f);

    public IdolTemplate ActiveTemplate => _activeTemplate;

    public double RenderOrder => 0.5;

    public int RenderRange => 24;

    public ChiselGuideViewState ViewState { get; } = new ChiselGuideViewState();

    public IdolChiselGuideRenderer(ICoreClientAPI capi, IdolTemplateRegistry registry)
    {
        _capi = capi;
        _registry = registry;
    }

    public void Start()
    {
        _capi.Event.RegisterRenderer(this, EnumRenderStage.AfterFinalComposition);
    }

    public void Dispose()
    {
        // Dispose may run off the client thread; EnqueueMainThreadTask marshals the
        // mesh free back to the main thread.
        if (Environment.CurrentManagedThreadId == Vintagestory.API.Config.RuntimeEnv.MainThreadId)
        {
            DisposeOnMainThread();
        }
        else
        {
            try
            {
                // If queuing fails, for example during shutdown, the mesh and renderer
                // registration are left as they are.
                _capi.Event.EnqueueMainThreadTask(DisposeOnMainThread, "ra-chiselguide-dispose");
            }
            catch
            {
                // Best-effort.
            }
        }
    }

    private void DisposeOnMainThread()
    {
        _meshRef?.Dispose();
        _meshRef = null;
        _capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterFinalComposition);
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (stage != EnumRenderStage.AfterFinalComposition) return;

        // Determine if the player is holding a chisel and looking at a tiered idol.
        if (!UpdateActiveState())
        {
            ClearState();
            // No active idol -> let the controls window auto-show again on the next idol.
            ViewState.OnActiveTemplateChanged(null, null);
            return;
        }
        ViewState.OnActiveTemplateChanged(_activeTemplate?.TemplateId, _activePos);
        // Turning the wireframe off frees the mesh, and the next enable rebuilds it because the
        // reuse check requires a mesh.
        if (!ViewState.WireframeEnabled)
        {
            _meshRef?.Dispose();
            _meshRef = null;
            return;
        }
        if (ViewState.SliceMode && ViewState.FollowCursor)
        {
            // A negative result means there is no hit position, so the tracked slice keeps its
            // last layer.
            int cursorY = ComputeCursorVoxelY();
            if (cursorY >= 0) ViewState.UpdateCursorTrackedY(cursorY);
        }

        UpdateMeshIfNeeded();

        if (_meshRef != null && _activePos != null)
        {
            RenderWireframe();
        }
    }

    // === Eligibility diagnostics ===
    // One concrete reason per guide-session refusal. Logged only while the player holds a
    // chisel (caller-gated) and deduped on (pos, reason) so it fires once per target change.
    private static bool DiagOn
    {
        get { RenteVo.Config.RitualConfig c = RenteVoModSystem.Config; return c != null && c.LogIdolChiselGuideDiagnostics; }
    }

    private void DiagGuide(BlockPos pos, string reason)
    {
        if (!DiagOn) return;
        // The dedupe compares coordinates, not references, and keeps a copy of pos, so the same
        // target and reason logs once even when the selection object is reused.
        if (_lastDiagPos != null && _lastDiagPos.X == pos.X && _lastDiagPos.Y == pos.Y && _lastDiagPos.Z == pos.Z
            && _lastDiagReason == reason) return;
        _lastDiagPos = pos.Copy();
        _lastDiagReason = reason;
        Util.ModLog.Info(_capi.Logger, $"[RA:idol/guide-diag] @ {pos}: {reason}");
    }

    private bool UpdateActiveState()
    {
        IClientPlayer player = _capi.World.Player;
        if (player?.Entity == null) return false;

        ItemSlot activeSlot = player.InventoryManager?.ActiveHotbarSlot;
        Item active = activeSlot?.Itemstack?.Item;
        if (!(active is ItemChisel)) return false;

        BlockSelection selection = player.CurrentBlockSelection;
        if (selection?.Position == null) return false;

        BlockEntityMicroBlock beMicro =
            _capi.World.BlockAccessor.GetBlockEntity(selection.Position) as BlockEntityMicroBlock;
        if (beMicro == null) return false;
        if (beMicro.VoxelCuboids == null || beMicro.VoxelCuboids.Count == 0)
        {
            DiagGuide(selection.Position, "chiseled block has no voxels (VoxelCuboids empty)");
            return false;
        }

        // Codes compare case-insensitively; a block id that resolves to nothing is skipped rather
        // than failing the whole check.
        HashSet<string> materialCodes = new(StringComparer.OrdinalIgnoreCase);
        if (beMicro.BlockIds != null)
        {
            foreach (int bid in beMicro.BlockIds)
            {
                Block block = _capi.World.GetBlock(bid);
                if (block != null) materialCodes.Add(block.Code.ToString());
            }
        }
        if (materialCodes.Count == 0)
        {
            DiagGuide(selection.Position, "chiseled block has no resolvable materials (BlockIds did not resolve to blocks)");
            return false;
        }

        // Multiblock subcomponent branch first.
        BEBehaviorMultiblockSubcomponent multiblock = beMicro.GetBehavior<BEBehaviorMultiblockSubcomponent>();
        // A committed multiblock segment is handled before the idol-tier behaviour is read, so a
        // segment never falls through to the single-block gates.
        if (multiblock != null && multiblock.IsCommitted && !string.IsNullOrEmpty(multiblock.MultiblockSubcomponentId))
        {
            return TryActivateMultiblockSegment(beMicro, selection.Position, multiblock);
        }

        BEBehaviorIdolTier tier = beMicro.GetBehavior<BEBehaviorIdolTier>();
        if (tier == null || !tier.IsRitualIdol || string.IsNullOrEmpty(tier.TemplateId))
        {
            DiagGuide(selection.Position,
                tier == null ? "block has NO BEBehaviorIdolTier (never committed, or idol state wiped by a block swap)"
                : !tier.IsRitualIdol ? "BEBehaviorIdolTier present but IsRitualIdol=false"
                : "BEBehaviorIdolTier has empty TemplateId (uncommitted)");
            return false;
        }

        IdolTemplate template = _registry.Get(tier.TemplateId);
        if (template == null)
        {
            DiagGuide(selection.Position, "stamped TemplateId '" + tier.TemplateId + "' is NOT in the idol-template registry");
            return false;
        }

        // The gates run before any active fields change, so a failed check leaves the previous
        // target for ClearState to wipe.
        if (!PassesThreeGateCheck(selection.Position, template)) return false;

        _activePos = selection.Position.Copy();
        _activeTemplate = template;
        _activeBestRotation = IdolValidator.GetWireframeTemplateRotation(beMicro);
        DiagGuide(selection.Position, $"ACTIVE (single-block): template='{template.TemplateId}' target='{_activeTargetTier}' "
            + $"-- if you still see no wireframe, the problem is downstream (mesh/shader), not activation");
        return true;
    }

    private bool PassesThreeGateCheck(BlockPos pos, IdolTemplate template)
    {
        // The target tier is cleared up front so every failed gate leaves it null, not the tier
        // from the previous target.
        _activeTargetTier = null;

        ClientIdolStateCache idolCache = RenteVoModSystem.IdolCache;
        if (idolCache == null)
        {
            DiagGuide(pos, "IdolCache is null (idol/pattern state not synced to this client yet)");
            return false;
        }

        // Gate 1: the pattern must be known. Corner totems are revealed by their
        // sanctification clue instead of pattern knowledge.
        if (ShipyardCornerTotemPolicy.IsCornerTotem(template.TemplateId))
        {
            ClientPatternKnowledgeSource knowledgeSource = new(
                RenteVoModSystem.IdolCache,
                RenteVoModSystem.ClueCache,
                RenteVoModSystem.JourneyCache);
            if (!GrimoireVisibilityPredicates.ShowPatternRow_ShipyardCornerTotem(knowledgeSource))
            {
                DiagGuide(pos, "GATE 1 FAIL: corner-totem sanctification clue not advanced past s0 (idol not yet revealed)");
                return false;
            }
        }
        else if (!idolCache.KnowsPattern(template.TemplateId))
        {
            DiagGuide(pos, "GATE 1 FAIL: pattern '" + template.TemplateId + "' not known by player (KnowsPattern=false)");
            return false;
        }

        // Read ruin state from the BEBehaviorIdolTier (authoritative; on the client the
        // block may be swapped to a decorative ruins-pillar variant after ruination).
        string poppedTier = null;
        bool isRuined = false;
        BlockEntity be = _capi.World.BlockAccessor.GetBlockEntity(pos);
        if (be != null)
        {
            BEBehaviorIdolTier beIdol = be.GetBehavior<BEBehaviorIdolTier>();
            if (beIdol != null)
            {
                poppedTier = beIdol.LastPopOffTier;
                isRuined = beIdol.IsRuined;
            }
        }

        if (isRuined)
        {
            // Ruined idols are decorative dead ends; no structural overlay.
            DiagGuide(pos, "GATE 2 FAIL: block is ruined (decorative dead-end, no overlay)");
            return false;
        }

        // A null popped tier is passed through unchanged, so an idol that never popped off is
        // guided toward whatever tier GetNextTierUp returns for null.
        string targetTier = IdolValidator.GetNextTierUp(poppedTier);
        if (string.IsNullOrEmpty(targetTier))
        {
            DiagGuide(pos, $"GATE 2 FAIL: already at top tier (lastPopOff='{poppedTier ?? "(none)"}') -- no next tier to guide toward");
            return false;
        }

        // Gate 3: the target tier must be unlocked - by clue stage for corner totems,
        // by mastery for everything else.
        if (ShipyardCornerTotemPolicy.IsCornerTotem(template.TemplateId))
        {
            ClientPatternKnowledgeSource knowledgeSource = new(
                RenteVoModSystem.IdolCache,
                RenteVoModSystem.ClueCache,
                RenteVoModSystem.JourneyCache);
            if (!ShipyardCornerTotemPolicy.TierIsUnlocked(knowledgeSource, targetTier))
            {
                DiagGuide(pos, "GATE 3 FAIL: corner-totem target tier '" + targetTier + "' not clue-unlocked yet (sanctification clue stage too low)");
                return false;
            }
        }
        else
        {
            string mastery = idolCache.GetMasteryTier(template.TemplateId);
            if (!IdolValidator.MasteryCoversTier(mastery, targetTier))
            {
                DiagGuide(pos, $"GATE 3 FAIL: player mastery '{mastery}' does not cover target tier '{targetTier}'");
                return false;
            }
        }

        // Stash the target tier so the mesh regeneration uses the per-tier canonical voxels.
        _activeTargetTier = targetTier;
        return true;
    }

    private bool TryActivateMultiblockSegment(BlockEntityMicroBlock beMicro, BlockPos pos,
        BEBehaviorMultiblockSubcomponent segBeh)
    {
        MultiblockManifest manifest = RenteVoModSystem.MultiblockManifests?.Get(segBeh.MultiblockTemplateId);
        if (manifest == null)
        {
            DiagGuide(pos, "multiblock manifest '" + segBeh.MultiblockTemplateId + "' not registered");
            return false;
        }
        MultiblockSubcomponentSpec spec = manifest.GetSubcomponent(segBeh.MultiblockSubcomponentId);
        if (spec == null)
        {
            DiagGuide(pos, $"multiblock subcomponent '{segBeh.MultiblockSubcomponentId}' not found in manifest '{manifest.MultiblockId}'");
            return false;
        }
        IdolTemplate template = _registry.Get(spec.TemplateId);
        if (template == null)
        {
            DiagGuide(pos, "multiblock segment template '" + spec.TemplateId + "' not in registry");
            return false;
        }

        ClientPatternKnowledgeSource knowledgeSource = new(
            RenteVoModSystem.IdolCache,
            RenteVoModSystem.ClueCache,
            RenteVoModSystem.JourneyCache);
        if (!GrimoireVisibilityPredicates.ShouldShowPatternRow(manifest.MultiblockId, knowledgeSource))
        {
            DiagGuide(pos, "multiblock '" + manifest.MultiblockId + "': umbrella pattern row hidden (clue not advanced enough to show this idol)");
            return false;
        }

        // Progressive reveal: only a prefix of the manifest's declared order is unlocked,
        // and the whole multiblock is gated by its own umbrella clue stage (checked above).
        int unlockedCount = GrimoireVisibilityPredicates.UnlockedSegmentCount(knowledgeSource, manifest.MultiblockId,
            manifest.Subcomponents.Count);
        int segmentIndex = -1;
        for (int i = 0; i < manifest.Subcomponents.Count; i++)
        {
            if (ReferenceEquals(manifest.Subcomponents[i], spec)) { segmentIndex = i; break; }
        }
        // An index of -1 means the spec was not found by reference in the manifest's list;
        // segments at or past the unlocked count are still hidden by progressive reveal.
        if (segmentIndex < 0 || segmentIndex >= unlockedCount)
        {
            DiagGuide(pos, $"multiblock segment index {segmentIndex} not inside unlocked prefix (unlocked={unlockedCount} of {manifest.Subcomponents.Count})");
            return false;
        }

        // Target the NEXT step off the persisted HighestWireframeStepReached. null => every
        // permitted step reached. A segment whose current WireframeStep has regressed below
        // its highest reached step (e.g. broken and rebuilt) falls back one step off the
        // high-watermark so the rebuild is still guided.
        string targetTier = MultiblockSubcomponentMatcher.NextTargetTierForStep(segBeh.HighestWireframeStepReached);
        // The fallback applies only when the high-watermark is exhausted and the current step has
        // dropped below it; for example, with highest step 4 and current step 2, the target is the
        // one for step 3.
        if (string.IsNullOrEmpty(targetTier) && segBeh.WireframeStep < segBeh.HighestWireframeStepReached)
            targetTier = MultiblockSubcomponentMatcher.NextTargetTierForStep(segBeh.HighestWireframeStepReached - 1);
        if (string.IsNullOrEmpty(targetTier))
        {
            DiagGuide(pos, "multiblock segment '" + spec.TemplateId + "' already at final step (W4) and intact -- nothing to guide");
            return false;
        }

        _activePos = pos.Copy();
        _activeTemplate = template;
        _activeTargetTier = targetTier;
        // Feed the runtime rotation so the guide wireframe renders the shape in
        // world-frame orientation.
        _activeBestRotation = segBeh.Rotation >= 0 ? segBeh.Rotation : IdolValidator.GetWireframeTemplateRotation(beMicro);
        DiagGuide(pos, $"ACTIVE (multiblock seg): template='{template.TemplateId}' target='{targetTier}'");
        return true;
    }

    private int ComputeCursorVoxelY()
    {
        BlockSelection sel = _capi.World.Player?.CurrentBlockSelection;
        if (sel?.HitPosition == null) return -1;
        // HitPosition is 0-1 within the block under the cursor; scale to 0-15 voxels,
        // clamping the block-seam edge case.
        return Math.Clamp((int)(sel.HitPosition.Y * 16.0), 0, 15);
    }

    private void ClearState()
    {
        _activePos = null;
        _activeTemplate = null;
        _activeTargetTier = null;
        _lastVoxelHash = 0;
        _lastTargetTier = null;
        _meshRef?.Dispose();
        _meshRef = null;
    }

    private void RenderWireframe()
    {
        if (_meshRef == null || _activePos == null) return;

        IRenderAPI rpi = _capi.Render;
        IClientPlayer player = _capi.World.Player;
        if (player?.Entity == null) return;

        // Distance is measured to the block centre, hence the 0.5 offsets.
        double dist = player.Entity.Pos.DistanceTo(new Vec3d(
            _activePos.X + 0.5, _activePos.Y + 0.5, _activePos.Z + 0.5));
        if (dist > MAX_RENDER_DISTANCE) return;

        // Opacity falls off linearly with distance: at 2 blocks it is 1 - 2 / 8 = 0.75, and at 8
        // blocks it reaches 0.
        float distFade = 1.0f - (float)(dist / MAX_RENDER_DISTANCE);
        distFade = Math.Max(0f, Math.Min(1f, distFade));

        Vec3d cam = player.Entity.CameraPos;
        // Translating relative to the camera keeps the matrix values small, which avoids float
        // precision loss at large world coordinates.
        _modelMat.Set(rpi.CameraMatrixOriginf)
                 .Translate(
                     (float)(_activePos.X - cam.X),
                     (float)(_activePos.Y - cam.Y),
                     (float)(_activePos.Z - cam.Z));

        // Overlay mode: renders through terrain (no depth test), semi-transparent.
        rpi.GLDisableDepthTest();
        rpi.GlToggleBlend(true); // alpha blending for semi-transparency
        float fadeAlpha = 1.0f;
        // Per-frame read of the client thickness setting.
        float guideWireframeThickness = _capi.Settings.Float["wireframethickness"];
        rpi.LineWidth = guideWireframeThickness;

        // Line shader; vertex colors carry the per-voxel hues.
        IShaderProgram shader = rpi.GetEngineShader((EnumShaderProgram)25);
        shader.Use();
        // With a zero origin, the model-view matrix alone places the mesh, and the block offset
        // lives there.
        shader.Uniform("origin", new Vec3f(0f, 0f, 0f));
        shader.UniformMatrix("projectionMatrix", rpi.CurrentProjectionMatrix);
        shader.UniformMatrix("modelViewMatrix", _modelMat.Values);

        // Distance-fade only; vertex colors carry all material/slice/excess distinctions.
        _outlineColorMul.A = distFade;
        shader.Uniform("colorIn", _outlineColorMul);

        rpi.RenderMesh(_meshRef);
        shader.Stop();

        rpi.LineWidth = fadeAlpha;
        rpi.GLEnableDepthTest();
        rpi.GLDepthMask(true);
    }

    // === Material palette + tier-aware mesh regeneration ===

    private readonly struct MaterialColor
    {
        public readonly int Rgba;
        public readonly string Name;
        public MaterialColor(int rgba, string name) { Rgba = rgba; Name = name; }
    }

    /// <summary>Legend entry so callers (e.g. <see cref="RenteVo.Gui.IdolInspectorDialog"/>)
    /// can render the legend swatches in the same per-instance colors the wireframe paints.</summary>
    public readonly struct LegendEntry
    {
        public readonly string AssetCode;
        public readonly int Rgba;
        public readonly string ShortName;
        public LegendEntry(string assetCode, int rgba, string shortName) { AssetCode = assetCode; Rgba = rgba; ShortName = shortName; }
    }

    // Muted (pastel) palette: every material gets a DISTINCT hue per template
    // (FNV-1a-seeded linear probing). Alpha-0xFF ARGB packing.
    private static readonly MaterialColor[] MATERIAL_COLOR_PALETTE = new[]
    {
        new MaterialColor(ColorUtil.ToRgba(255, 255, 170, 60),  "gold"),     // idx 0
        new MaterialColor(ColorUtil.ToRgba(255, 255, 230, 80),  "yellow"),   // idx 1
        new MaterialColor(ColorUtil.ToRgba(255, 90,  230, 90),  "green"),    // idx 2
        new MaterialColor(ColorUtil.ToRgba(255, 60,  180, 90),  "dk-green"), // idx 3
        new MaterialColor(ColorUtil.ToRgba(255, 80,  230, 230), "aqua"),     // idx 4
        new MaterialColor(ColorUtil.ToRgba(255, 60,  170, 200), "teal"),     // idx 5
        new MaterialColor(ColorUtil.ToRgba(255, 110, 140, 255), "blue"),     // idx 6
        new MaterialColor(ColorUtil.ToRgba(255, 180, 110, 230), "purple"),   // idx 7
        new MaterialColor(ColorUtil.ToRgba(255, 240, 120, 220), "pink"),     // idx 8
        new MaterialColor(ColorUtil.ToRgba(255, 220, 220, 220), "white"),    // idx 9
    };

    public static readonly int COLOR_EXCESS_RED = ColorUtil.ToRgba(255, 230, 50, 50);

    // Fallback for voxels whose material cannot be resolved from the template palette.
    public static readonly int COLOR_MISSING_FALLBACK = ColorUtil.ToRgba(255, 80, 220, 80);

    // Footprint overlay colors.
    public static readonly int COLOR_FOOTPRINT_FILL = ColorUtil.ToRgba(90, 170, 235, 235);
    public static readonly int COLOR_FOOTPRINT_CLAIMED_AMBER = ColorUtil.ToRgba(255, 235, 170, 50);
    public static readonly int COLOR_FOOTPRINT_CONFLICT_RED = ColorUtil.ToRgba(255, 235, 45, 45);
    // Sibling of COLOR_FOOTPRINT_FILL with the same r,g,b but a much lower alpha byte,
    // for dimmed fill where footprints overlap.
    public static readonly int COLOR_FOOTPRINT_FILL_CONFLICT_DIM = ColorUtil.ToRgba(32, 170, 235, 235);

    // === Per-instance material color assignment ===

    /// <summary>Adds one voxel as a line cube of `voxelSize * scale` edge length, centered
    /// in its voxel cell, using FootprintMeshBuilder.AddLineCube.</summary>
    private static void AddVoxelCubeToMesh(MeshData combined, int color, int x, int y, int z, float voxelSize, float scale)
    {
        float inset = voxelSize * scale;
        float offset = (voxelSize - inset) * 0.5f;
        FootprintMeshBuilder.AddLineCube(combined, color,
            x * voxelSize + offset,
            y * voxelSize + offset,
            z * voxelSize + offset,
            inset);
    }

    /// <summary>FNV-1a-style hash of a material code. Used as a per-material seed
    /// so the same material always paints with the same color.</summary>
    private static uint DeterministicHash(string s)
    {
        const uint FNV_OFFSET = 0x811C9DC5u;
        const uint FNV_PRIME = 0x01000193u;
        uint hash = FNV_OFFSET;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Both bytes of each UTF-16 char are folded in, low byte first, so codes differing
            // only in a non-Latin character still hash apart.
            hash ^= (byte)(c & 0xFF);
            hash *= FNV_PRIME;
            hash ^= (byte)((c >> 8) & 0xFF);
            hash *= FNV_PRIME;
        }
        return hash;
    }

    /// <summary>Builds an assetCode-&gt;palette-color map deterministically from `paletteCodes`
    /// using FNV-1a + linear probing so each unique assetCode gets a distinct palette slot
    /// (no two codes share a color in one template) while free slots remain. A null/empty
    /// palette yields an EMPTY map so every voxel hits the caller's COLOR_MISSING_FALLBACK
    /// branch.</summary>
    private static Dictionary<string, int> BuildTemplateColorAssignment(string[] paletteCodes)
    {
        Dictionary<string, int> result = new(StringComparer.OrdinalIgnoreCase);
        if (paletteCodes == null || paletteCodes.Length == 0) return result;

        int n = MATERIAL_COLOR_PALETTE.Length;
        bool[] taken = new bool[n];

        foreach (string code in paletteCodes)
        {
            // A code seen twice keeps its first slot, so a palette listing the same material at
            // two indices paints both with one colour.
            if (string.IsNullOrEmpty(code) || result.ContainsKey(code)) continue;

            // The hash depends only on the code text, so a template's colour layout is the same on
            // every client and every rebuild.
            int preferred = (int)(DeterministicHash(code) % (uint)n);
            int probe = preferred;
            // Linear probing walks at most n slots from the hashed slot; with the ten-entry
            // palette, a code that hashes to slot 8 while slots 8 and 9 are taken lands on slot 0.
            for (int i = 0; i < n && taken[probe]; i++) probe = (probe + 1) % n;

            // Every slot is taken once more than ten distinct codes appear, so later codes share
            // the colour at their hashed slot.
            if (taken[probe])
            {
                probe = preferred;
            }
            taken[probe] = true;
            result[code] = MATERIAL_COLOR_PALETTE[probe].Rgba;
        }
        return result;
    }

    /// <summary>Returns the ARGB packed color for a voxel's materialIdx using
    /// the template's material palette.
    /// Falls back to <see cref="COLOR_MISSING_FALLBACK"/> if the material is missing.</summary>
    private int GetMaterialColorForIndex(IdolTemplate template, byte matIdx)
    {
        string[] materialPalette = template.MaterialPalette;
        // Out-of-range or empty palette entries use the fallback green instead of throwing.
        if (materialPalette == null || materialPalette.Length == 0 || matIdx >= materialPalette.Length) return COLOR_MISSING_FALLBACK;

        string assetCode = materialPalette[matIdx];
        if (string.IsNullOrEmpty(assetCode)) return COLOR_MISSING_FALLBACK;

        // The cache is keyed by template reference, so switching idols rebuilds it, and a template
        // reloaded as a new instance also rebuilds.
        if (!ReferenceEquals(_colorAssignmentTemplate, template) || _colorAssignment == null)
        {
            _colorAssignment = BuildTemplateColorAssignment(materialPalette);
            _colorAssignmentTemplate = template;
        }

        return _colorAssignment.TryGetValue(assetCode, out int color) ? color : COLOR_MISSING_FALLBACK;
    }

    /// <summary>Asset code (e.g. "game:slate-blackmarble1") of the template's
    /// material at `matIdx`, or null if the index is out of range.</summary>
    private static string GetMaterialAssetCodeForIndex(string[] palette, byte matIdx)
    {
        if (palette == null || matIdx >= palette.Length) return null;
        string code = palette[matIdx];
        return string.IsNullOrEmpty(code) ? null : code;
    }

    /// <summary>Returns (assetCode, assignedColor, shortName) entries for every material
    /// in the given template's palette, in order of first appearance. Used by the legend
    /// to show the EXACT colors of the overlay.</summary>
    public static List<LegendEntry> GetLegendEntries(IdolTemplate template)
    {
        List<LegendEntry> entries = new();
        // The same assignment routine as the renderer is used, so legend swatches match the
        // wireframe colours for a given palette.
        if (template.MaterialPalette == null) return entries;

        Dictionary<string, int> assignment = BuildTemplateColorAssignment(template.MaterialPalette);

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string code in template.MaterialPalette)
        {
            if (string.IsNullOrEmpty(code) || !seen.Add(code)) continue;

            int argb = assignment.TryGetValue(code, out int v) ? v : COLOR_MISSING_FALLBACK;
            entries.Add(new LegendEntry(code, argb, MaterialDisplayNames.Resolve(code)));
        }
        return entries;
    }

    private void UpdateMeshIfNeeded()
    {
        if (_activePos == null || _activeTemplate == null) return;

        BlockEntityMicroBlock beMicro =
            _capi.World.BlockAccessor.GetBlockEntity(_activePos) as BlockEntityMicroBlock;
        if (beMicro == null) return;

        int newSplitAxis = 0;
        bool newSplitPositive = false;
        if (ViewState.HalfSideMode)
        {
            EntityPos playerPos = _capi.World.Player?.Entity?.Pos;
            if (playerPos != null)
            {
                // Dominant horizontal axis of player->idol: |dx| >= |dz| => the player
                // is off the X-end, cut the X half (axis 0); else the Z side (axis 1).
                // Sign = which side.
                double dx = playerPos.X - (_activePos.X + 0.5);
                double dz = playerPos.Z - (_activePos.Z + 0.5);
                // Ties go to the X axis; a player at dx = 2, dz = -2 cuts the X half on the
                // positive side.
                if (Math.Abs(dx) >= Math.Abs(dz)) { newSplitAxis = 0; newSplitPositive = dx >= 0; }
                else { newSplitAxis = 1; newSplitPositive = dz >= 0; }
            }
        }
        // The split is pushed every frame, even when half-side mode is off, so the view state
        // never holds a stale axis.
        ViewState.SetHalfSideSplit(newSplitAxis, newSplitPositive);

        int voxelHash = ComputeVoxelHash(beMicro.VoxelCuboids);
        int currentVersion = ViewState.StateVersion;
        // The split only counts as changed while half-side mode is on, so walking around the idol
        // with the mode off never forces a rebuild.
        bool splitChanged = ViewState.HalfSideMode &&
            (newSplitAxis != _lastHalfSplitAxis || newSplitPositive != _lastHalfSplitPositive);

        // The mesh is rebuilt only when the voxels, view-state version, target tier or half split
        // changed, or when no mesh exists; otherwise the uploaded mesh is reused every frame.
        if (!splitChanged && voxelHash == _lastVoxelHash && currentVersion == _lastViewStateVersion &&
            string.Equals(_lastTargetTier, _activeTargetTier, StringComparison.OrdinalIgnoreCase) &&
            _meshRef != null) return;

        _lastVoxelHash = voxelHash;
        _lastViewStateVersion = currentVersion;
        _lastTargetTier = _activeTargetTier;
        _lastHalfSplitAxis = newSplitAxis;
        _lastHalfSplitPositive = newSplitPositive;

        RegenerateMesh(beMicro);
    }

    private void RegenerateMesh(BlockEntityMicroBlock beMicro)
    {
        _meshRef?.Dispose();
        _meshRef = null;

        if (_activeTemplate == null) return;

        bool[] actual = new bool[4096];
        IdolValidator.ExpandCuboids(beMicro.VoxelCuboids, actual);

        byte[] actualMat = new byte[4096];
        IdolValidator.ExpandCuboidsMaterial(beMicro.VoxelCuboids, actualMat);
        int[] candidateBlockIds = beMicro.BlockIds;

        // Target bitmap: per-tier canonical voxels of the next tier, rotated into the
        // block's orientation.
        uint[] targetTierVoxels = !string.IsNullOrEmpty(_activeTargetTier)
            ? _activeTemplate.GetCanonicalVoxelsForTier(_activeTargetTier)
            : _activeTemplate.GetCanonicalVoxelsForTier("master");   // fallback for safety
        byte[] targetBitmap = new byte[4096];
        IdolValidator.ExpandCuboidsMaterial(targetTierVoxels, targetBitmap);

        // The template grid is turned by the inverse quarter-turn count so it lines up with the
        // placed block; for example, rotation 1 turns the template by (4 - 1) % 4 = 3 quarter
        // turns, and rotation 0 skips the copy entirely.
        byte[] targetBitmapRotated = _activeBestRotation == 0 ? targetBitmap : IdolValidator.RotateGridYMaterial(targetBitmap, (4 - _activeBestRotation) % 4);

        // Colours are stored per vertex, and the arrays grow past the initial 24 and 36 as cubes
        // are added.
        MeshData combined = new(24, 36, false, false, true, false);
        combined.SetMode(EnumDrawMode.Lines);

        // Uniform 16-grid.
        const int voxelSize = 16;
        const float scale = 1f / voxelSize;

        // Material palette for the template - used for per-vertex RGBA seeding so
        // missing voxels show their material color and excess voxels show in red.
        string[] templatePalette = _activeTemplate.MaterialPalette;

        bool isOnion = ViewState.OnionMode;
        int liveLayer = 0;

        if (isOnion)
        {
            // Pre-pass: find the first (innermost) damaged shell.
            bool[] shellDamage = new bool[NUM_ONION_SHELLS];
            for (int x = 0; x < voxelSize; x++)
            {
                for (int y = 0; y < voxelSize; y++)
                {
                    for (int z = 0; z < voxelSize; z++)
                    {
                        // The flat index is x-fastest, then y, then z: voxel (1, 2, 3) maps to 1 +
                        // 32 + 768 = 801 of the 4096 cells.
                        int idx = x + (y * voxelSize) + (z * voxelSize * voxelSize);
                        bool actualSolid = actual[idx];
                        byte tgtMatRaw = targetBitmapRotated[idx];
                        // A material index of 255 marks an empty cell in the expanded bitmap, so
                        // any other index is a solid target voxel.
                        bool tgtSolid = tgtMatRaw != 255;
                        if (!actualSolid && !tgtSolid) continue;

                        bool damaged;
                        // Presence mismatch in either direction counts as damage; a material
                        // mismatch counts only when both asset codes resolve, which matches the
                        // red-outline test in the main pass.
                        if (actualSolid != tgtSolid) damaged = true;
                        else
                        {
                            byte actualMi = actualMat[idx];
                            string actCode = GetCandidateAssetCode(candidateBlockIds, actualMi);
                            string tgtCode = GetMaterialAssetCodeForIndex(templatePalette, tgtMatRaw);
                            damaged = actCode != null && tgtCode != null && !string.Equals(actCode, tgtCode, StringComparison.OrdinalIgnoreCase);
                        }

                        if (!damaged) continue;
                        int s = ShellIndex(x, z);
                        shellDamage[s] = true;
                    }
                }
            }

            // A value of NUM_ONION_SHELLS means no shell is damaged, and that case returns early
            // with the mesh already freed, so nothing is drawn.
            liveLayer = NUM_ONION_SHELLS;
            for (int s = 0; s < NUM_ONION_SHELLS; s++)
            {
                if (shellDamage[s]) { liveLayer = s; break; }
            }
            if (liveLayer >= NUM_ONION_SHELLS) return; // Structurally perfect: no damage in any shell.
        }

        for (int x = 0; x < voxelSize; x++)
        {
            for (int y = 0; y < voxelSize; y++)
            {
                for (int z = 0; z < voxelSize; z++)
                {
                    int idx = x + (y * voxelSize) + (z * voxelSize * voxelSize);
                    bool actualSolid = actual[idx];
                    byte tgtMatIdx = targetBitmapRotated[idx];
                    bool tgtSolid = tgtMatIdx != 255;
                    int alphaOverride = 255;

                    if (isOnion)
                    {
                        int voxelLayer = ShellIndex(x, z);
                        // Shells inside the first damaged one are already correct and are dropped,
                        // while shells further out are kept only as faint ghosts.
                        if (voxelLayer < liveLayer) continue; // Strict de-clutter: skip healed shells.
                        if (voxelLayer > liveLayer) alphaOverride = ONION_GHOST_ALPHA; // Ghost: preview remaining shells
                    }

                    // Slice dimmer: the view state supplies a per-layer alpha cap.
                    int sliceAlpha = ViewState.GetSliceAlpha(y);
                    // The smaller of the onion and slice alphas wins, so a ghost shell in a dimmed
                    // slice is never brighter than either cap.
                    if (sliceAlpha < alphaOverride) alphaOverride = sliceAlpha;
                    // This check follows the alpha work so that empty-in-both cells are skipped
                    // only after the onion skip above has already applied.
                    if (!actualSolid && !tgtSolid) continue;

                    if (actualSolid && tgtSolid)
                    {
                        // Read the per-voxel candidate material live from the block table,
                        // resolve it to an asset code and compare against the template's palette asset code.
                        int actualMatIdx = actualMat[idx];
                        string actualAssetCode = GetCandidateAssetCode(candidateBlockIds, (byte)actualMatIdx);
                        string templateAssetCode = GetMaterialAssetCodeForIndex(templatePalette, tgtMatIdx);
                        if (actualAssetCode != null && templateAssetCode != null && !string.Equals(actualAssetCode, templateAssetCode, StringComparison.OrdinalIgnoreCase))
                        {   // Material mismatch: solid in both spots, but the voxel uses the wrong material.
                            // Render as a RED OUTLINE so the player notices and switches materials.
                            if (!ViewState.IsVoxelVisible(x, y, z, templateAssetCode)) continue;
                            // With voxelSize 1/16 and scale 1 passed here, the inset is 1/16 and
                            // the offset is 0, so voxel (4, 0, 0) becomes a cube at x = 0.25 with
                            // edge 0.0625 in block units.
                            AddVoxelCubeToMesh(combined, WithAlpha(COLOR_EXCESS_RED, alphaOverride),
                                x, y, z, scale, 1f);
                        }
                        // A solid voxel with the right material, or one whose material cannot be
                        // resolved, draws nothing.
                        continue;
                    }

                    // Decide what to draw.
                    //   actual && !tgt => excess red.
                    //   !actual && tgt => the template's material color.
                    string missingMaterialCode = !actualSolid ? GetMaterialAssetCodeForIndex(templatePalette, tgtMatIdx) : null;
                    if (!ViewState.IsVoxelVisible(x, y, z, missingMaterialCode)) continue;
                    int color = !actualSolid
                        ? GetMaterialColorForIndex(_activeTemplate, tgtMatIdx)
                        : COLOR_EXCESS_RED;
                    AddVoxelCubeToMesh(combined, WithAlpha(color, alphaOverride), x, y, z, scale, 1f);
                }
            }
        }

        // An empty result leaves the mesh null, so nothing is rendered until the next rebuild.
        if (combined.VerticesCount > 0)
        {
            _meshRef = _capi.Render.UploadMesh(combined);
        }
    }

    /// <summary>Ring depth: Chebyshev distance of the (x,z) voxel column from the pillar
    /// core at x,z = 7..8. Shell 0 = innermost pillar; shell 7 = outermost periphery.</summary>
    private static int ShellIndex(int x, int z)
    {
        // Columns 7 and 8 on each axis both give distance 0, so the two-wide core is shell 0;
        // column 0 gives 7 - 0 = 7, and column 15 gives 15 - 8 = 7.
        int xDist = Math.Max(0, Math.Max((7 - x), (x - 8)));
        int zDist = Math.Max(0, Math.Max((7 - z), (z - 8)));
        return Math.Max(xDist, zDist);
    }

    /// <summary>Replaces the alpha byte of a packed-ARGB color with `alpha`.
    /// Used to fade ghost shells and slices while keeping the material hue.</summary>
    private static int WithAlpha(int rgba, int alpha)
    {
        // Only the top byte is replaced, so WithAlpha(c, 25) keeps c's hue at about a tenth of
        // full opacity; alpha values above 255 are masked to their low byte.
        return (rgba & 0x00FFFFFF) | ((alpha & 0xFF) << 24);
    }

    private string GetCandidateAssetCode(int[] blockIds, byte matIdx)
    {
        // The material index selects from the block's own BlockIds, so a voxel pointing past that
        // table yields null and is never reported as a material mismatch.
        if (blockIds == null || matIdx >= blockIds.Length) return null;
        Block b = _capi.World.GetBlock(blockIds[matIdx]);
        return b?.Code == null ? null : b.Code.ToString();
    }

    /// <summary>Cheap content hash over the cuboid list, used to detect when the
    /// block's voxels changed and the mesh must be rebuilt.</summary>
    private static int ComputeVoxelHash(IList<uint> cuboids)
    {
        // No cuboids hashes to 0, the same value ClearState resets to, so an empty block reached
        // after clearing relies on a null mesh to trigger the rebuild.
        if (cuboids == null || cuboids.Count == 0) return 0;
        int h = cuboids.Count;
        // This is a running 31-multiplier hash seeded with the count, so reordering cuboids
        // changes it; unchecked wraparound is expected, and two different voxel sets can still
        // collide and skip a rebuild.
        for (int i = 0; i < cuboids.Count; i++) h = (h * 31) + (int)cuboids[i];
        return h;
    }
}
