/*
 * Builds and holds the client-side beacon systems for one client API: beam quality is set up
 * first, then the registry, the blip and beam renderers, the point lights, a debug helper that
 * shares those point lights, the dust particles, the gaze watcher and the tuning panel. Dispose
 * tears down the renderers, lights, particles, gaze watcher and panel in the order they were
 * built.
 */
using System;
using Vintagestory.API.Client;

namespace Seamarks.Beacon.Client;

/// <summary>Top-level client coordinator: owns the registry, the renderers, point lights, the particle system,
/// the gaze watcher and the tuning panel.</summary>
public sealed class BeaconClient : IDisposable
{
    public BeaconClientRegistry Registry { get; }
    public BeaconGazeWatcher GazeWatcher { get; }
    public BeaconPointLights PointLights { get; }
    public BeamDebug BeamDebug { get; }
    public GuiDialogBeamTuning TuningPanel { get; }

    private readonly BeaconBlipRenderer blipRenderer;
    private readonly BeamRenderer beamRenderer;
    private readonly BeaconBeamParticles beamParticles;

    /// <summary>
    /// The order matters: the gaze watcher receives this client after the registry, point lights
    /// and debug helper are set, but before TuningPanel is assigned.
    /// </summary>
    public BeaconClient(SeamarksModSystem modSystem, ICoreClientAPI capi)
    {
        BeamQuality.Init(capi); // before anything reads a beam quality

        Registry = new BeaconClientRegistry(capi);
        blipRenderer = new BeaconBlipRenderer(modSystem, capi);
        beamRenderer = new BeamRenderer(modSystem, capi);
        PointLights = new BeaconPointLights(modSystem, capi);
        BeamDebug = new BeamDebug(modSystem, capi, PointLights);
        beamParticles = new BeaconBeamParticles(modSystem, capi);
        GazeWatcher = new BeaconGazeWatcher(capi, this);
        TuningPanel = new GuiDialogBeamTuning(capi);
    }

    /// <summary>
    /// Registry and BeamDebug are not disposed here.
    /// </summary>
    public void Dispose()
    {
        blipRenderer.Dispose();
        beamRenderer.Dispose();
        PointLights.Dispose();
        beamParticles.Dispose();
        GazeWatcher.Dispose();
        TuningPanel.Dispose();
        GC.SuppressFinalize(this);
    }
}
