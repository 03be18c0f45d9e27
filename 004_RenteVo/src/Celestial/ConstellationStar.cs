namespace RenteVo.Celestial;

/// <summary>One star of a constellation: its unit direction on the sky sphere and its brightness (0..255).</summary>
public sealed class ConstellationStar
{
    public float[] Dir { get; set; } = new float[3];
    public float Brightness { get; set; } = 200;
}
