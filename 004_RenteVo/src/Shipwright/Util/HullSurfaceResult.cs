using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// The hull's solid cells in the mini-dimension's local array coordinates (keys from
    /// <see cref="HullSurfaceIntegrator.PackKey"/>): the exposed cells per face direction, each cell's
    /// solid-neighbour bitmap (1 −X, 2 +X, 4 −Y, 8 +Y, 16 −Z, 32 +Z) and the top of each column.
    /// </summary>
    public class HullSurfaceResult
    {
        public IReadOnlyList<Vec3i> FacePlusX { get; }
        public IReadOnlyList<Vec3i> FaceMinusX { get; }
        public IReadOnlyList<Vec3i> FacePlusY { get; }
        public IReadOnlyList<Vec3i> FaceMinusY { get; }
        public IReadOnlyList<Vec3i> FacePlusZ { get; }
        public IReadOnlyList<Vec3i> FaceMinusZ { get; }
        public IReadOnlyDictionary<long, byte> Adjacency { get; }
        public IReadOnlySet<long> SolidCells { get; }
        /// <summary>Top of each column (key PackKey(x, 0, z)), in blocks above the ship's position.</summary>
        public IReadOnlyDictionary<long, double> TopVoxelShipRelativeY { get; }
        public int SolidVoxelCount { get; }
        public int ChiselBeCount { get; }
        /// <summary>Solid cells that displace no fluid; null when there are none.</summary>
        public IReadOnlySet<long>? NonDisplacingCells { get; }

        public HullSurfaceResult(
            IReadOnlyList<Vec3i> facePlusX, IReadOnlyList<Vec3i> faceMinusX,
            IReadOnlyList<Vec3i> facePlusY, IReadOnlyList<Vec3i> faceMinusY,
            IReadOnlyList<Vec3i> facePlusZ, IReadOnlyList<Vec3i> faceMinusZ,
            IReadOnlyDictionary<long, byte> adjacency, IReadOnlySet<long> solidCells,
            IReadOnlyDictionary<long, double> topVoxelShipRelativeY,
            int solidVoxelCount, int chiselBeCount, IReadOnlySet<long>? nonDisplacingCells)
        {
            FacePlusX = facePlusX; FaceMinusX = faceMinusX;
            FacePlusY = facePlusY; FaceMinusY = faceMinusY;
            FacePlusZ = facePlusZ; FaceMinusZ = faceMinusZ;
            Adjacency = adjacency; SolidCells = solidCells;
            TopVoxelShipRelativeY = topVoxelShipRelativeY;
            SolidVoxelCount = solidVoxelCount; ChiselBeCount = chiselBeCount;
            NonDisplacingCells = nonDisplacingCells;
        }
    }
}
