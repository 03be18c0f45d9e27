using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using RenteVo.Systems;

namespace RenteVo.Celestial;

/// <summary>
/// Draws authored constellations as night-sky overlays. Each mesh is rotated by the
/// sky matrix so the stars move with the sky. An entry's fade clock is set when it
/// is shown; the stars, the traced lines and a gaze-driven retrace are drawn in
/// separate passes.
/// </summary>
public sealed class ConstellationSkyRenderer : IRenderer, IDisposable
{
    /// <summary>
    /// Render order sits just after 0.1 so the overlay draws over the night sky.
    /// </summary>
    private const double RenderOrderAfterNightSky = 0.11;
    private const float FadeSeconds = 2f;
    private const float TraceStartDelaySeconds = 1.5f;
    private const float IgnitionEmberLevel = 0.3f;
    private const float IgnitionFlareAmp = 1.15f;
    private const float IgnitionFlareSeconds = 0.9f;
    private const float MinGazeForIgnition = 0.01f;
    private const float RetraceBrightness = 1.15f;
    private const float RetraceTintMix = 0.6f;
    private const float RetraceTintR = 1f;
    private const float RetraceTintG = 0.96f;
    private const float RetraceTintB = 0.86f;
    /// <summary>
    /// Declared as the twinkle wrap period; the timeSeconds uniform wraps at the same 4096 seconds
    /// inline.
    /// </summary>
    private const float TwinkleWrapSeconds = 4096f;

    private readonly ICoreClientAPI _capi;
    private readonly Dictionary<string, SkyEntry> _entries = new();
    private readonly float[] _skyMatrix = Mat4f.Create();
    private readonly float[] _axisScratch = new float[3];
    private readonly float[] _viewMatrix = Mat4f.Create();
    private IShaderProgram? _shader;

    public double RenderOrder => RenderOrderAfterNightSky;
    public int RenderRange => 1;

    public System.Func<string, float>? BrightnessModulator { get; set; }

    /// <summary>True when <paramref name="code"/> currently has a live overlay
    /// (created, not hidden, and past its reveal start).</summary>
    public bool IsShowing(string code) =>
        _entries.TryGetValue(code, out SkyEntry? entry) && !entry.Hidden && _capi.ElapsedMilliseconds >= entry.RevealStartMs;

    /// <summary>
    /// Supplies this frame's gaze-trace progress (0..1) for a constellation; used
    /// once the entry's own trace is complete.
    /// </summary>
    public System.Func<string, float>? GazeProgressProvider { get; set; }

    /// <summary>Restarts the flare of every star of a constellation right now.</summary>
    public void FlareAllStars(string code)
    {
        if (!_entries.TryGetValue(code, out SkyEntry? entry)) return;
        long now = _capi.ElapsedMilliseconds;
        for (int i = 0; i < entry.StarFlareStartMs.Length; i++)
        {
            entry.StarFlareStartMs[i] = now;
        }
    }

    /// <summary>Sets a constellation's star twinkle amplitude:
    /// <c>0</c> = steady, <c>1</c> = twinkling.</summary>
    public void SetTwinkle(string code, float amplitude)
    {
        if (_entries.TryGetValue(code, out SkyEntry? entry))
        {
            entry.TwinkleAmp = GameMath.Clamp(amplitude, 0f, 1f);
        }
    }

    public ConstellationSkyRenderer(ICoreClientAPI capi, RitualNetwork network)
    {
        _capi = capi ?? throw new ArgumentNullException(nameof(capi));
        ArgumentNullException.ThrowIfNull(network);

        if (!LoadShader())
            _capi.Logger.Warning("[RA Astral] Constellation shader failed to compile -- sky overlays disabled until the next shader reload.");

        // A shader reload recompiles the program. A failed compile sets _shader to null and stops
        // drawing until the next reload succeeds.
        _capi.Event.ReloadShader += LoadShader;
        network.ConstellationRevealReceived += OnRevealPacket;
        _capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "ra-constellation-sky");
    }

    // A failed compile leaves _shader null rather than throwing; meshes are built
    // lazily in Show, not here.
    private bool LoadShader()
    {
        IShaderProgram sp = _capi.Shader.NewShaderProgram();
        sp.VertexShader   = _capi.Shader.NewShader(EnumShaderType.VertexShader);
        sp.FragmentShader = _capi.Shader.NewShader(EnumShaderType.FragmentShader);
        sp.AssetDomain = "rentevo";

        _capi.Shader.RegisterFileShaderProgram("raconstellation", sp);

        if (!sp.Compile())
        {
            _shader = null;
            return false;
        }

        _shader = sp;
        return true;
    }

    private void OnRevealPacket(ConstellationRevealPacket pkt)
    {
        if (pkt == null || string.IsNullOrEmpty(pkt.Code)) return;
        if (pkt.Hide)
        {
            // "*" hides every entry. Hidden entries keep their meshes and can be shown again
            // without rebuilding.
            if (pkt.Code == "*")
            {
                foreach (SkyEntry candidate in _entries.Values)
                    candidate.Hidden = true;
                return;
            }
            if (_entries.TryGetValue(pkt.Code, out SkyEntry? entry))
                entry.Hidden = true;
            return;
        }
        Show(pkt.Code, pkt.Animate, pkt.DelayMs, pkt.StarStyle);
    }

    /// <param name="starStyle">1 = stars off, 2 = ember level, 3 = full, anything
    /// else = the constellation's authored <see cref="ConstellationDef.StarGlowBrightness"/>.</param>
    public void Show(string code, bool animate, int delayMs, int starStyle = 0)
    {
        ConstellationDef? def = ConstellationRegistry.Get(code);
        if (def == null)
        {
            _capi.Logger.Warning("[RA Astral] Reveal for unknown constellation '{0}'", code);
            return;
        }

        // Meshes are built and uploaded once per code and reused by later Show calls, until the
        // day release or Dispose frees them.
        if (!_entries.TryGetValue(code, out SkyEntry? entry))
        {
            entry = new SkyEntry
            {
                Def = def,
                StarMesh = _capi.Render.UploadMesh(ConstellationMeshBuilder.BuildStarMesh(def)),
                StarTraceParams = ConstellationMeshBuilder.ComputeStarTraceParams(def),
                StarFlareStartMs = new long[def.Stars.Count],
            };
            // long.MinValue / 4 stands for "long ago": a flare start this far back gives a large
            // positive flareT, so no flare shows, and subtracting it from now cannot overflow.
            Array.Fill(entry.StarFlareStartMs, long.MinValue / 4);
            MeshData? lineMesh = ConstellationMeshBuilder.BuildLineMesh(def);
            entry.LineMesh = lineMesh == null ? null : _capi.Render.UploadMesh(lineMesh);
            _entries[code] = entry;
        }

        entry.Hidden = false;
        entry.StarFactor = starStyle switch
        {
            1 => 0f,
            2 => IgnitionEmberLevel,
            3 => 1f,
            _ => GameMath.Clamp(def.StarGlowBrightness, 0f, 1f),
        };
        // Without animation the reveal start is put far in the past, so fade and trace are already
        // complete on the first frame.
        entry.RevealStartMs = animate ? _capi.ElapsedMilliseconds + Math.Max(0, delayMs) : long.MinValue / 4;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (_shader == null || _shader.Disposed || _entries.Count == 0) return;

        IClientGameCalendar? calendar = _capi.World?.Calendar;
        EntityPlayer? player = _capi.World?.Player?.Entity;
        if (calendar == null || player == null) return;

        // Daylight level: near 1 is full day, where nothing is drawn.
        float daylight = SkyMath.VanillaAdjustedDaylight(calendar);
        // Release happens only on a frame where the calendar and player exist and daylight is
        // above 0.99.
        if (daylight > 0.99f)
        {
            // In full daylight, entries already seen at night are released.
            ExpireNightBoundEntries();
            return;
        }

        // Full brightness up to 0.05 daylight, falling to zero at 0.55. Daylight 0.3 gives 1 - 2 *
        // 0.25 = 0.5.
        float skyBrightness = Math.Max(0f, 1f - 2f * (daylight - 0.05f));

        // Clouds dim the overlay.
        float cloudDensity = GameMath.Clamp(_capi.Ambient.BlendedCloudDensity, 0f, 1f);
        // The factor 1.15 hides the overlay completely once cloud density reaches about 0.87.
        skyBrightness *= GameMath.Clamp(1f - 1.15f * cloudDensity, 0f, 1f);
        // Below this the draw would be invisible, so GL state changes are skipped.
        if (skyBrightness <= 0.004f) return;

        long nowMs = _capi.ElapsedMilliseconds;
        bool anyVisible = false;
        foreach (SkyEntry candidate in _entries.Values)
        {
            // Checked first so frames with nothing visible skip the matrix build and shader setup.
            if (!candidate.Hidden && nowMs >= candidate.RevealStartMs) { anyVisible = true; break; }
        }
        if (!anyVisible) return;

        SkyMath.BuildSkyMatrix(calendar, player.Pos.Z, _skyMatrix, _axisScratch);

        IRenderAPI r = _capi.Render;
        IShaderProgram sp = _shader;
        sp.Use();
        sp.UniformMatrix("projectionMatrix", r.CurrentProjectionMatrix);

        // Camera rotation only: the translation is dropped so the sky stays at infinity.
        float[] sourceView = r.CameraMatrixOriginf;
        float[] viewMatrix = _viewMatrix;
        Array.Copy(sourceView, viewMatrix, 16);
        viewMatrix[12] = 0f; viewMatrix[13] = 0f; viewMatrix[14] = 0f;
        sp.UniformMatrix("viewMatrix", viewMatrix);

        sp.UniformMatrix("modelMatrix", _skyMatrix);
        sp.Uniform("skyBrightness", skyBrightness);
        // Time wraps every 4096 s, keeping the float uniform small enough for smooth twinkle.
        sp.Uniform("timeSeconds", (float)(nowMs % 4096000L / 1000d));

        // Sky overlays draw without depth writes or tests, blended over what is already there. The
        // state is restored after the loop in reverse order.
        r.GlDisableCullFace();
        r.GLDepthMask(false);
        r.GLDisableDepthTest();
        r.GlToggleBlend(true, EnumBlendMode.PremultipliedAlpha);

        foreach (SkyEntry entry in _entries.Values)
        {
            if (entry.Hidden) continue;
            long elapsedMs = nowMs - entry.RevealStartMs;
            if (elapsedMs < 0) continue;
            // Marked seen only once it is actually drawn after its reveal start, so daylight will
            // not release entries still waiting on their delay.
            entry.SeenNight = true;

            float elapsedSeconds = elapsedMs / 1000f;
            float fade = GameMath.Clamp(elapsedSeconds / FadeSeconds, 0f, 1f);
            // The line trace begins 1.5 s after reveal. A trace time of 0 or less draws the lines
            // complete at once.
            float t0 = entry.Def.TraceSeconds <= 0 ? 1f : GameMath.Clamp((elapsedSeconds - TraceStartDelaySeconds) / entry.Def.TraceSeconds, 0f, 1f);
            float clearNightRetrace = t0;
            float macroBrightness = fade * entry.Def.SteadyBrightness;
            System.Func<string, float>? modulatorFunc = BrightnessModulator;
            if (modulatorFunc != null)
                macroBrightness *= GameMath.Clamp(modulatorFunc(entry.Def.Code), 0f, 3f);

            float gazeProgress = 0f;
            System.Func<string, float>? gazeFunc = GazeProgressProvider;
            // The gaze is read only after the authored trace has finished, so gaze and trace never
            // compete.
            if (gazeFunc != null && clearNightRetrace >= 1f)
                gazeProgress = GameMath.Clamp(gazeFunc(entry.Def.Code), 0f, 1f);

            UpdateStarLevels(entry, gazeProgress, nowMs);

            // Pass 1: stars.
            float starBrightness = macroBrightness;
            // The star pass is skipped only when base, flare and twinkle are all near zero.
            if (entry.StarFactor > 0.003f || entry.MaxStarLevel > 0.003f || entry.TwinkleAmp > 0.003f)
            {
                sp.Uniform("fadeIn", starBrightness);
                sp.Uniform("glowMode", 0);
                sp.Uniform("traceProgress", 1f); // unused in star mode (per-star levels own visibility)
                sp.Uniform("starBase", entry.StarFactor);
                // Eight vec4 slots hold 32 per-star levels; stars past index 31 get no level.
                sp.Uniforms4("starLevels", 8, entry.StarLevelsPacked);
                sp.Uniform("twinkleAmp", entry.TwinkleAmp);
                r.RenderMesh(entry.StarMesh);
            }

            // Pass 2: the lines, traced out over the entry's trace time.
            if (entry.LineMesh != null && clearNightRetrace > 0)
            {
                sp.Uniform("fadeIn", starBrightness);
                sp.Uniform("glowMode", 1);
                sp.Uniform("traceProgress", clearNightRetrace);
                sp.Uniform("lineTintMix", 0f);
                r.RenderMesh(entry.LineMesh);
            }

            // Pass 3: once the trace is complete, a brighter tinted retrace follows
            // the gaze progress.
            if (entry.LineMesh != null && clearNightRetrace >= 1f && gazeProgress > 0.003f)
            {
                sp.Uniform("fadeIn", starBrightness * RetraceBrightness);
                sp.Uniform("glowMode", 1);
                sp.Uniform("traceProgress", gazeProgress);
                sp.Uniform("lineTintMix", RetraceTintMix);
                sp.Uniform("lineTint", RetraceTintR, RetraceTintG, RetraceTintB);
                r.RenderMesh(entry.LineMesh);
            }
        }

        // Blend, depth and cull state are restored after all entries, so other renderers see the
        // defaults.
        r.GlToggleBlend(true, EnumBlendMode.Standard);
        r.GLEnableDepthTest();
        r.GLDepthMask(true);
        r.GlEnableCullFace();
        sp.Stop();
    }

    /// <summary>Lights each star once the gaze sweep reaches its trace threshold: a
    /// lit star rests at the ember level, and crossing the threshold starts a
    /// decaying flare on top. Fills <see cref="SkyEntry.StarLevelsPacked"/> for this
    /// frame's star draw.</summary>
    private void UpdateStarLevels(SkyEntry entry, float gaze, long now)
    {
        float[] traceParams = entry.StarTraceParams;
        long[] flareStarts = entry.StarFlareStartMs;
        float[] packed = entry.StarLevelsPacked;
        float previousGaze = entry.PrevGazeProgress;
        // The previous gaze is stored before the loop so each threshold crossing is detected on
        // exactly one frame.
        entry.PrevGazeProgress = gaze;

        float maxLevel = 0f;
        int n = Math.Min(traceParams.Length, flareStarts.Length);
        for (int i = 0; i < n; i++)
        {
            float traceStar = traceParams[i];
            bool eligible = traceStar >= 0f;
            // Stars on an edge light once the gaze passes their threshold and a small minimum.
            // Unreached stars light only near full gaze.
            bool isHeadNow = eligible ? gaze > MinGazeForIgnition && gaze >= traceStar : gaze >= 0.999f;
            bool wasHead = eligible ? previousGaze > MinGazeForIgnition && previousGaze >= traceStar : previousGaze >= 0.999f;
            // A flare starts only on a rising edge. Dropping below and crossing again restarts it.
            if (!wasHead && isHeadNow) flareStarts[i] = now;

            float level = isHeadNow ? IgnitionEmberLevel : 0f;
            // The flare falls quadratically from +1.15 to 0 over 0.9 s. Halfway, the level is 0.3
            // + 1.15 * 0.25, about 0.59.
            float flareT = (now - flareStarts[i]) / (1000f * IgnitionFlareSeconds);
            if (flareT >= 0f && flareT < 1f)
            {
                float fall = 1f - flareT;
                level += IgnitionFlareAmp * fall * fall;
            }
            // Only the first 32 levels fit the uniform array.
            if (i < packed.Length) packed[i] = level;
            if (level > maxLevel) maxLevel = level;
        }
        // Lets the renderer skip the star pass when no star has a level.
        entry.MaxStarLevel = maxLevel;
    }

    /// <summary>Releases the GPU meshes of every entry already seen at night and
    /// forgets it; the calibration entry is kept.</summary>
    private void ExpireNightBoundEntries()
    {
        if (_entries.Count == 0) return;

        // Removals are collected first because the dictionary cannot be changed while it is being
        // enumerated.
        List<string>? removals = null;
        foreach ((string code, SkyEntry entry) in _entries)
        {
            // The "calibration" entry always survives daylight.
            if (entry.SeenNight && code != "calibration")
            {
                (removals ??= new List<string>()).Add(code);
            }
        }
        if (removals == null) return;

        foreach (string code in removals)
        {
            SkyEntry entry = _entries[code];
            entry.StarMesh?.Dispose();
            entry.LineMesh?.Dispose();
            _entries.Remove(code);
        }
    }

    public void Dispose()
    {
        _capi.Event.ReloadShader -= LoadShader;
        _capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);

        foreach (SkyEntry entry in _entries.Values)
        {
            entry.StarMesh?.Dispose();
            entry.LineMesh?.Dispose();
        }
        _entries.Clear();
        _shader = null;
    }

    private sealed class SkyEntry
    {
        public ConstellationDef Def = null!;
        public MeshRef? StarMesh;
        public MeshRef? LineMesh;
        public long RevealStartMs;
        public bool Hidden;

        /// <summary>Resolved star brightness for this entry's star draw - see
        /// <see cref="Show"/>.</summary>
        public float StarFactor = 1f;
        public float PrevGazeProgress;
        public float TwinkleAmp;

        /// <summary>True once this entry has been rendered at night; such entries are
        /// released in full daylight.</summary>
        public bool SeenNight;
        public float MaxStarLevel;

        /// <summary>Each star's trace threshold - see
        /// <see cref="ConstellationMeshBuilder.ComputeStarTraceParams"/>.</summary>
        public float[] StarTraceParams = Array.Empty<float>();

        /// <summary>Per-star brightness this frame, filled by
        /// <see cref="UpdateStarLevels"/> and uploaded as 8 vec4 slots.</summary>
        public float[] StarLevelsPacked = new float[32];
        public long[] StarFlareStartMs = Array.Empty<long>();
    }
}
