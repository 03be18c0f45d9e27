using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Shipwright.Mastery;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Util;
using RenteVo.Util;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Chiseled sail fixture. Toggles an individual sail up or down; a
    /// raised sail contributes thrust to its host ship, and linen cloth
    /// can be rigged onto it.
    /// </summary>
    public class BEBehaviorChiseledSail : BEBehaviorChiseledFixture, ISailMastSource
    {
        // ============================================================
        // Constants
        // ============================================================

        public const string BehaviorName = "ChiseledSailThrust";

        // ---- Tree-attribute key names ----
        private const string KEY_IS_RAISED = "ra:csail:isRaised";
        // Cloth piece count rigged on this sail.
        private const string KEY_CLOTH_STEPS = "ra:csail:clothSteps";
        // The linen asset code attached to this sail, captured on the
        // first cloth add and replayed on trim (empty until first add).
        private const string KEY_CLOTH_CODE = "ra:csail:clothCode";

        // ---- Block-code matching helpers ----
        // Block-code path prefix used by the cloth attach gate.
        private const string LinenBlockCodePathPrefix = "linen-";

        // Fallback drop when nothing attached was ever recorded.
        private const string DefaultLinenDropCode = "game:linen-normal-down";

        // ---- Persistent mast renderer ----
        // Client-side only, created/destroyed by the active lifecycle.
        private SailMastRenderer _mastRenderer;

        // ---- Tesselation diagnostics ----
        // Counters recording which exit path OnTesselation took.
        // Reset by ResetTesselationDiagnostics.
        public static long Diag_TesselFurled;
        public static long Diag_TesselClothAdded;
        public static long Diag_TesselLinenUnresolved;
        public static long Diag_TesselTesselateThrew;
        public static long Diag_TesselEmptyMesh;
        public static long Diag_TesselNoVertexData;
        public static long Diag_TesselDegenerateExtents;

        // ---- Per-sail state ----
        public bool IsRaised { get; private set; }

        /// <summary>
        /// Cloth pieces currently rigged on this sail (0..3).
        /// </summary>
        public int ClothSteps { get; private set; }

        /// <summary>
        /// Captured linen asset code of the attached cloth (e.g.
        /// "game:linen-normal-down"); empty when none. Trim returns THIS
        /// block if it still resolves, else nothing.
        /// </summary>
        public string AttachedClothItemCode { get; private set; } = "";

        // ============================================================
        // ISailMastSource — read accessors for SailMastRenderer.
        // ============================================================

        /// <summary>Render-cell (anchor) position for the mast.</summary>
        public BlockPos MastAnchorPos => Blockentity?.Pos;

        /// <summary>
        /// True iff this sail is currently active — the same
        /// <see cref="ShouldBeActive"/> gate the rest of the fixture uses.
        /// </summary>
        public bool IsMastRenderActive => ShouldBeActive();

        /// <summary>Cloth steps rigged on this sail (0..3).</summary>
        public int MastClothSteps => ClothSteps;

        // ============================================================
        // Constructor
        // ============================================================

        public BEBehaviorChiseledSail(BlockEntity blockentity) : base(blockentity)
        {
        }

        // ============================================================
        // Initialize — client-side mast renderer
        // ============================================================

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            RefreshMastRenderer();
        }

        // ---- Teardown ----

        /// <summary>
        /// BE-removal hook — destroy the client mast renderer (none exists
        /// server-side).
        /// </summary>
        public override void OnBlockRemoved()
        {
            _mastRenderer?.Dispose();
            _mastRenderer = null;
            base.OnBlockRemoved();
        }

        /// <summary>Unload counterpart of <see cref="OnBlockRemoved"/>.</summary>
        public override void OnBlockUnloaded()
        {
            _mastRenderer?.Dispose();
            _mastRenderer = null;
            base.OnBlockUnloaded();
        }

        // ============================================================
        // Abstract member overrides
        // ============================================================

        protected override string FamilyKeyword => "sail";
        protected override string MasteryTemplateId => "shipwright-sails";
        protected override bool UsesManning => false;

        // Sails never construct a seat.
        protected override string SeatIdPrefix
        {
            get { throw new NotSupportedException("Sails do not register a seat."); }
        }
        protected override string SeatIdTreeKey => "ra:csail:seatId";

        protected override SeatConfig BuildFixtureSeatConfig(string seatId)
        {
            throw new NotSupportedException(
                "Sails do not register a seat. BuildFixtureSeatConfig should not be reached because UsesManning is false.");
        }

        protected override void OnActivatedJoinRegistry()
        {
            ShipChiseledFixtureRegistry.RegisterSail(_subDimId, this);
        }

        protected override void OnDeactivatedLeaveRegistry()
        {
            ShipChiseledFixtureRegistry.UnregisterSail(_subDimId, this);
        }

        // ============================================================
        // ThrustContribution — 1.0 while raised × the band thrust
        // multiplier of the best sails mastery aboard.
        // ============================================================

        private static readonly float[] ThrustMultiplierByBand = { 1.0f, 1.33f, 1.67f, 2.0f };

        private static readonly LogBudget _tesselInfoBudget = new LogBudget(10, 2000L);
        private static readonly LogBudget _tesselFailBudget = new LogBudget(5, 0L);

        /// <summary>Per-raised-sail thrust contribution.</summary>
        public float ThrustContribution
        {
            get
            {
                // A lowered sail, or one not bound to a host ship, contributes no thrust at all.
                if (!IsRaised || _hostShip == null) return 0f;
                // The mastery band is clamped to 0..3 so an out-of-range band cannot index past
                // the table; band 2, for example, gives 1.67 thrust per raised sail.
                int band = System.Math.Clamp(GetMaxAboardSailBand(), 0, ThrustMultiplierByBand.Length - 1);
                return 1f * ThrustMultiplierByBand[band];
            }
        }

        // ============================================================
        // Toggle
        // ============================================================

        /// <summary>
        /// Raise/lower THIS sail.
        /// </summary>
        public bool ToggleRaised()
        {
            IsRaised = !IsRaised;
            Blockentity.MarkDirty(redrawOnClient: true);
            return IsRaised;
        }

        /// <summary>
        /// Force-furl, server-side only. Lowers the sail without returning
        /// cloth; cloth steps survive.
        /// </summary>
        public bool ForceFurl()
        {
            if (Api?.Side != EnumAppSide.Server) return false;
            if (!IsRaised) return false;
            IsRaised = false;
            Blockentity.MarkDirty(redrawOnClient: true);
            return true;
        }

        // ============================================================
        // TryAddCloth — each linen hit adds one piece up to 3. The attach
        // gate is a block-code PATH prefix check: linen assets all start
        // with "linen-".
        // ============================================================
        public SailClothResult TryAddCloth(ItemStack clothStack)
        {
            if (Api?.Side != EnumAppSide.Server) return SailClothResult.NotServer;
            AssetLocation heldCode = clothStack?.Collectible?.Code;
            if (heldCode == null) return SailClothResult.NotCloth;
            string path = heldCode.Path ?? "";
            // The check is ordinal and applies to the path only, so any domain whose block path
            // starts with "linen-" is accepted.
            if (!path.StartsWith(LinenBlockCodePathPrefix, StringComparison.Ordinal))
            {
                return SailClothResult.NotCloth;
            }
            // Cloth is capped at three pieces; a hit at the cap leaves the count and the stored
            // code unchanged.
            if (ClothSteps >= 3) return SailClothResult.AlreadyAtMax;
            ClothSteps++;
            // The code is overwritten on every add, so a sail rigged from mixed linen returns all
            // its pieces as the most recently added kind.
            AttachedClothItemCode = heldCode.ToString();
            Blockentity.MarkDirty(redrawOnClient: true);
            return SailClothResult.Grew;
        }

        /// <summary>
        /// TryTrimCloth — removes one cloth piece and returns it to the player.
        /// </summary>
        public SailClothResult TryTrimCloth(IPlayer byPlayer)
        {
            if (Api?.Side != EnumAppSide.Server) return SailClothResult.NotServer;
            if (ClothSteps <= 0) return SailClothResult.AlreadyBare;

            // The count drops even when the returned stack fails to resolve, so that piece is lost
            // after a warning is logged.
            ClothSteps--;
            ItemStack returned = BuildClothStack(1);

            // Once the last piece comes off, the code is cleared so the next add captures a fresh
            // one.
            if (ClothSteps == 0)
            {
                AttachedClothItemCode = "";
            }

            // If the stack cannot be given, drop it at the player entity;
            // without a player entity the linen is discarded rather than
            // spawned somewhere it cannot be collected from.
            if (returned != null)
            {
                // A null player or inventory manager counts as a failed give, so the stack falls
                // through to the drop path.
                bool given = byPlayer?.InventoryManager?.TryGiveItemstack(returned) == true;
                if (!given)
                {
                    if (byPlayer?.Entity != null)
                    {
                        Api.World.SpawnItemEntity(returned, byPlayer.Entity.Pos.XYZ);
                    }
                    else
                    {
                        Api.Logger.Warning(
                            "[RenteVo] Sail trim at {0}: inventory full and no player entity to drop at — linen discarded rather than spawned on a mini-dim coordinate.",
                            Blockentity.Pos);
                    }
                }
            }

            Blockentity.MarkDirty(redrawOnClient: true);
            return SailClothResult.Trimmed;
        }

        /// <summary>
        /// TakeAllClothForDrop — return ALL attached cloth as one ItemStack.
        /// For break drops; resets the steps to 0.
        /// </summary>
        public ItemStack TakeAllClothForDrop()
        {
            if (Api?.Side != EnumAppSide.Server) return null;
            if (ClothSteps <= 0) return null;
            // The stack is built before the count is reset; if the block no longer resolves the
            // cloth is cleared and null is returned.
            ItemStack all = BuildClothStack(ClothSteps);
            ClothSteps = 0;
            AttachedClothItemCode = "";
            return all;
        }

        // ============================================================
        // Rotation-state hooks — round-trip ClothSteps across a
        // rotation-only rebuild.
        // ============================================================

        /// <summary>
        /// CaptureRotationState override — adds cloth count + code.
        /// </summary>
        protected override void CaptureRotationState(ITreeAttribute into)
        {
            // A bare sail writes nothing, so a restore reads zero steps and leaves its own state
            // untouched.
            if (ClothSteps <= 0) return;
            into.SetInt(KEY_CLOTH_STEPS, ClothSteps);
            into.SetString(KEY_CLOTH_CODE, AttachedClothItemCode);
        }

        /// <summary>
        /// RestoreRotationState override — re-installs cloth after the
        /// rebuild and marks the block dirty so the client re-tesselates.
        /// </summary>
        protected override void RestoreRotationState(ITreeAttribute from)
        {
            // The steps are clamped before use, so a corrupted or oversized stored count cannot
            // exceed the sail's range.
            int steps = SailMastGeometry.ClampSteps(from.GetInt(KEY_CLOTH_STEPS, 0));
            if (steps <= 0) return;

            ClothSteps = steps;
            AttachedClothItemCode = from.GetString(KEY_CLOTH_CODE, "") ?? "";
            Blockentity.MarkDirty(redrawOnClient: true);
        }

        // ============================================================
        // Cloth-stack construction.
        // ============================================================

        /// <summary>
        /// BuildClothStack — attached code first, then the default linen.
        /// </summary>
        private ItemStack BuildClothStack(int quantity)
        {
            if (quantity <= 0 || Api?.World == null) return null;

            // An empty captured code falls back to the default linen, so cloth restored without a
            // code still drops something.
            string code = !string.IsNullOrEmpty(AttachedClothItemCode)
                ? AttachedClothItemCode
                : DefaultLinenDropCode;

            Block block = Api.World.GetBlock(new AssetLocation(code));
            if (block == null)
            {
                Api.Logger.Warning(
                    "[RenteVo] Sail at {0}: cloth block '{1}' did not resolve — {2} linen NOT returned to the player. Asset rename or missing mod?",
                    Blockentity?.Pos, code, quantity);
                return null;
            }
            return new ItemStack(block, quantity);
        }

        // ============================================================
        // RefreshMastRenderer — client-side mast lifecycle
        // ============================================================

        /// <summary>
        /// Reconcile the mast renderer with the current lifecycle state:
        /// create it while this sail is active, destroy it otherwise.
        /// Client-side only. Also dirties the cells the mast visual
        /// covers — see <see cref="MarkAssemblyCellsDirty"/>.
        /// </summary>
        private void RefreshMastRenderer()
        {
            if (Api?.Side != EnumAppSide.Client) return;
            bool shouldExist = ShouldBeActive();
            // Nothing happens when the renderer already matches the active state, so repeated
            // calls neither rebuild it nor dirty cells.
            if (shouldExist == (_mastRenderer != null)) return;

            if (shouldExist)
            {
                _mastRenderer = SailMastRenderer.TryCreate(Api, this);
            }
            else
            {
                _mastRenderer?.Dispose();
                _mastRenderer = null;
            }
            // The cells are dirtied on both create and destroy, so the surrounding cells redraw
            // with or without the mast visual.
            MarkAssemblyCellsDirty();
        }

        // ============================================================
        // MarkAssemblyCellsDirty — dirty every cell offset of the assembly
        // ============================================================

        /// <summary>
        /// Marks every canonical cell offset around the anchor dirty so
        /// the whole enclosing cell re-tesselates.
        /// </summary>
        private void MarkAssemblyCellsDirty()
        {
            BlockPos anchor = Blockentity?.Pos;
            if (anchor == null || Api?.World?.BlockAccessor == null) return;
            // The new positions keep the anchor's dimension, so the cells dirtied are the ones in
            // the same sub-dimension as the sail.
            foreach (Vec3i off in SailMastGeometry.CanonicalCellOffsets)
            {
                Api.World.BlockAccessor.MarkBlockDirty(
                    new BlockPos(anchor.X + off.X, anchor.Y + off.Y, anchor.Z + off.Z, anchor.dimension));
            }
        }

        // ============================================================
        // Sail-mastery band reader — best band among players aboard.
        // ============================================================

        private int GetMaxAboardSailBand()
        {
            if (_hostShip == null) return 0;
            // Only the server reads mastery bands, so on the client every raised sail reports the
            // base multiplier of 1.0.
            if (Api is not ICoreServerAPI sapi) return 0;
            int maxBand = 0;
            foreach (IPlayer p in sapi.World.AllOnlinePlayers)
            {
                if (p is not IServerPlayer sp) continue;
                if (sp.Entity == null) continue;
                if (!ShipwrightProximity.IsStandingOn(sp.Entity, _hostShip)) continue;
                int band = ShipwrightMasteryTracker.GetBand(sp, "shipwright-sails");
                if (band > maxBand) maxBand = band;
                // Band 3 is the top of the multiplier table, so no later player can raise the
                // result and the scan stops early.
                if (maxBand >= 3) break;
            }
            return maxBand;
        }

        // Motion mastery credit: every player standing on the host ship
        // gets the travelled distance added to the sails mastery count.
        protected override void DispatchMotionMasteryCredit(long cmThisTick)
        {
            // Zero or negative distance earns no credit, and players are credited only while
            // standing on this host ship.
            if (cmThisTick <= 0 || _hostShip == null) return;
            if (Api is not ICoreServerAPI sapi) return;
            foreach (IPlayer p in sapi.World.AllOnlinePlayers)
            {
                if (p is not IServerPlayer sp) continue;
                if (sp.Entity == null) continue;
                if (!ShipwrightProximity.IsStandingOn(sp.Entity, _hostShip)) continue;
                ShipwrightMasteryTracker.AddCount(sp, "shipwright-sails", cmThisTick);
            }
        }

        // ============================================================
        // Diagnostics
        // ============================================================

        /// <summary>
        /// Reset all <c>Diag_Tessel*</c> counters and re-arm the log
        /// budgets.
        /// </summary>
        public static void ResetTesselationDiagnostics()
        {
            Diag_TesselFurled = 0;
            Diag_TesselClothAdded = 0;
            Diag_TesselLinenUnresolved = 0;
            Diag_TesselTesselateThrew = 0;
            Diag_TesselEmptyMesh = 0;
            Diag_TesselNoVertexData = 0;
            Diag_TesselDegenerateExtents = 0;
            // The budgets are re-armed together with the counters, so log lines resume after a
            // reset.
            _tesselInfoBudget.Reset();
            _tesselFailBudget.Reset();
        }

        private void EmitBareSailWarning(System.Func<string> reason)
        {
            if (Api?.Logger is not ILogger log) return;
            // Once the budget is spent, later calls log nothing; the reason text is built only
            // when a line is actually emitted.
            switch (_tesselFailBudget.Next())
            {
                case LogVerdict.Emit:
                    log.Warning(reason());
                    break;
                case LogVerdict.Announce:
                    log.Warning("[RA:ship/sail] bare-sail warning budget of {0} "
                        + "lines spent; further occurrences are counted only in the BEBehaviorChiseledSail.Diag_Tessel* counters. This condition is a property of the linen asset, so it is the same for every sail on every tesselation -- one line already told you everything.",
                        _tesselFailBudget.Budget);
                    break;
            }
        }

        // ============================================================
        // OnTesselation — cloth mesh for an awakened sail anchor.
        //
        // Lowered sails add no cloth. Raised sails tesselate the linen
        // block, scale it to the cloth width / span / a fixed 0.12
        // thickness, and place it under the detected yard (or at a
        // fallback position rotated with the placement). Always returns
        // false so the default block mesh is kept as well.
        // ============================================================
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            BlockEntity be = Blockentity;
            if (be == null) return false;

            var member = be.GetBehavior<RenteVo.Idol.BEBehaviorDormantMultiblockMember>();
            // Only the awakened anchor of a sail multiblock draws cloth, so the mesh is added once
            // per assembly and never per member.
            if (member == null || !member.IsMember || !member.IsAnchor) return false;
            if (member.MultiblockId?.Contains("sail") != true) return false;
            if (!member.IsAwakened) return false;

            if (!IsRaised)
            {
                // Lowered: no cloth piece is drawn.
                Diag_TesselFurled++;
                if (RenteVoModSystem.Config.VerboseLogging)
                {
                    if (Api?.Logger is ILogger log)
                    {
                        switch (_tesselInfoBudget.Next())
                        {
                            case LogVerdict.Emit:
                                log.Debug($"[RA:ship/sail] anchor {be.Pos}: furled — no cloth mesh (by design).");
                                break;
                            case LogVerdict.Announce:
                                log.Debug("[RA:ship/sail] tesselation breadcrumb budget of {0} lines spent; furled/cloth-added "
                                    + "outcomes are now counted only in Diag_TesselFurled / Diag_TesselClothAdded.",
                                    _tesselInfoBudget.Budget);
                                break;
                        }
                    }
                }
                return false;
            }

            // The cloth always tesselates the default linen block, whatever linen was rigged.
            Block linenBlock = Api?.World?.GetBlock(new AssetLocation("game", "linen-normal-down"));
            if (linenBlock == null)
            {
                Diag_TesselLinenUnresolved++;
                EmitBareSailWarning(() => $"[RA:ship/sail] anchor {be.Pos}: block " +
                    "game:linen-normal-down did not resolve — sail renders bare.");
                return false;
            }

            MeshData linenMesh;
            try
            {
                tessThreadTesselator.TesselateBlock(linenBlock, out linenMesh);
            }
            catch (Exception tessEx)
            {
                Diag_TesselTesselateThrew++;
                EmitBareSailWarning(() => $"[RA:ship/sail] anchor {be.Pos}: TesselateBlock(linen) failed — sail renders bare. {tessEx.GetType().Name}: {tessEx.Message}");
                return false;
            }

            if (linenMesh == null || linenMesh.VerticesCount == 0)
            {
                Diag_TesselEmptyMesh++;
                EmitBareSailWarning(() => $"[RA:ship/sail] anchor {be.Pos}: linen tesselated to an empty mesh — sail renders bare.");
                return false;
            }

            if (!TryGetMeshBounds(linenMesh, out var min, out var max))
            {
                Diag_TesselNoVertexData++;
                EmitBareSailWarning(() => $"[RA:ship/sail] anchor {be.Pos}: linen mesh has no vertex data — sail renders bare.");
                return false;
            }

            float extentX = max.X - min.X;
            float extentY = max.Y - min.Y;
            float extentZ = max.Z - min.Z;
            // Any near-zero extent would make the matching scale divisor blow up, so a flat or
            // empty linen mesh is rejected.
            if (extentX < 0.0001f || extentY < 0.0001f || extentZ < 0.0001f)
            {
                Diag_TesselDegenerateExtents++;
                EmitBareSailWarning(() => $"[RA:ship/sail] anchor {be.Pos}: degenerate linen mesh extents " +
                    $"({extentX:0.####}, {extentY:0.####}, {extentZ:0.####}) — sail renders bare.");
                return false;
            }

            // ClampSteps is applied again here so the geometry helpers always receive a value
            // within the sail's range.
            int steps = SailMastGeometry.ClampSteps(ClothSteps);

            float extensionH = SailMastGeometry.ExtensionBlocks(steps);
            float clothWidth = SailMastGeometry.ClothWidthBlocks(1.8f, steps);

            // Measure the yard; the cloth spans from its underside down,
            // or falls back to a fixed 2.4-block span plus the extension.
            var rig = SailRigGeometry.Measure(Api?.World?.BlockAccessor, be.Pos, extensionH);
            float spanHigh = rig.Found ? rig.TopY - rig.BottomY : 2.4f + extensionH;
            float capX = min.X + extentX / 2f;
            float capZ = min.Z + extentZ / 2f;

            // Scale about the asset's own centre axis.
            linenMesh.Scale(new Vec3f(capX, min.Y, capZ), clothWidth / extentX, spanHigh / extentY, 0.12f / extentZ);

            string meshSource;
            if (rig.Found)
            {
                // A yard running along Z needs the cloth turned a quarter.
                if (!rig.AlongX)
                    linenMesh.Rotate(new Vec3f(capX, min.Y, capZ), 0f, (float)(Math.PI / 2), 0f);

                float y = rig.AlongX ? rig.Along01 : rig.Plane01;
                float z = rig.AlongX ? rig.Plane01 : rig.Along01;
                // Along01 and Plane01 are swapped between the local X and Z offsets according to
                // the yard's axis, then the cloth's bottom is set on rig.BottomY.
                linenMesh.Translate(y - capX, rig.BottomY - min.Y, z - capZ);
                meshSource = $"yard dy=+{rig.YardDy} axis={(rig.AlongX ? "X" : "Z")} "
                    + $"plane={rig.Plane01:0.##} y=[{rig.BottomY:0.##}..{rig.TopY:0.##}] along={rig.Along01:0.##}";
            }
            else
            {
                // No yard detected — fixed fallback position, rotated with
                // the placement rotation.
                linenMesh.Translate(0.5f - capX, 1f - min.Y, 0.75f - capZ);
                // Double modulo keeps negative placement rotations within 0..3; for example, -1
                // becomes 3 quarter turns.
                int quarterTurns = (member.PlacementRotation % 4 + 4) % 4;
                if (quarterTurns != 0) linenMesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, -quarterTurns * (float)(Math.PI / 2), 0f);
                meshSource = $"no yard detected, fallback rot q={quarterTurns}";
            }

            // Returning false afterwards keeps the default block mesh in addition to this cloth.
            mesher.AddMeshData(linenMesh, 1);
            Diag_TesselClothAdded++;
            
            if (RenteVoModSystem.Config.VerboseLogging)
            {
                if (Api?.Logger is ILogger log)
                {
                    switch (_tesselInfoBudget.Next())
                    {
                        case LogVerdict.Emit:
                            log.Debug(
                                $"[RA:ship/sail] anchor {be.Pos}: cloth mesh added " +
                                $"({clothWidth:0.##}w x {spanHigh:0.##}h x {0.12f}t), " +
                                $"cloth steps={steps} so the mast is drawn +{extensionH:0.##} blocks tall, {meshSource}.");
                            break;
                        case LogVerdict.Announce:
                            log.Debug("[RA:ship/sail] tesselation breadcrumb budget of {0} lines spent; furled/cloth-added "
                                + "outcomes are now counted only in Diag_TesselFurled / Diag_TesselClothAdded.",
                                _tesselInfoBudget.Budget);
                            break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Computes the axis-aligned bounds of the mesh's vertices
        /// (xyz is read in triples).
        /// </summary>
        private static bool TryGetMeshBounds(MeshData mesh, out Vec3f min, out Vec3f max)
        {
            min = new Vec3f(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vec3f(float.MinValue, float.MinValue, float.MinValue);
            float[] xyz = mesh?.xyz;
            int verts = mesh?.VerticesCount ?? 0;
            // Vertex positions are read as xyz triples, so an array shorter than three floats per
            // vertex counts as having no data.
            if (xyz == null || verts <= 0 || xyz.Length < verts * 3) return false;

            for (int i = 0; i < verts; i++)
            {
                float x = xyz[i * 3], y = xyz[i * 3 + 1], z = xyz[i * 3 + 2];
                if (x < min.X) min.X = x; if (y < min.Y) min.Y = y; if (z < min.Z) min.Z = z;
                if (x > max.X) max.X = x; if (y > max.Y) max.Y = y; if (z > max.Z) max.Z = z;
            }
            return true;
        }

        // ============================================================
        // Persistence — ToTreeAttributes / FromTreeAttributes
        // ============================================================

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool(KEY_IS_RAISED, IsRaised);
            tree.SetInt(KEY_CLOTH_STEPS, ClothSteps);
            tree.SetString(KEY_CLOTH_CODE, AttachedClothItemCode);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // The steps are clamped first and the code is cleared on zero, so loaded state never
            // pairs a bare sail with a stale cloth code.
            IsRaised = tree.GetBool(KEY_IS_RAISED);
            ClothSteps = SailMastGeometry.ClampSteps(tree.GetInt(KEY_CLOTH_STEPS));
            AttachedClothItemCode = tree.GetString(KEY_CLOTH_CODE, "") ?? "";
            if (ClothSteps <= 0) AttachedClothItemCode = "";
            // Re-reconcile the client mast lifecycle after synced state
            // lands; on the server this is a no-op.
            RefreshMastRenderer();
        }
    }
}
