using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VS_ImmersiveBodyTemperature.Effects;
using VS_ImmersiveBodyTemperature.GUI;
using VS_ImmersiveBodyTemperature.Patches;

namespace VS_ImmersiveBodyTemperature
{
    /// <summary>
    /// Applies this mod's Harmony patches, loads the server and client configs, and boosts the
    /// warmth of matched winter clothing on the server.
    /// </summary>
    public class ImmersiveBodyTemperatureSystem : ModSystem
    {
        private ICoreServerAPI _sapi;
        private Harmony _harmonyServerClient;
        private Harmony _harmonyClient;

        private const string HarmonyClient = "com.pellarel.immersivebodytemperature.Client";
        private const string Harmony = "com.pellarel.immersivebodytemperature";

        public static bool IsHoDEnabled { get; private set; }
        public static bool IsPlayerModelLibEnabled { get; private set; }

        /// <summary>
        /// Patches a category only when the named mod is enabled. A failure is logged instead of
        /// stopping this mod from loading.
        /// </summary>
        private void TryPatch(Harmony harmony, ICoreAPI api, string modID, string category)
        {
            if (!api.ModLoader.IsModEnabled(modID))
                return;

            try
            {
                harmony.PatchCategory(category);
            }
            catch (Exception e)
            {
                Mod.Logger.Error($"Error on applying patches '{category}' for mod {modID}: {e}");
            }
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            base.AssetsFinalize(api);

            // The warmth change is made only on the server side.
            if (api.Side == EnumAppSide.Client)
                return;

            // Apply general multiplier to known winter cloth
            foreach (var item in api.World.Items.Where(x => x.Code != null && (x.Attributes?.KeyExists("warmth") ?? false)))
            {
                // The first matching pattern wins. Both breaks end the pattern loop, so an item is
                // multiplied at most once even if several patterns match.
                foreach (string pattern in ModConfigServer.Instance.WinterClothes)
                {
                    if (Regex.IsMatch(item.Code.ToString(), pattern))
                    {
                        var warmth = item.Attributes["warmth"].AsFloat();
                        // Items with zero or negative warmth keep their value.
                        if (warmth <= 0) break;
                        // For example, warmth 4 with a multiplier of 1.5 becomes 6.
                        item.Attributes.Token["warmth"] = new JValue(warmth * ModConfigServer.Instance.WinterClothesWarmthMultiplier);
                        break;
                    }
                }
            }
        }

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            // Static flags set on both sides, so patches and other classes can check for these
            // mods.
            IsHoDEnabled = api.ModLoader.IsModEnabled("hydrateordiedrate");
            IsPlayerModelLibEnabled = api.ModLoader.IsModEnabled("playermodellib");

            // Created before the check so Dispose can unpatch this ID either way.
            _harmonyServerClient = new(Harmony);
            // Start runs once per side. When both sides share a process, the second call finds the
            // patches already present and returns, so each patch is applied only once.
            if (HarmonyLib.Harmony.HasAnyPatches(Harmony) == true)
                return; // already patched

            new PatchClassProcessor(_harmonyServerClient, typeof(EntityBehaviorBodyTemperaturePatch)).Patch();
            new PatchClassProcessor(_harmonyServerClient, typeof(BlockMealConsumePatch)).Patch();
            new PatchClassProcessor(_harmonyServerClient, typeof(BlockAccessorClimatePatch)).Patch();
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);

            api.Render.PerceptionEffects.RegisterPerceptionEffect(new HeatStrokePerceptionEffect(api), "heatstroke");
            // Starts the effect at zero strength.
            api.Render.PerceptionEffects.TriggerEffect("heatstroke", 0, null);

            // patches
            PlayerStatRenderer.Initialize(api);

            _harmonyClient = new(HarmonyClient);
            if (HarmonyLib.Harmony.HasAnyPatches(HarmonyClient) == true)
                return; // already patched

            new PatchClassProcessor(_harmonyClient, typeof(CharacterExtraDialogsPatch)).Patch();
            if (!IsHoDEnabled) // HoD replaces this logic and causes issues if we stack warmth
                new PatchClassProcessor(_harmonyClient, typeof(CollectibleBehaviorWearablePatches)).Patch();
            // Applied only when the status HUD mod is present.
            TryPatch(_harmonyClient, api, "statushudcont", "ImmersiveBodyTemperature.StatusHUD");

            // Client config
            ModConfigClient.Instance = LoadConfig<ModConfigClient>(api, "ImmersiveBodyTemperature/ClientConfig.json");
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            _sapi = api;
            base.StartServerSide(api);

            // Removed again in Dispose.
            api.Event.PlayerCreate += OnPlayerCreated;

            // Server config
            ModConfigServer.Instance = LoadConfig<ModConfigServer>(api, "ImmersiveBodyTemperature/ServerConfig.json");

            // Undo neccesary options and set some we don't want to standard vanilla cold for better compatibility with SPT Extended
            // The main thing people do not like being cold in SPT is the usually high decrease speed
            // and the combination with other mods like medical overhaul, making it very deadly.
            // When someone instead wants the harsher body temperature mechanics, this is just a minor
            // nerfing of our mod when not done manually but better then nothing.
            if (ModConfigServer.Instance.VanillaCold)
            {
                // These overrides change only the in-memory config after loading. The file keeps
                // the user's values, so they return when VanillaCold is turned off.
                ModConfigServer.Instance.BodyTemperatureChangeAcceleration = 1;
                ModConfigServer.Instance.HarshWindchill = false;
                ModConfigServer.Instance.HealthDamagePerHour = 30;
                ModConfigServer.Instance.ReduceMaxHealthBeforeTakingDamage = false;
                ModConfigServer.Instance.SpeedPenalty = false;
                ModConfigServer.Instance.WetnessDrySpeed = 1;
            }
        }

        /// <summary>
        /// Loads a config with basic exception handling while automatically creating a new config file in the `ModConfig` on error.
        /// </summary>
        /// <typeparam name="T">The serializable config type handled by Newtonsoft.JSON.</typeparam>
        /// <param name="api">The api used by the calling mod system.</param>
        /// <param name="file">The file name of the config.</param>
        /// <returns>Newtonsoft.JSON serialized object of type <c>T</c>.</returns>
        private static T LoadConfig<T>(ICoreAPI api, string file) where T : new()
        {
            try
            {
                // A missing config gives null; the shipped defaults (config/<name> in the mod's assets,
                // else the in-memory ones) are then written to the file. On an exception, in-memory
                // defaults are used and the file is left as it is.
                var config = api.LoadModConfig<T>(file);
                if (config == null)
                {
                    var shipped = api.Assets.TryGet(new AssetLocation("vs_immersivebodytemperature:config/" + System.IO.Path.GetFileName(file)));
                    config = shipped != null ? shipped.ToObject<T>() : new();
                    api.StoreModConfig(config, file);
                }
                return config;
            }
            catch (Exception e)
            {
                api.Logger.Error($"Error while loading {nameof(ImmersiveBodyTemperatureSystem)} {nameof(ModConfigServer)}. {e}");
                return new();
            }
        }

        private void OnPlayerCreated(IServerPlayer player)
        {
            // Applies only when a player is first created, not on every join.
            if (ModConfigServer.Instance.StartWithBetterCloth)
                player.SetModData("repairCloth", true);
        }

        public override void Dispose()
        {
            // Set only on the server side, so the client never unsubscribes.
            if (_sapi != null)
                _sapi.Event.PlayerCreate -= OnPlayerCreated;

            // Removes only the patches registered under this mod's IDs. The fields stay null if
            // Start never ran.
            _harmonyServerClient?.UnpatchAll(Harmony);
            _harmonyClient?.UnpatchAll(HarmonyClient);

            base.Dispose();
        }
    }
}
