// Plain stand-in for the game's transient block entity (torches, candles, lamps): after the in-game hours its
// block's transientProps give, counted only while the climate there is warm enough, the block turns into convertTo.
using Vintagestory.API.Common;
namespace Vintagestory.GameContent
{
    public class BlockEntityTransient : BlockEntity
    {
        public double TransitionHoursLeft = -1;
        private double lastCheckAtTotalDays;
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            lastCheckAtTotalDays = api.World.Calendar.TotalDays;
            if (TransitionHoursLeft < 0) TransitionHoursLeft = Block?.Attributes?["transientProps"]["inGameHours"].AsDouble(24) ?? 24;
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(CheckTransition, 2000);
        }
        public virtual void CheckTransition(float dt)
        {
            var props = Block?.Attributes?["transientProps"];
            ClimateCondition conds = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, Api.World.Calendar.TotalDays);
            double hours = (Api.World.Calendar.TotalDays - lastCheckAtTotalDays) * 24;
            lastCheckAtTotalDays = Api.World.Calendar.TotalDays;
            if (props == null || conds == null || conds.Temperature < props["stopBelowTemperature"].AsFloat(-999)) return;
            TransitionHoursLeft -= hours;
            if (TransitionHoursLeft <= 0 && props["convertTo"].AsString() is string toCode) TryTransition(toCode);
        }
        public void TryTransition(string toCode)
        {
            Block block = Api.World.GetBlock(new AssetLocation(toCode));
            if (block != null) Api.World.BlockAccessor.SetBlock(block.BlockId, Pos);
        }
    }
}
