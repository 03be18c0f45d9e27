/*
 * Gives client-side feedback when RitualNetwork reports the local player crossing a ward zone
 * boundary. The transition handler records inside or outside, copies that into
 * GearRenderPatch.InWardZone, spawns an enter or exit particle burst and opens this HUD. While the
 * player is inside, each GUI frame zeroes vanilla's gear jitter and, once InitLockedGear has
 * succeeded, draws a generated gear texture over the hotbar with the mod's "guigearlocked" shader
 * or vanilla's guigear shader. InitLockedGear finds the hotbar dialog by reflection, so it must
 * run after the hotbar has loaded. Once the player is outside, the next frame closes the HUD.
 */
using System;
using System.Reflection;
using Cairo;
using HarmonyLib;
using RenteVo.Config;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace RenteVo.Gui
{
    /// <summary>
    /// HUD effects for ward zone crossings: particle bursts on enter and
    /// exit, and a re-rendered hotbar gear while the player is inside.
    /// </summary>
    public class HudWardZoneOverlay : HudElement
    {
        #region State ----------------------------------------------------

        /// <summary>
        /// Source of WardZoneTransitionReceived, kept so Dispose can unsubscribe the same handler.
        /// </summary>
        private readonly RitualNetwork _network;
        private readonly ICoreClientAPI _capi;

        /// <summary>
        /// Written only by OnWardTransition and read every frame by OnRenderGUI to choose between
        /// drawing the gear and closing the HUD.
        /// </summary>
        private bool _isInsideWardZone;

        // Particle colours for the enter and exit bursts.
        private const int EnterParticleColor = -2510784;
        private const int ExitParticleColor  = -10849370;

        // Locked hotbar gear ---------------------------------------------
        //
        // The gear texture is generated once per GUI scale and drawn over
        // the hotbar through our copy of vanilla's guigear shader, falling
        // back to the vanilla shader when ours is unavailable.
        private LoadedTexture _lockedGearTex;
        /// <summary>
        /// Gear side length in GUI-scaled pixels; the texture is 10 pixels larger, leaving a
        /// 5-pixel margin on each side.
        /// </summary>
        private int _gearSize;
        /// <summary>
        /// The field handle and hotbar instance are read every frame to get the hotbar's current
        /// outer height.
        /// </summary>
        private FieldInfo _hotbarDialogBoundsField;
        private object _hotbarInstance;
        /// <summary>
        /// Set only at the end of a successful InitLockedGear and cleared by Dispose; OnRenderGUI
        /// calls RenderLockedGear only while it is true.
        /// </summary>
        private bool _lockedGearReady;
        /// <summary>
        /// Stays null when compilation fails, which sends RenderLockedGear down the vanilla shader
        /// path.
        /// </summary>
        private IShaderProgram _lockedGearShader;
        /// <summary>
        /// Reused every frame to build the gear's model-view matrix without allocating a new one.
        /// </summary>
        private readonly Vintagestory.API.MathTools.Matrixf _gearModelMat = new Vintagestory.API.MathTools.Matrixf();

        #endregion

        #region Construction & cleanup -----------------------------------

        public HudWardZoneOverlay(ICoreClientAPI capi, RitualNetwork network)
            : base(capi)
        {
            // Both dependencies are required, so a null fails here instead of on the first event
            // or frame.
            _capi = capi ?? throw new ArgumentNullException(nameof(capi));
            _network = network ?? throw new ArgumentNullException(nameof(network));

            // Stays subscribed for the HUD's lifetime; Dispose removes this handler.
            _network.WardZoneTransitionReceived += OnWardTransition;
        }

        /// <summary>
        /// Sets up the shim that re-renders vanilla's hotbar gear overlay
        /// while the player is inside a ward zone.
        /// </summary>
        public void InitLockedGear()
        {
            // Each of the three lookups below logs a warning and returns on failure, leaving
            // _lockedGearReady false so the gear is never drawn.
            Type htbarType = AccessTools.TypeByName("Vintagestory.Client.NoObf.HudHotbar");
            if (htbarType == null)
            {
                _capi.Logger.Warning("[RA GearLock] Could not find HudHotbar type -- locked gear disabled.");
                return;
            }
            // Takes the first loaded dialog of the hotbar type.
            foreach (GuiDialog dialog in _capi.Gui.LoadedGuis)
            {
                if (htbarType.IsInstanceOfType(dialog))
                {
                    _hotbarInstance = dialog;
                    break;
                }
            }
            if (_hotbarInstance == null)
            {
                _capi.Logger.Warning("[RA GearLock] Could not find HudHotbar instance -- locked gear disabled.");
                return;
            }
            _hotbarDialogBoundsField = AccessTools.Field(htbarType, "dialogBounds");
            if (_hotbarDialogBoundsField == null)
            {
                _capi.Logger.Warning("[RA GearLock] Could not find HudHotbar.dialogBounds field -- locked gear disabled.");
                // Cleared so that RenderLockedGear's null checks also reject this partial setup.
                _hotbarInstance = null;
                return;
            }
            GenLockedGearTexture();
            // Rebuilds the texture whenever the GUI scale setting changes, so the gear keeps
            // matching the hotbar's size.
            ClientSettings.Inst.AddWatcher<float>("guiScale", (float _) => GenLockedGearTexture());

            // Compile our copy of vanilla's guigear shader; the vanilla
            // shader is used when this fails.
            if (!LoadLockedGearShader())
            {
                _capi.Logger.Warning(
                    "[RA GearLock] Custom shader failed to compile -- falling back "
                    + "to vanilla guigear shader.");
            }

            // Set even after a shader failure, because the vanilla shader path can still draw the
            // gear.
            _lockedGearReady = true;
            _capi.Logger.Notification("[RA GearLock] Locked gear renderer initialised.");
        }

        /// <summary>
        /// Build the compiled shader program "guigearlocked" from the mod's
        /// asset domain. Returns false on any compile error so the caller
        /// can fall back gracefully.
        /// </summary>
        private bool LoadLockedGearShader()
        {
            // The program is registered as "guigearlocked" in the "rentevo" domain before Compile;
            // on failure _lockedGearShader is left unchanged.
            IShaderProgram shprog = _capi.Shader.NewShaderProgram();
            shprog.VertexShader = _capi.Shader.NewShader(EnumShaderType.VertexShader);
            shprog.FragmentShader = _capi.Shader.NewShader(EnumShaderType.FragmentShader);
            shprog.AssetDomain = "rentevo";
            _capi.Shader.RegisterFileShaderProgram("guigearlocked", shprog);
            if (!shprog.Compile())
            {
                return false;
            }
            _lockedGearShader = shprog;
            return true;
        }

        /// <summary>
        /// 85 pt gear texture for the currently-selected GUI scale.
        /// </summary>
        private void GenLockedGearTexture()
        {
            // Example: at GUI scale 1.25 the gear is ceil(106.25) = 107 pixels and the texture 117
            // × 117, with the gear drawn at offset 5,5. The previous texture is disposed before it
            // is replaced.
            _gearSize = (int)Math.Ceiling(85f * ClientSettings.GUIScale);
            _lockedGearTex?.Dispose();
            _lockedGearTex = _capi.Gui.Icons.GenTexture(
                _gearSize + 10, _gearSize + 10,
                delegate(Context ctx, ImageSurface surface)
                {
                    _capi.Gui.Icons.DrawVSGear(ctx, surface, 5.0, 5.0,
                        _gearSize, _gearSize,
                        new double[] { 0.2, 0.2, 0.2, 1.0 });
                });
        }

        /// <summary>
        /// No key combination is given, so only this code opens and closes the HUD.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        public override double DrawOrder => 0.05;

        public override void Dispose()
        {
            // Detaches the handler and releases the texture and shader; clearing _lockedGearReady
            // stops any further gear drawing.
            _network.WardZoneTransitionReceived -= OnWardTransition;
            _lockedGearTex?.Dispose();
            _lockedGearTex = null;
            _lockedGearShader?.Dispose();
            _lockedGearShader = null;
            _hotbarInstance = null;
            _hotbarDialogBoundsField = null;
            _lockedGearReady = false;
            base.Dispose();
        }

        #endregion

        #region Transition handler ---------------------------------------

        private void OnWardTransition(WardZoneTransitionPacket packet)
        {
            // A null packet is ignored and the current inside or outside state is kept.
            if (packet == null)
            {
                return;
            }

            _isInsideWardZone = packet.Entered;
            // Tell the gear render patch whether we are inside a ward zone.
            Compat.GearRenderPatch.InWardZone = packet.Entered;

            // Open so OnRenderGUI runs; it closes the window again once the
            // player is outside.
            if (!IsOpened())
            {
                TryOpen();
            }

            // Both bursts are spawned locally around the local player's entity.
            if (packet.Entered)
            {
                SpawnClientEnterParticles();
            }
            else
            {
                SpawnClientExitParticles();
            }
        }

        public override void OnRenderGUI(float deltaTime)
        {
            if (_isInsideWardZone)
            {
                // Stop vanilla's gear rotation jitter while inside.
                GlobalConstants.GuiGearRotJitter = 0f;
                // Without a completed InitLockedGear, only the jitter is suppressed.
                if (_lockedGearReady) RenderLockedGear();
            }

            if (!_isInsideWardZone && IsOpened())
            {
                TryClose();
            }
        }

        private void RenderLockedGear()
        {
            // The draw is skipped for this frame if any part of the setup is missing or
            // dialogBounds does not hold an ElementBounds.
            if (_lockedGearTex == null || _hotbarDialogBoundsField == null || _hotbarInstance == null)
            {
                return;
            }
            if (!(_hotbarDialogBoundsField.GetValue(_hotbarInstance) is ElementBounds bounds))
            {
                return;
            }
            // x is the full frame width, halved later to centre the gear; y is the top of the
            // hotbar's outer bounds moved down by a scaled 15 pixels.
            float x = _capi.Render.FrameWidth;
            float y = (float)((_capi.Render.FrameHeight - (double)bounds.OuterHeight)
                              + GuiElement.scaled(15.0));
            // rotx = y − 0.55 × texture height; with a 95-pixel texture and y = 1000 this gives
            // 947.75.
            float rotx = y - _lockedGearTex.Height + _lockedGearTex.Height * 0.45f;

            // The active shader is stopped here and reactivated after the draw, so the surrounding
            // GUI rendering continues with its own program.
            IShaderProgram prevShader = _capi.Render.CurrentActiveShader;
            prevShader?.Stop();

            // A disposed program gets one recompile. If that fails the field stays null, so this
            // block does not run again and the vanilla shader is used from then on.
            if (_lockedGearShader != null && _lockedGearShader.Disposed)
            {
                _capi.Logger.Warning(
                    "[RA GearLock] Custom shader was disposed (shader reload?). "
                    + "Attempting recompile...");
                _lockedGearShader = null;
                if (!LoadLockedGearShader())
                {
                    _capi.Logger.Warning(
                        "[RA GearLock] Recompile failed -- falling back to "
                        + "vanilla guigear for the rest of this session.");
                }
            }

            // Both paths bind the gear texture and set matching uniforms; only the custom shader
            // also receives wardIntensity.
            bool useCustom = _lockedGearShader != null;
            IShaderProgram prog;
            if (useCustom)
            {
                prog = _lockedGearShader;
                prog.Use();
                prog.BindTexture2D("tex2d", _lockedGearTex.TextureId, 0);
            }
            else
            {
                ShaderProgramGuigear gp = ShaderPrograms.Guigear;
                gp.Use();
                gp.Tex2d2D = _lockedGearTex.TextureId;
                prog = gp;
            }

            // The quad starts from the current model-view matrix and is moved to half a texture
            // width plus one pixel left of the screen centre at depth −200. It is scaled to half
            // the texture size with zero depth, and the final one-unit translate shifts it by half
            // a texture width and height, because it is applied before that scale.
            _gearModelMat.Set(_capi.Render.CurrentModelviewMatrix);
            _gearModelMat.Translate(
                (float)(x / 2.0) - _lockedGearTex.Width / 2 - 1f,
                (float)rotx,
                -200f);
            _gearModelMat.Scale(
                (float)(_lockedGearTex.Width / 2.0),
                (float)(_lockedGearTex.Height / 2.0),
                0f);
            _gearModelMat.Translate(1f, 1f, 0f);

            // Elapsed milliseconds as seconds; this drives both the gear animation and the ward
            // pulse.
            float gearCounter = _capi.ElapsedMilliseconds / 1000f;
            if (useCustom)
            {
                prog.Uniform("gearCounter", gearCounter);
                prog.Uniform("stabilityLevel", 1f);
                prog.Uniform("shadeYPos", y);
                prog.Uniform("gearHeight", (float)_lockedGearTex.Height);
                prog.Uniform("hotbarYPos", (float)(y + GuiElement.scaled(10.0)));
                // Ward intensity pulses smoothly between 0 and 1.
                float wardIntensity = (float)(Math.Sin(gearCounter * 1.9) * 0.5 + 0.5);
                // One full pulse takes 2π / 1.9 ≈ 3.3 seconds; at gearCounter = 0 the value is
                // 0.5.
                prog.Uniform("wardIntensity", wardIntensity);
                prog.UniformMatrix("projectionMatrix",
                    _capi.Render.CurrentProjectionMatrix);
                prog.UniformMatrix("modelViewMatrix", _gearModelMat.Values);
            }
            else
            {
                ShaderProgramGuigear gp = (ShaderProgramGuigear)prog;
                gp.GearCounter = gearCounter;
                gp.StabilityLevel = 1f;
                gp.ShadeYPos = y;
                gp.GearHeight = _lockedGearTex.Height;
                gp.HotbarYPos = (float)(y + GuiElement.scaled(10.0));
                gp.ProjectionMatrix = _capi.Render.CurrentProjectionMatrix;
                gp.ModelViewMatrix = _gearModelMat.Values;
            }

            // Draws the shared GUI quad with the matrices and uniforms set above.
            _capi.Render.RenderMesh(_capi.Gui.QuadMeshRef);

            prog.Stop();
            prevShader?.Use();
        }

        #endregion

        #region Particle spawning ----------------------------------------

        /// <summary>
        /// Particle burst around the player on ward enter. Spawned
        /// client-side so the visual appears instantly.
        /// </summary>
        private void SpawnClientEnterParticles()
        {
            // No burst is spawned while there is no player entity.
            EntityPlayer player = _capi.World.Player?.Entity;
            if (player == null)
            {
                return;
            }

            Vec3d pos = player.Pos.XYZ.Add(0, 1.0, 0);
            // 8 to 14 quads are spawned in a box reaching 2 blocks either way in X and Z, and from
            // 0.2 below to 0.5 above a point one block over the player's position, with a small
            // sideways and upward velocity, a life length of 0.8 and sizes 0.08 to 0.18.
            SimpleParticleProperties props = new SimpleParticleProperties(
                8,
                14,
                EnterParticleColor,
                pos.AddCopy(-2.0, -0.2, -2.0),
                pos.AddCopy(2.0, 0.5, 2.0),
                new Vec3f(-0.04f, 0.01f, -0.04f),
                new Vec3f(0.04f, 0.12f, 0.04f),
                0.8f,
                -0.005f,
                0.08f,
                0.18f,
                EnumParticleModel.Quad);

            props.VertexFlags = 48;

            _capi.World.SpawnParticles(props);
        }

        /// <summary>
        /// Smaller particle cloud on ward exit. Client-side for the
        /// same responsiveness reason as the enter burst.
        /// </summary>
        private void SpawnClientExitParticles()
        {
            EntityPlayer player = _capi.World.Player?.Entity;
            if (player == null)
            {
                return;
            }

            Vec3d pos = player.Pos.XYZ.Add(0, 1.0, 0);
            // Uses the same box as the enter burst, with only 4 to 8 particles, slower velocities,
            // a life length of 0.6 and sizes 0.06 to 0.14.
            SimpleParticleProperties props = new SimpleParticleProperties(
                4,
                8,
                ExitParticleColor,
                pos.AddCopy(-2.0, -0.2, -2.0),
                pos.AddCopy(2.0, 0.5, 2.0),
                new Vec3f(-0.03f, 0.01f, -0.03f),
                new Vec3f(0.03f, 0.08f, 0.03f),
                0.6f,
                -0.003f,
                0.06f,
                0.14f,
                EnumParticleModel.Quad);

            props.VertexFlags = 32;

            _capi.World.SpawnParticles(props);
        }

        #endregion
    }
}
