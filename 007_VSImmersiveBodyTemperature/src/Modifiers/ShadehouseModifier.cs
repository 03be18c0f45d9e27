/*
 * Subtracts a flat 5 degrees while the entity is in a shadehouse room, and nothing elsewhere or
 * when the vanilla-cold setting is on; it is recalculated every second.
 */
using Vintagestory.API.Common.Entities;
namespace VS_ImmersiveBodyTemperature.Modifiers;

public class ShadehouseModifier(Entity entity, BodyTemperatureParameters options)
    : TemperatureModifier(entity, options)
{
    protected override ushort Interval => 1;
    protected override string Name => "modifier-shadehouse";

    protected override void InternalCalculate()
    {
        if (Options.RoomType != RoomType.Shadehouse ||
            ModConfigServer.Instance.VanillaCold)
        {
            Temperature = 0;
            return;
        }

        Temperature = -5;
    }
}
