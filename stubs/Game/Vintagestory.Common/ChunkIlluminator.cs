// Plain stand-in for the game's block and sun light spreading (light is not simulated: nothing changes).
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class ChunkIlluminator
    {
        protected object chunkProvider;
        protected int mapsizex, mapsizey, mapsizez;
        public ChunkIlluminator(object chunkProvider, int mapsizex, int mapsizey, int mapsizez)
        {
            this.chunkProvider = chunkProvider; this.mapsizex = mapsizex; this.mapsizey = mapsizey; this.mapsizez = mapsizez;
        }
        /// <summary>Whether sun light reaches the position from above: below the map's top it does (no blocks shade here).</summary>
        public bool IsDirectlyIlluminated(int posX, int posY, int posZ) => posY < mapsizey;
        public FastSetOfLongs PlaceBlockLight(byte[] lightHsv, int posX, int posY, int posZ) => new FastSetOfLongs();
        public FastSetOfLongs RemoveBlockLight(byte[] oldLightHsv, int posX, int posY, int posZ) => new FastSetOfLongs();
        protected void RecalcBlockLightAtPos(Vec3i pos, object lsab) { }
    }
}
