// Plain stand-in for the game's chiseled block entity: voxel cuboids packed in uints (4 bits a
// coordinate, inclusive maxima, material index in the top byte), the material block ids and a name.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockEntityMicroBlock : BlockEntity
    {
        public bool[] sideAlmostSolid = new bool[6];
        public List<uint> VoxelCuboids = new List<uint>();
        public int[] BlockIds = Array.Empty<int>();
        public string BlockName;
        public float MeshAngle;

        public static void FromUint(uint val, CuboidWithMaterial tocuboid)
        {
            tocuboid.X1 = (int)(val & 15); tocuboid.Y1 = (int)((val >> 4) & 15); tocuboid.Z1 = (int)((val >> 8) & 15);
            tocuboid.X2 = (int)((val >> 12) & 15) + 1; tocuboid.Y2 = (int)((val >> 16) & 15) + 1; tocuboid.Z2 = (int)((val >> 20) & 15) + 1;
            tocuboid.Material = (byte)(val >> 24);
        }

        public static void FromUint(uint val, out int minx, out int miny, out int minz, out int maxx, out int maxy, out int maxz, out int material)
        {
            var c = new CuboidWithMaterial();
            FromUint(val, c);
            minx = c.X1; miny = c.Y1; minz = c.Z1; maxx = c.X2; maxy = c.Y2; maxz = c.Z2; material = c.Material;
        }

        public static uint ToUint(int minx, int miny, int minz, int maxx, int maxy, int maxz, int material)
            => (uint)(minx | (miny << 4) | (minz << 8) | ((maxx - 1) << 12) | ((maxy - 1) << 16) | ((maxz - 1) << 20) | (material << 24));

        /// <summary>Sets the shape from voxel flags and per-voxel material indices, one cuboid per voxel.</summary>
        public virtual void SetData(BoolArray16x16x16 voxels, byte[,,] materials)
        {
            // This stores one cuboid per filled voxel, whereas the game merges neighbouring voxels
            // of one material into larger cuboids, so lists from this stub can be far longer.
            VoxelCuboids = new List<uint>();
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 16; y++)
                    for (int z = 0; z < 16; z++)
                        if (voxels[x, y, z]) VoxelCuboids.Add(ToUint(x, y, z, x + 1, y + 1, z + 1, materials?[x, y, z] ?? 0));
        }

        public void ConvertToVoxels(out BoolArray16x16x16 voxels, out byte[,,] materials)
        {
            voxels = new BoolArray16x16x16();
            materials = new byte[16, 16, 16];
            var c = new CuboidWithMaterial();
            foreach (uint val in VoxelCuboids)
            {
                FromUint(val, c);
                for (int x = c.X1; x < c.X2; x++)
                    for (int y = c.Y1; y < c.Y2; y++)
                        for (int z = c.Z1; z < c.Z2; z++) { voxels[x, y, z] = true; materials[x, y, z] = c.Material; }
            }
        }

        /// <summary>Turns the shape about Y by degrees (multiples of 90, clockwise seen from above).</summary>
        public virtual void RotateModel(int degrees, EnumAxis? flipAroundAxis)
        {
            // flipAroundAxis is ignored here, whereas the game also mirrors the shape about that
            // axis.
            int turns = ((degrees / 90) % 4 + 4) % 4;
            var c = new CuboidWithMaterial();
            for (int i = 0; i < VoxelCuboids.Count; i++)
            {
                FromUint(VoxelCuboids[i], c);
                for (int t = 0; t < turns; t++)
                {
                    int x1 = 16 - c.Z2, x2 = 16 - c.Z1;
                    c.Z1 = c.X1; c.Z2 = c.X2; c.X1 = x1; c.X2 = x2;
                }
                VoxelCuboids[i] = ToUint(c.X1, c.Y1, c.Z1, c.X2, c.Y2, c.Z2, c.Material);
            }
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => base.OnTesselation(mesher, tessThreadTesselator);
        /// <summary>
        /// This block emits no light here; the game derives its glow from the material blocks.
        /// </summary>
        public virtual byte[] GetLightHsv(IBlockAccessor ba) => new byte[3];
        public int GetLightAbsorption() => VoxelCuboids.Count > 0 ? 99 : 0;
        public int[] DecorIds;
        /// <summary>
        /// This returns an empty mesh with room for 24 vertices and 36 indices per cuboid; the game
        /// fills it with the chiseled faces.
        /// </summary>
        public static MeshData CreateMesh(ICoreClientAPI capi, List<uint> voxelCuboids, int[] blockIds, int[] decorIds, BlockPos pos, uint[] originalCuboids = null, int decorRotations = 0) => new MeshData(voxelCuboids.Count * 24, voxelCuboids.Count * 36);

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree["cuboids"] = new IntArrayAttribute(VoxelCuboids.ConvertAll(v => (int)v).ToArray());
            tree["materials"] = new IntArrayAttribute(BlockIds);
            if (BlockName != null) tree.SetString("blockName", BlockName);
            tree.SetFloat("meshAngle", MeshAngle);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            VoxelCuboids = new List<uint>(Array.ConvertAll((tree["cuboids"] as IntArrayAttribute)?.value ?? Array.Empty<int>(), v => (uint)v));
            BlockIds = (tree["materials"] as IntArrayAttribute)?.value ?? Array.Empty<int>();
            BlockName = tree.GetString("blockName");
            MeshAngle = tree.GetFloat("meshAngle");
        }
    }
}
