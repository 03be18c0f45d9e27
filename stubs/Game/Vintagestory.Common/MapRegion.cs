// Plain stand-in for the game's map region: a list of generated structures.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.Common
{
    public class MapRegion : IMapRegion
    {
        public List<GeneratedStructure> GeneratedStructures { get; } = new List<GeneratedStructure>();
        public Vintagestory.API.Datastructures.IntDataMap2D ClimateMap { get; set; }
        public Vintagestory.API.Datastructures.IntDataMap2D ForestMap { get; set; }
        public ushort[] TerrainMap { get; set; }
    }
}
