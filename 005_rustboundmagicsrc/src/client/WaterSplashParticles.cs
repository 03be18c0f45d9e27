namespace rustboundmagic.src.client;

/// <summary>The water splash particle properties ParticleSystemRM holds.</summary>
public class WaterSplashParticles { }
