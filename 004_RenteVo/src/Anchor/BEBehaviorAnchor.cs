using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

#nullable enable

namespace RenteVo.Anchor
{
    /// <summary>
    /// Block-entity behavior on every Astral Anchor. Carries the binding signature and the
    /// runtime fields (owner, tier, hotspot key, ring-dialed signature) per block-entity,
    /// so the data survives chunk unload/reload via the BE tree-attribute machinery.
    /// </summary>
    public class BEBehaviorAnchor : BlockEntityBehavior
    {
        /// <summary>Friendly name, used for the block-entity behavior registration.</summary>
        public const string BehaviorName = "AstralAnchor";

        /// <summary>
        /// These key names are stored in world saves; renaming one orphans the value already saved
        /// under it.
        /// </summary>
        private const string KEY_SIGNATURE = "raAnchorSignature";
        private const string KEY_OWNER_UID = "raAnchorOwnerUid";
        private const string KEY_TIER = "raAnchorTier";
        private const string KEY_HOTSPOT_KEY = "raAnchorHotspotKey";
        private const string KEY_RING_DIALED = "raAnchorRingDialed";

        /// <summary>
        /// Network tier. Mirrors the network registry's <c>AnchorRecord.Tier</c>.
        /// </summary>
        public int Tier { get; set; }

        /// <summary>True when an anchor signature is set.</summary>
        public bool IsAnchor => !string.IsNullOrEmpty(Signature);

        /// <summary>
        /// Binding signature. Persisted in the BE tree. Empty before the anchor has been bound.
        /// </summary>
        public string Signature { get; set; } = "";

        /// <summary>Owning player's uid. Empty if the owner has not been
        /// recorded yet. Persisted alongside <see cref="Signature"/>.</summary>
        public string OwnerUid { get; set; } = "";

        /// <summary>
        /// Ley-line hotspot key, or an empty string if none has been recorded.
        /// </summary>
        public string HotspotKey { get; set; } = "";

        /// <summary>
        /// The signature the ring was last dialed for. Empty until set.
        /// </summary>
        public string RingDialedSignature { get; set; } = "";

        public BEBehaviorAnchor(BlockEntity blockentity) : base(blockentity)
        {
        }

        #region Save/load (tree attributes)

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Unbound blocks write nothing, so ordinary chiseled blocks carry no anchor keys in
            // their tree.
            if (!IsAnchor) return;

            tree.SetString(KEY_SIGNATURE, Signature);
            tree.SetInt(KEY_TIER, Tier);

            if (!string.IsNullOrEmpty(OwnerUid))
                tree.SetString(KEY_OWNER_UID, OwnerUid);
            if (!string.IsNullOrEmpty(HotspotKey))
                tree.SetString(KEY_HOTSPOT_KEY, HotspotKey);
            if (!string.IsNullOrEmpty(RingDialedSignature))
                tree.SetString(KEY_RING_DIALED, RingDialedSignature);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            // Every field is read with an empty or zero default, so older trees and unbound blocks
            // load as non-anchors.
            Signature = tree.GetString(KEY_SIGNATURE, "") ?? "";
            OwnerUid = tree.GetString(KEY_OWNER_UID, "") ?? "";
            Tier = tree.GetInt(KEY_TIER, 0);

            HotspotKey = tree.GetString(KEY_HOTSPOT_KEY, "") ?? "";
            RingDialedSignature = tree.GetString(KEY_RING_DIALED, "") ?? "";
        }

        #endregion

        #region Runtime mutators (called by AnchorSubsystem on activate)

        /// <summary>
        /// Stamps the BE with the network-registry's authoritative record for this anchor.
        /// Called by <see cref="AnchorSubsystem"/> on activate.
        /// </summary>
        public void StampAnchorData(string signature, string ownerUid, int tier, string hotspotKey)
        {
            // Nulls are normalised to empty strings, because IsAnchor and the save code test for
            // emptiness.
            Signature = signature ?? "";
            OwnerUid = ownerUid ?? "";
            Tier = tier;
            HotspotKey = hotspotKey ?? "";
            MarkBlockDirty();
        }

        /// <summary>Flags the block-entity dirty so its save fields replicate to chunk-tracking clients.</summary>
        public void MarkBlockDirty()
        {
            // Passing true also redraws the block on clients, not only the stored data.
            Blockentity?.MarkDirty(true);
        }

        #endregion

        #region In-world hovered block info

        /// <summary>
        /// Shows the binding signature in the hovered-block tooltip.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            if (!IsAnchor) return;

            dsc.AppendLine(Lang.Get("rentevo:anchor-blockinfo-signature",
                AnchorSignatureFormat.ToPhrase(Signature)));
        }

        #endregion
    }
}
