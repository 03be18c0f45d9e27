// Plain stand-in for the game's client: its world mirror, events and core API. Renderers are kept
// and called each frame; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    public class ClientEventManager : EventManager, IClientEventAPI
    {
        public event Action LevelFinalize;
        public event ActionBoolReturn ReloadShader;
        public event Action ReloadTextures;
        public readonly List<(IRenderer renderer, EnumRenderStage stage)> Renderers = new();
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.RemoveAll(r => r.renderer == renderer && r.stage == renderStage);
        public void TriggerLevelFinalize() => LevelFinalize?.Invoke();
        public void RenderFrame(float dt)
        {
            foreach (var (r, stage) in Renderers.ToArray())
            {
                try { r.OnRenderFrame(dt, stage); } catch (Exception e) { Logger?.Error("Exception in renderer {0}: {1}", r.GetType().Name, e); }
            }
        }
    }

    public class ClientMain : GameWorldBase, IClientWorldAccessor
    {
        /// <summary>
        /// Returns the color unchanged; the game tints it by the climate and season maps at that
        /// position.
        /// </summary>
        public int ApplyColorMapOnRgba(ColorMap climateMap, ColorMap seasonMap, int color, int posX, int posY, int posZ, bool flipRb) => color;
        public ICoreClientAPI api => (ICoreClientAPI)Api;
        public IClientWorldAccessor World => this;
        public bool ShouldRender2DOverlays = true;
        public BlockSelection BlockSelection => Player?.CurrentBlockSelection;
        public ClientWorldMap WorldMap => new ClientWorldMap { RelaxedBlockAccess = BlockAccessor };
        public Cuboidf[] GetBlockIntersectionBoxes(BlockPos pos) => BlockAccessor.GetBlock(pos)?.GetSelectionBoxes(BlockAccessor, pos);
        public ClientMain(Universe universe) : base(universe, new ClientEventManager()) { }
        public override EnumAppSide Side => EnumAppSide.Client;
        public IClientPlayer Player => (IClientPlayer)Players.FirstOrDefault();
        public Dictionary<long, Entity> LoadedEntities => Entities;
        public PlayerCamera MainCamera = new PlayerCamera();
        public IMusicEngine MusicEngine;
        public ILoadedSound LoadSound(SoundParams sound) => new LoadedSound();
        public int PlaySoundAtInternal(AssetLocation location, double x, double y, double z, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume) => 0;
        /// <summary>
        /// Leaves both selections as they were passed in; the game traces the ray and fills in the
        /// block and entity that were hit.
        /// </summary>
        public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null) { }
        public new IClientGameCalendar Calendar => Universe.Calendar;
        public void ReloadTextures() { }
    }

    public class ClientCoreAPI : CoreApiBase, ICoreClientAPI
    {
        public readonly ClientMain client;
        public readonly NetworkApi network;
        public ClientCoreAPI(Universe universe, AssetManager assets) : base(universe, assets)
        {
            client = new ClientMain(universe) { Api = this };
            network = new NetworkApi(universe, false);
            Logger = new Logger("Client");
            client.Events.Logger = Logger;
            ((ClientEventManager)client.Events).RegisterRenderer(Platform.PerceptionEffects, EnumRenderStage.Before);
        }
        public override EnumAppSide Side => EnumAppSide.Client;
        public override GameWorldBase WorldBase => client;
        public override INetworkAPI Network => network;
        IClientWorldAccessor ICoreClientAPI.World => client;
        IClientEventAPI ICoreClientAPI.Event => (ClientEventManager)client.Events;
        IClientNetworkAPI ICoreClientAPI.Network => network;
        public Dictionary<string, object> ObjectCache { get; } = new Dictionary<string, object>();
        public long InWorldEllapsedMilliseconds => Universe.ElapsedMs;
        public long ElapsedMilliseconds => Universe.ElapsedMs;
        public readonly ClientPlatform Platform = new ClientPlatform();
        public IRenderAPI Render => Platform;
        public IShaderAPI Shader => Platform;
        public ITesselatorAPI Tesselator => Platform;
        public ITextureAtlasAPI BlockTextureAtlas => Platform;
        public IAmbientManager Ambient => Platform;
        public ISettings Settings => Platform;
        public IInputAPI Input => Platform;
        public IGuiAPI Gui => Platform;
        /// <summary>
        /// Fixed values: never paused and always single player, whatever the session.
        /// </summary>
        public bool IsGamePaused => false;
        public bool IsSinglePlayer => true;
        /// <summary>
        /// Printed through Logger.Output instead of shown in the game's chat.
        /// </summary>
        public void ShowChatMessage(string message) => Vintagestory.API.Common.Logger.Output(message);
        public void TriggerIngameError(object sender, string errorCode, string text) => Vintagestory.API.Common.Logger.Output("Error: " + Vintagestory.API.Config.Lang.Get(text));
        public void TriggerChatMessage(string message) => Console.WriteLine(message);
        /// <summary>Set by the host: runs a typed chat line.</summary>
        public Action<string> ChatLine;
        public void SendChatMessage(string message, string data = null) => ChatLine?.Invoke(message);
    }
}
