// Plain stand-in for the game's farmland block entity: moisture and nutrients updated over time (not simulated).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntitySoilNutrition : BlockEntityFastForwardGrowth
    {
        public float MoistureLevel;
        protected bool updateMoistureLevel(double totalDays, float waterDistance) => updateMoistureLevel(totalDays, waterDistance, false, null);
        protected bool updateMoistureLevel(double totalDays, float waterDistance, bool skyExposed, ClimateCondition baseClimate) => false;
        protected void ShortUpdate() { }
        protected void beginIntervalledUpdate() { }
    }
}
