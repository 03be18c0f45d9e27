namespace RenteVo.Celestial;

/// <summary>
/// One row of the sky almanac: a day of the year (today or a season anchor) with the sun's night
/// band, day band and sunset-touch crossings and its lowest and highest height that day.
/// </summary>
public sealed class AlmanacRow
{
    public AlmanacAnchor Anchor { get; }
    public int DayOfYear { get; }
    public ThresholdCrossings NightBand { get; }
    public ThresholdCrossings DayBand { get; }
    public ThresholdCrossings SunsetTouch { get; }
    public float MinSunY { get; }
    public float MaxSunY { get; }

    public AlmanacRow(AlmanacAnchor anchor, int dayOfYear, ThresholdCrossings nightBand, ThresholdCrossings dayBand,
        ThresholdCrossings sunsetTouch, float minSunY, float maxSunY)
    {
        Anchor = anchor;
        DayOfYear = dayOfYear;
        NightBand = nightBand;
        DayBand = dayBand;
        SunsetTouch = sunsetTouch;
        MinSunY = minSunY;
        MaxSunY = maxSunY;
    }
}
