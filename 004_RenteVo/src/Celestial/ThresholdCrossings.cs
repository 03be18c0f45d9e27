namespace RenteVo.Celestial;

/// <summary>
/// How the sun's height meets one threshold over a day: whether it crosses at all, and if so the
/// hours (from midnight) at which it rises past it in the morning and falls below it in the evening.
/// </summary>
public readonly struct ThresholdCrossings
{
    public readonly ThresholdRegime Regime;
    public readonly float MorningHour;
    public readonly float EveningHour;

    public ThresholdCrossings(ThresholdRegime regime, float morningHour, float eveningHour)
    {
        Regime = regime;
        MorningHour = morningHour;
        EveningHour = eveningHour;
    }
}
