using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Block entity for a vertex of a consecration dias. Players interact by right-clicking
    /// with a ritual gem item (identified by RitualGemRegistry) or a temporal gear item.
    /// Each vertex holds one unique gem and one visual state: empty, gem-placed, or charged.
    /// Charged state requires applying a temporal gear to an already-placed gem.
    /// </summary>
    public class BETotemDiasVertex : BlockEntity
    {
        /// <summary>
        /// Left unset until InitializeVertex or a load with hasParentDias; every reader checks it
        /// for null despite the null-forgiving initializer.
        /// </summary>
        private BlockPos parentDiasPos = null!;
        private int vertexIndex;
        private RitualGemIdentity? gemIdentity;
        private bool isCharged;
        private bool isActivated;

        // Delegated ritual handler -- when set, OnInteract defers to this callback
        // instead of handling gems/gears here.
        private Func<IPlayer, BlockPos, bool>? activeRitualHandler;

        public void SetActiveRitualHandler(Func<IPlayer, BlockPos, bool> handler)
        {
            this.activeRitualHandler = handler;
        }

        public bool HasActiveRitualHandler => activeRitualHandler != null;

        /// <summary>Assign parent dias position and vertex index when spawned by the dias.</summary>
        public void InitializeVertex(BlockPos parentDiasPos, int vertexIndex)
        {
            // The position is copied so later changes to the caller's BlockPos cannot move this
            // vertex's parent.
            this.parentDiasPos = parentDiasPos.Copy();
            this.vertexIndex = vertexIndex;
            MarkDirty(true);
        }

        /// <summary>
        /// Null-safe interaction. Checks for ritual override first; otherwise distinguishes
        /// temporal gear vs gem item based on held item registration.
        /// </summary>
        public bool OnInteract(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Gem and charge state change only on the server; the client result is always false.
            if (world.Side != EnumAppSide.Server) return false;

            // Ritual delegation: let the altar handle clicks during consecration.
            if (activeRitualHandler != null)
            {
                return activeRitualHandler(byPlayer, Pos);
            }

            ItemSlot activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (activeSlot?.Itemstack == null) return false;

            // An item with no code gives an empty path, which matches neither a gear nor a
            // registered gem, so the click falls through to false.
            string itemCode = activeSlot.Itemstack.Collectible?.Code?.Path ?? "";
            bool isTemporalGear = itemCode.StartsWith("gear-temporal", StringComparison.OrdinalIgnoreCase);

            // The gear check runs before gem lookup, so a gear is never treated as a gem even if
            // the registry would identify it.
            if (isTemporalGear)
                return TryChargeWithGear(world, byPlayer, activeSlot);

            // Attempt gem identification via the registry
            RitualGemIdentity? id = RitualGemRegistry.Identify(activeSlot.Itemstack);
            if (id.HasValue)
                return TryPlaceGem(world, byPlayer, activeSlot, id.Value);

            return false;
        }

        /// <summary>Place a ritual gem. Only allowed when parent dias is Primed or AwaitingGems.</summary>
        private bool TryPlaceGem(IWorldAccessor world, IPlayer byPlayer, ItemSlot activeSlot, RitualGemIdentity identity)
        {
            var parentDias = GetParentDias();
            // Refusals return true so the click counts as handled and no default block action runs
            // with the item.
            if (parentDias == null)
            {
                SendMessage(byPlayer, "This vertex is not connected to an altar.");
                return true;
            }

            AltarPhase phase = parentDias.Phase;
            // Gems can be added only in these two phases; the dias decides when the phase moves
            // on.
            if (phase != AltarPhase.Primed && phase != AltarPhase.AwaitingGems)
            {
                SendMessage(byPlayer, "The altar must be primed before placing gems.");
                return true;
            }

            if (gemIdentity.HasValue)
            {
                SendMessage(byPlayer, "A ritual gem is already placed at this vertex.");
                return true;
            }

            // Check for duplicate gem at other vertices
            if (!ValidateGemUniqueness(world, identity, byPlayer))
                return true;

            // The identity is set before notifying the parent, because NotifyParentGemPlaced reads
            // gemIdentity and skips the call while it is null.
            gemIdentity = identity;
            activeSlot.TakeOut(1);
            activeSlot.MarkDirty();

            NotifyParentGemPlaced();
            MarkDirty(true);

            if (Api is ICoreServerAPI sapi)
            {
                sapi.Logger.Event("[RenteVo] Gem {0} placed at vertex {1} of altar at {2}.",
                    identity, vertexIndex, this.parentDiasPos);
            }

            SendMessage(byPlayer, $"Ritual gem placed: {identity.Category} '{identity.SpecificType}'.");
            return true;
        }

        /// <summary>Charge the gem with a temporal gear. Only allowed when gem is placed and not yet charged.</summary>
        private bool TryChargeWithGear(IWorldAccessor world, IPlayer byPlayer, ItemSlot activeSlot)
        {
            if (!gemIdentity.HasValue)
            {
                SendMessage(byPlayer, "Place a ritual gem at this vertex before charging it.");
                return true;
            }

            if (isCharged)
            {
                SendMessage(byPlayer, "This vertex gem is already charged.");
                return true;
            }

            // Marking charged before notifying the parent means a charge is never applied twice,
            // even if the parent's handling calls back into this vertex.
            isCharged = true;
            activeSlot.TakeOut(1);
            activeSlot.MarkDirty();

            MarkDirty(true);

            if (Api is ICoreServerAPI sapi)
            {
                sapi.Logger.Event("[RenteVo] Vertex {0} gem charged at altar {1}.",
                    vertexIndex, this.parentDiasPos);
            }

            SendMessage(byPlayer, "The temporal gear dissolves into the gem. The vertex hums with energy.");

            NotifyParentVertexCharged(byPlayer);
            return true;
        }

        /// <summary>Validate that the same gem type is not already placed at another vertex.</summary>
        private bool ValidateGemUniqueness(IWorldAccessor world, RitualGemIdentity newGem, IPlayer byPlayer)
        {
            // A vertex with no parent or no vertex list cannot be compared with anything, so the
            // gem is allowed.
            if (parentDiasPos == null) return true;
            var parentDias = world.BlockAccessor.GetBlockEntity(parentDiasPos)?
                .GetBehavior<BEBehaviorAltarDias>();
            if (parentDias == null) return true;

            BlockPos[] vertexPositions = parentDias.GetVertexPositions();
            if (vertexPositions == null) return true;

            for (int i = 0; i < vertexPositions.Length; i++)
            {
                // Vertex dias stand level with their parent dias, at the stored X and Z. This vertex
                // is skipped by position, so its own slot never counts as a duplicate.
                BlockPos? vPos = vertexPositions[i] == null ? null : new BlockPos(vertexPositions[i].X, parentDiasPos.Y, vertexPositions[i].Z);
                if (vPos == null || vPos.Equals(Pos)) continue;

                var existingVertex = world.BlockAccessor.GetBlockEntity(vPos) as BETotemDiasVertex;
                if (existingVertex == null) continue;

                // Gems are compared with the identity's == on the full value, so the same type
                // counts as a duplicate only when category and type both match.
                if (existingVertex.GemIdentity.HasValue &&
                    existingVertex.GemIdentity.Value == newGem)
                {
                    SendMessage(byPlayer, $"Each vertex must hold a unique gem. " +
                        $"'{newGem.SpecificType}' ({newGem.Category}) is already " +
                        $"placed at vertex {existingVertex.VertexIndex + 1}.");
                    return false;
                }
            }

            return true;
        }

        private BEBehaviorAltarDias? GetParentDias()
        {
            if (parentDiasPos == null || Api == null) return null;
            return Api.World.BlockAccessor.GetBlockEntity(parentDiasPos)?
                .GetBehavior<BEBehaviorAltarDias>();
        }

        private void NotifyParentGemPlaced()
        {
            var parentDias = GetParentDias();
            if (parentDias != null && gemIdentity.HasValue)
            {
                parentDias.OnGemPlaced(vertexIndex, gemIdentity.Value.SpecificType);
            }
        }

        /// <summary>
        /// Called when a temporal gear is applied to a gem-holding vertex.
        /// </summary>
        private void NotifyParentVertexCharged(IPlayer byPlayer)
        {
            // The parent needs a server player; for any other player the charge is kept here but
            // the dias is never told.
            if (byPlayer is not IServerPlayer servPlayer) return;

            if (Api is ICoreServerAPI sapiLog)
            {
                sapiLog.Logger.Event(
                    "[RA-DEBUG] BETotemDiasVertex.NotifyParentVertexCharged: vertexIndex={0}, pos={1}, parentDiasPos={2}, player={3}, gemIdentity={4}, isCharged={5}",
                    vertexIndex, Pos, parentDiasPos, byPlayer.PlayerName,
                    gemIdentity?.ToString() ?? "null", isCharged
                );
            }

            var parentDias = GetParentDias();
            if (parentDias != null)
            {
                if (Api is ICoreServerAPI sapi)
                {
                    sapi.Logger.Event(
                        "[RA-DEBUG]   Parent dias found. Calling OnVertexCharged({0})", vertexIndex
                    );
                }
                parentDias.OnVertexCharged(vertexIndex, servPlayer);
            }
            else if (Api is ICoreServerAPI sapi2)
            {
                sapi2.Logger.Event(
                    "[RA-DEBUG]   WARNING: GetParentDias() returned null! DiasPos={0}", parentDiasPos
                );
            }
        }

        /// <summary>Notify parent dias that this vertex decoration was removed.</summary>
        public void NotifyParentOnRemoval()
        {
            var parentDias = GetParentDias();
            if (parentDias != null)
            {
                parentDias.OnVertexDiasRemoved(vertexIndex);
            }
        }

        // -- Properties --

        public RitualGemIdentity? GemIdentity => gemIdentity;
        public bool IsCharged => isCharged;
        public bool IsActivated => isActivated;
        public int VertexIndex => vertexIndex;
        public BlockPos ParentDiasPos => parentDiasPos;

        public void SetActivated(bool activated)
        {
            this.isActivated = activated;
            MarkDirty(true);
        }

        /// <summary>The gem loses its charge (a vertex charged out of order); the gem stays.</summary>
        public void Discharge()
        {
            this.isCharged = false;
            MarkDirty(true);
        }

        /// <summary>
        /// Reset gem, charge and activation state at the start of a ritual. Keeps
        /// parentDiasPos and vertexIndex intact.
        /// </summary>
        public void ClearForRitual()
        {
            // Parent position and index are kept so the vertex stays linked to its dias between
            // rituals.
            this.gemIdentity = null;
            this.isCharged = false;
            this.isActivated = false;
            MarkDirty(true);
        }

        // -- Serialization --

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            if (parentDiasPos != null)
            {
                tree.SetInt("parentDiasX", parentDiasPos.X);
                tree.SetInt("parentDiasY", parentDiasPos.Y);
                tree.SetInt("parentDiasZ", parentDiasPos.Z);
                // hasParentDias marks whether the coordinates were written, since 0,0,0 could
                // itself be a valid position.
                tree.SetBool("hasParentDias", true);
            }

            tree.SetInt("vertexIndex", vertexIndex);

            if (gemIdentity.HasValue)
            {
                tree.SetInt("gemCategory", (int)gemIdentity.Value.Category);
                tree.SetString("gemSpecificType", gemIdentity.Value.SpecificType);
                // hasGem is always written, both true and false, so loading can clear a gem
                // removed since the last sync.
                tree.SetBool("hasGem", true);
            }
            else
            {
                tree.SetBool("hasGem", false);
            }

            tree.SetBool("isCharged", isCharged);
            tree.SetBool("isActivated", isActivated);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            if (tree.GetBool("hasParentDias", false))
            {
                parentDiasPos = new BlockPos(
                    tree.GetInt("parentDiasX", 0),
                    tree.GetInt("parentDiasY", 0),
                    tree.GetInt("parentDiasZ", 0));
            }

            vertexIndex = tree.GetInt("vertexIndex", 0);

            if (tree.GetBool("hasGem", false))
            {
                var cat = (RitualGemCategory)tree.GetInt("gemCategory", 0);
                string specificType = tree.GetString("gemSpecificType", "");
                // A saved gem with an empty type is dropped; with hasGem true this keeps the gem
                // value already in memory rather than clearing it.
                if (!string.IsNullOrEmpty(specificType))
                {
                    gemIdentity = new RitualGemIdentity(cat, specificType);
                }
            }
            else
            {
                gemIdentity = null;
            }

            isCharged = tree.GetBool("isCharged", false);
            isActivated = tree.GetBool("isActivated", false);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            // The display assumes five vertices and shows the stored 0-based index plus one.
            dsc.AppendLine($"Vertex: {vertexIndex + 1}/5");
            if (gemIdentity.HasValue)
            {
                dsc.AppendLine($"Gem: {gemIdentity.Value.Category} '{gemIdentity.Value.SpecificType}'");
                dsc.AppendLine(isCharged ? "Charged: Yes" : "Charged: No");
            }
            else
            {
                dsc.AppendLine("Gem: (empty)");
            }
            if (isActivated)
                dsc.AppendLine("Status: ACTIVATED");
        }

        private void SendMessage(IPlayer player, string message)
        {
            if (player is IServerPlayer sp)
                sp.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }
    }
}
