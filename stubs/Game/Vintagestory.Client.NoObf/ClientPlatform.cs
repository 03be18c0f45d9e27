// Plain stand-in for the game's client platform: render, shader, tesselator, atlas, ambient,
// settings, input and GUI APIs in one. Rendering accepts its calls and counts them; hotkeys and open
// dialogs are kept for the host's `key` and `gui` lines.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public class ClientPlatform : IRenderAPI, IShaderAPI, ITesselatorAPI, ITextureAtlasAPI, IAmbientManager, ISettings, ISettingsClass<int>, IInputAPI, IGuiAPI
    {
        public int GetRandomColor(int textureSubId, int rndIndex = -1) => 0;
        public double[] CameraMatrixOrigin { get; } = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public int MeshesRendered;
        public int FrameWidth => 1920;
        public int FrameHeight => 1080;
        public readonly List<IPointLight> PointLights = new List<IPointLight>();
        public readonly Dictionary<string, ActionConsumable<KeyCombination>> HotKeyHandlers = new Dictionary<string, ActionConsumable<KeyCombination>>();
        readonly Dictionary<string, int> ints = new Dictionary<string, int> { ["particleLevel"] = 100, ["maxDynamicLights"] = ClientSettings.MaxDynamicLights };

        public float[] CameraMatrixOriginf { get; } = new Matrixf().Identity().Values;
        public float[] CurrentProjectionMatrix { get; } = new Matrixf().Identity().Values;
        public MeshRef UploadMesh(MeshData data) => new MeshRef();
        public void RenderMesh(MeshRef meshRef) => MeshesRendered++;
        public void DeleteMesh(MeshRef meshRef) => meshRef?.Dispose();
        public void GlDisableCullFace() { }
        public void GlEnableCullFace() { }
        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }
        public void GLDepthMask(bool on) { }
        public void GLDisableDepthTest() { }
        public void GLEnableDepthTest() { }
        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ) => new ShaderProgram();
        public IShaderProgram CurrentActiveShader => null;
        public void AddPointLight(IPointLight pointlight) => PointLights.Add(pointlight);
        public void RemovePointLight(IPointLight pointlight) => PointLights.Remove(pointlight);
        public void Reset3DProjection() { }
        public PerceptionEffects PerceptionEffects { get; } = new PerceptionEffects();
        public DefaultShaderUniforms ShaderUniforms { get; } = new DefaultShaderUniforms();

        public IShaderProgram NewShaderProgram() => new ShaderProgram();
        public IShader NewShader(EnumShaderType shaderType) => new ShaderProgram { Type = shaderType };
        public int RegisterFileShaderProgram(string name, IShaderProgram program) => 1;

        public void TesselateShape(string typeForLogging, AssetLocation name, CompositeShape compositeShape, out MeshData modeldata, ITexPositionSource texSource) => modeldata = new MeshData();
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource) => modeldata = new MeshData();
        public ITexPositionSource GetTextureSource(Block block) => null;
        public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null) => modeldata = new MeshData();
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null) => modeldata = new MeshData();
        public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false) => null;
        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new MultiTextureMeshRef();
        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0) => MeshesRendered++;
        public Vec4f AmbientColor { get; } = new Vec4f(1, 1, 1, 1);
        public Vec4f FogColor { get; } = new Vec4f(1, 1, 1, 1);
        public float FogMin => 0;
        public float FogDensity => 0;
        public IconUtil Icons { get; } = new IconUtil();
        static MeshData Cube() => new MeshData { xyz = new float[] { 0, 0, 0, 1, 0, 0, 1, 0, 1, 0, 0, 1, 0, 1, 0, 1, 1, 0, 1, 1, 1, 0, 1, 1 } };
        public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = Cube();
        public void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource) => modeldata = Cube();

        public List<LoadedTexture> AtlasTextures { get; } = new List<LoadedTexture> { new LoadedTexture { TextureId = 1 } };
        public Size2i Size { get; } = new Size2i(4096, 4096);
        public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition();
        public TextureAtlasPosition this[AssetLocation textureLocation] => UnknownTexturePosition;
        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos) { textureSubId = 0; texPos = UnknownTexturePosition; return true; }
        public float BlendedFogDensity => 0.001f;
        public float BlendedCloudDensity => 0;

        public ISettingsClass<int> Int => this;
        public int Get(string key, int defaultValue = 0) => ints.TryGetValue(key, out var v) ? v : defaultValue;
        public void AddWatcher(string key, Action<int> handler) { }

        public float MousePitch { get; set; }
        public float MouseYaw { get; set; }
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) { if (!HotKeyHandlers.ContainsKey(hotkeyCode)) HotKeyHandlers[hotkeyCode] = null; }
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => HotKeyHandlers[hotkeyCode] = handler;

        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
        public List<GuiDialog> LoadedGuis { get; } = new List<GuiDialog>();
        public void RegisterDialog(params GuiDialog[] dialogs) => LoadedGuis.AddRange(dialogs);
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName);
    }
}
