using rustboundmagic.src.common.api;

namespace rustboundmagic.src.client.particle.spelleffect;

// The ritual ring and the inert item effects ParticleSystemRM holds.
public class ParticleSpellEffectRitualCustomRing : ParticleSpellEffectBase { }
public class ParticleItemInertRing1 { }
public class ParticleItemInertRing2 { }
public class ParticleItemInertBurst { }
