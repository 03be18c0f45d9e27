// Plain stand-in for the game's map regions: the structures generated in one region.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public interface IMapRegion
    {
        List<GeneratedStructure> GeneratedStructures { get; }
        Vintagestory.API.Datastructures.IntDataMap2D ClimateMap { get; }
        Vintagestory.API.Datastructures.IntDataMap2D ForestMap { get; }
        ushort[] TerrainMap { get; }
    }
}
