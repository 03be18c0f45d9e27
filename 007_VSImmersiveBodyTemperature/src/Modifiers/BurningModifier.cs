/*
 * A temperature modifier named "modifier-burning" with an Interval of 1 that contributes 100 while
 * the entity burns and 0 otherwise.
 */
using Vintagestory.API.Common.Entities;

namespace VS_ImmersiveBodyTemperature.Modifiers;

public class BurningModifier(Entity entity, BodyTemperatureParameters options)
    : TemperatureModifier(entity, options)
{
    protected override ushort Interval => 1;

    protected override string Name => "modifier-burning";

    protected override void InternalCalculate()
    {
        Temperature = Options.IsOnFire ? 100 : 0;
    }
}
