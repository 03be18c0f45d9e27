using System;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// Idol state on a chiseled block: the template it was carved as, the tier it last popped
    /// off at, whether it is ruined, the materials hash of a dismissed commitment offer, and its
    /// glow (template light scaled by tier, suppressed for 30 s after chiseling). Raises the idol
    /// activated/deactivated events on the server.
    /// </summary>
    public class BEBehaviorIdolTier : BlockEntityBehavior
    {
        public const long GLOW_SUPPRESS_MS = 30000L;

        public string TemplateId { get; set; } = "";
        public string LastPopOffTier { get; set; } = "";
        public int DismissedMaterialsHash { get; set; }
        public long LastChiselActivityAtMs { get; private set; } = -GLOW_SUPPRESS_MS;
        /// <summary>The template's light (hue, saturation, max brightness), stamped on activation.</summary>
        public byte[] BaseLightHsv { get; set; }

        private bool _isRuined;
        public bool IsRuined
        {
            get => _isRuined;
            set
            {
                bool becameRuined = value && !_isRuined;
                _isRuined = value;
                if (becameRuined) RaiseDeactivated(IdolDeactivationReason.Ruined);
            }
        }

        public bool IsRitualIdol => !string.IsNullOrEmpty(TemplateId);

        public bool IsGlowSuppressed
            => Api?.World != null && Api.World.ElapsedMilliseconds - LastChiselActivityAtMs < GLOW_SUPPRESS_MS;

        public BEBehaviorIdolTier(BlockEntity blockentity) : base(blockentity) { }

        /// <summary>Order-sensitive hash of a carving's material block ids (0 for none).</summary>
        public static int ComputeMaterialsHash(int[] blockIds)
        {
            if (blockIds == null || blockIds.Length == 0) return 0;
            int h = 17;
            foreach (int id in blockIds) h = unchecked(h * 31 + id);
            return h == 0 ? 1 : h;
        }

        public void RecordChiselActivity()
        {
            if (Api?.World != null) LastChiselActivityAtMs = Api.World.ElapsedMilliseconds;
        }

        /// <summary>The glow now: base light with brightness scaled by tier (novice 6/20 .. master 20/20); null for none.</summary>
        public byte[] ComputeEffectiveLightHsv()
        {
            if (!IsRitualIdol || IsRuined || IsGlowSuppressed) return null;
            if (BaseLightHsv == null || BaseLightHsv.Length < 3) return null;
            return new IdolTemplate { LightHsv = BaseLightHsv }.GetLightHsvForTier(LastPopOffTier);
        }

        /// <summary>Stamps the template light and tells the server's listeners this idol is active.</summary>
        public void RaiseActivated(IdolActivationReason reason)
        {
            BaseLightHsv = RenteVoModSystem.IdolTemplates.Get(TemplateId)?.LightHsv ?? BaseLightHsv;
            if (Api is ICoreServerAPI sapi && IsRitualIdol)
                RitualIdolEvents.RaiseActivated(new IdolActivatedEventArgs(this, Pos.Copy(), reason, sapi));
        }

        private void RaiseDeactivated(IdolDeactivationReason reason)
        {
            if (Api is ICoreServerAPI sapi && IsRitualIdol)
                RitualIdolEvents.RaiseDeactivated(new IdolDeactivatedEventArgs(TemplateId, LastPopOffTier, Pos.Copy(), reason, sapi));
        }

        /// <summary>Re-lights and re-draws the block so a changed glow shows.</summary>
        public void ForceRelightAtPosition()
        {
            Api?.World.BlockAccessor.MarkBlockDirty(Pos);
            Blockentity.MarkDirty(true);
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
            if (!IsRuined) RaiseDeactivated(IdolDeactivationReason.Broken);
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            if (!IsRuined) RaiseDeactivated(IdolDeactivationReason.Removed);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("ra_idol_template", TemplateId);
            tree.SetString("ra_idol_tier", LastPopOffTier);
            tree.SetBool("ra_idol_ruined", _isRuined);
            tree.SetInt("ra_idol_dismissed", DismissedMaterialsHash);
            if (BaseLightHsv != null) tree.SetBytes("ra_idol_lighthsv", BaseLightHsv);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            TemplateId = tree.GetString("ra_idol_template", "") ?? "";
            LastPopOffTier = tree.GetString("ra_idol_tier", "") ?? "";
            _isRuined = tree.GetBool("ra_idol_ruined", false);
            DismissedMaterialsHash = tree.GetInt("ra_idol_dismissed", 0);
            BaseLightHsv = tree.GetBytes("ra_idol_lighthsv", null);
        }
    }
}
