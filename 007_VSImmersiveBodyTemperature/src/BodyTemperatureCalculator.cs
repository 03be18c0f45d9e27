using VS_ImmersiveBodyTemperature.Modifiers;
using Vintagestory.API.MathTools;

#if DEBUG
#endif

namespace VS_ImmersiveBodyTemperature;

public class BodyTemperatureCalculator
{
    #region Constructor(s)
    
    private readonly BodyTemperatureParameters _options;

    public BodyTemperatureCalculator(BodyTemperatureParameters options)
    {
        _options = options;
    }
    
    #endregion

    #region Parameter(s)

    private float _currentBodyTemperature = 37;

    public TemperatureComfortLevel ComfortLevel { get; private set; }

    public float ApparentTemperature { get; private set; }

    #endregion

    #region Method(s)

    public float CalculateBodyTemp(float currentBodyTemperature, double hoursSinceLastChange, float temperatureMod)
    {
        _currentBodyTemperature = currentBodyTemperature;
        var isOverheated = (_options.IsSwimming || _options.HasFeetInWater) && currentBodyTemperature > _options.NormalBodyTemperature + 0.1f;
        var isUnderheated = (_options.NearHeatSource || _options.IsOnFire) && currentBodyTemperature < _options.NormalBodyTemperature - 0.1f;

        if (isUnderheated && temperatureMod < _options.Hardiness.ColdTemperatureThreshold || isOverheated && temperatureMod > _options.Hardiness.WarmTemperatureThreshold)
        {
            ApparentTemperature = _options.Hardiness.ComfortTemperature;
        }
        else
        {
            ApparentTemperature = temperatureMod;
        }

        ComfortLevel = _options.Hardiness.GetApparentTemperatureEnum(ApparentTemperature);
        
        var temperatureChangeValue = GetTemperatureChangeValue(ComfortLevel);
        var multiplier = CalculateTemperatureChangeSpeed(isUnderheated || isOverheated);

        var result = (float)((temperatureChangeValue * (multiplier * hoursSinceLastChange / 100d * 10)) + 1);
        var newTemp = currentBodyTemperature * GameMath.Clamp(result, .99f, 1.01f);

        var (minTemp, maxTemp) = _options.Hardiness.GetBodyTempRange(_options.IsSleeping);
        _currentBodyTemperature = GameMath.Clamp(newTemp, minTemp, maxTemp);

        return _currentBodyTemperature;
    }

    private float GetTemperatureChangeValue(TemperatureComfortLevel apparentTemperature)
    {
        var isNormalBodyTemp = _currentBodyTemperature > _options.NormalBodyTemperature - .05f && _currentBodyTemperature < _options.NormalBodyTemperature + .05f;
        var returnValue = .14242564f;

        switch (apparentTemperature)
        {
            case TemperatureComfortLevel.Freezing:
            case TemperatureComfortLevel.Cold:
                returnValue *= -1;
                break;
            
            case TemperatureComfortLevel.Comfy:
                if (isNormalBodyTemp)
                {
                    returnValue = 0;
                    break;
                }

                if (_currentBodyTemperature > _options.NormalBodyTemperature)
                {
                    returnValue *= -1;
                }
                break;
            
            case TemperatureComfortLevel.Hot:
            case TemperatureComfortLevel.Warm:
            default:
                break;
        }
        
        return returnValue;
    }

    private float CalculateTemperatureChangeSpeed(bool recovery)
    {
        var multiplier = GameMath.Clamp(ModConfigServer.Instance.BodyTemperatureChangeAcceleration, 1, 10);

        switch (ComfortLevel)
        {
            case TemperatureComfortLevel.Freezing:
                multiplier *= 2f;
                break;
            
            case TemperatureComfortLevel.Hot:
                multiplier *= 2.5f;
                break;
            
            case TemperatureComfortLevel.Cold:
            case TemperatureComfortLevel.Warm:
            case TemperatureComfortLevel.Comfy:
            default:
                break;
        }

        multiplier += GoingTowardsNormalBodyTemp() ? 5 : 0;
        multiplier += recovery ? 40 : 0;
        
        if (ComfortLevel.IsWarm() && _options.IsOnFire)
        {
            multiplier += 50;
        }

        var isExposedToCold = ComfortLevel.IsCold() && (_options.IsSwimming || _options.HasFeetInWater) && !_options.RoomType.GrantsComfort();
       
        if (isExposedToCold)
        {
            multiplier += 5;
        }
       
        return GameMath.Clamp(multiplier, 1, 100);
    }
    
    private bool GoingTowardsNormalBodyTemp()
    {
        var targetBodyTemp = _options.Hardiness.CalculateTargetTemperature(_options.NormalBodyTemperature, ApparentTemperature);

        var isIncreasingTowardsNormal = targetBodyTemp > _currentBodyTemperature && _currentBodyTemperature < _options.NormalBodyTemperature;
        var isDecreasingTowardsNormal = targetBodyTemp < _currentBodyTemperature && _currentBodyTemperature > _options.NormalBodyTemperature;

        return isIncreasingTowardsNormal || isDecreasingTowardsNormal;
    }
    
    #endregion
}
