using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Patches
{
    // Skips non-translucent pool draws that VS's deferred-removal machinery has
    // marked Hide but that have not entered the discard window yet. translucent=true
    // flows through the separate BeginTranslucentSceneMt path and is untouched.
    public static class MiniDimStaleMeshFilter
    {
        /// <summary>
        /// Writes one draw group per visible location into slot n; indicesStartsByte uses a stride
        /// of 2, so capacity is half its length. Returns the group count.
        /// </summary>
        public static int Fill(List<ModelDataPoolLocation> locations,
            int[] indicesStartsByte, int[] indicesSizes,
            out int renderedTriangles, out int allocatedTriangles,
            out int suppressed)
        {
            renderedTriangles = 0;
            allocatedTriangles = 0;
            suppressed = 0;
            if (locations == null || indicesStartsByte == null || indicesSizes == null) return 0;
            int n = 0;
            int locCount = locations.Count;
            // Example: indicesStartsByte of length 20 and indicesSizes of length 12 give a
            // capacity of 10.
            int capacity = Math.Min(indicesSizes.Length, indicesStartsByte.Length / 2);
            for (int i = 0; i < locCount; i++)
            {
                var loc = locations[i];
                if (loc == null) continue;
                int locTris = (loc.IndicesEnd - loc.IndicesStart) / 3;
                // Allocated triangles include hidden and overflowed locations; rendered triangles
                // count only the groups written.
                allocatedTriangles += locTris;
                if (loc.Hide)
                {
                    suppressed++;
                    continue;
                }
                // Past capacity, locations are dropped silently but still counted in
                // allocatedTriangles.
                if (n >= capacity) continue;
                // Byte offset: the index start times 4, since indices are 32-bit.
                indicesStartsByte[n * 2] = loc.IndicesStart * sizeof(uint);
                indicesSizes[n] = loc.IndicesEnd - loc.IndicesStart;
                renderedTriangles += locTris;
                n++;
            }
            return n;
        }
    }

    // MeshDataPool is the backing pool for every SubChunkPoolRel including
    // mini-dim block-accessor pools. SetFullyVisible rebuilds the flat indicesStartsByte +
    // indicesSizes arrays the GPU draw call iterates, so the filter here is at the
    // right layer.
    [HarmonyPatch(typeof(MeshDataPool), nameof(MeshDataPool.SetFullyVisible))]
    public static class MiniDimStaleMeshDrawFixPatch
    {
        public static long FireCount;
        public static long SuppressedStaleDraws;
        public static long CallsWithSuppression;
        public static long FieldInjectionBailCount;

        public static void ResetDiagnostics()
        {
            FireCount = 0;
            SuppressedStaleDraws = 0;
            CallsWithSuppression = 0;
            FieldInjectionBailCount = 0;
        }

        /// <summary>
        /// Replaces SetFullyVisible entirely when the fields are present; returning false skips the
        /// original.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(MeshDataPool __instance,
            List<ModelDataPoolLocation> ___poolLocations)
        {
            // Null-safe bypass. If a future VS version renames any of these
            // fields and the patch fails to apply, Harmony's signature lookup
            // throws at patch time (caught in the Installer try/catch); this
            // bypass is here in case a future VS refactors these fields
            // mid-version without renaming, in which case falling through
            // to VS's original method is preferable to a Prefix exception.
            if (__instance == null || ___poolLocations == null
                || __instance.indicesStartsByte == null
                || __instance.indicesSizes == null)
            {
                FieldInjectionBailCount++;
                return true;
            }

            int n = MiniDimStaleMeshFilter.Fill(
                ___poolLocations,
                __instance.indicesStartsByte, __instance.indicesSizes,
                out int tris, out int allocTris, out int suppressed);

            // These three fields must be set here because the original method, which would set
            // them, is skipped.
            __instance.indicesGroupsCount = n;
            __instance.RenderedTriangles = tris;
            __instance.AllocatedTris = allocTris;

            FireCount++;
            if (suppressed > 0)
            {
                SuppressedStaleDraws += suppressed;
                CallsWithSuppression++;
            }
            return false;
        }
    }
}
