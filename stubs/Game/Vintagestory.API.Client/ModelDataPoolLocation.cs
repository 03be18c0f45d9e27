// Plain stand-in for the game's chunk mesh pools: where one mesh sits in a pool's index buffer.
namespace Vintagestory.API.Client
{
    public class ModelDataPoolLocation
    {
        public int IndicesStart, IndicesEnd;
        public bool Hide;
    }
}
