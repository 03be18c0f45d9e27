using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using rustboundmagic.src.common.item;
using rustboundmagic.src.common.item.tool;
using rustboundmagic.src.common.item.wearable;
using rustboundmagic.src.system;
using rustboundmagic.src.system.interfaces;
using rustboundmagic.src.system.spells;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace rustboundmagic.src;

/// <summary>
/// The mod's start: registers the item classes, loads the settings, the thaumic foundry recipes and
/// the spells the items read, and sends the server's settings to each player who joins.
/// </summary>
public class RustboundMagic : ModSystem
{
    public const string ConfigFileName = "rustboundmagic.json";
    public static RustboundMagicConfig config;
    public static Dictionary<string, ThaumicFoundryRecipes> ThaumicFoundryRecipes;
    public static Dictionary<string, SpellRM> FullSpellDictionary;
    private ICoreServerAPI sapi;

    public override void Start(ICoreAPI api)
    {
        api.RegisterItemClass(ItemToolThaumicFoundryTabletRM.NAME, typeof(ItemToolThaumicFoundryTabletRM));
        api.RegisterItemClass(ItemEssenceLacrimaRM.NAME, typeof(ItemEssenceLacrimaRM));
        api.RegisterItemClass(ItemBagOfHoldingRM.NAME, typeof(ItemBagOfHoldingRM));
        api.RegisterItemClass(ItemMageweaveBagRM.NAME, typeof(ItemMageweaveBagRM));
        api.RegisterItemClass(ItemWearableSoulboundRM.NAME, typeof(ItemWearableSoulboundRM));

        // A missing settings file is written from the defaults in config/rustboundmagic.json.
        config = api.LoadModConfig<RustboundMagicConfig>(ConfigFileName)
            ?? api.Assets.Get(new AssetLocation("rustboundmagic:config/rustboundmagic.json")).ToObject<RustboundMagicConfig>();
        api.StoreModConfig(config, ConfigFileName);
        ThaumicFoundryRecipes = api.Assets.Get(new AssetLocation("rustboundmagic:config/thaumicfoundryrecipes.json")).ToObject<Dictionary<string, ThaumicFoundryRecipes>>();
        FullSpellDictionary = api.Assets.Get(new AssetLocation("rustboundmagic:config/spells.json")).ToObject<Dictionary<string, SpellRM>>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        NetworkHandlerRM.InitServer(api);
        api.Event.PlayerNowPlaying += SendLoginSync;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        NetworkHandlerRM.InitClient(api);
    }

    /// <summary>
    /// Calls every RMHelpers login sync sender for the joining player. Each setting is passed from the
    /// config field named as the sender's parameter, so the senders' positional order cannot be mixed up.
    /// </summary>
    private void SendLoginSync(IServerPlayer player)
    {
        foreach (MethodInfo sender in typeof(RMHelpers).GetMethods().Where(m => m.Name.StartsWith("SendPacketSync")))
        {
            sender.Invoke(null, sender.GetParameters().Select(p => p.Position == 0 ? sapi.World
                : p.Position == 1 ? player : typeof(RustboundMagicConfig).GetField(p.Name).GetValue(config)).ToArray());
        }
    }
}
