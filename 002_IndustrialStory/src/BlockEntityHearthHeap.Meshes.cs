using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

public partial class BlockEntityHearthHeap
{
    /// <summary>
    /// One small mesh per item, laid on a 4 by 4 grid sunk into the ground (RecessY), a layer up
    /// for every sixteen items.
    /// </summary>
    public List<MeshData> BuildContentsMeshes()
    {
        var meshes = new List<MeshData>();
        for (int i = 0; i < contents.Count; i++)
        {
            var stack = contents[i];
            if (stack?.Collectible == null) continue;
            MeshData mesh;
            if (stack.Collectible is Block block) capi.Tesselator.TesselateBlock(block, out mesh);
            else capi.Tesselator.TesselateItem(stack.Item, out mesh, new DisplayItemTextureSource(capi, stack.Collectible, null));
            if (mesh == null) continue;
            mesh.Scale(new Vec3f(0.5f, 0, 0.5f), 0.25f, 0.25f, 0.25f);
            mesh.Translate((i % 4 - 1.5f) * 0.22f, RecessY + 0.25f + i / 16 * 0.1f, (i / 4 % 4 - 1.5f) * 0.22f);
            meshes.Add(mesh);
        }
        return meshes;
    }
}
