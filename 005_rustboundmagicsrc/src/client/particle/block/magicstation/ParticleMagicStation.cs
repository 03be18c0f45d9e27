/*
 * Declares one empty class for each magic station effect; none has fields or methods of its own,
 * so each serves only as a distinct type name.
 */
namespace rustboundmagic.src.client.particle.block.magicstation;

// The magic stations' effects ParticleSystemRM holds.
public class ParticleThaumicWorkbenchAreaNeutral { }
/// <summary>
/// The light and dark variants are types separate from the neutral one, as are the three Nexus
/// processing classes below.
/// </summary>
public class ParticleThaumicWorkbenchAreaLight { }
public class ParticleThaumicWorkbenchAreaDark { }
public class ParticleRitualAltarArea { }
public class ParticleOculusPedestalBurst { }
public class ParticleOculusPortalCreationBurst { }
public class ParticleOculusPortalArea { }
public class ParticleNexusNeutralProcessing { }
public class ParticleNexusLightProcessing { }
public class ParticleNexusDarkProcessing { }
public class ParticleNexusOnArea { }
public class ParticleSpellforgeBurst { }
public class ParticleSanctumUpgradeReady { }
public class ParticleEssenceNexusBurst { }
