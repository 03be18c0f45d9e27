/*
 * Sorts an apparent temperature into comfort levels and computes the body temperature it pulls
 * toward. Everything is measured around a comfort point of 25 plus the server's offset. A
 * hardiness value is mapped to a factor that scales a cold band of -15 per unit of factor and a
 * warm band of 7.5 per unit. With hardiness 0 the factor is |0.4 - 1| = 0.6, so the bands are -9
 * and +4.5. With offset 0 that gives Freezing below 7, Cold below 16, Warm above 29.5 and Hot
 * above 34.
 */
using System;
using VS_ImmersiveBodyTemperature.Modifiers;
using Vintagestory.API.MathTools;

namespace VS_ImmersiveBodyTemperature.Modifiers;

public class BodyTemperatureHardiness
{
    private readonly float _normalBodyTemp;
    private float _bodyTemperatureResistance;

    /// <summary>
    /// The same base as the initial EnvironmentTemperature in BodyTemperatureParameters.
    /// </summary>
    public float ComfortTemperature => ModConfigServer.Instance.ComfyTemperatureOffset + 25;

    public float ColdTemperatureThreshold => ComfortTemperature + HardinessMin;

    public float FreezingTemperatureThreshold => ComfortTemperature + HardinessMin + HardinessMin;

    public float WarmTemperatureThreshold => ComfortTemperature + HardinessMax;

    public float HotTemperatureThreshold => ComfortTemperature + HardinessMax + HardinessMax;

    public float BodyTemperatureResistance
    {
        get => _bodyTemperatureResistance;
        set
        {
            _bodyTemperatureResistance = value;
            // Setting the resistance recomputes the factor with the constructor's formula, so
            // HardinessMin, HardinessMax and every threshold move with it.
            _bodyTemperatureHardinessFactor = Math.Abs((value + 40f) / 100f - 1);
        }
    }

    /// <summary>
    /// The constructor body always overwrites this initializer.
    /// </summary>
    private float _bodyTemperatureHardinessFactor = .66f;

    public BodyTemperatureHardiness(float bodyTempHardiness, float normalBodyTemp)
    {
        _normalBodyTemp = normalBodyTemp;
        _bodyTemperatureHardinessFactor = Math.Abs((bodyTempHardiness + 40f) / 100f - 1);
    }

    public (float, float) GetBodyTempRange(bool isSleeping) => isSleeping
        ? (_normalBodyTemp - 3, _normalBodyTemp + 3)
        : (_normalBodyTemp - 6, _normalBodyTemp + 6);

    public float HardinessMin => _bodyTemperatureHardinessFactor * -15f;
    public float HardinessMax => _bodyTemperatureHardinessFactor * 7.5f;

    public float CalculateTargetTemperature(float normalBodyTemp, float apparentTemp)
    {
        // Inside the band the clamp returns the raw difference and the result equals
        // normalBodyTemp. For example, normal 37, comfort 25, apparent 10 and factor 0.6 give a
        // clamped -9 and 12 + 9 + 10 = 31, so only the 6 degrees past the band lower the target.
        var temperatureComfort =
            GameMath.Clamp(apparentTemp - ComfortTemperature, HardinessMin, HardinessMax);

        return (normalBodyTemp - ComfortTemperature) - temperatureComfort + apparentTemp;
    }

    public TemperatureComfortLevel GetApparentTemperatureEnum(float apparentTemp)
    {
        // The factor is non-negative, so HardinessMin is at most 0 and Freezing lies below Cold.
        // The cold checks therefore must run lowest-first, and the same holds for Hot before Warm.
        if (apparentTemp < FreezingTemperatureThreshold)   return TemperatureComfortLevel.Freezing;
        if (apparentTemp < ColdTemperatureThreshold)       return TemperatureComfortLevel.Cold;
        if (apparentTemp > HotTemperatureThreshold)        return TemperatureComfortLevel.Hot;
        if (apparentTemp > WarmTemperatureThreshold)       return TemperatureComfortLevel.Warm;
        return TemperatureComfortLevel.Comfy;
    }
}
