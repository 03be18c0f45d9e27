/*
 * Declares one empty class for each utility block effect, such as the generator, stabilizer and
 * botanical matrix; with no members, each acts only as a distinct type name.
 */
namespace rustboundmagic.src.client.particle.block.utility;

// The utility blocks' effects ParticleSystemRM holds.
public class ParticleManastreamGeneratorArea { }
public class ParticleStabilityStabilizerArea { }
public class ParticlePrismOfDuplicationArea { }
public class ParticleRiftWeaverReady { }
public class ParticleBotanicalMatrix1Area { }
public class ParticleBotanicalMatrix2Area { }
public class ParticleBotanicalMatrixBurst { }
public class ParticleMagicWardArea { }
public class ParticleMagicBridgeArea { }
