/*
 * Declares the ley line resonator's connect, disconnect and viewer effect types. Each action has
 * an area, four numbered rings and a burst. Every class here is empty, with no base type.
 */
namespace rustboundmagic.src.client.particle.spelleffect.toolresonator;

// The ley line resonator's connect, disconnect and viewer effects ParticleSystemRM holds.
public class ParticleSpellEffectToolResonatorConnectArea { }
public class ParticleSpellEffectToolResonatorConnectRing1 { }
public class ParticleSpellEffectToolResonatorConnectRing2 { }
public class ParticleSpellEffectToolResonatorConnectRing3 { }
public class ParticleSpellEffectToolResonatorConnectRing4 { }
public class ParticleSpellEffectToolResonatorConnectBurst { }
/// <summary>
/// The disconnect set mirrors the connect set one for one: area, rings one to four, then burst.
/// </summary>
public class ParticleSpellEffectToolResonatorDisconnectArea { }
public class ParticleSpellEffectToolResonatorDisconnectRing1 { }
public class ParticleSpellEffectToolResonatorDisconnectRing2 { }
public class ParticleSpellEffectToolResonatorDisconnectRing3 { }
public class ParticleSpellEffectToolResonatorDisconnectRing4 { }
public class ParticleSpellEffectToolResonatorDisconnectBurst { }
/// <summary>
/// The viewer set follows the same area, four rings and burst pattern.
/// </summary>
public class ParticleSpellEffectToolResonatorViewerArea { }
public class ParticleSpellEffectToolResonatorViewerRing1 { }
public class ParticleSpellEffectToolResonatorViewerRing2 { }
public class ParticleSpellEffectToolResonatorViewerRing3 { }
public class ParticleSpellEffectToolResonatorViewerRing4 { }
public class ParticleSpellEffectToolResonatorViewerBurst { }
