namespace rustboundmagic.src.client.particle.spellcasting.innate;

// The innate spells' area effects ParticleSystemRM holds: rust crystal conversion (transmutation)
// and riftbloom fast growing (serenity).
public class ParticleRustCrystalConversionArea { }
public class ParticleRiftbloomFastGrowingArea { }
