using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace RenteVo.Idol
{
    /// <summary>
    /// On a placed shipyard corner totem: whether it carries the charge the sanctification spends,
    /// who placed it and when (game hours; -1 unknown).
    /// </summary>
    public class BEBehaviorShipwrightIdolCharge : BlockEntityBehavior
    {
        public bool IsCharged { get; set; }
        public string PlacerUid { get; set; } = "";
        public double PlacementGameHours { get; set; } = -1.0;
        /// <summary>Hours of charge gathered; the sanctification spends it back to 0.</summary>
        public double ChargedHours { get; set; }

        public BEBehaviorShipwrightIdolCharge(BlockEntity blockentity) : base(blockentity) { }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("ra_shipyard_charged", IsCharged);
            tree.SetString("ra_shipyard_placer", PlacerUid);
            tree.SetDouble("ra_shipyard_placedhours", PlacementGameHours);
            tree.SetDouble("ra_shipyard_chargedhours", ChargedHours);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            IsCharged = tree.GetBool("ra_shipyard_charged", false);
            PlacerUid = tree.GetString("ra_shipyard_placer", "") ?? "";
            PlacementGameHours = tree.GetDouble("ra_shipyard_placedhours", -1.0);
            ChargedHours = tree.GetDouble("ra_shipyard_chargedhours", 0.0);
        }
    }
}
