using System.Collections.Generic;
using Vintagestory.API.Client;

namespace IndustrialStory
{
    /// <summary>Which process a hearth heap feeds; Empty until its first item.</summary>
    public enum HearthSlotCategory
    {
        Empty = 0,
        Roast,
        Smelt,
        Puddle
    }

    /// <summary>
    /// Draws a hot hearth heap's contents itself (the chunk mesh leaves them out once the heap is at
    /// 450°C), rebuilding the meshes whenever the heap's ContentsVersion changes.
    /// </summary>
    public class HearthHeapRenderer : IRenderer
    {
        private readonly BlockEntityHearthHeap heap;
        private readonly ICoreClientAPI capi;
        private readonly List<MeshRef> meshRefs = new();
        private int builtVersion = -1;

        public HearthHeapRenderer(BlockEntityHearthHeap heap, ICoreClientAPI capi)
        {
            this.heap = heap;
            this.capi = capi;
        }

        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (!heap.UseHotRenderer || heap.Count == 0) return;
            if (builtVersion != heap.ContentsVersion)
            {
                DeleteMeshes();
                foreach (var mesh in heap.BuildContentsMeshes()) meshRefs.Add(capi.Render.UploadMesh(mesh));
                builtVersion = heap.ContentsVersion;
            }
            foreach (var meshRef in meshRefs) capi.Render.RenderMesh(meshRef);
        }

        private void DeleteMeshes()
        {
            foreach (var meshRef in meshRefs) capi.Render.DeleteMesh(meshRef);
            meshRefs.Clear();
        }

        public void Dispose() => DeleteMeshes();
    }
}
