// Plain stand-in for the game's client API interfaces; rendering and sound accept their calls and do nothing.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }
    public enum EnumItemRenderTarget { Gui, HandTp, HandTpOff, Ground, HandFp }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public class ItemRenderInfo { public MultiTextureMeshRef ModelRef; }
    public interface IAsyncParticleManager
    {
        IBlockAccessor BlockAccess { get; }
        int Spawn(IParticlePropertiesProvider particleProperties);
    }
    public interface ITerrainMeshPool { void AddMeshData(MeshData data, int lodLevel = 1); }
    public interface ITesselatorAPI
    {
        void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null);
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
        void TesselateShape(string typeForLogging, AssetLocation name, CompositeShape compositeShape, out MeshData modeldata, ITexPositionSource texSource);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource);
        ITexPositionSource GetTextureSource(Block block);
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource);
    }

    public interface IClientPlayer : IPlayer
    {
        float CameraPitch { get; set; }
        float CameraYaw { get; set; }
        void ShowChatNotification(string message);
        void TriggerFpAnimation(EnumHandInteract anim);
    }

    /// <summary>
    /// Declares only part of the game's client world accessor members; code using others will not
    /// compile against this stub.
    /// </summary>
    public interface IClientWorldAccessor : IWorldAccessor
    {
        int ApplyColorMapOnRgba(ColorMap climateMap, ColorMap seasonMap, int color, int posX, int posY, int posZ, bool flipRb);
        IClientPlayer Player { get; }
        Dictionary<long, Entity> LoadedEntities { get; }
        Dictionary<int, IMiniDimension> MiniDimensions { get; }
        ILoadedSound LoadSound(SoundParams param);
        void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null);
        new IClientGameCalendar Calendar { get; }
    }

    public interface IClientEventAPI : IEventAPI
    {
        event Action LevelFinalize;
        event ActionBoolReturn ReloadShader;
        event Action ReloadTextures;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    /// <summary>
    /// Holds only a subset of the game's client API members, so mod code calling any others fails
    /// to compile here, unlike against the real game.
    /// </summary>
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        Dictionary<string, object> ObjectCache { get; }
        long InWorldEllapsedMilliseconds { get; }
        long ElapsedMilliseconds { get; }
        IRenderAPI Render { get; }
        IShaderAPI Shader { get; }
        ITesselatorAPI Tesselator { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        IAmbientManager Ambient { get; }
        ISettings Settings { get; }
        IInputAPI Input { get; }
        IGuiAPI Gui { get; }
        bool IsGamePaused { get; }
        bool IsSinglePlayer { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
        void TriggerChatMessage(string message);
        void SendChatMessage(string message, string data = null);
    }
}
