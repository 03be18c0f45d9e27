namespace rustboundmagic.src.common.api;

/// <summary>
/// The base of the spell effect particles: the vertex flags and the size modifier ParticleSystemRM sets on them.
/// </summary>
public class ParticleSpellEffectBase
{
    public int VertexFlagsModifier;
    public float SizeModifier = 1f;
}
