using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace RenteVo.Idol
{
    /// <summary>
    /// Stamp on a chiseled block that is one segment of a multiblock idol: which manifest and
    /// segment it carves, at which quarter-turn (-1 = not locked yet) and how far along the
    /// wireframe steps it is (0 none .. 4 master). Committed once it names a manifest.
    /// </summary>
    public class BEBehaviorMultiblockSubcomponent : BlockEntityBehavior
    {
        public string MultiblockTemplateId { get; set; } = "";
        public string MultiblockSubcomponentId { get; set; } = "";
        public int Rotation { get; set; } = -1;
        public int HighestWireframeStepReached { get; set; }

        private int _wireframeStep;
        public int WireframeStep
        {
            get => _wireframeStep;
            set
            {
                _wireframeStep = value;
                if (value > HighestWireframeStepReached) HighestWireframeStepReached = value;
            }
        }

        public bool IsCommitted => !string.IsNullOrEmpty(MultiblockTemplateId);
        /// <summary>Committed and carved to the last wireframe step (4, master).</summary>
        public bool IsW4Complete => IsCommitted && WireframeStep >= 4;

        public BEBehaviorMultiblockSubcomponent(BlockEntity blockentity) : base(blockentity) { }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("ra_mb_template", MultiblockTemplateId);
            tree.SetString("ra_mb_sub", MultiblockSubcomponentId);
            tree.SetInt("ra_mb_rotation", Rotation);
            tree.SetInt("ra_mb_step", _wireframeStep);
            tree.SetInt("ra_mb_highstep", HighestWireframeStepReached);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            MultiblockTemplateId = tree.GetString("ra_mb_template", "") ?? "";
            MultiblockSubcomponentId = tree.GetString("ra_mb_sub", "") ?? "";
            Rotation = tree.GetInt("ra_mb_rotation", -1);
            _wireframeStep = tree.GetInt("ra_mb_step", 0);
            HighestWireframeStepReached = tree.GetInt("ra_mb_highstep", _wireframeStep);
        }
    }
}
