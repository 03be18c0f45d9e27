/*
 * Cools the body more the better hydrated the entity is. Every three seconds it reads the maximum
 * and current thirst from a behavior named EntityBehaviorThirst, found by type name and read
 * through reflection.
 */
using System;
using System.Linq;
using Vintagestory.API.Common.Entities;
namespace VS_ImmersiveBodyTemperature.Modifiers;

public class HydrationModifier(Entity entity, BodyTemperatureParameters options)
    : TemperatureModifier(entity, options)
{
    protected override ushort Interval => 3;
    protected override string Name => "modifier-hydration";

    protected override void InternalCalculate()
    {
        if (!ImmersiveBodyTemperatureSystem.IsHoDEnabled ||
            ModConfigServer.Instance.VanillaCold)
        {
            Temperature = 0;

            return;
        }

        var entityBehavior = Entity.ServerBehaviorsMainThread
            ?.FirstOrDefault(x =>
                x.GetType().Name ==
                "EntityBehaviorThirst");
        var maxThirst = entityBehavior?.GetType().GetProperty("MaxThirst")
            ?.GetValue(entityBehavior) as float?;
        var currentThirst =
            entityBehavior?.GetType().GetProperty("CurrentThirst")
                ?.GetValue(entityBehavior) as float?;
        // If either property is missing or is not a float, the previous temperature stays.
        if (maxThirst == null ||
            currentThirst == null)
        {
            return;
        }

        // For example, max 1000 and current 600 give about 1.67, so diff is 0.33 and the cooling
        // about 0.83 times the transition; a full meter gives 2.5 times it, and a current of zero
        // divides to infinity and falls into the zero case.
        var thirstModifier = maxThirst.Value /
                             currentThirst.Value;
        switch (thirstModifier)
        {
            case > 2:
                Temperature = 0;
                return;
            default:
                var diff = Math.Abs(thirstModifier - 2);
                Temperature =
                    -(2.5f * diff) *
                    Options.EnvironmentTemperature.GetTemperatureTransition();
                break;
        }
    }
}
