using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    /// <summary>
    /// Server-authoritative shared state for blocks that are members of one of the dormant
    /// multiblock structures described by <see cref="MultiblockManifest"/>. Holds the
    /// multiblock identity, the per-BE anchor flag, and the authoritative member-position
    /// list — all serialised through the BE tree-attributes path so the values survive
    /// chunk save/load.
    ///
    /// Renames the BE's display name to "Awakened &lt;DisplayName&gt;" on the rising edge
    /// of <see cref="MarkAwakened"/>.
    /// </summary>
    public class BEBehaviorDormantMultiblockMember : BlockEntityBehavior
    {
        public const string BehaviorName = "DormantMultiblockMember";

        private const string KEY_MULTIBLOCK_ID   = "raDmMultiblockId";
        private const string KEY_SUBCOMPONENT_ID = "raDmSubcomponentId";
        private const string KEY_IS_ANCHOR       = "raDmIsAnchor";
        private const string KEY_IS_AWAKENED     = "raDmIsAwakened";
        private const string KEY_ANCHOR_POS      = "raDmAnchorPos";
        private const string KEY_MEMBERS         = "raDmMembers";
        private const string KEY_PLACEMENT_ROTATION = "raDmRotation";

        public bool IsAnchor { get; set; }
        public bool IsAwakened { get; set; }

        /// <summary>
        /// Placement rotation index (0..3) of the multiblock. Defaults to 0 for
        /// save data written without a stored rotation.
        /// </summary>
        public int PlacementRotation { get; set; }

        public BlockPos AnchorPos { get; set; }

        public string MultiblockId   { get; set; } = "";
        public string SubcomponentId { get; set; } = "";

        private List<BlockPos> _memberPositions = new List<BlockPos>();

        public BEBehaviorDormantMultiblockMember(BlockEntity blockEntity) : base(blockEntity) { }

        public bool IsMember => !string.IsNullOrEmpty(MultiblockId);

        public IReadOnlyList<BlockPos> GetMemberPositions() => _memberPositions;

        public void SetMemberPositions(IReadOnlyList<BlockPos> positions)
        {
            _memberPositions.Clear();
            if (positions != null)
            {
                foreach (BlockPos p in positions)
                {
                    // Positions are copied, so later changes to the caller's BlockPos objects do
                    // not alter the stored list; null entries are dropped.
                    if (p != null) _memberPositions.Add(p.Copy());
                }
            }
            Blockentity.MarkDirty();
        }

        /// <summary>
        /// Flips the awakened flag and renames the BE. Safe to call repeatedly; only the
        /// first transition fires the rename + dirty marks.
        /// </summary>
        public void MarkAwakened()
        {
            // Repeated calls return here, so the rename and the dirty mark happen only on the
            // first transition.
            if (IsAwakened) return;
            IsAwakened = true;
            if (Blockentity is Vintagestory.GameContent.BlockEntityMicroBlock mb)
            {
                mb.BlockName = "Awakened " + ResolveAssemblyDisplayName();
            }
            // MarkDirty(true) also asks for a redraw, so clients see the changed block name.
            Blockentity.MarkDirty(true);
        }

        /// <summary>
        /// Resolves the humanised display name for the multiblock from its manifest
        /// (falls back to the multiblock id if no manifest is loaded).
        /// </summary>
        public string ResolveAssemblyDisplayName()
        {
            var manifest = RenteVo.RenteVoModSystem.MultiblockManifests
                ?.Get(MultiblockId);
            if (manifest != null)
            {
                return Vintagestory.API.Config.Lang.GetIfExists(manifest.DisplayNameLangKey) ?? manifest.MultiblockId;
            }
            return MultiblockId;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // A non-member clears its keys so stale membership is not written back.
            // KEY_PLACEMENT_ROTATION is not in this list.
            if (!IsMember)
            {
                tree.RemoveAttribute(KEY_MULTIBLOCK_ID);
                tree.RemoveAttribute(KEY_SUBCOMPONENT_ID);
                tree.RemoveAttribute(KEY_IS_ANCHOR);
                tree.RemoveAttribute(KEY_IS_AWAKENED);
                tree.RemoveAttribute(KEY_ANCHOR_POS);
                tree.RemoveAttribute(KEY_MEMBERS);
                return;
            }
            tree.SetString(KEY_MULTIBLOCK_ID,    MultiblockId);
            tree.SetString(KEY_SUBCOMPONENT_ID,  SubcomponentId ?? "");
            tree.SetBool(KEY_IS_ANCHOR,          IsAnchor);
            tree.SetBool(KEY_IS_AWAKENED,        IsAwakened);
            tree.SetInt(KEY_PLACEMENT_ROTATION,  PlacementRotation);
            // A null anchor is stored as an empty string, which reads back as null.
            tree.SetString(KEY_ANCHOR_POS,       SerializePos(AnchorPos));
            tree.SetString(KEY_MEMBERS,          SerializePosList(_memberPositions));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            MultiblockId   = tree.GetString(KEY_MULTIBLOCK_ID,   "") ?? "";
            SubcomponentId = tree.GetString(KEY_SUBCOMPONENT_ID, "") ?? "";
            IsAnchor       = tree.GetBool(KEY_IS_ANCHOR, false);
            IsAwakened     = tree.GetBool(KEY_IS_AWAKENED, false);
            // Saves without a rotation key read back as rotation 0.
            PlacementRotation = tree.GetInt(KEY_PLACEMENT_ROTATION, 0);
            // The stored strings are parsed again on load. Example: "10,64,-3,0" becomes
            // BlockPos(10, 64, -3) in dimension 0.
            AnchorPos      = DeserializePos(tree.GetString(KEY_ANCHOR_POS, "") ?? "");
            // The list is replaced, not merged, so any positions held before loading are dropped.
            _memberPositions = DeserializePosList(tree.GetString(KEY_MEMBERS, "") ?? "");
        }

        // ---------- serialisation helpers (pipe-separated; valid BlockPos only) ----------

        private static string SerializePos(BlockPos pos)
        {
            if (pos == null) return "";
            return $"{pos.X},{pos.Y},{pos.Z},{pos.dimension}";
        }

        private static BlockPos DeserializePos(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string[] parts = s.Split(',');
            // Three coordinates are required. A missing or unparsable fourth field leaves
            // dimension 0, since a failed TryParse sets dim to 0.
            if (parts.Length < 3) return null;
            if (!int.TryParse(parts[0], out int x)) return null;
            if (!int.TryParse(parts[1], out int y)) return null;
            if (!int.TryParse(parts[2], out int z)) return null;
            int dim = 0;
            if (parts.Length >= 4) int.TryParse(parts[3], out dim);
            return new BlockPos(x, y, z, dim);
        }

        private static string SerializePosList(IReadOnlyList<BlockPos> positions)
        {
            if (positions == null || positions.Count == 0) return "";
            // The capacity of 18 characters per entry is only a sizing hint; longer coordinates
            // simply grow the builder.
            StringBuilder sb = new StringBuilder(positions.Count * 18);
            for (int i = 0; i < positions.Count; i++)
            {
                // Entries are joined with '|' and fields with ','. Example: two positions give
                // "1,2,3,0|4,5,6,0".
                if (i > 0) sb.Append('|');
                sb.Append(positions[i].X).Append(',')
                  .Append(positions[i].Y).Append(',')
                  .Append(positions[i].Z).Append(',')
                  .Append(positions[i].dimension);
            }
            return sb.ToString();
        }

        private static List<BlockPos> DeserializePosList(string serialized)
        {
            var result = new List<BlockPos>();
            if (string.IsNullOrEmpty(serialized)) return result;
            string[] entries = serialized.Split('|');
            foreach (string e in entries)
            {
                BlockPos p = DeserializePos(e);
                // Malformed entries are skipped rather than failing the whole list, so a partly
                // corrupt string still yields its valid positions.
                if (p != null) result.Add(p);
            }
            return result;
        }
    }
}
