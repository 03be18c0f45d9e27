// The part of RenteVoModSystem that holds the shared state the services and commands read.
using RenteVo.Config;
using Vintagestory.API.Common;

namespace RenteVo;

public partial class RenteVoModSystem : ModSystem
{
    /// <summary>
    /// Only code in this assembly can replace it. It is static, so every instance of the mod system
    /// in the process reads the same value.
    /// </summary>
    public static RitualConfig Config { get; internal set; }
    /// <summary>
    /// Only this class, in any of its partial files, can replace it.
    /// </summary>
    public static RitualClientPrefs ClientPrefs { get; private set; }
    /// <summary>
    /// Static and writable from anywhere; it reads false until something sets it.
    /// </summary>
    public static bool WorldConfigAccessGranted { get; set; }
    /// <summary>
    /// Each registry and tracker from here down is created once, with the class, and can never be
    /// replaced, so a caller may keep a reference to it; only its contents change.
    /// </summary>
    public static RenteVo.Idol.IdolTemplateRegistry IdolTemplates { get; } = new();
    public static RenteVo.Idol.MultiblockManifestRegistry MultiblockManifests { get; } = new();
    public static Systems.ScrollClueRegistry ScrollClues { get; } = new();
    public static Systems.ClueProgressionTracker ClueProgression { get; } = new();
    public static Systems.ScrollUniquenessTracker ScrollUniqueness { get; } = new();
    public static Systems.ClueCooldownTracker ClueCooldown { get; } = new();
    public static Systems.RitualRegistry Rituals { get; } = new();
    public static Systems.LeyLineCooldownTracker LeyLineCooldowns { get; } = new();
    public static Systems.ZoneReminderTracker ZoneReminders { get; } = new();
    public static Systems.EntityDropRegistry EntityDrops { get; } = new();
}
