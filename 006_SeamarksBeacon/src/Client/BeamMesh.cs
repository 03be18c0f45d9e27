using System;
using Vintagestory.API.Client;

namespace Seamarks.Beacon.Client;

public static class BeamMesh
{
	private const int RadialSegments = 24;

	/// <summary>
	/// Builds an open tube of 24 segments from a near ring at z=0 to a far ring at z=length; the
	/// seam vertex is repeated so u runs 0..1 without wrapping.
	/// </summary>
	public static MeshData BuildFrustum(float nearRadius, float farRadius, float length, float hScale, float vScale)
	{
		// 25 rings of two vertices each gives 50 vertices; 24 quads of two triangles gives 144
		// indices.
		int num = (24 + 1) * 2;
		int num2 = 24 * 6;
		MeshData meshData = new MeshData(num, num2, false, true, false, false);
		for (int i = 0; i <= 24; i++)
		{
			float num3 = (float)i / 24f;
			float num4 = num3 * ((float)Math.PI * 2f);
			float num5 = MathF.Cos(num4);
			float num6 = MathF.Sin(num4);
			meshData.AddVertex(nearRadius * num5 * hScale, nearRadius * num6 * vScale, 0f, num3, 0f);
			meshData.AddVertex(farRadius * num5 * hScale, farRadius * num6 * vScale, length, num3, 1f);
		}
		for (int j = 0; j < 24; j++)
		{
			// Each quad uses near/far vertex pairs of this segment and the next.
			int num7 = j * 2;
			int num8 = num7 + 1;
			int num9 = num7 + 2;
			int num10 = num7 + 3;
			meshData.AddIndex(num7);
			meshData.AddIndex(num8);
			meshData.AddIndex(num10);
			meshData.AddIndex(num7);
			meshData.AddIndex(num10);
			meshData.AddIndex(num9);
		}
		return meshData;
	}
}
