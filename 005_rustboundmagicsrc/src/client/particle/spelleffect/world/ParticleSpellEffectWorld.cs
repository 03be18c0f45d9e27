namespace rustboundmagic.src.client.particle.spelleffect.world;

// The world rust spell effects ParticleSystemRM holds.
public class ParticleSpellEffectWorldRustArea { }
public class ParticleSpellEffectWorldRustBurst { }
