// The part of RenteVoModSystem that holds the shared state the services and commands read.
using RenteVo.Config;
using Vintagestory.API.Common;

namespace RenteVo;

public partial class RenteVoModSystem : ModSystem
{
    public static RitualConfig Config { get; internal set; }
    public static RitualClientPrefs ClientPrefs { get; private set; }
    public static bool WorldConfigAccessGranted { get; set; }
    public static RenteVo.Idol.IdolTemplateRegistry IdolTemplates { get; } = new();
    public static RenteVo.Idol.MultiblockManifestRegistry MultiblockManifests { get; } = new();
}
