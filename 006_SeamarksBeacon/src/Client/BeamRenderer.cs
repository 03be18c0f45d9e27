/*
 * Draws directional beacon beams as nested translucent cone shells in the AfterOIT render stage.
 * The constructor loads the beaconbeam shader, which reloads on every shader reload. It then
 * builds a focused (lens) and an unfocused set of band meshes for each tier whose archetype beam
 * is directional, and registers the renderer. DrawShells places a set at the lamp with the beam's
 * heading and draws each band with an alpha that fades from core to halo. BeamClipFraction
 * ray-traces along the beam to find how far it reaches before an opaque block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Seamarks.Beacon;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed partial class BeamRenderer : IRenderer, IDisposable
{
	/// <summary>
	/// Band mesh sets for one tier, with lens and without, ordered from innermost to outermost
	/// radius.
	/// </summary>
	private readonly record struct BeamMeshRefs(MeshRef[] FocusedBands, MeshRef[] UnfocusedBands);

	private readonly SeamarksModSystem modSystem;

	private readonly ICoreClientAPI capi;

	/// <summary>
	/// The innermost band's radius as a fraction of the full beam radius.
	/// </summary>
	private const float MinBandRadiusFraction = 0.05f;

	private const float RefBeamWidthDeg = 16f;

	private IShaderProgram prog;

	private readonly BlockFilter beamOcclusionFilter;

	public double RenderOrder => 0.1;

	public int RenderRange => 9999;

	private readonly Dictionary<BeaconTier, BeamMeshRefs> meshesByTier = new Dictionary<BeaconTier, BeamMeshRefs>();

	private readonly Matrixf modelView = new Matrixf();

	/// <summary>
	/// Starts at -1. BuildMeshes stores BeamTuning.GeometryGeneration here to mark which geometry
	/// the current meshes were built from.
	/// </summary>
	private int lastGeometryGeneration = -1;

	private readonly Vec3d fromRay = new Vec3d();

	private readonly Vec3d toRay = new Vec3d();

	/// <summary>
	/// The one block position the occlusion filter ignores. BeamClipFraction sets it to the beacon
	/// being traced.
	/// </summary>
	private BlockPos occludeExceptPos = new BlockPos(0);

	public BeamRenderer(SeamarksModSystem modSystem, ICoreClientAPI capi)
	{
		this.modSystem = modSystem;
		this.capi = capi;
		// Only fully opaque blocks stop the beam. The beacon's own block is skipped so the beam is
		// not cut at its origin.
		beamOcclusionFilter = (BlockPos pos, Block block) => block.AllSidesOpaque && (pos.X != occludeExceptPos.X || pos.Y != occludeExceptPos.Y || pos.Z != occludeExceptPos.Z);
		capi.Event.ReloadShader += LoadShader;
		LoadShader();
		BuildMeshes();
		capi.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, null);
	}

	public bool LoadShader()
	{
		prog = capi.Shader.NewShaderProgram();
		prog.AssetDomain = "seamarks";
		prog.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
		prog.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
		capi.Shader.RegisterFileShaderProgram("beaconbeam", prog);
		return prog.Compile();
	}

	private void BuildMeshes()
	{
		// Old meshes are freed first, so a rebuild does not leak GPU meshes.
		DisposeMeshes();
		for (int i = 0; i < BeaconArchetypeData.ByTier.Length; i++)
		{
			BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[i];
			// Tiers whose beam is not directional get no entry in meshesByTier.
			if (archetype.Beam.Directional)
			{
				meshesByTier[(BeaconTier)i] = new BeamMeshRefs(BuildBands(BeamTuning.Focused), BuildBands(BeamTuning.Unfocused));
			}
		}
		lastGeometryGeneration = BeamTuning.GeometryGeneration;
	}

	private MeshRef[] BuildBands(BeamTuning.Look look)
	{
		// Tuned bands are clamped to 2..16 and then scaled by quality. Each band is a cone whose
		// radii shrink by that band's fraction.
		int cap = BeamQuality.RadialBands(Math.Clamp((int)look.RadialBands, 2, 16));
		MeshRef[] meshes = new MeshRef[cap];
		for (int i = 0; i < cap; i++)
		{
			float fraction = BandRadiusFraction(i, cap);
			meshes[i] = capi.Render.UploadMesh(BeamMesh.BuildFrustum(look.NearRadius * fraction, look.FarRadius * fraction, look.Length, look.HScale, look.VScale));
		}
		return meshes;
	}

	/// <summary>
	/// Spreads band radii evenly from 5% to 100%. Five bands give 0.05, 0.2875, 0.525, 0.7625 and
	/// 1.0. A count of one or less returns 1, which avoids dividing by zero.
	/// </summary>
	private static float BandRadiusFraction(int band, int bandCount)
	{
		if (bandCount <= 1)
		{
			return 1f;
		}
		return GameMath.Lerp(MinBandRadiusFraction, 1f, (float)band / (bandCount - 1));
	}

	private void DisposeMeshes()
	{
		foreach (var (_, refs) in meshesByTier)
		{
			MeshRef[] focusedBands = refs.FocusedBands;
			for (int i = 0; i < focusedBands.Length; i++)
			{
				focusedBands[i].Dispose();
			}
			MeshRef[] unfocusedBands = refs.UnfocusedBands;
			for (int i = 0; i < unfocusedBands.Length; i++)
			{
				unfocusedBands[i].Dispose();
			}
		}
		meshesByTier.Clear();
	}

	private void DrawShells(MeshRef[] bands, BeamTuning.Look look, IRenderAPI rapi, float dx, float dy, float dz, float heading, float lod, float clipFraction, float widthScale, float cr, float cg, float cb)
	{
		// Starts from the camera matrix, moves to the lamp offset, turns to the heading, then
		// widens only X by widthScale so the beam's length is unchanged.
		modelView.Identity();
		modelView.Mul(rapi.CameraMatrixOriginf);
		modelView.Translate(dx, dy, dz);
		modelView.RotateY(heading);
		modelView.Scale(widthScale, 1f, 1f);
		prog.UniformMatrix("modelViewMatrix", modelView.Values);
		prog.Uniform("clipFraction", clipFraction);
		int count = bands.Length;
		for (int i = 0; i < count; i++)
		{
			// Each band's alpha comes from its radius fraction, so inner bands use core intensity
			// and outer ones lean toward halo, all scaled by lod.
			float alpha = RadialAlpha(BandRadiusFraction(i, count), look) * lod;
			prog.Uniform("beamColor", new Vec4f(cr, cg, cb, alpha));
			rapi.RenderMesh(bands[i]);
		}
	}

	/// <summary>
	/// Traces a level ray from the lamp along the heading for the beam's length. It returns the hit
	/// distance divided by that length, clamped 0..1. A hit 12 blocks along a 48-block beam gives
	/// 0.25, and no hit gives 1.
	/// </summary>
	private float BeamClipFraction(BlockPos beaconPos, double lampX, double lampY, double lampZ, float heading, float length)
	{
		occludeExceptPos = beaconPos;
		float sin = MathF.Sin(heading);
		float cos = MathF.Cos(heading);
		fromRay.Set(lampX, lampY, lampZ);
		toRay.Set(lampX + (double)(sin * length), lampY, lampZ + (double)(cos * length));
		BlockSelection blockSel = null;
		EntitySelection entitySel = null;
		capi.World.RayTraceForSelection(fromRay, toRay, ref blockSel, ref entitySel, beamOcclusionFilter, null);
		if (blockSel == null)
		{
			return 1f;
		}
		Vec3d fullPosition = blockSel.FullPosition;
		double hitDx = fullPosition.X - lampX;
		double hitDy = fullPosition.Y - lampY;
		double hitDz = fullPosition.Z - lampZ;
		return GameMath.Clamp((float)Math.Sqrt(hitDx * hitDx + hitDy * hitDy + hitDz * hitDz) / length, 0f, 1f);
	}

	/// <summary>
	/// Below the core fraction, alpha is the core intensity. Beyond it, the remaining span is
	/// normalised and raised to RadialSoftness, with a floor of 0.05, before lerping toward halo.
	/// Example: core 0.2, t 0.6 and softness 2 give 0.5² = 0.25, which is a quarter of the way to
	/// halo. A core of 1 or more gives 0 instead of dividing by zero.
	/// </summary>
	private static float RadialAlpha(float t, BeamTuning.Look look)
	{
		float radialCoreFraction = look.CoreFraction;
		if (t <= radialCoreFraction)
		{
			return look.CoreIntensity;
		}
		float eased = MathF.Pow(GameMath.Clamp((radialCoreFraction >= 1f) ? 0f : ((t - radialCoreFraction) / (1f - radialCoreFraction)), 0f, 1f), MathF.Max(look.RadialSoftness, 0.05f));
		return GameMath.Lerp(look.CoreIntensity, look.HaloIntensity, eased);
	}

	/// <summary>
	/// Unregisters the renderer, frees every band mesh and detaches the shader-reload handler.
	/// </summary>
	public void Dispose()
	{
		capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
		DisposeMeshes();
		capi.Event.ReloadShader -= LoadShader;
		GC.SuppressFinalize(this);
	}
}
