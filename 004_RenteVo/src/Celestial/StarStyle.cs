namespace RenteVo.Celestial;

/// <summary>Wire values of ConstellationRevealPacket.StarStyle, as ConstellationSkyRenderer.Show reads them.</summary>
public enum StarStyle { FromDef = 0, Lines = 1, Dim = 2, Full = 3 }
