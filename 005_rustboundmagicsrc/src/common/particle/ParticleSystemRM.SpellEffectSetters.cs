/*
 * Two private helpers of ParticleSystemRM set a spell-effect particle's vertex-flag and size
 * modifiers from the values passed in.
 */
using rustboundmagic.src.client.particle.spelleffect.buff;
using rustboundmagic.src.common.api;
using Vintagestory.GameContent;

namespace rustboundmagic.src.common.particle;

public partial class ParticleSystemRM
{
    private void SetVertexFlag_ParticleSpellEffect(ParticleSpellEffectBase particleIn, int vertexflagIn)
    {
        // The value is assigned as given, with no range check or merging with earlier flags.
        particleIn.VertexFlagsModifier = vertexflagIn;
    }

    private void SetSize_ParticleSpellEffectCustom(ParticleSpellEffectBase particleIn, float sizeIn)
    {
        particleIn.SizeModifier = sizeIn;
    }
}
