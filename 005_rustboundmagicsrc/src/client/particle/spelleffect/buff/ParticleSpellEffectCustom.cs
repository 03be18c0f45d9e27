using rustboundmagic.src.common.api;

namespace rustboundmagic.src.client.particle.spelleffect.buff;

// The buff spell effects ParticleSystemRM holds: rings, points, areas and bursts, each sized and
// flagged through ParticleSpellEffectBase.
public class ParticleSpellEffectCustomRing : ParticleSpellEffectBase { }
public class ParticleSpellEffectCustomPoint : ParticleSpellEffectBase { }
public class ParticleSpellEffectCustomArea : ParticleSpellEffectBase { }
public class ParticleSpellEffectCustomAreaDown : ParticleSpellEffectBase { }
public class ParticleSpellEffectCustomBurst : ParticleSpellEffectBase { }
public class ParticleSpellEffectCustomBurstDown : ParticleSpellEffectBase { }
