/*
 * Immutable pair of a language key and a float value, returned by surveyable probes.
 */
namespace RenteVo.Systems.Probes;

public readonly struct SurveyReading
{
    public string LangKey { get; }
    public float Value { get; }

    public SurveyReading(string langKey, float value)
    {
        LangKey = langKey;
        Value = value;
    }
}
