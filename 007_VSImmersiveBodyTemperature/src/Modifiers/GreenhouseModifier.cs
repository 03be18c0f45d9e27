/*
 * Adds a flat 5 degrees while the entity is in a greenhouse room, and nothing elsewhere or when
 * the vanilla-cold setting is on; it is recalculated every second.
 */
using Vintagestory.API.Common.Entities;
namespace VS_ImmersiveBodyTemperature.Modifiers
{ 
    public class GreenhouseModifier(Entity entity, BodyTemperatureParameters options) : TemperatureModifier(entity, options)
    {
        protected override ushort Interval => 1;
        protected override string Name => "modifier-greenhouse";

        protected override void InternalCalculate()
        {
            if (ModConfigServer.Instance.VanillaCold)
            {
                Temperature = 0;

                return;
            }

            Temperature = Options.RoomType == RoomType.Greenhouse ? 5 : 0;
        }
    }
}
