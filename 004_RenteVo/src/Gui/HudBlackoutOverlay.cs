/*
 * Drives a full-screen black overlay from ritual state packets. A phase 3 packet for the
 * last-updated host composes an opaque fill, opens the element and starts a looping ambient sound.
 * A later packet with another phase begins a three-second fade. During the fade, OnRenderGUI
 * lowers alpha each frame and recomposes the fill, closing the element at zero, while the sound
 * fades over the same duration.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using RenteVo.Systems;

namespace RenteVo.Gui;

/// <summary>
/// Full-screen black fading HUD element shown while a ritual is in its complete phase,
/// with a looping sound; fades out once the ritual leaves that phase.
/// </summary>
public class HudBlackoutOverlay : HudElement
{
    private static readonly AssetLocation BlackoutLoopSound =
        new AssetLocation("rentevo", "sounds/ritual/evilthree");

    /// <summary>
    /// Compared with packet.Phase to tell when the overlay should show.
    /// </summary>
    private const int PhaseComplete = 3;

    private readonly RitualNetwork _network;
    private const float FadeDurationSeconds = 3f;

    private ILoadedSound _loopSound;
    private bool _fading;
    private float _alpha = 1f;

    public HudBlackoutOverlay(ICoreClientAPI capi, RitualNetwork network) : base(capi)
    {
        _network = network ?? throw new System.ArgumentNullException(nameof(network));
        // Removed again in Dispose so a disposed overlay no longer reacts to packets.
        _network.StateUpdated += OnStateUpdated;
    }

    public override string ToggleKeyCombinationCode => null;

    public override double DrawOrder => -0.05;

    private void OnStateUpdated(RitualStatePacket packet)
    {
        if (packet == null) return;

        // Packets for any host other than the one last updated are ignored.
        if (packet.HostId != _network.LastUpdatedHostId) return;

        if (packet.Phase == PhaseComplete)
        {
            // A phase 3 packet during a fade cancels the fade and resets alpha.
            _fading = false;
            _alpha = 1f;
            if (!IsOpened())
            {
                ComposeOverlay(_alpha);
                TryOpen();
                StartLoopSound();
            }
            return;
        }

        // Ritual left Complete phase (reset or new ritual started) — begin fade out.
        // Only act if overlay is currently open (guard against spurious packets).
        if (IsOpened() && !_fading)
        {
            _fading = true;
            StopLoopSound(FadeDurationSeconds);
        }
    }

    public override void OnRenderGUI(float deltaTime)
    {
        if (_fading)
        {
            // E.g. at 60 frames per second each frame lowers alpha by about 0.0056, reaching zero
            // after about 180 frames.
            _alpha -= deltaTime / FadeDurationSeconds;
            if (_alpha <= 0f)
            {
                _alpha = 0f;
                _fading = false;
                TryClose();
                return;
            }
            // The fill's alpha is fixed when it is composed, so the overlay is rebuilt each frame
            // to show the new value.
            ComposeOverlay(_alpha);
        }

        base.OnRenderGUI(deltaTime);
    }

    private void ComposeOverlay(float alpha)
    {
        SingleComposer = capi.Gui
            .CreateCompo("rentevo-blackout-overlay", ElementBounds.Fill)
            .AddStaticElement(new GuiElementBlackFill(capi, ElementBounds.Fill, alpha))
            .Compose();
    }

    private void StartLoopSound()
    {
        // Prevents a second loop from stacking on one that is still live.
        if (_loopSound != null && !_loopSound.IsDisposed) return;

        // Positioned relative to the listener at the origin, so it plays at the player wherever
        // they move.
        var soundParams = new SoundParams(BlackoutLoopSound)
        {
            RelativePosition = true,
            Position = new Vintagestory.API.MathTools.Vec3f(0f, 0f, 0f),
            ShouldLoop = true,
            DisposeOnFinish = false,
            Range = 1f,
            Volume = 0.7f,
            SoundType = EnumSoundType.Ambient
        };

        _loopSound = capi.World.LoadSound(soundParams);
        _loopSound?.Start();
    }

    private void StopLoopSound(float fadeDuration = 0f)
    {
        if (_loopSound == null || _loopSound.IsDisposed) return;

        if (fadeDuration > 0f)
        {
            _loopSound.FadeOutAndStop(fadeDuration);
        }
        else
        {
            _loopSound.Stop();
            _loopSound.Dispose();
        }
        // Clearing the reference lets StartLoopSound create a new loop the next time the overlay
        // opens.
        _loopSound = null;
    }

    public override void Dispose()
    {
        _network.StateUpdated -= OnStateUpdated;
        // On dispose the sound stops at once, without a fade.
        StopLoopSound();
        base.Dispose();
    }
}

/// <summary>
/// Paints a black rectangle over its bounds at an alpha fixed at construction.
/// </summary>
internal class GuiElementBlackFill : GuiElement
{
    private readonly float _alpha;

    public GuiElementBlackFill(ICoreClientAPI capi, ElementBounds bounds, float alpha) : base(capi, bounds)
    {
        _alpha = alpha;
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        // The draw position and size are read from world bounds, so those are computed first.
        Bounds.CalcWorldBounds();

        ctx.SetSourceRGBA(0.0, 0.0, 0.0, _alpha);
        ctx.Rectangle(Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight);
        ctx.Fill();
    }
}
