/*
 * Comfort levels parsed by name from apparentTemp; strings that fail to parse become Comfy.
 */
namespace VS_ImmersiveBodyTemperature;

public enum TemperatureComfortLevel
{
    Comfy = 0,
    Cold = 1,
    Freezing = 2,
    Warm = 3,
    Hot = 4,
}
