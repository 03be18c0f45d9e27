// Plain stand-in for the game's micro block entity: the materials (block ids) and voxel cuboids of a
// chiseled block, each cuboid packed in a uint (4 bits per coordinate, maxima stored minus one,
// material index in the top byte). Saved and mirrored through its tree attributes; not drawn.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockEntityMicroBlock : BlockEntity
    {
        public int[] BlockIds = new int[0];
        public List<uint> VoxelCuboids = new List<uint>();
        public string BlockName = "";
        public float MeshAngle;

        public static uint ToUint(int minX, int minY, int minZ, int maxX, int maxY, int maxZ, int material)
            => (uint)(minX | (minY << 4) | (minZ << 8) | ((maxX - 1) << 12) | ((maxY - 1) << 16) | ((maxZ - 1) << 20)) | ((uint)material << 24);

        public static void FromUint(uint val, CuboidWithMaterial tocuboid)
        {
            tocuboid.X1 = (int)(val & 0xF); tocuboid.Y1 = (int)((val >> 4) & 0xF); tocuboid.Z1 = (int)((val >> 8) & 0xF);
            tocuboid.X2 = (int)((val >> 12) & 0xF) + 1; tocuboid.Y2 = (int)((val >> 16) & 0xF) + 1; tocuboid.Z2 = (int)((val >> 20) & 0xF) + 1;
            tocuboid.Material = (byte)(val >> 24);
        }

        /// <summary>Rebuilds the cuboids from voxel flags and materials, one cuboid per run along X.</summary>
        public void SetData(BoolArray16x16x16 voxels, byte[,,] voxelMaterial)
        {
            VoxelCuboids.Clear();
            for (int z = 0; z < 16; z++)
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        if (!voxels[x, y, z]) continue;
                        int x2 = x + 1;
                        while (x2 < 16 && voxels[x2, y, z] && voxelMaterial[x2, y, z] == voxelMaterial[x, y, z]) x2++;
                        VoxelCuboids.Add(ToUint(x, y, z, x2, y + 1, z + 1, voxelMaterial[x, y, z]));
                        x = x2 - 1;
                    }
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
        public void RotateModel(int degrees, EnumAxis? flipAroundAxis)
        {
            int turns = ((degrees / 90) % 4 + 4) % 4;
            var c = new CuboidWithMaterial();
            for (int i = 0; i < VoxelCuboids.Count; i++)
            {
                FromUint(VoxelCuboids[i], c);
                for (int t = 0; t < turns; t++) { int x1 = 16 - c.Z2, x2 = 16 - c.Z1; c.Z1 = c.X1; c.Z2 = c.X2; c.X1 = x1; c.X2 = x2; }
                VoxelCuboids[i] = ToUint(c.X1, c.Y1, c.Z1, c.X2, c.Y2, c.Z2, c.Material);
            }
        }

        /// <summary>No light in the stand-in: hue, saturation and brightness are all zero.</summary>
        public byte[] GetLightHsv(IBlockAccessor ba) => new byte[3];
        public int GetLightAbsorption() => VoxelCuboids.Count > 0 ? 99 : 0;

        public static MeshData CreateMesh(ICoreClientAPI capi, List<uint> voxelCuboids, int[] blockIds, int[] decorIds, BlockPos pos, uint[] originalCuboids, int decorRotations) => new MeshData(voxelCuboids.Count * 24, voxelCuboids.Count * 36);

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree["materials"] = new IntArrayAttribute(BlockIds);
            tree["cuboids"] = new IntArrayAttribute(VoxelCuboids.Select(c => (int)c).ToArray());
            tree.SetString("blockName", BlockName);
            tree.SetFloat("meshAngle", MeshAngle);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            BlockIds = (tree["materials"] as IntArrayAttribute)?.value ?? new int[0];
            VoxelCuboids = ((tree["cuboids"] as IntArrayAttribute)?.value ?? new int[0]).Select(c => (uint)c).ToList();
            BlockName = tree.GetString("blockName", "");
            MeshAngle = tree.GetFloat("meshAngle");
        }
    }
}
