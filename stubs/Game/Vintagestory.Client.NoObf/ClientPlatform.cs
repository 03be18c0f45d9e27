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
    public class ClientPlatform : IRenderAPI, IShaderAPI, ITesselatorAPI, ITextureAtlasAPI, IAmbientManager, ISettings, ISettingsClass<int>, ISettingsClass<float>, IInputAPI, IGuiAPI
    {
        public int GetRandomColor(int textureSubId, int rndIndex = -1) => 0;
        public double[] CameraMatrixOrigin { get; } = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public int MeshesRendered;
        /// <summary>
        /// Frame size is fixed at 1920 by 1080 here; the game reports the window's size.
        /// </summary>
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
        /// <summary>
        /// Always returns 1 without loading or compiling anything; the game returns the program's
        /// own id.
        /// </summary>
        public int RegisterFileShaderProgram(string name, IShaderProgram program) => 1;

        /// <summary>
        /// Every TesselateShape overload here yields an empty MeshData whatever the shape; the game
        /// builds the shape's mesh.
        /// </summary>
        public void TesselateShape(string typeForLogging, AssetLocation name, CompositeShape compositeShape, out MeshData modeldata, ITexPositionSource texSource) => modeldata = new MeshData();
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource) => modeldata = new MeshData();
        /// <summary>
        /// Returns null rather than the block's texture source the game gives.
        /// </summary>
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
        /// <summary>
        /// Gives the same eight corners of a unit cube for every block and item, with no indices or
        /// UVs; the game tesselates the real shape.
        /// </summary>
        public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = Cube();
        public void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource) => modeldata = Cube();

        public List<LoadedTexture> AtlasTextures { get; } = new List<LoadedTexture> { new LoadedTexture { TextureId = 1 } };
        public Size2i Size { get; } = new Size2i(4096, 4096);
        public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition();
        /// <summary>
        /// Every location maps to UnknownTexturePosition, and GetOrInsertTexture below reports
        /// success with sub id 0 without adding anything to the atlas.
        /// </summary>
        public TextureAtlasPosition this[AssetLocation textureLocation] => UnknownTexturePosition;
        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos) { textureSubId = 0; texPos = UnknownTexturePosition; return true; }
        public float BlendedFogDensity => 0.001f;
        public float BlendedCloudDensity => 0;

        public ISettingsClass<int> Int => this;
        public int Get(string key, int defaultValue = 0) => ints.TryGetValue(key, out var v) ? v : defaultValue;
        /// <summary>
        /// Watchers are dropped, so they are never called, while the game calls them when the
        /// setting changes.
        /// </summary>
        public void AddWatcher(string key, Action<int> handler) { }
        public int this[string key] => Get(key);
        readonly Dictionary<string, float> floats = new Dictionary<string, float> { ["wireframethickness"] = 1 };
        public ISettingsClass<float> Float => this;
        float ISettingsClass<float>.Get(string key, float defaultValue) => floats.TryGetValue(key, out var v) ? v : defaultValue;
        void ISettingsClass<float>.AddWatcher(string key, Action<float> handler) { }
        float ISettingsClass<float>.this[string key] => floats.GetValueOrDefault(key);

        public float MousePitch { get; set; }
        public float MouseYaw { get; set; }
        /// <summary>
        /// The mouse always sits at the frame's center here, 960 by 540.
        /// </summary>
        public int MouseX => FrameWidth / 2;
        public int MouseY => FrameHeight / 2;
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) { if (!HotKeyHandlers.ContainsKey(hotkeyCode)) HotKeyHandlers[hotkeyCode] = null; HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } }; }
        public Vintagestory.API.Datastructures.OrderedDictionary<string, HotKey> HotKeys { get; } = new Vintagestory.API.Datastructures.OrderedDictionary<string, HotKey>();
        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => HotKeys.GetValueOrDefault(toggleKeyCombinationCode);
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => HotKeyHandlers[hotkeyCode] = handler;

        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
        public List<GuiDialog> LoadedGuis { get; } = new List<GuiDialog>();
        public void RegisterDialog(params GuiDialog[] dialogs) => LoadedGuis.AddRange(dialogs);
        public void DrawSvg(IAsset svgAsset, Cairo.ImageSurface intoSurface, Cairo.Matrix matrix, int posx, int posy, int width, int height, int? color) { }
        readonly Dictionary<string, Vec2i> dialogPositions = new Dictionary<string, Vec2i>();
        public Vec2i GetDialogPosition(string key) => dialogPositions.GetValueOrDefault(key);
        public void SetDialogPosition(string key, Vec2i pos) => dialogPositions[key] = pos;
        int textures;
        /// <summary>
        /// Returns the next counter value as the id each call; no texture is uploaded.
        /// </summary>
        public int LoadCairoTexture(Cairo.ImageSurface surface, bool linearMag) => ++textures;
        public void LoadOrUpdateCairoTexture(Cairo.ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture)
        {
            intoTexture ??= new LoadedTexture();
            if (intoTexture.TextureId <= 0) intoTexture.TextureId = ++textures;
            intoTexture.Width = surface.Width; intoTexture.Height = surface.Height;
        }
        public MeshRef QuadMeshRef { get; } = new MeshRef();
        public void GlPushMatrix() { }
        public void GlTranslate(float x, float y, float z) { }
        public void GlPopMatrix() { }
        public float[] CurrentModelviewMatrix { get; } = new Matrixf().Identity().Values;
        public float LineWidth { set { } }
        public IShaderProgram GetEngineShader(EnumShaderProgram program) => new ShaderProgram();
        public void RenderTexture(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null) { }
        public void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null) { }
        public void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null) { }
        public void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true) { }
        public void GLDeleteTexture(int textureId) { }
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName);
    }
}
