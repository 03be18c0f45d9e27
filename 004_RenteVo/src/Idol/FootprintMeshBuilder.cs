/*
 * Builds coloured preview meshes: line outlines of cubes and solid boxes for chiseled cuboids.
 * CreateFillMesh and CreateOutlineMesh allocate capacity per cube and set triangle or line
 * drawing. AddSegmentFill decodes each packed cuboid and calls AddSolidBox, which grows the vertex
 * and colour arrays and then writes 8 corners and 36 indices. AddLineCube scales a stock line cube
 * into place and appends it.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Idol
{
    public static class FootprintMeshBuilder
    {
        /// <summary>
        /// Cuboid coordinates count sixteenths of a block, so an X2 of 8 lands halfway across the
        /// cell.
        /// </summary>
        private const float VOXEL = 1f / 16f;

        public static void AddLineCube(MeshData mesh, int color, float px, float py, float pz, float size)
        {
            var cube = LineMeshUtil.GetCube(color);
            for (int i = 0; i < cube.xyz.Length; i += 3)
            {
                // Maps each template coordinate c to p + (c + 1) * size / 2, so -1 lands on the
                // min corner p and 1 lands on p + size.
                cube.xyz[i] = px + (cube.xyz[i] + 1.0f) * size * 0.5f;
                cube.xyz[i + 1] = py + (cube.xyz[i + 1] + 1.0f) * size * 0.5f;
                cube.xyz[i + 2] = pz + (cube.xyz[i + 2] + 1.0f) * size * 0.5f;
            }
            mesh.AddMeshData(cube);
        }

        public static void AddSolidBox(
            MeshData mesh,
            int color,
            float x0,
            float y0,
            float z0,
            float x1,
            float y1,
            float z1)
        {
            // Vertices are written straight into xyz and Rgba rather than through an add call, so
            // room for 8 more must exist first.
            EnsureVertexCapacity(mesh, 8);
            int vertStart = mesh.GetVerticesCount();

            byte r = ColorUtil.ColorR(color);
            byte g = ColorUtil.ColorG(color);
            byte b = ColorUtil.ColorB(color);
            byte a = ColorUtil.ColorA(color);

            // 8 corners numbered by bits: bit0=x, bit1=y, bit2=z (0=min, 1=max).
            for (int corner = 0; corner < 8; corner++)
            {
                float x = (corner & 1) == 0 ? x0 : x1;
                float y = (corner & 2) == 0 ? y0 : y1;
                float z = (corner & 4) == 0 ? z0 : z1;

                int vi = mesh.XyzCount;
                mesh.xyz[vi] = x;
                mesh.xyz[vi + 1] = y;
                mesh.xyz[vi + 2] = z;

                int ci = mesh.RgbaCount;
                mesh.Rgba[ci] = r;
                mesh.Rgba[ci + 1] = g;
                mesh.Rgba[ci + 2] = b;
                mesh.Rgba[ci + 3] = a;

                mesh.VerticesCount++;
            }

            // Each corner index encodes its position in bits, so corner 5 (binary 101) is (x1, y0,
            // z1).
            int[] faceQuadIndices = new int[]
            {
                // back (-Z): z bit=0
                0, 2, 3, 1,
                // front (+Z): z bit=1
                4, 5, 7, 6,
                // left (-X): x bit=0
                0, 4, 6, 2,
                // right (+X): x bit=1
                1, 3, 7, 5,
                // bottom (-Y): y bit=0
                0, 1, 5, 4,
                // top (+Y): y bit=1
                2, 6, 7, 3
            };

            // Quads (4 verts per 4 indices) → split to 6 triangle indices.
            for (int i = 0; i < faceQuadIndices.Length; i += 4)
            {
                // Each quad a,b,c,d becomes triangles (a,b,c) and (a,c,d). Six faces at six
                // indices each give the 36 indices per box that CreateFillMesh reserves.
                mesh.AddIndex(vertStart + faceQuadIndices[i]);
                mesh.AddIndex(vertStart + faceQuadIndices[i + 1]);
                mesh.AddIndex(vertStart + faceQuadIndices[i + 2]);

                mesh.AddIndex(vertStart + faceQuadIndices[i]);
                mesh.AddIndex(vertStart + faceQuadIndices[i + 2]);
                mesh.AddIndex(vertStart + faceQuadIndices[i + 3]);
            }
        }

        /// <summary>
        /// One reused CuboidWithMaterial receives each decoded cuboid. X1=4 and X2=12 in a cell at
        /// x=10 give a box from 10.25 to 10.75. A null array adds nothing.
        /// </summary>
        public static void AddSegmentFill(
            MeshData mesh,
            int color,
            float cellX,
            float cellY,
            float cellZ,
            uint[] worldCuboids)
        {
            if (worldCuboids == null) return;

            var cuboid = new CuboidWithMaterial();
            for (int i = 0; i < worldCuboids.Length; i++)
            {
                BlockEntityMicroBlock.FromUint(worldCuboids[i], cuboid);
                AddSolidBox(
                    mesh,
                    color,
                    cellX + cuboid.X1 * VOXEL,
                    cellY + cuboid.Y1 * VOXEL,
                    cellZ + cuboid.Z1 * VOXEL,
                    cellX + cuboid.X2 * VOXEL,
                    cellY + cuboid.Y2 * VOXEL,
                    cellZ + cuboid.Z2 * VOXEL);
            }
        }

        public static MeshData CreateFillMesh(int cuboidCapacity)
        {
            // At least one box is reserved, at 8 vertices and 36 indices each; larger fills rely
            // on EnsureVertexCapacity to grow the arrays.
            int cubes = Math.Max(1, cuboidCapacity);
            var mesh = new MeshData(cubes * 8, cubes * 36, false, false, true, false);
            mesh.SetMode(EnumDrawMode.Triangles);
            return mesh;
        }

        private static void EnsureVertexCapacity(MeshData mesh, int extraVerts)
        {
            // Each array grows to the larger of the exact need and double its current length. For
            // example, 80 floats with 96 needed becomes 160.
            int vertsNeeded = (mesh.GetVerticesCount() + extraVerts) * 3;
            if (mesh.xyz == null || mesh.xyz.Length < vertsNeeded)
            {
                int newSize = Math.Max(vertsNeeded, (mesh.xyz?.Length ?? 0) * 2);
                Array.Resize(ref mesh.xyz, newSize);
            }

            int rgbaNeeded = (mesh.GetVerticesCount() + extraVerts) * 4;
            if (mesh.Rgba == null || mesh.Rgba.Length < rgbaNeeded)
            {
                int newSize = Math.Max(rgbaNeeded, (mesh.Rgba?.Length ?? 0) * 2);
                Array.Resize(ref mesh.Rgba, newSize);
            }
        }

        public static MeshData CreateOutlineMesh(int cubeCapacity)
        {
            // At least one cube is reserved, at 24 vertices and 24 indices each, and the mesh is
            // drawn as lines.
            int cubes = Math.Max(1, cubeCapacity);
            var mesh = new MeshData(cubes * 24, cubes * 24, false, false, true, false);
            mesh.SetMode(EnumDrawMode.Lines);
            return mesh;
        }
    }
}
