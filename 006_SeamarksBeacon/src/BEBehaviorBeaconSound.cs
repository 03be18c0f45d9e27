/*
 * Gives a beacon its sounds. While the beacon burns, the client plays a looping burn sound; ignite
 * and extinguish are one-shot sounds played from the server at the block. The block entity calls
 * OnBurnStateChanged each time it syncs burn state, and SyncAmbient then starts a loop or fades
 * the current one out. Removing or unloading the block stops the loop at once.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon;

public class BEBehaviorBeaconSound : BEBehaviorBeacon, IBeaconBurnListener
{
    private static readonly AssetLocation LightSoundLoc = new("seamarks", "sounds/oil-light");
    private static readonly AssetLocation ExtinguishSoundLoc = new("seamarks", "sounds/oil-extinguish");
    private static readonly AssetLocation AmbientSoundLoc = new("seamarks", "sounds/oil-burning");

    private const float SoundRange = 24f;
    private const float AmbientFadeOutSeconds = 0.4f;

    /// <summary>
    /// Non-null only while a loop is loaded, and reset to null as soon as stopping begins, even
    /// while a fade is still running.
    /// </summary>
    private ILoadedSound ambientSound;

    public BEBehaviorBeaconSound(BlockEntity blockentity) : base(blockentity)
    {
    }

    public void OnBurnStateChanged(bool burning)
    {
        // The passed flag is not used; SyncAmbient reads the beacon's current IsBurning instead.
        SyncAmbient();
    }

    public void PlayIgnite()
    {
        PlayOneShot(LightSoundLoc);
    }

    public void PlayExtinguish()
    {
        PlayOneShot(ExtinguishSoundLoc);
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        StopAmbient(true);
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        StopAmbient(true);
    }

    private void SyncAmbient()
    {
        if (Api is not ICoreClientAPI capi)
        {
            return;
        }

        bool wantPlaying = Beacon.IsBurning;

        if (wantPlaying && ambientSound == null)
        {
            // Centred on the block by adding 0.5 to each coordinate. The sound is kept after
            // finishing because it loops until stopped here.
            ambientSound = capi.World.LoadSound(new SoundParams
            {
                Location = AmbientSoundLoc,
                ShouldLoop = true,
                DisposeOnFinish = false,
                Position = new Vec3f(Pos.X + 0.5f, Pos.Y + 0.5f, Pos.Z + 0.5f),
                SoundType = EnumSoundType.Ambient,
                Range = SoundRange,
                Volume = 1f
            });
            ambientSound?.Start();
        }
        else if (!wantPlaying && ambientSound != null)
        {
            // Not immediate, so the loop fades out over 0.4 seconds.
            StopAmbient(false);
        }
    }

    private void StopAmbient(bool immediate)
    {
        // The field is cleared first so that a later SyncAmbient can load a fresh loop while the
        // old one is still fading. The fading sound disposes itself once the fade ends.
        ILoadedSound sound = ambientSound;
        ambientSound = null;
        if (sound == null)
        {
            return;
        }
        if (immediate)
        {
            sound.Stop();
            sound.Dispose();
            return;
        }
        sound.FadeOut(AmbientFadeOutSeconds, static s => s.Dispose());
    }

    private void PlayOneShot(AssetLocation sound)
    {
        // Returns on the client, and when Api is not yet set.
        if (Api is not { Side: EnumAppSide.Server })
        {
            return;
        }

        Api.World.PlaySoundAt(sound, Pos, 0, null, false, SoundRange, 1f);
    }
}
