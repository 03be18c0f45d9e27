/*
 * Builds an open, truncated cone mesh running from z=0 to z=length. It is used as one shell of a
 * beam.
 */
using System;
using Vintagestory.API.Client;

namespace Seamarks.Beacon.Client;

public static class BeamMesh
{
	private const int RadialSegments = 24;

	public static MeshData BuildFrustum(float nearRadius, float farRadius, float length, float hScale, float vScale)
	{
		// The seam vertex pair is repeated so u can run from 0 to 1 without wrapping. That gives
		// 25 pairs, or 50 vertices, and 144 indices for 24 quads.
		int vertexCount = (RadialSegments + 1) * 2;
		int indexCount = RadialSegments * 6;
		MeshData meshData = new MeshData(vertexCount, indexCount, false, true, false, false);
		for (int i = 0; i <= RadialSegments; i++)
		{
			float u = (float)i / RadialSegments;
			float angle = u * ((float)Math.PI * 2f);
			float cos = MathF.Cos(angle);
			float sin = MathF.Sin(angle);
			// The near ring sits at z=0 with v=0 and the far ring at z=length with v=1. hScale and
			// vScale stretch the circle into an ellipse.
			meshData.AddVertex(nearRadius * cos * hScale, nearRadius * sin * vScale, 0f, u, 0f);
			meshData.AddVertex(farRadius * cos * hScale, farRadius * sin * vScale, length, u, 1f);
		}
		for (int j = 0; j < RadialSegments; j++)
		{
			// Vertices are interleaved as near/far pairs. Each segment joins pair j to pair j+1
			// with two triangles.
			int near = j * 2;
			int far = near + 1;
			int nextNear = near + 2;
			int nextFar = near + 3;
			meshData.AddIndex(near);
			meshData.AddIndex(far);
			meshData.AddIndex(nextFar);
			meshData.AddIndex(near);
			meshData.AddIndex(nextFar);
			meshData.AddIndex(nextNear);
		}
		return meshData;
	}
}
