using Newtonsoft.Json.Linq;
using RenteVo.Shipwright.Mastery;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Anchor of an awakened sails fixture: no one mans it; right-clicking the block raises or lowers
    /// the sails, and while raised it adds thrust (more with the best sails mastery aboard).
    /// </summary>
    public class BlockEntitySailAnchor : BlockEntityFixtureAnchor
    {
        private const string KEY_RAISED = "ra:fix:sailRaised";
        private static readonly float[] ThrustMultiplierByBand = { 1.0f, 1.33f, 1.67f, 2.0f };

        public bool IsRaised { get; private set; }

        protected override string FixtureMasteryTemplateId => "shipwright-sails";

        protected override bool UsesManning => false;

        protected override SeatConfig BuildSeatConfig(string seatId) => null;

        public float ThrustContribution
        {
            get
            {
                if (!IsRaised || _hostShip == null) return 0f;
                int maxBand = 0;
                if (Api is ICoreServerAPI sapi)
                {
                    foreach (IPlayer p in sapi.World.AllOnlinePlayers)
                    {
                        if (p is not IServerPlayer sp || sp.Entity == null) continue;
                        if (!Patches.ShipwrightProximity.IsStandingOn(sp.Entity, _hostShip)) continue;
                        maxBand = System.Math.Max(maxBand, ShipwrightMasteryTracker.GetBand(sp, "shipwright-sails"));
                    }
                }
                return ThrustMultiplierByBand[System.Math.Clamp(maxBand, 0, ThrustMultiplierByBand.Length - 1)];
            }
        }

        public bool ToggleRaised()
        {
            IsRaised = !IsRaised;
            MarkDirty(true);
            return IsRaised;
        }

        /// <summary>Lowers raised sails (a ship run aground drops its sails); false when already lowered.</summary>
        public bool TryForceLower()
        {
            if (!IsRaised) return false;
            ToggleRaised();
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool(KEY_RAISED, IsRaised);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            IsRaised = tree.GetBool(KEY_RAISED);
        }
    }
}
