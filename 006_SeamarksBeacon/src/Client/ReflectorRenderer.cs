/*
 * Draws one beacon's reflector mesh in the opaque stage, spun about the model pivot to the
 * beacon's current reflector heading each frame. The prism mesh is drawn too, but only when one
 * was supplied and the beacon has a prism. Meshes are uploaded in the constructor. Dispose frees
 * them and nulls them, so any later frame returns without drawing.
 */
using System;
using Seamarks.Beacon;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed class ReflectorRenderer : IRenderer, IDisposable
{
	private const float ForwardOffsetRad = 0f;

	private readonly ICoreClientAPI capi;

	private readonly BlockEntityBeacon beacon;

	private readonly BlockPos pos;

	private MeshRef? meshRef;

	private MeshRef? prismMeshRef;

	public double RenderOrder => 0.5;

	public int RenderRange => 48;

	private static Vec3f Pivot => BlockEntityBeacon.ModelPivot;

	private readonly Matrixf modelMat = new Matrixf();

	public ReflectorRenderer(ICoreClientAPI capi, BlockEntityBeacon beacon, MeshData mesh, MeshData? prismMesh)
	{
		this.capi = capi;
		this.beacon = beacon;
		pos = beacon.Pos;
		meshRef = capi.Render.UploadMesh(mesh);
		if (prismMesh != null)
		{
			prismMeshRef = capi.Render.UploadMesh(prismMesh);
		}
		capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "seamarksreflector");
	}

	public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
	{
		if (meshRef == null)
		{
			return;
		}
		EntityPlayer entityPlayer = capi.World.Player?.Entity;
		// Nothing is drawn without a player entity, because the camera position comes from it.
		if (entityPlayer == null)
		{
			return;
		}
		IRenderAPI render = capi.Render;
		Vec3d cameraPos = entityPlayer.CameraPos;
		float heading = beacon.CurrentReflectorHeadingRad() + ForwardOffsetRad;
		// Face culling is turned off so both sides of the reflector's faces show.
		render.GlDisableCullFace();
		render.GlToggleBlend(blend: true);
		IStandardShaderProgram standardShaderProgram = render.PreparedStandardShader(pos.X, pos.Y, pos.Z);
		standardShaderProgram.Tex2D = capi.BlockTextureAtlas.AtlasTextures[0].TextureId;
		// The mesh is placed relative to the camera, its pivot is moved to the origin, it is
		// rotated, and it is moved back. The reflector therefore turns about its pivot instead of
		// the block corner.
		standardShaderProgram.ModelMatrix = modelMat.Identity().Translate((float)(pos.X - cameraPos.X), (float)(pos.Y - cameraPos.Y), (float)(pos.Z - cameraPos.Z)).Translate(Pivot.X, Pivot.Y, Pivot.Z)
			.RotateY(heading)
			.Translate(-Pivot.X, -Pivot.Y, -Pivot.Z)
			.Values;
		standardShaderProgram.ViewMatrix = render.CameraMatrixOriginf;
		standardShaderProgram.ProjectionMatrix = render.CurrentProjectionMatrix;
		render.RenderMesh(meshRef);
		// The prism uses the same shader state and model matrix, so it turns with the reflector.
		if (prismMeshRef != null && beacon.HasPrism)
		{
			render.RenderMesh(prismMeshRef);
		}
		standardShaderProgram.Stop();
		render.GlEnableCullFace();
	}

	public void Dispose()
	{
		capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
		meshRef?.Dispose();
		meshRef = null;
		prismMeshRef?.Dispose();
		prismMeshRef = null;
	}
}
